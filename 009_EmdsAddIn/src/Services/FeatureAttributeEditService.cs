using System.Data;

namespace Emds.AddIn.Services;

/// <summary>What an attribute apply did: how many rows were added, edited or deleted.</summary>
public sealed record FeatureAttributeEditOutcome(int ChangedRowCount, int AddedRowCount, int ModifiedRowCount, int DeletedRowCount);

/// <summary>
/// Applies the edits made in the feature attributes dialog: the caller's save callback writes
/// them to the result's feature table, and only then does the in-memory table take them as its
/// new baseline. A failed save leaves the edits pending, so Apply can be retried.
/// </summary>
public static class FeatureAttributeEditService
{
    public static async Task<FeatureAttributeEditOutcome> ApplyAsync(DataTable table,
        Func<DataTable, CancellationToken, Task>? saveAsync, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        var outcome = Count(table);
        // Nothing edited: nothing to write.
        if (outcome.ChangedRowCount == 0) return outcome;

        // The callback sees the table with its row states intact, so it can write just the
        // changed rows.
        if (saveAsync is not null)
            await saveAsync(table, ct).ConfigureAwait(true);
        ct.ThrowIfCancellationRequested();
        table.AcceptChanges();
        return outcome;
    }

    /// <summary>The pending edits of the table, by kind.</summary>
    public static FeatureAttributeEditOutcome Count(DataTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        int added = 0, modified = 0, deleted = 0;
        foreach (DataRow row in table.Rows)
        {
            switch (row.RowState)
            {
                case DataRowState.Added: added++; break;
                case DataRowState.Deleted: deleted++; break;
                case DataRowState.Modified when HasChangedValue(row): modified++; break;
            }
        }
        return new FeatureAttributeEditOutcome(added + modified + deleted, added, modified, deleted);
    }

    /// <summary>A row set back to its original values counts as unchanged.</summary>
    private static bool HasChangedValue(DataRow row) => row.Table.Columns.Cast<DataColumn>()
        .Any(column => !Equals(row[column, DataRowVersion.Original], row[column, DataRowVersion.Current]));
}
