namespace Emds.AddIn.Presentation;

/// <summary>
/// Perceived-brightness rule for choosing the overview map's surface colours.
/// Kept outside the UI layer so the contrast decision is directly testable.
/// </summary>
internal static class MainPaneTheme
{
    /// <summary>Backgrounds darker than this get light map surfaces.</summary>
    internal const double DarkLuminanceThreshold = 0.45;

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
