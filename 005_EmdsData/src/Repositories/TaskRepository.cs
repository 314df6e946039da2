using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

/// <summary>
/// The hook property is static, so one handler is shared by every repository instance and every
/// context.
/// </summary>
public sealed class TaskRepository : ITaskRepository
{
    private readonly EmdsDbContext _ctx;

    /// <summary>
    /// Observability hook · NEVER consulted as a gate. Invoked with the
    /// context and the task's analysis id after a successful save on each
    /// Create, Update or Delete of a task whose <c>AnalysisId</c> is not
    /// empty. Null when nothing is listening; a fault raised by the hook is
    /// swallowed so it never fails the task write. Writes that bypass this
    /// repository do NOT fire it.
    /// </summary>
    public static Func<EmdsDbContext, Guid, CancellationToken, Task>? AnalysisTaskTreeMutatedAsync { get; set; }

    public TaskRepository(EmdsDbContext ctx) => _ctx = ctx;

    private async Task NotifyAnalysisTaskTreeMutatedAsync(Guid analysisId, CancellationToken ct)
    {
        // Tasks with no analysis never reach the hook.
        if (analysisId == Guid.Empty)
        {
            return;
        }

        if (AnalysisTaskTreeMutatedAsync == null)
        {
            return;
        }

        // The hook runs after the save, on this same context. The bare catch also swallows
        // cancellation raised inside the hook.
        try
        {
            await AnalysisTaskTreeMutatedAsync(_ctx, analysisId, ct).ConfigureAwait(false);
        }
        catch
        {
            // Observability only, never a gate: a hook-side fault must
            // never surface as a task write failure.
        }
    }

    public Task<EmdsTask?> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.TaskId == id, ct);

    public async Task<IReadOnlyList<EmdsTask>> ListByAnalysisAsync(Guid analysisId, CancellationToken ct = default) =>
        await _ctx.Tasks.AsNoTracking().Where(t => t.AnalysisId == analysisId).OrderBy(t => t.CreatedAt).ToListAsync(ct);

    public async Task<IReadOnlyList<EmdsTask>> ListChildrenAsync(Guid parentTaskId, CancellationToken ct = default) =>
        await _ctx.Tasks.AsNoTracking().Where(t => t.ParentTaskId == parentTaskId).OrderBy(t => t.CreatedAt).ToListAsync(ct);

    public async Task<EmdsTask> CreateAsync(EmdsTask task, CancellationToken ct = default)
    {
        task.CreatedAt = task.UpdatedAt = DateTime.UtcNow;
        _ctx.Tasks.Add(task);
        await _ctx.SaveChangesAsync(ct);
        // The hook fires before the activity-feed entry is attempted.
        await NotifyAnalysisTaskTreeMutatedAsync(task.AnalysisId, ct).ConfigureAwait(false);
        // Only user-meaningful tasks; engine run-scoped tasks stay out of the feed.
        if (ActivityLog.IsUserRow(task.Metadata))
            await ActivityLog.TryRecordAsync(_ctx, new ActivityEvent
            {
                WorkspaceId = task.WorkspaceId,
                StudyId = task.StudyId,
                AnalysisId = task.AnalysisId,
                TaskId = task.TaskId,
                Kind = "created",
                Summary = $"Task '{task.Name}' created ({task.EngineType})",
                AfterJson = ActivityLog.Json(new { name = task.Name, engine = task.EngineType, task.ParentTaskId, task.ModelPath })
            }, ct).ConfigureAwait(false);
        return task;
    }

    public async Task UpdateAsync(EmdsTask task, CancellationToken ct = default)
    {
        // CreatedAt is not touched here; it is written from whatever this instance holds.
        task.UpdatedAt = DateTime.UtcNow;
        // Detach whatever stale tracking instance of this task the DbContext is
        // holding (e.g. one resolved as the parent earlier in this same unit of
        // work) so Update attaches exactly this caller-owned instance rather
        // than getting stuck behind a leaked second instance with the same key.
        var tracked = _ctx.Tasks.Local.FirstOrDefault(t => t.TaskId == task.TaskId);
        // When the caller's own instance is already tracked, nothing is detached and Update reuses
        // it.
        if (tracked != null && !ReferenceEquals(tracked, task))
        {
            _ctx.Entry(tracked).State = EntityState.Detached;
        }
        _ctx.Tasks.Update(task);
        await _ctx.SaveChangesAsync(ct);
        await NotifyAnalysisTaskTreeMutatedAsync(task.AnalysisId, ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var entity = await _ctx.Tasks.FindAsync([id], ct);
        if (entity == null) return;
        // The id is read before the remove so the hook receives the analysis of the deleted row.
        var analysisId = entity.AnalysisId;
        _ctx.Tasks.Remove(entity);
        await _ctx.SaveChangesAsync(ct);
        await NotifyAnalysisTaskTreeMutatedAsync(analysisId, ct).ConfigureAwait(false);
    }
}
