/*
 * Stores tasks, which belong to an analysis and may point to a parent task, through the shared
 * EmdsDbContext. Reads are no-tracking and lists are ordered by CreatedAt. Create stamps both
 * timestamps. Update refreshes UpdatedAt and first clears any other tracked copy of the same task.
 * Delete by a missing id does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class TaskRepository : ITaskRepository
{
    private readonly EmdsDbContext _ctx;
    public TaskRepository(EmdsDbContext ctx) => _ctx = ctx;

    public Task<EmdsTask?> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.TaskId == id, ct);

    public async Task<IReadOnlyList<EmdsTask>> ListByAnalysisAsync(Guid analysisId, CancellationToken ct = default) =>
        await _ctx.Tasks.AsNoTracking()
            .Where(t => t.AnalysisId == analysisId)
            .OrderBy(t => t.CreatedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Returns only the direct children with this ParentTaskId; grandchildren need further calls.
    /// </summary>
    public async Task<IReadOnlyList<EmdsTask>> ListChildrenAsync(Guid parentTaskId, CancellationToken ct = default) =>
        await _ctx.Tasks.AsNoTracking()
            .Where(t => t.ParentTaskId == parentTaskId)
            .OrderBy(t => t.CreatedAt)
            .ToListAsync(ct);

    public async Task<EmdsTask> CreateAsync(EmdsTask task, CancellationToken ct = default)
    {
        // Both timestamps get the same instant, overwriting caller values.
        task.CreatedAt = task.UpdatedAt = DateTime.UtcNow;
        _ctx.Tasks.Add(task);
        await _ctx.SaveChangesAsync(ct);
        return task;
    }

    public async Task UpdateAsync(EmdsTask task, CancellationToken ct = default)
    {
        task.UpdatedAt = DateTime.UtcNow;
        // Avoid multiple-tracked-entity conflicts: detach any previously-tracked
        // entity with the same key before tracking the new one.
        var existing = _ctx.Tasks.Local.FirstOrDefault(t => t.TaskId == task.TaskId);
        // When the caller passes the very instance already tracked, it is left attached and Update
        // simply marks it modified.
        if (existing is not null && !ReferenceEquals(existing, task))
            _ctx.Entry(existing).State = EntityState.Detached;
        _ctx.Tasks.Update(task);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync may return the tracked instance, which Remove then deletes.
        var t = await _ctx.Tasks.FindAsync(new object[] { id }, ct);
        if (t is null) return;
        _ctx.Tasks.Remove(t);
        await _ctx.SaveChangesAsync(ct);
    }
}
