/*
 * Implements workspace storage on EmdsDbContext in the same pattern as the workflow repository:
 * no-tracking reads, UTC timestamps on create and update, and one SaveChangesAsync per write.
 */
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class WorkspaceRepository : IWorkspaceRepository
{
    private readonly EmdsDbContext _ctx;
    public WorkspaceRepository(EmdsDbContext ctx) { _ctx = ctx; }

    public Task<Workspace> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.Workspaces.AsNoTracking().FirstOrDefaultAsync(w => w.WorkspaceId == id, ct);

    public async Task<IReadOnlyList<Workspace>> ListAsync(CancellationToken ct = default) =>
        await _ctx.Workspaces.AsNoTracking().OrderBy(w => w.Name).ToListAsync(ct);

    public async Task<Workspace> CreateAsync(Workspace workspace, CancellationToken ct = default)
    {
        workspace.CreatedAt = workspace.UpdatedAt = DateTime.UtcNow;
        _ctx.Workspaces.Add(workspace);
        await _ctx.SaveChangesAsync(ct);
        return workspace;
    }

    public async Task UpdateAsync(Workspace workspace, CancellationToken ct = default)
    {
        workspace.UpdatedAt = DateTime.UtcNow;
        _ctx.Workspaces.Update(workspace);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync looks among entities the context already tracks before querying the database,
        // and the delete returns quietly when neither has the id.
        var w = await _ctx.Workspaces.FindAsync(new object[] { id }, ct);
        if (w is null) return;
        _ctx.Workspaces.Remove(w);
        await _ctx.SaveChangesAsync(ct);
    }
}
