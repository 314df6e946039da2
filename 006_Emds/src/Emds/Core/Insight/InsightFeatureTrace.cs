/*
 * Turns one result row into a trace dictionary keyed by topic id: each id's mapped column is read
 * as a double, or recorded as null and listed under no_data when the column is absent, the cell is
 * null or DBNull, conversion fails, or InsightTruthValues.IsNoData flags the number.
 */
using System.Data;
using System.Globalization;

namespace Emds.Core.Insight;

public static class InsightFeatureTrace
{
    public static Dictionary<string, object?> FromResultRow(
        DataRow row,
        IReadOnlyDictionary<string, string> topicColumns)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(topicColumns);
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        var resolved = new Dictionary<string, object?>(StringComparer.Ordinal);
        var noData = new List<object?>();
        // Case-insensitive key order fixes the order of the no_data list; for example, keys "b"
        // and "A" are visited as A, then b.
        foreach (var (id, column) in topicColumns.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Entries with a blank id or column are dropped entirely and appear in none of the
            // output collections.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(column)) continue;
            if (!row.Table.Columns.Contains(column))
            {
                noData.Add(id);
                values[id] = null;
                continue;
            }
            // Recorded as soon as the column exists, before its value is checked, so
            // applied_inputs counts columns that were found even when their cell yields no data.
            resolved[id] = column;
            var value = row[column];
            if (value is null or DBNull)
            {
                noData.Add(id);
                values[id] = null;
                continue;
            }
            try
            {
                var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (InsightTruthValues.IsNoData(number))
                {
                    noData.Add(id);
                    values[id] = null;
                }
                else values[id] = number;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                noData.Add(id);
                values[id] = null;
            }
        }
        return new Dictionary<string, object?>
        {
            ["node_values"] = values,
            ["no_data"] = noData,
            ["ignored_nodes"] = new List<object?>(),
            ["unresolved_variables"] = new List<object?>(),
            ["applied_inputs"] = (long)resolved.Count,
            ["resolved_inputs"] = resolved
        };
    }
}
