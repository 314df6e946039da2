/*
 * Stores task results through the shared EmdsDbContext. Reads are no-tracking and lists are
 * ordered by CreatedAt. Create stamps the creation time, update saves as given, and delete by id
 * is a no-op when the row is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class ResultRepository : IResultRepository
{
    private readonly EmdsDbContext _ctx;
    public ResultRepository(EmdsDbContext ctx) => _ctx = ctx;

    public Task<Result?> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.Results.AsNoTracking().FirstOrDefaultAsync(r => r.ResultId == id, ct);

    public async Task<IReadOnlyList<Result>> ListByTaskAsync(Guid taskId, CancellationToken ct = default) =>
        await _ctx.Results.AsNoTracking()
            .Where(r => r.TaskId == taskId)
            .OrderBy(r => r.CreatedAt)
            .ToListAsync(ct);

    public async Task<Result> CreateAsync(Result result, CancellationToken ct = default)
    {
        // Overwrites any CreatedAt the caller set; there is no UpdatedAt stamp for results.
        result.CreatedAt = DateTime.UtcNow;
        _ctx.Results.Add(result);
        await _ctx.SaveChangesAsync(ct);
        return result;
    }

    public async Task UpdateAsync(Result result, CancellationToken ct = default)
    {
        _ctx.Results.Update(result);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync checks entities already tracked by _ctx before querying the database.
        var r = await _ctx.Results.FindAsync(new object[] { id }, ct);
        if (r is null) return;
        _ctx.Results.Remove(r);
        await _ctx.SaveChangesAsync(ct);
    }
}
