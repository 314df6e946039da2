/*
 * Turns a DataTable into a text-search filter expression, labelled scores for a chart and a
 * minimum, mean and maximum for each column. SearchFilter quotes column names through
 * ColumnExpression. ChartRows and Summaries both use TryNumber, which reads a value as a finite,
 * culture-invariant double and skips it otherwise.
 */
namespace Emds.AddIn.Presentation;

using System.Data;
using System.Globalization;

/// <summary>Builds safe DataView expressions, chart rows and numeric column summaries.</summary>
internal static class CdpViewerData
{
    internal sealed record ChartRow(string Label, double Score);

    internal sealed record NumericSummary(
        string Column,
        int Count,
        double Minimum,
        double Mean,
        double Maximum);

    /// <summary>
    /// Backslashes are escaped before the bracket, so the backslash added for "]" is not doubled
    /// again; "a]b" becomes "[a\]b]".
    /// </summary>
    internal static string ColumnExpression(string name)
        => "[" + name.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("]", "\\]", StringComparison.Ordinal) + "]";

    internal static string SearchFilter(DataTable table, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        // Quotes are doubled and wildcard and bracket characters are bracketed so LIKE matches
        // them literally; "50%" becomes "50[%]".
        var literal = string.Concat(text.Trim().Select(c => c switch
        {
            '\'' => "''",
            '[' => "[[]",
            ']' => "[]]",
            '%' => "[%]",
            '*' => "[*]",
            _ => c.ToString(),
        }));
        // If no column qualifies, Join yields an empty string, the same result as blank text.
        return string.Join(" OR ", table.Columns.Cast<DataColumn>()
            .Where(c => c.ColumnName != "WKT" && c.DataType != typeof(byte[]))
            .Select(c =>
                $"Convert({ColumnExpression(c.ColumnName)}, 'System.String') LIKE '%{literal}%'"));
    }

    internal static IReadOnlyList<ChartRow> ChartRows(
        IEnumerable<DataRowView> rows, string? scoreColumn, string? displayColumn, string? keyColumn, int limit)
    {
        var result = new List<ChartRow>();
        foreach (var row in rows)
        {
            // Only added rows count toward the limit, so skipped rows do not use it up; a limit of
            // zero or less returns an empty list.
            if (result.Count >= limit)
                break;
            if (scoreColumn is null || !row.Row.Table!.Columns.Contains(scoreColumn))
                continue;
            if (!TryNumber(row[scoreColumn], out var score))
                continue;
            // The display column is used when it is set and present, and the key column otherwise;
            // if neither exists, the label is empty.
            var column = !string.IsNullOrWhiteSpace(displayColumn)
                && row.Row.Table!.Columns.Contains(displayColumn)
                    ? displayColumn
                    : keyColumn;
            var label = column is not null && row.Row.Table!.Columns.Contains(column)
                ? Convert.ToString(row[column], CultureInfo.CurrentCulture) ?? ""
                : "";
            result.Add(new ChartRow(label, score));
        }

        return result;
    }

    internal static IReadOnlyList<NumericSummary> Summaries(DataTable table)
    {
        var result = new List<NumericSummary>();
        foreach (DataColumn column in table.Columns)
        {
            if (column.ColumnName == "WKT"
                || column.DataType == typeof(bool)
                || column.DataType == typeof(DateTime))
                continue;
            // Cells that do not parse are dropped one by one, so a text column with some numeric
            // strings is summarised over those values alone, and Count reflects only them.
            var values = table.Rows.Cast<DataRow>()
                .Select(row => row[column])
                .Select(value => TryNumber(value, out var number)
                    ? (double?)number
                    : null)
                .Where(value => value is not null)
                .Select(value => value!.Value)
                .ToArray();
            if (values.Length == 0)
                continue;
            result.Add(new NumericSummary(
                column.ColumnName,
                values.Length,
                values.Min(),
                values.Average(),
                values.Max()));
        }

        return result;
    }

    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point and an exponent but not thousands
    /// separators, and IsFinite rejects NaN and infinities.
    /// </summary>
    private static bool TryNumber(object? value, out double number)
        => double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            && double.IsFinite(number);
}
