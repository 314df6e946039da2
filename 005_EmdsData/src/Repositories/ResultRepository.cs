/*
 * Creates, reads, updates and deletes Result rows through the EF Core context. Reads use
 * no-tracking queries, and each write saves at once.
 */
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class ResultRepository : IResultRepository
{
    private readonly EmdsDbContext _ctx;
    public ResultRepository(EmdsDbContext ctx) => _ctx = ctx;

    public Task<Result?> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.Results.AsNoTracking().FirstOrDefaultAsync(r => r.ResultId == id, ct);

    /// <summary>
    /// Results come back oldest first by CreatedAt, which CreateAsync stamps in UTC.
    /// </summary>
    public async Task<IReadOnlyList<Result>> ListByTaskAsync(Guid taskId, CancellationToken ct = default) =>
        await _ctx.Results.AsNoTracking().Where(r => r.TaskId == taskId).OrderBy(r => r.CreatedAt).ToListAsync(ct);

    public async Task<Result> CreateAsync(Result result, CancellationToken ct = default)
    {
        // Any CreatedAt value set by the caller is overwritten.
        result.CreatedAt = DateTime.UtcNow;
        _ctx.Results.Add(result);
        await _ctx.SaveChangesAsync(ct);
        return result;
    }

    public async Task UpdateAsync(Result result, CancellationToken ct = default)
    {
        // Update attaches the given instance and marks the whole entity as modified.
        _ctx.Results.Update(result);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync checks entities the context already tracks before it queries the store.
        var entity = await _ctx.Results.FindAsync([id], ct);
        // An unknown id is a silent no-op, not an error.
        if (entity == null) return;
        _ctx.Results.Remove(entity);
        await _ctx.SaveChangesAsync(ct);
    }
}
