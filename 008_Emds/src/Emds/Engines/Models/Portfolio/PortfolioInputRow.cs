namespace Emds.Engines.Models.Portfolio;

/// <param name="ItemId">Unique identifier string.</param>
/// <param name="Cost">Cost value.</param>
/// <param name="Benefit">Benefit value.</param>
/// <param name="Prioritization">Prioritization score.</param>
/// <param name="BudgetCode">Budget code.</param>
public sealed record PortfolioInputRow(
    string ItemId,
    double Cost,
    double Benefit,
    double Prioritization,
    string BudgetCode);
