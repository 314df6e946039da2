using System.Data;
using System.Drawing;
using System.Globalization;
using Emds.Core.Domain;

namespace Emds.AddIn.ViewModels.Hotlinks;

/// <summary>
/// One conclusion of a ZALLEVEX result and how many rows reached it.
/// </summary>
public sealed record ZallevexConclusionRow(string Conclusion, int Count, double Percent);

/// <summary>
/// The ZALLEVEX result viewer's state: the conclusion field, the count of rows per conclusion,
/// and one map colour per conclusion.
/// </summary>
public sealed class ZallevexHotlinkViewModel : HotlinkViewModelBase
{
    /// <summary>The column the ZALLEVEX engine writes its conclusion into unless the rule base names another.</summary>
    public const string DefaultResultField = "Conclusion";

    // Qualitative palette, one colour per conclusion in order of first appearance.
    private static readonly Color[] Palette =
    [
        Color.FromArgb(200, 31, 119, 180), Color.FromArgb(200, 255, 127, 14), Color.FromArgb(200, 44, 160, 44),
        Color.FromArgb(200, 214, 39, 40), Color.FromArgb(200, 148, 103, 189), Color.FromArgb(200, 140, 86, 75),
        Color.FromArgb(200, 227, 119, 194), Color.FromArgb(200, 127, 127, 127), Color.FromArgb(200, 188, 189, 34),
        Color.FromArgb(200, 23, 190, 207),
    ];

    public ZallevexHotlinkViewModel(Result result, string? taskName, DataTable resultTable, ResultMetadataDto? metadata)
        : base(result, taskName, resultTable, metadata)
    {
        // The stored score field is the conclusion only when it is text (older runs stored their first number column).
        var primary = ResolveColumn(Metadata.PrimaryScoreField);
        ResultField = (primary is not null && resultTable.Columns[primary]!.DataType == typeof(string) ? primary : null)
            ?? ResolveColumn(DefaultResultField) ?? DefaultResultField;
        ConclusionRows = BuildConclusionRows(resultTable, ResultField);
        CategoryColorMap = BuildColorMap(resultTable, ResultField);
    }

    /// <summary>The conclusion column.</summary>
    public string ResultField { get; }

    /// <summary>Each conclusion with its row count and share, most frequent first.</summary>
    public IReadOnlyList<ZallevexConclusionRow> ConclusionRows { get; }

    /// <summary>Map colour per conclusion value (keyed by the cell value itself).</summary>
    public IReadOnlyDictionary<object, Color> CategoryColorMap { get; }

    internal static IReadOnlyList<ZallevexConclusionRow> BuildConclusionRows(DataTable table, string field)
    {
        if (!table.Columns.Contains(field) || table.Rows.Count == 0) return [];
        var total = table.Rows.Count;
        return table.Rows.Cast<DataRow>()
            .Where(r => r.RowState != DataRowState.Deleted)
            .GroupBy(r => Label(r[field]))
            .Select(g => new ZallevexConclusionRow(g.Key, g.Count(), Math.Round(100.0 * g.Count() / total, 2)))
            .OrderByDescending(r => r.Count).ThenBy(r => r.Conclusion, StringComparer.CurrentCulture)
            .ToList();
    }

    internal static IReadOnlyDictionary<object, Color> BuildColorMap(DataTable table, string field)
    {
        var map = new Dictionary<object, Color>();
        if (!table.Columns.Contains(field)) return map;
        foreach (DataRow row in table.Rows)
        {
            if (row.RowState == DataRowState.Deleted || row[field] is null or DBNull) continue;
            if (!map.ContainsKey(row[field]))
                map[row[field]] = Palette[map.Count % Palette.Length];
        }
        return map;
    }

    private static string Label(object? value) => value is null or DBNull
        ? Properties.Resources.ResourceString("ZallevexViewerNoConclusion")
        : Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
}
