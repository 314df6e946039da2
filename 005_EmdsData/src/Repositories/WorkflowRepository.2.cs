/*
 * Stores workflow definitions per workspace through the shared EmdsDbContext. Definitions can be
 * fetched by id or by name within a workspace, and listed in Name order; all reads are
 * no-tracking. Create stamps both timestamps, update refreshes UpdatedAt, and delete by a missing
 * id is a no-op.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class WorkflowRepository : IWorkflowRepository
{
    private readonly EmdsDbContext _ctx;
    public WorkflowRepository(EmdsDbContext ctx) => _ctx = ctx;

    public Task<WorkflowDefinition?> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.WorkflowDefinitions.AsNoTracking().FirstOrDefaultAsync(w => w.WorkflowDefinitionId == id, ct);

    /// <summary>
    /// Exact Name match scoped to one workspace; the query has no ordering, so if several share a
    /// name, whichever row the database yields first is returned.
    /// </summary>
    public Task<WorkflowDefinition?> GetByNameAsync(Guid workspaceId, string name, CancellationToken ct = default) =>
        _ctx.WorkflowDefinitions.AsNoTracking()
            .FirstOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.Name == name, ct);

    public async Task<IReadOnlyList<WorkflowDefinition>> ListByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default) =>
        await _ctx.WorkflowDefinitions.AsNoTracking()
            .Where(w => w.WorkspaceId == workspaceId)
            .OrderBy(w => w.Name)
            .ToListAsync(ct);

    public async Task<WorkflowDefinition> CreateAsync(WorkflowDefinition definition, CancellationToken ct = default)
    {
        // Overwrites caller-supplied timestamps with one shared UTC instant.
        definition.CreatedAt = definition.UpdatedAt = DateTime.UtcNow;
        _ctx.WorkflowDefinitions.Add(definition);
        await _ctx.SaveChangesAsync(ct);
        return definition;
    }

    public async Task UpdateAsync(WorkflowDefinition definition, CancellationToken ct = default)
    {
        // Only UpdatedAt is refreshed; Update writes all other properties exactly as the caller's
        // object holds them.
        definition.UpdatedAt = DateTime.UtcNow;
        _ctx.WorkflowDefinitions.Update(definition);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // Returns without error when nothing has this id.
        var d = await _ctx.WorkflowDefinitions.FindAsync(new object[] { id }, ct);
        if (d is null) return;
        _ctx.WorkflowDefinitions.Remove(d);
        await _ctx.SaveChangesAsync(ct);
    }
}
