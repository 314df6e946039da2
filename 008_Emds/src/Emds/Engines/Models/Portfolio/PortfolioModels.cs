using System;
using System.Collections.Generic;
using System.Data;

namespace Emds.Engines.Models.Portfolio;

/// <summary>
/// Both parsers lower-case with the invariant culture, so matching does not depend on the current
/// culture. Neither one trims its input, and a null string throws NullReferenceException before any
/// matching happens. ParseStrategy compares the whole lowered string against fixed keys:
/// "prioritization_cost" needs its underscore, and forms such as "cost-benefit" or " cost" throw
/// ArgumentException. ParseDirection never throws on a non-null value. Only an exact "up" in any
/// casing gives Up, so an empty string, " up", or a misspelling all give Down without any error.
/// Callers that must reject a bad direction have to check it before calling.
/// </summary>
public static class PortfolioStrategyExtensions
{
    /// <summary>
    /// Parses a strategy string (case-insensitive). Unknown values throw
    /// <see cref="ArgumentException"/>.
    /// </summary>
    public static PortfolioStrategy ParseStrategy(string s) => s.ToLowerInvariant() switch
    {
        "cost" => PortfolioStrategy.Cost,
        "benefit" => PortfolioStrategy.Benefit,
        "costbenefit" => PortfolioStrategy.CostBenefit,
        "prioritization" => PortfolioStrategy.Prioritization,
        "prioritization_cost" => PortfolioStrategy.PrioritizationCost,
        _ => throw new ArgumentException($"Unknown portfolio strategy: '{s}'"),
    };

    /// <summary>
    /// Parses a direction string. "up" (case-insensitive) yields Up;
    /// any other value yields Down.
    /// </summary>
    public static PortfolioDirection ParseDirection(string s)
        => s.ToLowerInvariant() == "up"
            ? PortfolioDirection.Up
            : PortfolioDirection.Down;
}

// ─── Parameters ──────────────────────────────────────────────────────────────

/// <summary>
/// Full set of user-supplied parameters for a single portfolio optimization run.
/// </summary>
public sealed class PortfolioParameters
{
    /// <summary>Selection direction.</summary>
    public required PortfolioDirection Direction { get; init; }

    /// <summary>Overall portfolio budget cap.</summary>
    public required double OverallBudget { get; init; }

    /// <summary>Description of the portfolio.</summary>
    public string PortfolioDescription { get; init; }

    /// <summary>Name of the portfolio.</summary>
    public string PortfolioName { get; init; } = string.Empty;

    /// <summary>Column name holding each candidate's unique identifier.</summary>
    public string UniqueField { get; init; } = "Id";

    /// <summary>Column name for cost in the input data table.</summary>
    public string CostField { get; init; } = "Cost";

    /// <summary>Column name for benefit in the input data table.</summary>
    public string BenefitField { get; init; } = "Benefit";

    /// <summary>Column name for prioritization score in the input data table.</summary>
    public string PrioritizationField { get; init; } = "Prioritization";

    /// <summary>Column name for the funding-category tag (BudgetCode).</summary>
    public string FundingCategoryField { get; init; } = "BudgetCode";

    /// <summary>Units label for benefit values; empty means not displayed.</summary>
    public string BenefitUnits { get; init; } = string.Empty;

    /// <summary>Units label for cost values; empty means not displayed.</summary>
    public string CostUnits { get; init; } = string.Empty;

    /// <summary>Optimization strategy. Default: CostBenefit.</summary>
    public PortfolioStrategy Strategy { get; init; } = PortfolioStrategy.CostBenefit;

    /// <summary>
    /// Budget limits for the three cost silos.
    /// </summary>
    public IReadOnlyList<double> SiloBudgets { get; init; } = new double[3];

    /// <summary>
    /// Optional per-category budget constraints.
    /// Empty when no category constraints are active.
    /// </summary>
    public IReadOnlyList<FundingPercent> FundingPercents { get; init; } = [];
}

// ─── Input / Output rows ──────────────────────────────────────────────────────

/// <summary>
/// A single row from the input data table, representing one portfolio candidate.
/// </summary>
public sealed record PortfolioInputRow(
    string ItemId,
    double Cost,
    double Benefit,
    double Prioritization,
    string BudgetCode);

/// <summary>
/// A single row in the portfolio output, containing the selection
/// decisions and running totals set by the optimization algorithm.
/// </summary>
public sealed record PortfolioOutputRow(
    string ItemId,
    double Cost,
    double Benefit,
    string BudgetCode,
    int InPortfolioSort,
    int PortfolioSort,
    double CumCost,
    double CumBenefit,
    int ActSort);

// ─── Result ──────────────────────────────────────────────────────────────────

/// <summary>
/// Summary statistics for a completed portfolio optimization run.
/// </summary>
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

/// <summary>
/// The complete result of a portfolio engine run: the output rows
/// plus the summary report.
/// </summary>
public sealed record PortfolioResult(
    IReadOnlyList<PortfolioOutputRow> Rows,
    PortfolioReport Report);

// ─── Task execution I/O ──────────────────────────────────────────────────────

/// <summary>
/// Outputs produced by a portfolio task run: the completed result and
/// the output DataTable.
/// </summary>
public sealed record PortfolioTaskOutput(
    PortfolioResult Result,
    DataTable Output);
