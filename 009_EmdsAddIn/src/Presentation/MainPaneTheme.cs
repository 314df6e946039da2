namespace Emds.AddIn.Presentation;

/// <summary>
/// Perceived-brightness rule for choosing the overview map's surface colours.
/// Kept outside the UI layer so the contrast decision is directly testable.
/// </summary>
internal static class MainPaneTheme
{
    /// <summary>Backgrounds darker than this get light map surfaces.</summary>
    internal const double DarkLuminanceThreshold = 0.45;

    // Host (ArcGIS Pro theme) resources the pane follows; MainPaneView falls back to the system
    // window colours and message font when the host does not supply them.
    internal const string HostBackground = "Esri_DockPaneClientAreaBackgroundBrush";
    internal const string HostText = "Esri_TextStyleDefaultBrush";
    /// <summary>A double (font size) the host may supply for the pane's body text.</summary>
    internal const string FontBody = "MainPaneFontBody";

    // Brushes MainPaneView writes into its own resources; MainPaneView.xaml reads them as
    // DynamicResource under these names.
    internal const string PaneBorderBrush = "PaneBorderBrush";
    internal const string PaneSubtleBackgroundBrush = "PaneSubtleBackgroundBrush";
    internal const string PaneAskBackgroundBrush = "PaneAskBackgroundBrush";
    internal const string PaneLinkBrush = "PaneLinkBrush";
    internal const string PaneWarningTextBrush = "PaneWarningTextBrush";
    internal const string ViewTabText = "ViewTabTextBrush";
    internal const string ViewTabAccent = "ViewTabAccentBrush";

    internal static double Luminance(byte red, byte green, byte blue)
    {
        // The weights sum to 1, so the result spans 0 to 1. Pure red gives 0.2126, pure green
        // 0.7152, and grey 128 about 0.502.
        return (0.2126 * red + 0.7152 * green + 0.0722 * blue) / 255.0;
    }

    internal static bool IsDark(byte red, byte green, byte blue)
    {
        // The comparison is strict, so a luminance of exactly 0.45 counts as light.
        return Luminance(red, green, blue) < DarkLuminanceThreshold;
    }
}
