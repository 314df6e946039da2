/*
 * Archives or restores a single study area, analysis or task by rewriting its metadata string
 * through EntityMetadataFlags, then saving, logging an activity event and, for tasks only,
 * resyncing the owning analysis. Both public methods pass to SetArchivedAsync. It loads the entity
 * by id, refuses a change that has no effect, and stamps one UTC time into both the metadata and
 * UpdatedAt. It fills in the activity event as it goes. The caller supplies the context; this
 * class saves through it but never disposes it.
 */
using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Shared archive/unarchive operation. It never assigns user data to a
/// global Archive bucket; it toggles one hidden-subtype flag on the selected
/// entity and leaves its ordinal, study area, and children intact.
/// </summary>
internal static class ArchiveService
{
    public static Task<bool> ArchiveAsync(EmdsDbContext ctx, ArchivableKind kind,
                                          Guid id, CancellationToken ct = default)
        => SetArchivedAsync(ctx, kind, id, archived: true, ct);

    public static Task<bool> RestoreAsync(EmdsDbContext ctx, ArchivableKind kind,
                                          Guid id, CancellationToken ct = default)
        => SetArchivedAsync(ctx, kind, id, archived: false, ct);

    /// <summary>
    /// Returns false without saving when no row has the id or the entity is already in the
    /// requested state; only a real change reaches SaveChangesAsync.
    /// </summary>
    private static async Task<bool> SetArchivedAsync(EmdsDbContext ctx, ArchivableKind kind,
                                                     Guid id, bool archived,
                                                     CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // One timestamp serves both the metadata flag and UpdatedAt, so the two always agree.
        var now = DateTime.UtcNow;
        // Set only in the Task branch; archiving a study area or analysis triggers no pipeline
        // resync.
        Guid? analysisToResync = null;
        var activity = new ActivityEvent { Kind = archived ? "archived" : "restored" };
        switch (kind)
        {
            case ArchivableKind.Study:
            {
                var entity = await ctx.Studies.FirstOrDefaultAsync(s => s.StudyId == id, ct)
                    .ConfigureAwait(false);
                if (entity is null || !CanChange(entity.Metadata, archived)) return false;
                entity.Metadata = EntityMetadataFlags.SetHidden(entity.Metadata, archived, "archived", now);
                entity.UpdatedAt = now;
                activity.WorkspaceId = entity.WorkspaceId;
                activity.StudyId = entity.StudyId;
                activity.Summary = $"Study area '{entity.Name}' " + (archived ? "archived" : "restored");
                break;
            }
            case ArchivableKind.Analysis:
            {
                var entity = await ctx.Analyses.FirstOrDefaultAsync(a => a.AnalysisId == id, ct)
                    .ConfigureAwait(false);
                if (entity is null || !CanChange(entity.Metadata, archived)) return false;
                entity.Metadata = EntityMetadataFlags.SetHidden(entity.Metadata, archived, "archived", now);
                entity.UpdatedAt = now;
                activity.WorkspaceId = entity.WorkspaceId;
                activity.StudyId = entity.StudyId;
                activity.AnalysisId = entity.AnalysisId;
                activity.Summary = $"Analysis '{entity.Name}' " + (archived ? "archived" : "restored");
                break;
            }
            case ArchivableKind.Task:
            {
                var entity = await ctx.Tasks.FirstOrDefaultAsync(t => t.TaskId == id, ct)
                    .ConfigureAwait(false);
                if (entity is null || !CanChange(entity.Metadata, archived)) return false;
                entity.Metadata = EntityMetadataFlags.SetHidden(entity.Metadata, archived, "archived", now);
                entity.UpdatedAt = now;
                analysisToResync = entity.AnalysisId;
                activity.WorkspaceId = entity.WorkspaceId;
                activity.StudyId = entity.StudyId;
                activity.AnalysisId = entity.AnalysisId;
                activity.TaskId = entity.TaskId;
                activity.Summary = $"Task '{entity.Name}' " + (archived ? "archived" : "restored");
                break;
            }
            // Any kind outside the three handled throws before anything is saved.
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }

        // The entity change is persisted first, so the activity record and the resync run only
        // after it is stored.
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        await Emds.Data.ActivityLog.TryRecordAsync(ctx, activity, ct).ConfigureAwait(false);
        if (analysisToResync is { } syncId)
            await Provenance.ShadowPipelineSyncService.TrySyncForAnalysisAsync(ctx, syncId, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Archiving needs IsHidden to be false, while restoring needs IsArchived to be true. For
    /// example, calling this with archive=true on an already archived entity returns false, and the
    /// caller gets false from ArchiveAsync.
    /// </summary>
    private static bool CanChange(string? metadata, bool archive)
        => archive ? !EntityMetadataFlags.IsHidden(metadata) : EntityMetadataFlags.IsArchived(metadata);
}
