using System.Globalization;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.Provenance;

namespace Emds.AddIn.Services;

/// <summary>Field rules of a difference comparison between two result tables.</summary>
public static class DifferenceComparisonService
{
    private static readonly HashSet<Type> NumericTypes =
    [
        typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
        typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
    ];

    /// <summary>The table's numeric columns, in column order.</summary>
    public static IReadOnlyList<string> GetNumericFields(DataTable table) =>
        table.Columns.Cast<DataColumn>()
            .Where(column => NumericTypes.Contains(column.DataType))
            .Select(column => column.ColumnName)
            .ToList();

    /// <summary>Name of the key column that matches rows across the two tables.</summary>
    public const string KeyField = "OBJECTID";

    /// <summary>Name of the result column holding scenario minus baseline.</summary>
    public const string DifferenceColumn = "Difference";

    /// <summary>
    /// One row per feature: the key, the baseline value, the scenario value and scenario minus
    /// baseline. Rows are matched on OBJECTID when both tables have it, otherwise by position (with
    /// a warning). A row missing on one side, or a value that is not a number, leaves the
    /// difference empty and is counted in a warning. The provenance of the two runs is compared
    /// when both sides carry it.
    /// </summary>
    public static DifferenceComparisonResult Compare(DifferenceSelection baseline, DifferenceSelection scenario)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(scenario);
        var baselineColumn = FindColumn(baseline.Table, baseline.FieldName);
        var scenarioColumn = FindColumn(scenario.Table, scenario.FieldName);
        var warnings = new List<string>();

        var baselineKey = FindColumn(baseline.Table, KeyField, required: false);
        var scenarioKey = FindColumn(scenario.Table, KeyField, required: false);
        var byKey = baselineKey is not null && scenarioKey is not null;
        if (!byKey)
        {
            warnings.Add(Resources.ResourceString("DifferenceComparisonMatchedByPosition"));
        }

        var baselineName = Resources.Format("DifferenceComparisonValueColumnFormat", baseline.SourceName, baselineColumn.ColumnName);
        var scenarioName = Resources.Format("DifferenceComparisonValueColumnFormat", scenario.SourceName, scenarioColumn.ColumnName);
        if (string.Equals(baselineName, scenarioName, StringComparison.OrdinalIgnoreCase))
        {
            scenarioName += " (2)";
        }

        var table = new DataTable("Differences");
        var keyColumn = table.Columns.Add(byKey ? KeyField : "Row", typeof(string));
        table.Columns.Add(baselineName, typeof(double));
        table.Columns.Add(scenarioName, typeof(double));
        table.Columns.Add(DifferenceColumn, typeof(double));

        // Ordered keys: baseline order first, then keys only the scenario has.
        var baselineRows = Index(baseline.Table, baselineKey);
        var scenarioRows = Index(scenario.Table, scenarioKey);
        var keys = baselineRows.Keys.Concat(scenarioRows.Keys.Where(k => !baselineRows.ContainsKey(k))).ToList();
        int missing = 0, notNumeric = 0;
        foreach (var key in keys)
        {
            var left = baselineRows.TryGetValue(key, out var leftRow) ? Number(leftRow[baselineColumn]) : null;
            var right = scenarioRows.TryGetValue(key, out var rightRow) ? Number(rightRow[scenarioColumn]) : null;
            if (leftRow is null || rightRow is null) missing++;
            else if (left is null || right is null) notNumeric++;

            var row = table.NewRow();
            row[keyColumn] = key;
            row[1] = left is { } l ? l : DBNull.Value;
            row[2] = right is { } r ? r : DBNull.Value;
            row[3] = left is { } a && right is { } b ? b - a : DBNull.Value;
            table.Rows.Add(row);
        }

        if (missing > 0)
        {
            warnings.Add(Resources.Format("DifferenceComparisonUnmatchedRowsFormat", missing));
        }

        if (notNumeric > 0)
        {
            warnings.Add(Resources.Format("DifferenceComparisonEmptyValuesFormat", notNumeric));
        }

        if (ReferenceEquals(baseline.Table, scenario.Table) && baselineColumn == scenarioColumn)
        {
            warnings.Add(Resources.ResourceString("DifferenceComparisonSameField"));
        }

        var provenance = baseline.Provenance is not null && scenario.Provenance is not null
            ? ProvenanceComparisonService.Compare(baseline.Provenance, scenario.Provenance)
            : null;
        return new DifferenceComparisonResult(table, new[] { DifferenceColumn }, warnings, provenance);
    }

    private static DataColumn FindColumn(DataTable table, string name) =>
        FindColumn(table, name, required: true)!;

    private static DataColumn? FindColumn(DataTable table, string name, bool required)
    {
        var column = table.Columns.Cast<DataColumn>()
            .FirstOrDefault(c => string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase));
        if (column is null && required)
        {
            throw new ArgumentException(Resources.Format("DifferenceComparisonFieldMissingFormat", name, table.TableName));
        }

        return column;
    }

    /// <summary>Rows by key text, or by 1-based position without a key. A repeated key keeps its first row.</summary>
    private static Dictionary<string, DataRow> Index(DataTable table, DataColumn? key)
    {
        var rows = new Dictionary<string, DataRow>(StringComparer.Ordinal);
        var position = 0;
        foreach (DataRow row in table.Rows)
        {
            position++;
            var text = key is null
                ? position.ToString(CultureInfo.InvariantCulture)
                : Convert.ToString(row[key], CultureInfo.InvariantCulture) ?? string.Empty;
            rows.TryAdd(text, row);
        }

        return rows;
    }

    private static double? Number(object value) =>
        value is null or DBNull ? null
        : value is string text
            ? double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null
            : value is IConvertible ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : null;
}
