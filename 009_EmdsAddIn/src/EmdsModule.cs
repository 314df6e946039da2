using System.Runtime.CompilerServices;
using System.Windows.Threading;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Events;
using ArcGIS.Desktop.Framework.Contracts;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using Emds.AddIn.Views;
using Emds.Core;

namespace Emds.AddIn;

/// <summary>
/// The add-in's module (Config.daml, insertModule Emds_AddIn_Module, autoLoad so that it is loaded with
/// ArcGIS Pro and sees every project open and close). It starts the session log, keeps
/// <see cref="ProjectWorkspaceContext"/> on the open project and refreshes the EMDS pane when the project
/// changes, shows the start-up screens, and releases the local AI runtime on unload.
/// </summary>
internal class EmdsModule : Module
{
    /// <summary>How long the splash window stays before the other start-up screens follow.</summary>
    private static readonly TimeSpan SplashDuration = TimeSpan.FromSeconds(2);

    private SubscriptionToken? _projectOpenedToken;
    private SubscriptionToken? _projectClosedToken;

    protected override bool Initialize()
    {
        StartupDiagnostics.MarkSessionStart();
        _projectOpenedToken = ProjectOpenedEvent.Subscribe(OnProjectOpened);
        _projectClosedToken = ProjectClosedEvent.Subscribe(OnProjectClosed);
        // A project that was open before the module loaded counts as opened now.
        if (Project.Current is not null)
            OnProjectOpened(new ProjectEventArgs(Project.Current));

        // The screens need a WPF application (ArcGIS Pro, the example host); a test or console host
        // has none and gets the module without them.
        try
        {
            if (HasUserInterface())
                ShowStartupScreens();
        }
        catch (Exception ex)
        {
            // A screen that fails must not keep the module from loading.
            StartupDiagnostics.LogException("EmdsModule start-up screens", ex);
        }
        return true;
    }

    protected override void Uninitialize()
    {
        if (_projectOpenedToken is not null)
            ProjectOpenedEvent.Unsubscribe(_projectOpenedToken);
        if (_projectClosedToken is not null)
            ProjectClosedEvent.Unsubscribe(_projectClosedToken);
        _projectOpenedToken = _projectClosedToken = null;
        MainPaneLocalRuntimeHost.ReleaseHold();
        base.Uninitialize();
    }

    private static void OnProjectOpened(ProjectEventArgs args)
    {
        var projectPath = Project.Current?.URI;
        ProjectWorkspaceContext.SetCurrentProject(projectPath);
        StartupDiagnostics.Log($"Project opened: {projectPath}");
        _ = RefreshPaneAsync();
    }

    private static void OnProjectClosed(ProjectEventArgs args)
    {
        var projectPath = args?.Project?.URI;
        ProjectWorkspaceContext.ClearCurrentProject(projectPath);
        StartupDiagnostics.Log($"Project closed: {projectPath}");
        _ = RefreshPaneAsync();
    }

    private static async Task RefreshPaneAsync()
    {
        try
        {
            await EmdsMainViewModel.RefreshForCurrentProjectAsync();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.LogException("EmdsModule pane refresh after a project change", ex);
        }
    }

    /// <summary>What's new is shown once for each version of the add-in (<see cref="VersionInfo.SemVer"/>).</summary>
    internal static bool ShouldShowWhatsNew(string? lastShownVersion) =>
        !string.Equals(lastShownVersion, VersionInfo.SemVer, StringComparison.Ordinal);

    /// <summary>
    /// The automatic check prompts when it found a newer version that no earlier start has prompted
    /// for (<see cref="UiPreferences.LastStartupPromptedUpdateVersion"/>).
    /// </summary>
    internal static bool ShouldPromptForUpdate(UpdateCheckResult result, string? lastPromptedVersion) =>
        result is { HasUpdate: true, Feed.Version: { Length: > 0 } version }
        && !string.Equals(version, lastPromptedVersion, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a WPF application runs in this process; false where the runtime has no WPF.</summary>
    private static bool HasUserInterface()
    {
        try
        {
            return WpfApplicationRuns();
        }
        catch (FileNotFoundException)
        {
            // PresentationFramework is not in this runtime (tests run without WPF).
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool WpfApplicationRuns() => System.Windows.Application.Current is not null;

    /// <summary>
    /// The splash window first; when it closes, what's new (once per version) and then the automatic
    /// update check (when enabled).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowStartupScreens()
    {
        var splash = new SplashWindow();
        splash.Show();
        var timer = new DispatcherTimer { Interval = SplashDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            splash.Close();
            try
            {
                ShowWhatsNewOncePerVersion();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("EmdsModule what's new", ex);
            }
            _ = CheckForUpdateAtStartAsync();
        };
        timer.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowWhatsNewOncePerVersion()
    {
        var prefs = UiPreferences.Instance;
        if (!ShouldShowWhatsNew(prefs.LastWhatsNewShownVersion))
            return;
        prefs.LastWhatsNewShownVersion = VersionInfo.SemVer;
        new WhatsNewWindow().Show();
    }

    private static async Task CheckForUpdateAtStartAsync()
    {
        try
        {
            var prefs = UiPreferences.Instance;
            if (!prefs.EnableAutomaticUpdateChecks)
                return;
            var result = await UpdateNotificationService.CheckNowAsync();
            if (!ShouldPromptForUpdate(result, prefs.LastStartupPromptedUpdateVersion))
                return;
            prefs.LastStartupPromptedUpdateVersion = result.Feed!.Version;
            // Offers the download of the new version (Yes opens it).
            UpdateNotificationService.ShowManualCheckResult(result);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.LogException("EmdsModule automatic update check", ex);
        }
    }
}
