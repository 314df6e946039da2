/*
 * Creates, reads, updates and deletes Study rows through the EF Core context. Reads are
 * no-tracking, and each write saves at once. Creating a study can also add an activity-feed event.
 */
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class StudyRepository : IStudyRepository
{
    private readonly EmdsDbContext _ctx;
    public StudyRepository(EmdsDbContext ctx) => _ctx = ctx;

    public Task<Study?> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.Studies.AsNoTracking().FirstOrDefaultAsync(s => s.StudyId == id, ct);

    /// <summary>
    /// Studies are ordered by Name, not by creation time.
    /// </summary>
    public async Task<IReadOnlyList<Study>> ListByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default) =>
        await _ctx.Studies.AsNoTracking().Where(s => s.WorkspaceId == workspaceId).OrderBy(s => s.Name).ToListAsync(ct);

    public async Task<Study> CreateAsync(Study study, CancellationToken ct = default)
    {
        // Both timestamps get the same instant, so a new study shows CreatedAt equal to UpdatedAt.
        study.CreatedAt = study.UpdatedAt = DateTime.UtcNow;
        _ctx.Studies.Add(study);
        await _ctx.SaveChangesAsync(ct);
        // The activity event is recorded only after the study has been saved, and only when
        // ActivityLog.IsUserRow accepts its Metadata. UpdateAsync and DeleteAsync record no
        // activity.
        if (ActivityLog.IsUserRow(study.Metadata))
            await ActivityLog.TryRecordAsync(_ctx, new ActivityEvent
            {
                WorkspaceId = study.WorkspaceId,
                StudyId = study.StudyId,
                Kind = "created",
                Summary = $"Study area '{study.Name}' created",
                AfterJson = ActivityLog.Json(new { name = study.Name })
            }, ct).ConfigureAwait(false);
        return study;
    }

    public async Task UpdateAsync(Study study, CancellationToken ct = default)
    {
        // Only UpdatedAt is refreshed here; CreatedAt keeps whatever value the passed instance
        // carries.
        study.UpdatedAt = DateTime.UtcNow;
        _ctx.Studies.Update(study);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var entity = await _ctx.Studies.FindAsync([id], ct);
        // An unknown id returns without error.
        if (entity == null) return;
        _ctx.Studies.Remove(entity);
        await _ctx.SaveChangesAsync(ct);
    }
}
