namespace Emds.Engines.Models.Portfolio;

/// <param name="ItemId">Input row's identifier.</param>
/// <param name="Cost">Cost value.</param>
/// <param name="Benefit">Benefit value.</param>
/// <param name="BudgetCode">Budget code.</param>
/// <param name="CumCost">Cumulative cost as rows are added to portfolio.</param>
/// <param name="CumBenefit">Cumulative benefit as rows are added to portfolio.</param>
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
