using System.Data;
using Emds.Core.Domain;

namespace Emds.AddIn.ViewModels.Hotlinks;

/// <summary>
/// The portfolio result viewer's state: which field says an item is funded (1) or not (0), and
/// the ranked view — the items the portfolio ordered, by their portfolio rank.
/// </summary>
public sealed class PortfolioHotlinkViewModel : HotlinkViewModelBase
{
    // The portfolio engine's output columns: a projected name with a per-run prefix
    // ("pf0__in_portfolio"), or the engine's own name.
    private static readonly string[] InPortfolioSuffixes = ["in_portfolio", "InPortfolioSort"];
    private static readonly string[] RankSuffixes = ["portfolio_sort", "PortfolioSort", "act_sort", "ActSort"];

    public PortfolioHotlinkViewModel(Result result, string? taskName, DataTable resultTable, ResultMetadataDto? metadata)
        : base(result, taskName, resultTable, metadata)
    {
        InPortfolioField = FindColumn(resultTable, InPortfolioSuffixes) ?? "in_portfolio";
        RankField = FindColumn(resultTable, RankSuffixes);
        RankedView = BuildRankedView(resultTable, RankField);
    }

    /// <summary>The 0/1 field the map colours by (the name the engine writes when the table lacks it).</summary>
    public string InPortfolioField { get; }

    /// <summary>The portfolio rank field, or null when the table has none.</summary>
    public string? RankField { get; }

    /// <summary>
    /// Ranked items in rank order (rows without a rank left out); the whole table in its own order
    /// when there is no rank field.
    /// </summary>
    public DataView RankedView { get; }

    /// <summary>The first column whose name ends with one of the suffixes (ignoring case), tried in suffix order.</summary>
    internal static string? FindColumn(DataTable table, IEnumerable<string> suffixes)
    {
        foreach (var suffix in suffixes)
        {
            foreach (DataColumn column in table.Columns)
            {
                if (column.ColumnName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return column.ColumnName;
            }
        }
        return null;
    }

    internal static DataView BuildRankedView(DataTable table, string? rankField)
    {
        var view = new DataView(table);
        if (rankField is null) return view;
        var escaped = "[" + rankField.Replace("\\", "\\\\").Replace("]", "\\]") + "]";
        view.RowFilter = escaped + " IS NOT NULL";
        view.Sort = escaped + " ASC";
        return view;
    }
}
