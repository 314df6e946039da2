using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Undoes the historical export of a removed result: deletes its <c>Result</c> row
/// and forgets it as the owning step's current / the analysis's output-layer row.
/// </summary>
internal static class ResultRemovalPlanner
{
    /// <summary>
    /// True when another registered result still points at the same gdb table on the
    /// same workspace — its exported dataset must be kept even though its row is
    /// removed.
    /// </summary>
    public static async Task<bool> IsDatasetSharedAsync(
        EmdsDbContext ctx, Result result, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(result);
        // Without a table name there is nothing to share.
        if (string.IsNullOrWhiteSpace(result.TableName))
            return false;

        // The result itself is excluded; a match needs both the same table name and the same
        // workspace.
        return await ctx.Results.AsNoTracking()
            .AnyAsync(r => r.ResultId != result.ResultId
                           && r.TableName == result.TableName
                           && r.WorkspaceId == result.WorkspaceId, ct)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Deletes the <c>Result</c> row and reconciles pointers that named it: the
    /// owning task's <c>OutputLayerName</c> (→ most recent remaining output for that
    /// task, else null) and the analysis's <c>OutputLayerName</c> for a deleted
    /// <b>raster</b> dataset when no other result shares the table.
    /// </summary>
    public static async Task RemoveRowAsync(
        EmdsDbContext ctx,
        Guid resultId,
        bool isRaster,
        bool datasetShared,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var result = await ctx.Results
            .FirstOrDefaultAsync(r => r.ResultId == resultId, ct)
            .ConfigureAwait(true);
        // An unknown id does nothing; no pointer is touched.
        if (result == null)
            return;

        ctx.Results.Remove(result);
        // Saved before the task lookup so queries made through ctx afterwards, including the
        // resolver below, no longer find this row.
        await ctx.SaveChangesAsync(ct).ConfigureAwait(true);

        var task = await ctx.Tasks
            .FirstOrDefaultAsync(t => t.TaskId == result.TaskId, ct)
            .ConfigureAwait(true);
        // Only a pointer naming this table, compared case-insensitively, is repointed; one naming
        // another output stays.
        if (task != null
            && string.Equals(task.OutputLayerName, result.TableName, StringComparison.OrdinalIgnoreCase))
        {
            // Becomes the task's current output among the results that remain, possibly null.
            task.OutputLayerName =
                await TaskOutputResolver.ResolveCurrentOutputTableAsync(ctx, task.TaskId, ct)
                    .ConfigureAwait(true);
            task.UpdatedAt = DateTime.UtcNow;
            // Each change is saved on its own, so the deletion stays even if a later step throws.
            await ctx.SaveChangesAsync(ct).ConfigureAwait(true);
        }

        // The analysis/raster link carries no result id — only the dataset name —
        // so it is cleared only when this was the raster's last remaining result.
        if (isRaster && !datasetShared && result.AnalysisId != Guid.Empty)
        {
            var analysis = await ctx.Analyses
                .FirstOrDefaultAsync(a => a.AnalysisId == result.AnalysisId, ct)
                .ConfigureAwait(true);
            if (analysis != null
                && string.Equals(analysis.OutputLayerName, result.TableName, StringComparison.OrdinalIgnoreCase))
            {
                analysis.OutputLayerName = null;
                analysis.UpdatedAt = DateTime.UtcNow;
                await ctx.SaveChangesAsync(ct).ConfigureAwait(true);
            }
        }
    }
}
