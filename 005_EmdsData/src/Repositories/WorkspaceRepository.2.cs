/*
 * Stores workspaces through the shared EmdsDbContext. Reads are no-tracking, and the list returns
 * every workspace sorted by Name. Create stamps both timestamps, update refreshes UpdatedAt, and
 * delete by a missing id does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class WorkspaceRepository : IWorkspaceRepository
{
    private readonly EmdsDbContext _ctx;
    public WorkspaceRepository(EmdsDbContext ctx) => _ctx = ctx;

    public Task<Workspace?> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.Workspaces.AsNoTracking().FirstOrDefaultAsync(w => w.WorkspaceId == id, ct);

    /// <summary>
    /// Unfiltered and unpaged: every workspace row is loaded.
    /// </summary>
    public async Task<IReadOnlyList<Workspace>> ListAsync(CancellationToken ct = default) =>
        await _ctx.Workspaces.AsNoTracking().OrderBy(w => w.Name).ToListAsync(ct);

    public async Task<Workspace> CreateAsync(Workspace workspace, CancellationToken ct = default)
    {
        // CreatedAt and UpdatedAt receive the same UTC instant.
        workspace.CreatedAt = workspace.UpdatedAt = DateTime.UtcNow;
        _ctx.Workspaces.Add(workspace);
        await _ctx.SaveChangesAsync(ct);
        return workspace;
    }

    public async Task UpdateAsync(Workspace workspace, CancellationToken ct = default)
    {
        // Update attaches the given object and saves all of its properties.
        workspace.UpdatedAt = DateTime.UtcNow;
        _ctx.Workspaces.Update(workspace);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // A missing id returns silently, so repeated deletes are harmless.
        var ws = await _ctx.Workspaces.FindAsync(new object[] { id }, ct);
        if (ws is null) return;
        _ctx.Workspaces.Remove(ws);
        await _ctx.SaveChangesAsync(ct);
    }
}
