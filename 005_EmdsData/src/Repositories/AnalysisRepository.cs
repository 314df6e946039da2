/*
 * Reads and writes Analysis rows through the EF Core context. Reads are untracked, while create,
 * update and delete each save at once with SaveChangesAsync. CreateAsync stamps both timestamps,
 * saves the row, and then records a "created" activity event, but only when ActivityLog.IsUserRow
 * accepts the row's Metadata.
 */
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class AnalysisRepository : IAnalysisRepository
{
    private readonly EmdsDbContext _ctx;

    public AnalysisRepository(EmdsDbContext ctx)
    {
        _ctx = ctx;
    }

    public Task<Analysis?> GetAsync(Guid id, CancellationToken ct = default)
        => _ctx.Analyses.AsNoTracking().FirstOrDefaultAsync(a => a.AnalysisId == id, ct);

    public async Task<IReadOnlyList<Analysis>> ListByStudyAsync(Guid studyId, CancellationToken ct = default)
        => await _ctx.Analyses.AsNoTracking()
            .Where(a => a.StudyId == studyId)
            .OrderBy(a => a.Name)
            .ToListAsync(ct);

    public async Task<Analysis> CreateAsync(Analysis analysis, CancellationToken ct = default)
    {
        // CreatedAt and UpdatedAt get the same UTC instant.
        analysis.CreatedAt = analysis.UpdatedAt = DateTime.UtcNow;
        _ctx.Analyses.Add(analysis);
        // The activity event is written only after the row has been saved, so a save that throws
        // leaves no activity entry.
        await _ctx.SaveChangesAsync(ct);
        if (ActivityLog.IsUserRow(analysis.Metadata))
            await ActivityLog.TryRecordAsync(_ctx, new ActivityEvent
                {
                    WorkspaceId = analysis.WorkspaceId,
                    StudyId = analysis.StudyId,
                    AnalysisId = analysis.AnalysisId,
                    Kind = "created",
                    Summary = "Analysis '" + analysis.Name + "' created",
                    AfterJson = ActivityLog.Json(new { n = analysis.Name }),
                }, ct).ConfigureAwait(false);
        return analysis;
    }

    public async Task UpdateAsync(Analysis analysis, CancellationToken ct = default)
    {
        analysis.UpdatedAt = DateTime.UtcNow;
        // Update attaches detached instances, such as those from GetAsync, and marks every
        // property as modified.
        _ctx.Analyses.Update(analysis);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var t = await _ctx.Analyses.FindAsync(new object[] { id }, ct);
        // An unknown id makes the delete a silent no-op.
        if (t is null) return;
        _ctx.Analyses.Remove(t);
        await _ctx.SaveChangesAsync(ct);
    }
}
