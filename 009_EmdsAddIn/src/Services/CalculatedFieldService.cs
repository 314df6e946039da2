/*
 * Computes a new column from a DataTable expression and merges it into a viewer table by OBJECTID.
 * Evaluate validates the name, expression and OBJECTID column, then evaluates the expression on a
 * copy of the source, so the caller's table never gains the temporary column. It checks every
 * value and returns a table holding only OBJECTID and the result. ApplyToViewer adds the named
 * column to a target table only after confirming that each target OBJECTID has a computed value.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Emds.AddIn.Services;

/// <summary>
/// Transactional newName = DataTable expression evaluation. A visible result is
/// produced on a copied table first and can be merged back to OBJECTID later.
/// </summary>
internal sealed record CalculatedFieldSpec(
    string Name,
    CalculatedFieldType Type,
    string Expression);

internal static class CalculatedFieldService
{
    /// <summary>
    /// An undefined enum value throws rather than picking a default type.
    /// </summary>
    internal static Type ClrType(CalculatedFieldType type) => type switch
    {
        CalculatedFieldType.Real => typeof(double),
        CalculatedFieldType.Integer => typeof(int),
        CalculatedFieldType.Text => typeof(string),
        CalculatedFieldType.Date => typeof(DateTime),
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    internal static DataTable Evaluate(DataTable source, CalculatedFieldSpec spec)
    {
        // Names must start with a letter and contain at most 64 letters, digits or underscores;
        // for example 'Score_2' passes and '2Score' fails.
        if (!Regex.IsMatch(spec.Name, "^[A-Za-z][A-Za-z0-9_]{0,63}$",
                           RegexOptions.CultureInvariant))
            throw new ArgumentException(Properties.Resources.ResourceString("CdpCalcInvalidName"));
        // Compared ignoring case, so 'score' clashes with an existing 'Score'.
        if (source.Columns.Cast<DataColumn>().Any(c => c.ColumnName.Equals(
                spec.Name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException(Properties.Resources.Format("CdpCalcDuplicateFormat", spec.Name));
        if (string.IsNullOrWhiteSpace(spec.Expression))
            throw new ArgumentException(Properties.Resources.ResourceString("CdpCalcExpressionRequired"));
        if (!source.Columns.Contains("OBJECTID"))
            throw new ArgumentException(Properties.Resources.ResourceString("CdpCalcOidRequired"));

        using var working = source.Copy();
        // Integer fields are computed as double, so fractional or out-of-range results can be
        // caught below rather than converted silently. The random name cannot clash with a source
        // column.
        var expr = new DataColumn("calc_" + Guid.NewGuid().ToString("N"),
            spec.Type == CalculatedFieldType.Integer ? typeof(double) : ClrType(spec.Type));
        working.Columns.Add(expr);
        expr.Expression = spec.Expression;

        var result = new DataTable(spec.Name) { Locale = CultureInfo.InvariantCulture };
        result.Columns.Add("OBJECTID", typeof(long));
        result.Columns.Add(spec.Name, ClrType(spec.Type));
        var keys = new HashSet<long>();
        foreach (DataRow row in working.Rows)
        {
            var oid = Convert.ToInt64(row["OBJECTID"], CultureInfo.InvariantCulture);
            // A repeated OBJECTID throws because the merge keys on it; two rows with OBJECTID 7
            // fail at the second.
            if (!keys.Add(oid)) throw new ArgumentException(
                Properties.Resources.ResourceString("CdpCalcOidRequired"));
            try
            {
                var value = row[expr];
                // Rejects NaN and infinity for any double result, and for Integer fields any
                // fraction or value outside int range. For example, 3.0 passes, while 3.5 and 3e10
                // fail.
                if (value is double number &&
                    (!double.IsFinite(number) || (spec.Type == CalculatedFieldType.Integer &&
                    (number != Math.Truncate(number) || number is < int.MinValue or > int.MaxValue))))
                    throw new ArgumentException(Properties.Resources.ResourceString("CdpCalcInvalidNumber"));
                if (value is string text && text.Length > 4000)
                    throw new ArgumentException(Properties.Resources.ResourceString("CdpCalcTextTooLong"));
                result.Rows.Add(oid, value);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Wraps each row's failure with its OBJECTID so the message names the offending
                // row.
                throw new InvalidOperationException(Properties.Resources.Format(
                    "CdpCalcRowErrorFormat", oid, ex.Message), ex);
            }
        }
        return result;
    }

    internal static void ApplyToViewer(DataTable target, DataTable values, CalculatedFieldSpec spec)
    {
        var map = values.Rows.Cast<DataRow>().ToDictionary(
            r => (long)r["OBJECTID"], r => r[spec.Name]);
        // Every target row must have a value before the column is added, so a mismatch leaves the
        // target unchanged; values with no target row are ignored.
        foreach (DataRow row in target.Rows)
            if (!map.ContainsKey(Convert.ToInt64(row["OBJECTID"])))
                throw new InvalidOperationException(
                    Properties.Resources.ResourceString("CdpCalcRowsChanged"));
        var column = target.Columns.Add(spec.Name, ClrType(spec.Type));
        foreach (DataRow row in target.Rows)
            row[column] = map[Convert.ToInt64(row["OBJECTID"])];
    }
}
