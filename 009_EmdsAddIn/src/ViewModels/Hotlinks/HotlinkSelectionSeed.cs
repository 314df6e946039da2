using System.Data;

namespace Emds.AddIn.ViewModels.Hotlinks;

/// <summary>
/// Where a hotlink window's selection starts: the lowest selected object ID present in the
/// inspected table, with the count of selected IDs present. Null when the layer is not in
/// the map, nothing is selected or no selected ID is present in the table.
/// </summary>
public sealed record HotlinkSeed(int? ObjectId, int SelectedCount, bool LayerInMap);

public static class HotlinkSelectionSeed
{
    public static HotlinkSeed Choose(
        IReadOnlyCollection<long> selectedObjectIds, DataTable table, bool layerInMap)
    {
        ArgumentNullException.ThrowIfNull(selectedObjectIds);
        ArgumentNullException.ThrowIfNull(table);

        // Layer out of the map or nothing selected: no seed and a zero count.
        if (!layerInMap || selectedObjectIds.Count == 0)
        {
            // LayerInMap is still passed through so the caller can tell "not in map" from "nothing
            // selected".
            return new(null, 0, layerInMap);
        }

        IReadOnlyList<int> present = Present(selectedObjectIds, table);
        // SelectedCount counts only selected ids that have a row, not every selected id; the list
        // is ascending, so Min is its first item.
        return new(present.Count == 0 ? null : present.Min(), present.Count, layerInMap);
    }

    /// <summary>
    /// The selected ids that fit an <see cref="int"/> and have a row in
    /// <paramref name="table"/>, distinct and in ascending order.
    /// </summary>
    public static IReadOnlyList<int> Present(
        IReadOnlyCollection<long> selectedObjectIds, DataTable table)
    {
        ArgumentNullException.ThrowIfNull(selectedObjectIds);
        ArgumentNullException.ThrowIfNull(table);

        // Ids outside the int range are dropped before the cast, which would otherwise wrap. Each
        // id costs a scan of the table. Duplicate ids count once.
        return selectedObjectIds
            .Where(id => id is >= int.MinValue and <= int.MaxValue
                && HotlinkRowLocator.FindByObjectId(table, (int)id) is not null)
            .Select(id => (int)id)
            .Distinct()
            .Order()
            .ToList();
    }

    /// <summary>
    /// Why an object-vs-object comparison on <c>present</c> ids needs the user to do
    /// something else first, as a resource key (<c>null</c> when the comparison can run).
    /// </summary>
    public static string? ComparisonBlocker(IReadOnlyCollection<int> present, DataTable table)
    {
        ArgumentNullException.ThrowIfNull(present);
        ArgumentNullException.ThrowIfNull(table);

        // Nothing selected is present in the table.
        if (present.Count == 0)
        {
            return "NetWeaverHotlinkCompareNoSelection";
        }

        // Some rows remain unselected to compare against.
        if (present.Count < table.Rows.Count)
        {
            return null;
        }

        // Every row is selected: nothing is left to compare against.
        return "NetWeaverHotlinkCompareAllSelected";
    }

    /// <summary>
    /// The caption under a hotlink window. A window with no seeded object gets the hint;
    /// more than one selected object gets a count; otherwise the caption is empty.
    /// </summary>
    public static string? Note(HotlinkSeed seed, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(text);

        // A null ObjectId covers all three no-seed cases: layer not in map, nothing selected, or
        // no selected id in the table.
        if (seed.ObjectId is not int id)
        {
            return text("HotlinkSelectionHint");
        }
        // The format receives the count as {0} and the seeded id as {1}. A single selection gives
        // an empty caption, not null.
        return seed.SelectedCount > 1
            ? string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text("HotlinkSelectionManyFormat"),
                seed.SelectedCount,
                id)
            : string.Empty;
    }

    /// <summary>
    /// The window's half of a layer response: move to the seeded row — except when the
    /// window already shows that row as selected — and set the note.
    /// </summary>
    public static void Apply(IHotlinkSelectionHost host, HotlinkSeed seed, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(host);

        if (seed.ObjectId is int seedId)
        {
            // Compares the underlying DataRow, because a newly found DataRowView can wrap the row
            // already selected; only a different row is assigned.
            if (HotlinkRowLocator.FindByObjectId(host.ResultTable, seedId) is DataRowView seedRow
                && !ReferenceEquals(seedRow.Row, host.SelectedRow?.Row))
            {
                host.SelectedRow = seedRow;
            }
        }
        // The note is set even when the seeded id has no row in the host's table.
        host.SelectionNote = Note(seed, text);
    }
}
