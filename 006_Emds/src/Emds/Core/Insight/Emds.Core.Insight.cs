/*
 * Turns column descriptions and row values into a dictionary-shaped summary: per-field statistics,
 * names of omitted fields, a few sample rows and an optional selected row. FromDataTable maps each
 * DataColumn's CLR type to a type tag and passes the columns and row arrays to Build. Build drops
 * geometry columns, puts requested fields first and sorts the rest by name, then keeps up to
 * MaximumFields of them. Each kept field is summarised by Field according to its tag, and row
 * cells are rendered by Scalar, which clips long text through Clip.
 */
using System.Collections;
using System.Data;

namespace Emds.Core.Insight;

public sealed record DataSummaryColumn(string Name, string Type);

/// <summary>
/// Limits used by Build: fields kept, rows sampled, characters before clipping, top-value entries
/// per text field, and the ceiling on reported distinct counts.
/// </summary>
public sealed record DataSummaryOptions
{
    public int MaximumFields { get; init; } = 120;
    public int MaximumSampleRows { get; init; } = 20;
    public int MaximumTextChars { get; init; } = 80;
    public int TopValues { get; init; } = 5;
    public int DistinctCap { get; init; } = 1000;
}

/// <summary>
/// Emds-owned factual data description.
/// </summary>
public static class InsightDataSummary
{
    public const string Schema = "emds.data_summary/v1";
    /// <summary>
    /// Columns whose names match these, ignoring case, are excluded even when their declared type
    /// is not "geometry".
    /// </summary>
    private static readonly HashSet<string> GeometryNames = new(StringComparer.OrdinalIgnoreCase)
    { "wkt", "shape", "geometry", "geom", "the_geom" };

    public static Dictionary<string, object?> Build(
        IReadOnlyList<DataSummaryColumn> columns,
        IReadOnlyList<IReadOnlyList<object?>> rows,
        IReadOnlyList<string>? expectedFields = null, int? selectedIndex = null,
        DataSummaryOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(rows);
        options ??= new DataSummaryOptions();
        // Each column keeps its original position so that row cells can still be read by index
        // after reordering.
        var usable = columns.Select((column, index) => (column, index))
            .Where(item => !string.Equals(item.column.Type, "geometry", StringComparison.OrdinalIgnoreCase) &&
                           !GeometryNames.Contains(item.column.Name)).ToList();
        var ordered = Order(usable, expectedFields);
        var includedList = ordered.Take(options.MaximumFields).ToList();
        // Columns past MaximumFields get no statistics and appear only by name here.
        var omitted = ordered.Skip(options.MaximumFields).Select(item => (object?)item.Column.Name).ToList();
        // A row shorter than a column's index yields null for that column, which Field counts as a
        // null.
        var fields = includedList.Select(item => Field(item.Column,
            rows.Select(row => item.Index < row.Count ? row[item.Index] : null).ToList(), options)).Cast<object?>().ToList();
        var sampleRows = rows.Take(options.MaximumSampleRows).Select(row => RowObject(includedList, row, options)).Cast<object?>().ToList();
        // The selected row uses every ordered column, including those omitted from fields; a
        // negative or out-of-range index gives null.
        object? selectedRow = selectedIndex is >= 0 and var selected && selected < rows.Count
            ? RowObject(ordered, rows[selected], options) : null;
        return new Dictionary<string, object?>
        {
            ["schema"] = Schema, ["row_count"] = (long)rows.Count, ["fields"] = fields,
            ["omitted_fields"] = omitted, ["sample_rows"] = sampleRows, ["selected_row"] = selectedRow
        };
    }

    public static Dictionary<string, object?> FromDataTable(
        DataTable table, IReadOnlyList<string>? expectedFields = null,
        int? selectedIndex = null, DataSummaryOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        var columns = table.Columns.Cast<DataColumn>().Select(column => new DataSummaryColumn(column.ColumnName, TypeOf(column.DataType))).ToList();
        // ItemArray holds DBNull for empty cells, which Field and Scalar treat like null.
        var rows = table.Rows.Cast<DataRow>().Select(row => (IReadOnlyList<object?>)row.ItemArray).ToList();
        return Build(columns, rows, expectedFields, selectedIndex, options);
    }

    /// <summary>
    /// Only the listed CLR types get a known tag; ulong, for example, falls through to "other".
    /// </summary>
    private static string TypeOf(Type type)
    {
        if (type == typeof(string)) return "text";
        if (type == typeof(bool)) return "bool";
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return "date";
        if (type == typeof(double) || type == typeof(float) || type == typeof(decimal) ||
            type == typeof(int) || type == typeof(long) || type == typeof(short) ||
            type == typeof(byte) || type == typeof(sbyte) || type == typeof(uint) || type == typeof(ushort)) return "number";
        return "other";
    }

