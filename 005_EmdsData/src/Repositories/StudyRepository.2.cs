/*
 * Stores studies through the shared EmdsDbContext. Reads are no-tracking, and workspace listings
 * are sorted by Name. Create stamps both timestamps, update refreshes UpdatedAt, and delete by a
 * missing id does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class StudyRepository : IStudyRepository
{
    private readonly EmdsDbContext _ctx;
    public StudyRepository(EmdsDbContext ctx) => _ctx = ctx;

    public Task<Study?> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.Studies.AsNoTracking().FirstOrDefaultAsync(s => s.StudyId == id, ct);

    public async Task<IReadOnlyList<Study>> ListByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default) =>
        await _ctx.Studies.AsNoTracking()
            .Where(s => s.WorkspaceId == workspaceId)
            .OrderBy(s => s.Name)
            .ToListAsync(ct);

    public async Task<Study> CreateAsync(Study study, CancellationToken ct = default)
    {
        // The chained assignment gives CreatedAt and UpdatedAt the identical instant.
        study.CreatedAt = study.UpdatedAt = DateTime.UtcNow;
        _ctx.Studies.Add(study);
        await _ctx.SaveChangesAsync(ct);
        return study;
    }

    public async Task UpdateAsync(Study study, CancellationToken ct = default)
    {
        // CreatedAt is saved as the caller's object holds it, since Update writes every property.
        study.UpdatedAt = DateTime.UtcNow;
        _ctx.Studies.Update(study);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // A missing id returns quietly, so deleting twice is harmless.
        var s = await _ctx.Studies.FindAsync(new object[] { id }, ct);
        if (s is null) return;
        _ctx.Studies.Remove(s);
        await _ctx.SaveChangesAsync(ct);
    }
}
