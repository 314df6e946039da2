using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using ArcGIS.Desktop.Framework.Dialogs;
using Emds.Core.Insight;
using Emds.AddIn.Services;
using Telerik.Windows.Controls;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
using Resources = Emds.AddIn.Properties.Resources;

namespace Emds.AddIn.Views.Insight;

/// <summary>
/// Opens insight HTML previews and wires their Explain button to the AI runtime.
/// </summary>
internal static class InsightPreviewLauncher
{
    /// <summary>
    /// Drops every character that is invalid in a file name instead of replacing it, so "a:b?.html"
    /// becomes "ab.html". A name made only of such characters becomes empty.
    /// </summary>
    public static string SafeFileName(string name) =>
        string.Concat(name.Split(Path.GetInvalidFileNameChars()));

    /// <summary>
    /// Returns the shared runtime, or null after telling the user that AI is disabled.
    /// </summary>
    public static InsightLlamaServerRuntime? AcquireRuntime(object holder)
    {
        var settings = UiPreferences.Instance.ToInsightRuntimeSettings();
        if (!settings.Enabled)
        {
            MessageBox.Show(Resources.ResourceString("NetWeaverHotlinkAiDisabled"),
                Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
            return null;
        }
        return InsightRuntimeOwner.Acquire(holder, settings);
    }

    /// <summary>
    /// Shows the preview; the Explain button is disabled when AI is not enabled in the preferences.
    /// </summary>
    public static void Show(object holder, string html, string fileName,
        Func<IInsightRuntime, InsightNarrator.InsightNarrationResult> narrate,
        string narratedFileName)
    {
        var descriptive = UiPreferences.Instance.ToInsightRuntimeSettings();
        // This only sets the initial button state. The click re-checks through AcquireRuntime, so
        // a later preference change is still caught.
        var unavailable = descriptive.Enabled ? null
            : Resources.ResourceString("NetWeaverHotlinkAiDisabled");
        Func<Task<(string Html, string SuggestedFileName)?>> explain = async () =>
        {
            var runtime = AcquireRuntime(holder);
            if (runtime is null) return null;
            // Narration runs on a pool thread so the dialog stays responsive.
            var result = await Task.Run(() => narrate(runtime));
            return (result.Html, SafeFileName(narratedFileName));
        };
        new InsightPreviewWindow(html, SafeFileName(fileName), explain, unavailable).ShowDialog();
    }

    public static void OpenUpward(RadContextMenu menu, UIElement button)
    {
        // The menu is closed first so reopening applies this target and placement.
        if (menu.IsOpen) menu.IsOpen = false;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Top;
        menu.IsOpen = true;
    }
}
