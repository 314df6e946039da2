/*
 * Holds the settings a portfolio selection takes in, the records it returns, and helpers that turn
 * strategy and direction text into enum values. PortfolioParameters names the input fields for
 * identity, cost, benefit, priority and funding category, each with a default, and PortfolioResult
 * pairs the output rows with a PortfolioReport of totals.
 */
using System;
using System.Collections.Generic;

namespace Emds.Engines.Models.Portfolio;

public sealed class PortfolioParameters
{
    public required string PortfolioDescription { get; init; }
    public string UniqueField { get; init; } = "Id";
    public string CostField { get; init; } = "Cost";
    public string BenefitField { get; init; } = "Benefit";
    public string PrioritizationField { get; init; } = "Prioritization";
    public string FundingCategoryField { get; init; } = "BudgetCode";
    public PortfolioStrategy Strategy { get; init; } = PortfolioStrategy.CostBenefit;
    public PortfolioDirection Direction { get; init; } = PortfolioDirection.Down;
    public double OverallBudget { get; init; } = 0;
    /// <summary>
    /// Defaults to three zero budgets, one for each of the three silo remainders in
    /// PortfolioReport.
    /// </summary>
    public IReadOnlyList<double> SiloBudgets { get; init; } = new double[3];
    public IReadOnlyList<FundingPercent> FundingPercents { get; init; } = [];
    public string PortfolioName { get; init; } = "";
    public string BenefitUnits { get; init; } = "";
    public string CostUnits { get; init; } = "";
}

public sealed record PortfolioReport(
    double TotalSpent,
    double TotalBudget,
    double BudgetLeft,
    double LeftSiloA,
    double LeftSiloB,
    double LeftSiloC,
    int SelectedCount,
    double Efficacy,
    int RowsConsidered,
    long ProcessingTimeMs);

public sealed record PortfolioResult(
    IReadOnlyList<PortfolioOutputRow> Rows,
    PortfolioReport Report);

public static class PortfolioStrategyExtensions
{
    /// <summary>
    /// Matching ignores case, so "CostBenefit" and "COSTBENEFIT" both give CostBenefit. Any other
    /// text throws, and a null string fails on ToLowerInvariant.
    /// </summary>
    public static PortfolioStrategy ParseStrategy(string s) => s.ToLowerInvariant() switch
    {
        "cost"                => PortfolioStrategy.Cost,
        "benefit"             => PortfolioStrategy.Benefit,
        "costbenefit"         => PortfolioStrategy.CostBenefit,
        "prioritization"      => PortfolioStrategy.Prioritization,
        "prioritization_cost" => PortfolioStrategy.PrioritizationCost,
        _ => throw new ArgumentException($"Unknown portfolio strategy: '{s}'")
    };

    /// <summary>
    /// Unlike ParseStrategy, this never throws on unknown text. Only "up", in any case, gives Up,
    /// and anything else, "" included, gives Down.
    /// </summary>
    public static PortfolioDirection ParseDirection(string s) => s.ToLowerInvariant() switch
    {
        "up"   => PortfolioDirection.Up,
        _      => PortfolioDirection.Down
    };
}
