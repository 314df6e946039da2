using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

/// <summary>Shared/locked state of one run, read from its run links.</summary>
public sealed record ModelLinkState(Guid RunId, bool IsShared, int LinkCount);

/// <summary>
/// Writes the run-link rows that say whether a run is shared. A run counts as shared when any of
/// its links is shared; the other links of that run are then marked shared too, so every link
/// reads the same state.
/// </summary>
public static class ModelLinkWriter
{
    /// <summary>Null when no run is given or the run has no links.</summary>
    public static async Task<ModelLinkState?> EnsureSharedLinkStateAsync(
        IDbContextFactory<EmdsDbContext> dbFactory,
        Guid? runId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(dbFactory);
        if (!runId.HasValue)
            return null;

        await using var ctx = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var links = await ctx.RunLinks
            .Where(l => l.RunId == runId.Value)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        if (links.Count == 0)
            return null;

        var isShared = links.Any(l => l.IsShared);
        if (isShared)
        {
            var now = DateTime.UtcNow;
            foreach (var link in links.Where(l => !l.IsShared))
            {
                link.IsShared = true;
                link.UpdatedAt = now;
            }
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        return new ModelLinkState(runId.Value, isShared, links.Count);
    }
}
