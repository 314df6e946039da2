/*
 * Enumerations choosing a portfolio strategy and an up or down direction, with fixed integer
 * values.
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

public enum PortfolioDirection
{
    Down = 0,
    Up = 1
}
