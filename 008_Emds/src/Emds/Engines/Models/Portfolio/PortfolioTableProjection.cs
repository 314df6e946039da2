/*
 * Turns a user DataTable into portfolio input rows, and later joins portfolio results back onto a
 * copy of that table. Each field is resolved by name ignoring case, trying the user's chosen field
 * first and then a canonical name. ReadRows and JoinOutput build item keys with the same Key
 * conversion, so a row's id read in matches the id it is joined on. UniqueColumn returns the id
 * column that JoinOutput needs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Emds.Engines.Models.Portfolio;

/// <summary>Materializes user data fields into canonical portfolio inputs and joins results back by unique row.</summary>
public static class PortfolioTableProjection
{
    /// <summary>
    /// Used by JoinOutput when the prefix is null or empty.
    /// </summary>
    public const string DefaultOutputPrefix = "pf0__";
    private const string CanonicalItem = "ItemId";
    private const string CanonicalCost = "Cost";
    private const string CanonicalBenefit = "Benefit";
    private const string CanonicalPrioritization = "Prioritization";
    private const string CanonicalBudgetCode = "BudgetCode";

    public static IReadOnlyList<PortfolioInputRow> ReadRows(DataTable input, PortfolioParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(parameters);
        // The unique, cost and benefit fields are required; if neither the chosen nor the
        // canonical name exists, Required throws.
        string unique = Required(input, parameters.UniqueField, CanonicalItem, "unique");
        string cost = Required(input, parameters.CostField, CanonicalCost, "cost");
        string benefit = Required(input, parameters.BenefitField, CanonicalBenefit, "benefit");
        // Optional fields: a missing priority column gives 0 for every row, and a missing budget
        // column or a null budget cell gives "B1".
        string? priority = Resolve(input, parameters.PrioritizationField) ?? Resolve(input, CanonicalPrioritization);
        string? budget = Resolve(input, parameters.FundingCategoryField) ?? Resolve(input, CanonicalBudgetCode);

        var output = new List<PortfolioInputRow>(input.Rows.Count);
        foreach (DataRow row in input.Rows)
        {
            output.Add(new PortfolioInputRow(
                Key(row[unique]),
                Number(row[cost]),
                Number(row[benefit]),
                priority is null ? 0 : Number(row[priority]),
                budget is null || row.IsNull(budget) ? "B1" : Key(row[budget])));
        }
        return output;
    }

    public static string? UniqueColumn(DataTable input, PortfolioParameters parameters)
        => Resolve(input, parameters.UniqueField) ?? Resolve(input, CanonicalItem);

    public static DataTable JoinOutput(
        DataTable input,
        IReadOnlyList<PortfolioOutputRow> output,
        string? uniqueColumn,
        string prefix)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        string safePrefix = string.IsNullOrEmpty(prefix) ? DefaultOutputPrefix : prefix;
        // The result columns are added to a copy, so the caller's input table keeps its schema.
        DataTable result = input.Copy();
        result.TableName = "PortfolioResult";
        // Rows with no matching output keep DBNull in these five columns.
        result.Columns.Add(safePrefix + "in_portfolio", typeof(int));
        result.Columns.Add(safePrefix + "portfolio_sort", typeof(int));
        result.Columns.Add(safePrefix + "act_sort", typeof(int));
        result.Columns.Add(safePrefix + "cum_cost", typeof(double));
        result.Columns.Add(safePrefix + "cum_benefit", typeof(double));

        // Empty ids are skipped, and when an id repeats the last row wins.
        var lookup = new Dictionary<string, PortfolioOutputRow>(StringComparer.Ordinal);
        foreach (PortfolioOutputRow row in output)
            if (!string.IsNullOrEmpty(row.ItemId))
                lookup[row.ItemId] = row;

        // If no id column can be found, the copy comes back with its result columns empty.
        string? key = uniqueColumn is null ? null : Resolve(result, uniqueColumn);
        if (key is null)
            return result;

        foreach (DataRow row in result.Rows)
        {
            // Ids are compared ordinally, so "A1" and "a1" do not match, even though column names
            // are matched ignoring case.
            if (row.IsNull(key) || !lookup.TryGetValue(Key(row[key]), out PortfolioOutputRow? match))
                continue;
            row[safePrefix + "in_portfolio"] = match.InPortfolioSort;
            row[safePrefix + "portfolio_sort"] = match.PortfolioSort;
            row[safePrefix + "act_sort"] = match.ActSort;
            row[safePrefix + "cum_cost"] = match.CumCost;
            row[safePrefix + "cum_benefit"] = match.CumBenefit;
        }
        return result;
    }

    /// <summary>
    /// Only the wanted name is trimmed: " cost " finds a column named "Cost", but a column named
    /// "Cost " is not found.
    /// </summary>
    public static string? Resolve(DataTable table, string? wanted)
    {
        if (string.IsNullOrWhiteSpace(wanted))
            return null;
        foreach (DataColumn column in table.Columns)
            if (string.Equals(column.ColumnName, wanted.Trim(), StringComparison.OrdinalIgnoreCase))
                return column.ColumnName;
        return null;
    }

    /// <summary>
    /// The error names the chosen field and lists every available column to help correct a wrong
    /// field choice.
    /// </summary>
    private static string Required(DataTable table, string? chosen, string canonical, string role)
    {
        string? actual = Resolve(table, chosen);
        actual ??= Resolve(table, canonical);
        if (actual is null)
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                "Portfolio {0} field '{1}' is not present in the input data. Available columns: {2}",
                role, chosen, string.Join(", ", table.Columns.Cast<DataColumn>().Select(column => column.ColumnName))));
        return actual;
    }

    /// <summary>
    /// Null and DBNull give an empty string; other values are formatted with the invariant culture,
    /// so 1.5 becomes "1.5".
    /// </summary>
    private static string Key(object? value) =>
        value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Unusable values become 0 rather than throwing. Strings are parsed with the invariant culture
    /// and NumberStyles.Float, so "1e3" gives 1000, while "1,5" and "1,000" both give 0.
    /// Conversions that fail, and values that are not IConvertible, also give 0.
    /// </summary>
    private static double Number(object? value)
    {
        if (value is null or DBNull)
            return 0d;
        if (value is string text)
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0d;
        if (value is IConvertible convertible)
        {
            try { return convertible.ToDouble(CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return 0d; }
        }
        return 0d;
    }
}
