/*
 * Lets the user edit the preferences held on UiPreferences.Instance through file and folder
 * pickers, install a local AI pack, check for updates and open update links. Each browse handler
 * passes a setter lambda and the current value to a shared helper, which builds the dialog, starts
 * it near that value through SeedDialog, and calls the setter only when the user confirms. Choices
 * are written to the preferences object as soon as they are made. The runtime settings derived
 * from those preferences are pushed to InsightRuntimeOwner only once, when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using Emds.AddIn.Services;
using Microsoft.Win32;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

public partial class SettingsWindow : RadWindow
{
    public SettingsWindow()
    {
        InitializeComponent();
        AboutVersionText.Text = Emds.Core.VersionInfo.AboutString;
        var prefs = UiPreferences.Instance;
        LocalAiHardwareText.Text = prefs.InsightHardwareSummary;
        LocalAiUseGpuBox.IsEnabled = prefs.InsightGpuAllowed;
        // The "GPU disabled" tooltip appears only when the GPU is not allowed and the VRAM class
        // is anything other than "mac". For "mac" the box is still disabled but gets no
        // explanation.
        if (!prefs.InsightGpuAllowed && prefs.InsightVramClass != "mac")
        {
            LocalAiUseGpuBox.ToolTip = AddIn.Properties.Resources.ResourceString("LocalAiUseGpuDisabled");
        }
        // The handler reads Instance at close time, not at construction. Every edit made while the
        // window was open, including paths set by the pack install, is therefore applied in one
        // call.
        Closed += (_, _) => Emds.Core.Insight.InsightRuntimeOwner.ApplySettings(
            UiPreferences.Instance.ToInsightRuntimeSettings());
    }

    private void OnBrowseDefaultOutputClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Emds.AddIn.Properties.Resources.ResourceString("ChooseDefaultOutputLocation") };
        var seed = UiPreferences.Instance.DefaultOutputLocation;
        // InitialDirectory is set only for an existing folder, so a stale or blank saved location
        // opens the dialog at its default place.
        if (!string.IsNullOrWhiteSpace(seed) && System.IO.Directory.Exists(seed))
        {
            dialog.InitialDirectory = seed;
        }

        // ShowDialog returns bool?, and cancel yields false. Cancelling therefore leaves the saved
        // location untouched.
        if (dialog.ShowDialog() == true)
        {
            UiPreferences.Instance.DefaultOutputLocation = dialog.FolderName;
        }
    }

    private void OnBrowseCdpRegistryClick(object sender, RoutedEventArgs e)
    {
        BrowseRegistry(
            path => UiPreferences.Instance.CdpRegistryPath = path,
            UiPreferences.Instance.CdpRegistryPath);
    }

    private void OnBrowseLocalAiServerClick(object sender, RoutedEventArgs e)
    {
        BrowseExecutable(
            AddIn.Properties.Resources.ResourceString("MainPaneAssistantChooseServer"),
            "llama-server.exe",
            path => UiPreferences.Instance.InsightServerPath = path,
            UiPreferences.Instance.InsightServerPath);
    }

    private void OnBrowseLocalAiModelClick(object sender, RoutedEventArgs e)
    {
        BrowseLocalAiModel(
            path => UiPreferences.Instance.InsightModelPath = path,
            UiPreferences.Instance.InsightModelPath);
    }

    private void OnBrowseLocalAiFloorModelClick(object sender, RoutedEventArgs e)
    {
        BrowseLocalAiModel(
            path => UiPreferences.Instance.InsightFloorModelPath = path,
            UiPreferences.Instance.InsightFloorModelPath);
    }

    private void OnBrowseLocalAiQualityModelClick(object sender, RoutedEventArgs e)
    {
        BrowseLocalAiModel(
            path => UiPreferences.Instance.InsightQualityModelPath = path,
            UiPreferences.Instance.InsightQualityModelPath);
    }

    /// <summary>
    /// Shared by the main, floor and quality model slots. The filter admits only .gguf files, and
    /// CheckFileExists limits the choice to a file that already exists.
    /// </summary>
    private void BrowseLocalAiModel(System.Action<string> assign, string? seed)
    {
        var dialog = new OpenFileDialog
        {
            Title = AddIn.Properties.Resources.ResourceString("MainPaneAssistantChooseModel"),
            Filter = "GGUF (*.gguf)|*.gguf",
            CheckFileExists = true
        };
        SeedDialog(dialog, seed);
        if (dialog.ShowDialog() == true)
        {
            assign(dialog.FileName);
        }
    }

    private void OnInstallLocalAiPackClick(object sender, RoutedEventArgs e)
    {
        var caption = AddIn.Properties.Resources.ResourceString("LocalAiInstallPackTitle");
        var dialog = new OpenFolderDialog
        {
            Title = caption
        };
        var seed = UiPreferences.Instance.InsightModelPath;
        // The seed is normally a model file, so its folder is used. For example,
        // "C:\models\a.gguf" becomes "C:\models", while a seed that is itself a directory is used
        // as is. A blank seed gives null, and that skips InitialDirectory.
        var initial = System.IO.Directory.Exists(seed)
            ? seed
            : string.IsNullOrWhiteSpace(seed) ? null : System.IO.Path.GetDirectoryName(seed);
        if (!string.IsNullOrWhiteSpace(initial) && System.IO.Directory.Exists(initial))
        {
            dialog.InitialDirectory = initial;
        }

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Emds.Core.Insight.InsightPackInstall.Result result;
        // IO and access-denied errors are turned into a failed Result that carries the exception
        // message as Detail, with empty paths and no notes. That lets them reach the same warning
        // path as an install that reports failure itself. Other exception types are not caught
        // here.
        try
        {
            result = Emds.Core.Insight.InsightPackInstall.InstallFromFolder(dialog.FolderName);
        }
        catch (System.IO.IOException ex)
        {
            result = new Emds.Core.Insight.InsightPackInstall.Result(false, ex.Message, "", "", System.Array.Empty<string>(), null);
        }
        catch (System.UnauthorizedAccessException ex)
        {
            result = new Emds.Core.Insight.InsightPackInstall.Result(false, ex.Message, "", "", System.Array.Empty<string>(), null);
        }

        if (!result.Ok)
        {
            // The notes are appended on separate lines. A Detail "x" with Notes ["a", "b"] becomes
            // "x", "a" and "b" on three lines.
            var failDetail = result.Detail +
                             (result.Notes.Count > 0 ? System.Environment.NewLine + string.Join(System.Environment.NewLine, result.Notes) : "");
            System.Windows.MessageBox.Show(
                AddIn.Properties.Resources.Format("LocalAiInstallFailedFormat", failDetail),
                caption,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var prefs = UiPreferences.Instance;
        // The model path is replaced on every successful install. The server path is replaced only
        // when the pack supplied one, so an existing server setting survives a pack without a
        // server.
        prefs.InsightModelPath = result.ModelPath;
        if (!string.IsNullOrWhiteSpace(result.ServerPath))
        {
            prefs.InsightServerPath = result.ServerPath!;
        }

        // TierPaths may be null, and "?. == true" treats that the same as a missing key. The
        // "floor" and "quality" tier paths update their preferences only when present and
        // otherwise keep the current values.
        if (result.TierPaths?.TryGetValue("floor", out var floorModelPath) == true)
        {
            prefs.InsightFloorModelPath = floorModelPath;
        }

        if (result.TierPaths?.TryGetValue("quality", out var qualityModelPath) == true)
        {
            prefs.InsightQualityModelPath = qualityModelPath;
        }

        System.Windows.MessageBox.Show(
            AddIn.Properties.Resources.Format(
                "LocalAiInstallOkFormat",
                result.ModelPath,
                string.IsNullOrWhiteSpace(result.ServerPath) ? "—" : result.ServerPath,
                result.Detail),
            caption);
    }

    private void OnBrowseNetWeaverRegistryClick(object sender, RoutedEventArgs e)
    {
        BrowseRegistry(
            path => UiPreferences.Instance.NetWeaverRegistryPath = path,
            UiPreferences.Instance.NetWeaverRegistryPath);
    }

    private void OnBrowseCdpEditorClick(object sender, RoutedEventArgs e)
    {
        BrowseExecutable(
            Emds.AddIn.Properties.Resources.ResourceString("SelectCdpEditorExecutable"),
            "Cdp.Editor.Hybrid.exe",
            path => UiPreferences.Instance.CdpEditorExecutablePath = path,
            UiPreferences.Instance.CdpEditorExecutablePath);
    }

    private void OnBrowseNetWeaverEditorClick(object sender, RoutedEventArgs e)
    {
        BrowseExecutable(
            Emds.AddIn.Properties.Resources.ResourceString("SelectNetWeaverDeveloperExecutable"),
            "NetWeaverDeveloper3.App.Maui.exe",
            path => UiPreferences.Instance.NetWeaverEditorExecutablePath = path,
            UiPreferences.Instance.NetWeaverEditorExecutablePath);
    }

    private void BrowseRegistry(System.Action<string> assign, string? seed)
    {
        // CheckFileExists is false so the user can name a registry database file that does not
        // exist yet, unlike the executable and model pickers.
        var dialog = new OpenFileDialog
        {
            Title = AddIn.Properties.Resources.ResourceString("SelectModelRegistryDatabase"),
            Filter = "SQLite database (*.db;*.sqlite)|*.db;*.sqlite|All files (*.*)|*.*",
            CheckFileExists = false
        };
        SeedDialog(dialog, seed);
        if (dialog.ShowDialog() == true)
        {
            assign(dialog.FileName);
        }
    }

    private void BrowseExecutable(string title, string executableName, System.Action<string> assign, string? seed)
    {
        // The first filter entry matches only the expected file name. For "llama-server.exe" that
        // is "llama-server.exe|llama-server.exe", so it is selected by default, while the user can
        // still switch to any .exe or to all files.
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = $"{executableName}|{executableName}|Executable (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true
        };
        SeedDialog(dialog, seed);
        if (dialog.ShowDialog() == true)
        {
            assign(dialog.FileName);
        }
    }

    /// <summary>
    /// Accepts either a folder or a file path. For an existing "C:\tools\x.exe" it opens in
    /// "C:\tools" with "x.exe" preselected. For a missing file in an existing folder it sets only
    /// the folder. For a folder seed it opens that folder with no file name.
    /// </summary>
    private static void SeedDialog(FileDialog dlg, string? seed)
    {
        if (string.IsNullOrWhiteSpace(seed))
        {
            return;
        }

        var dir = System.IO.Directory.Exists(seed)
            ? seed
            : System.IO.Path.GetDirectoryName(seed);
        if (!string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir))
        {
            dlg.InitialDirectory = dir;
        }

        if (System.IO.File.Exists(seed))
        {
            dlg.FileName = System.IO.Path.GetFileName(seed);
        }
    }

    private async void OnCheckForUpdatesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabled for the duration of the check so repeated clicks cannot start overlapping
            // checks. The finally block re-enables it whatever the outcome.
            CheckForUpdatesButton.IsEnabled = false;
            UpdateStatusText.Text = AddIn.Properties.Resources.ResourceString("UpdateCheckingStatus");
            // ConfigureAwait(true) resumes on the UI thread, which the following updates to the
            // controls require.
            var result = await UpdateNotificationService.CheckNowAsync().ConfigureAwait(true);
            // A non-null LastUpdateStatus from the preferences takes precedence over the result's
            // own message.
            UpdateStatusText.Text = UiPreferences.Instance.LastUpdateStatus ?? result.Message;
            UpdateNotificationService.ShowManualCheckResult(result);
        }
        catch (System.Exception ex)
        {
            UpdateStatusText.Text = ex.Message;
            System.Windows.MessageBox.Show(
                ex.Message,
                AddIn.Properties.Resources.ResourceString("UpdateCheckCaption"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            CheckForUpdatesButton.IsEnabled = true;
        }
    }

    private void OnOpenUpdateDownloadClick(object sender, RoutedEventArgs e)
    {
        // Both link handlers report a false return with the same failure text and caption.
        if (!UpdateNotificationService.OpenDownload())
        {
            System.Windows.MessageBox.Show(
                AddIn.Properties.Resources.ResourceString("UpdateDownloadOpenFailed"),
                AddIn.Properties.Resources.ResourceString("UpdateCheckCaption"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OnOpenReleaseNotesClick(object sender, RoutedEventArgs e)
    {
        if (!UpdateNotificationService.OpenReleaseNotes())
        {
            System.Windows.MessageBox.Show(
                AddIn.Properties.Resources.ResourceString("UpdateDownloadOpenFailed"),
                AddIn.Properties.Resources.ResourceString("UpdateCheckCaption"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
