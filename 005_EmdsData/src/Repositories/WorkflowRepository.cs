/*
 * Implements workflow definition storage with Entity Framework Core over the injected
 * EmdsDbContext. Reads use AsNoTracking, so the definitions they return are detached from the
 * context. Writes stamp timestamps and call SaveChangesAsync, which commits every pending change
 * in that shared context, not only this entity.
 */
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class WorkflowRepository : IWorkflowRepository
{
    private readonly EmdsDbContext _ctx;
    public WorkflowRepository(EmdsDbContext ctx) { _ctx = ctx; }

    /// <summary>
    /// FirstOrDefaultAsync yields null when no definition has this id.
    /// </summary>
    public Task<WorkflowDefinition> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.WorkflowDefinitions.AsNoTracking().FirstOrDefaultAsync(w => w.WorkflowDefinitionId == id, ct);

    public Task<WorkflowDefinition> GetByNameAsync(Guid workspaceId, string name, CancellationToken ct = default) =>
        _ctx.WorkflowDefinitions.AsNoTracking().FirstOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.Name == name, ct);

    public async Task<IReadOnlyList<WorkflowDefinition>> ListByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default) =>
        await _ctx.WorkflowDefinitions.AsNoTracking().Where(w => w.WorkspaceId == workspaceId).OrderBy(w => w.Name).ToListAsync(ct);

    public async Task<WorkflowDefinition> CreateAsync(WorkflowDefinition definition, CancellationToken ct = default)
    {
        // CreatedAt and UpdatedAt get the same UtcNow value; the passed instance itself is changed
        // and then returned.
        definition.CreatedAt = definition.UpdatedAt = DateTime.UtcNow;
        _ctx.WorkflowDefinitions.Add(definition);
        await _ctx.SaveChangesAsync(ct);
        return definition;
    }

    public async Task UpdateAsync(WorkflowDefinition definition, CancellationToken ct = default)
    {
        definition.UpdatedAt = DateTime.UtcNow;
        // Update attaches the detached instance and marks it modified, so the whole row is written
        // rather than just the changed columns.
        _ctx.WorkflowDefinitions.Update(definition);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var w = await _ctx.WorkflowDefinitions.FindAsync(new object[] { id }, ct);
        // A missing id is a quiet no-op rather than an error.
        if (w is null) return;
        _ctx.WorkflowDefinitions.Remove(w);
        await _ctx.SaveChangesAsync(ct);
    }
}
