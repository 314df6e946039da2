namespace Emds.Core.Insight;

/// <summary>
/// The truth-value bands of a logic model's topic results (-1 false .. +1 true), the same bands
/// the node display colours.
/// </summary>
public static class InsightTruthValues
{
    /// <summary>Class labels ordered low to high; a label's index is its rank.</summary>
    public static readonly IReadOnlyList<string> ClassLabels = ["Very low", "Low", "Medium", "High", "Very high"];

    /// <summary>Missing data is NaN, either infinity, double.MaxValue or anything below -9000.</summary>
    public static bool IsNoData(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) || value == double.MaxValue || value < -9000;

    /// <summary>
    /// Each band includes its upper bound: -0.6 is "Very low", 0.2 is "Medium", only values above
    /// 0.6 are "Very high". No-data values have no class (null).
    /// </summary>
    public static string? Classify(double value)
    {
        if (IsNoData(value)) return null;
        return value switch
        {
            <= -0.6 => ClassLabels[0],
            <= -0.2 => ClassLabels[1],
            <= 0.2 => ClassLabels[2],
            <= 0.6 => ClassLabels[3],
            _ => ClassLabels[4],
        };
    }
}
