/*
 * Pairs a code with three percentages; the default gives A all 100.
 */
namespace Emds.Engines.Models.Portfolio;

public sealed record FundingPercent(
    string Code,
    double PercentA,
    double PercentB,
    double PercentC) {
    public static readonly FundingPercent Default = new(string.Empty, 100, 0, 0);
}
