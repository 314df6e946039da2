namespace Emds.Engines.Models.Portfolio;

/// <param name="Code">Funding category code.</param>
/// <param name="PercentA">Percent reserved for Category A (0–100).</param>
/// <param name="PercentB">Percent reserved for Category B (0–100).</param>
/// <param name="PercentC">Percent reserved for Category C (0–100).</param>
public sealed record FundingPercent(
    string Code,
    double PercentA,
    double PercentB,
    double PercentC)
{
    /// <summary>
    /// Pass-through default: percentages sum to 100 with Category A receiving full funding.
    /// </summary>
    public static readonly FundingPercent Default = new(string.Empty, 100.0, 0.0, 0.0);
}
