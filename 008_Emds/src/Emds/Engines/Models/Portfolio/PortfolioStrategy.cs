/*
 * Five portfolio strategies with fixed values zero through four, Cost to PrioritizationCost.
 */
namespace Emds.Engines.Models.Portfolio;

public enum PortfolioStrategy
{
    Cost = 0,
    Benefit = 1,
    CostBenefit = 2,
    Prioritization = 3,
    PrioritizationCost = 4
}