    /// <summary>
    /// Each expected name takes the first unused usable column that matches it ignoring case, so a
    /// repeated name can claim a second column that differs only in case; names with no match are
    /// skipped. The remaining columns are sorted by lowercased name, with exact-case ordinal order
    /// breaking ties: "b", "B", "a" become "a", "B", "b".
    /// </summary>
    private static List<(DataSummaryColumn Column, int Index)> Order(List<(DataSummaryColumn Column, int Index)> usable, IReadOnlyList<string>? expected)
    {
        var ordered = new List<(DataSummaryColumn, int)>(); var taken = new HashSet<int>();
        foreach (var name in expected ?? Array.Empty<string>())
        {
            var match = usable.FirstOrDefault(item => string.Equals(item.Column.Name, name, StringComparison.OrdinalIgnoreCase) && !taken.Contains(item.Index));
            // A failed FirstOrDefault returns the default tuple, whose Column is null.
            if (match.Column != null) { ordered.Add(match); taken.Add(match.Index); }
        }
        var rest = usable.Where(item => !taken.Contains(item.Index))
            .OrderBy(item => item.Column.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .ThenBy(item => item.Column.Name, StringComparer.Ordinal);
        return [.. ordered, .. rest];
    }

    private static Dictionary<string, object?> Field(DataSummaryColumn column, List<object?> values, DataSummaryOptions options)
    {
        // Declared types outside the four known tags are reported as "other".
        var kind = new[] { "number", "text", "date", "bool" }.Contains(column.Type.ToLowerInvariant()) ? column.Type.ToLowerInvariant() : "other";
        var present = values.Where(value => value is not null and not DBNull).ToList();
        var result = new Dictionary<string, object?>
        {
            ["name"] = column.Name, ["type"] = kind, ["count"] = (long)present.Count,
            ["nulls"] = (long)(values.Count - present.Count)
        };
        if (kind == "number")
        {
            // Values that are not numeric CLR types, such as strings, are dropped here, so they
            // count neither as nulls nor as no_data. For [3, null, "x", 5] with no no-data value:
            // count 3, nulls 1, mean 4, no_data 0.
            var numbers = present.Select(AsDouble).Where(value => value.HasValue).Select(value => value!.Value).ToList();
            var data = numbers.Where(value => !InsightTruthValues.IsNoData(value)).ToList();
            Distinct(result, data.Select(value => (object?)value).ToList(), options);
            result["min"] = data.Count > 0 ? InsightEvidencePack.Round6(data.Min()) : null;
            result["max"] = data.Count > 0 ? InsightEvidencePack.Round6(data.Max()) : null;
            result["mean"] = data.Count > 0 ? InsightEvidencePack.Round6(data.Sum() / data.Count) : null;
            result["no_data"] = (long)(numbers.Count - data.Count);
        }
        else if (kind == "text")
        {
            // Distinct and top_values work on the full text; only the reported values are clipped.
            var texts = present.Select(value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).ToList();
            Distinct(result, texts.Cast<object?>().ToList(), options);
            // Ties in frequency are ordered by ordinal value, so the top list is stable for the
            // same input.
            result["top_values"] = texts.GroupBy(text => text, StringComparer.Ordinal)
                .Select(group => (Value: group.Key, Count: group.Count()))
                .OrderByDescending(item => item.Count).ThenBy(item => item.Value, StringComparer.Ordinal)
                .Take(options.TopValues).Select(item => (object?)new Dictionary<string, object?> { ["value"] = Clip(item.Value, options), ["count"] = (long)item.Count }).ToList();
        }
        else Distinct(result, present.Select(value => Text(value, options)).ToList<object?>(), options);
        return result;
    }

    private static void Distinct(Dictionary<string, object?> field, List<object?> values, DataSummaryOptions options)
    {
        // The full distinct count is computed and then capped: 1500 distinct values with a cap of
        // 1000 give distinct 1000 and distinct_capped true.
        var count = values.Distinct().Count();
        field["distinct"] = (long)Math.Min(count, options.DistinctCap);
        field["distinct_capped"] = count > options.DistinctCap;
    }

    private static Dictionary<string, object?> RowObject(IEnumerable<(DataSummaryColumn Column, int Index)> fields, IReadOnlyList<object?> row, DataSummaryOptions options)
    {
        var result = new Dictionary<string, object?>();
        foreach (var item in fields)
        {
            var column = item.Column; var index = item.Index;
            // Columns with the same name write to the same key, so the later one wins.
            result[column.Name] = Scalar(column, index < row.Count ? row[index] : null, options);
        }
        return result;
    }

    private static object? Scalar(DataSummaryColumn column, object? value, DataSummaryOptions options)
    {
        if (value is null or DBNull) return null;
        switch (column.Type.ToLowerInvariant())
        {
            case "number":
                var number = AsDouble(value);
                if (number is null || InsightTruthValues.IsNoData(number.Value)) return null;
                // Fractional types are rounded to six places and integer types are returned as
                // long.
                return value is double || value is float || value is decimal ? InsightEvidencePack.Round6(number.Value) : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
            // A bool column holding a non-bool value falls back to its text form.
            case "bool": return value is bool flag ? flag : Text(value, options);
            default: return Text(value, options);
        }
    }

    /// <summary>
    /// Numeric strings are not parsed and bools are not treated as numbers; both give null.
    /// </summary>
    private static double? AsDouble(object? value) => value switch
    {
        null or bool => null,
        double number => number,
        float number => number,
        decimal number => (double)number,
        sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture),
        _ => null
    };

    private static string Text(object? value, DataSummaryOptions options)
    {
        // Dates are written to whole seconds with no fraction, and a DateTimeOffset loses its
        // offset.
        var text = value switch
        {
            DateTime date => date.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            DateTimeOffset date => date.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            bool flag => flag ? "true" : "false",
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
        };
        return Clip(text, options);
    }

    /// <summary>
    /// Longer text is cut to MaximumTextChars minus one characters plus an ellipsis, so the result
    /// is exactly the limit: with 80, a 100-character string becomes 79 characters and "…".
    /// </summary>
    public static string Clip(string value, DataSummaryOptions options)
        => value.Length <= options.MaximumTextChars ? value : value[..(options.MaximumTextChars - 1)] + "…";
}

public sealed record InsightHierarchyNode(string Name, string? Parent, bool IsRoot);
