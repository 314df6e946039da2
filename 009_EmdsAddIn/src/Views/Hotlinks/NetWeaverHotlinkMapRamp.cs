/*
 * Maps hotlink scores to System.Drawing map colors: Breaks and Colors are parallel six-entry
 * lists, each color sitting at its break's index, with colors converted from the WPF truth-value
 * scheme.
 */
namespace Emds.AddIn.Views.Hotlinks;

using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// Hotlink score → map colors; same order as
/// <c>NetWeaverNodeDisplay.TruthValueScheme</c>.
/// </summary>
internal static class NetWeaverHotlinkMapRamp
{
    /// <summary>
    /// Ascending thresholds; the first, -9000, lies far below the rest and pairs with the null
    /// color.
    /// </summary>
    internal static IReadOnlyList<double> Breaks { get; } = [-9000, -0.6, -0.2, 0.2, 0.6, 1.0];

    internal static IReadOnlyList<Color> Colors { get; } =
    [
        ToDrawing(NetWeaverNodeDisplay.TruthValueScheme.NullColor),
        ToDrawing(NetWeaverNodeDisplay.TruthValueScheme.VeryLowColor),
        ToDrawing(NetWeaverNodeDisplay.TruthValueScheme.LowColor),
        ToDrawing(NetWeaverNodeDisplay.TruthValueScheme.MediumColor),
        ToDrawing(NetWeaverNodeDisplay.TruthValueScheme.HighColor),
        ToDrawing(NetWeaverNodeDisplay.TruthValueScheme.VeryHighColor),
    ];

    internal static Color NullColor => Colors[0];

    /// <summary>
    /// Copies RGB but forces alpha to 255, so any transparency in the WPF color is dropped.
    /// </summary>
    private static Color ToDrawing(System.Windows.Media.Color color) =>
        Color.FromArgb(255, color.R, color.G, color.B);
}
