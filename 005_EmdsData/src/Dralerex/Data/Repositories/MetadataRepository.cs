/*
 * Reads and writes per-task metadata rows through one injected EF Core context. Each Get method
 * runs a no-tracking query for the first row whose TaskId matches and returns null when there is
 * none. Each Save method passes its entity set, the entity and that entity's TaskId to the shared
 * UpsertAsync helper. Workflow activities work differently: they are listed per workflow
 * definition in start-time order, and each one is saved by a plain insert that commits at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Dralerex.Core.Domain;

namespace Dralerex.Data.Repositories;

// ═══════════════════════════════════════════════════════════════
// Metadata リポジトリ（Upsert 実装）
// ═══════════════════════════════════════════════════════════════
public sealed partial class MetadataRepository : IMetadataRepository
{
    private readonly DralerexDbContext _ctx;
    public MetadataRepository(DralerexDbContext ctx) { _ctx = ctx; }

    /// <summary>
    /// AsNoTracking leaves the returned object detached from _ctx, so edits to it are stored only
    /// when it is passed back through a Save method.
    /// </summary>
    public Task<MetadataCdp?> GetCdpAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataCdps.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);
    public async Task SaveCdpAsync(MetadataCdp m, CancellationToken ct = default) => await UpsertAsync(_ctx.MetadataCdps, m, m.TaskId, ct);

    public Task<MetadataNw?> GetNetWeaverAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataNws.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);
    public async Task SaveNetWeaverAsync(MetadataNw m, CancellationToken ct = default) => await UpsertAsync(_ctx.MetadataNws, m, m.TaskId, ct);

    /// <summary>
    /// Zallevex metadata is read from the MetadataLpas set, which is the same set SaveZallevexAsync
    /// writes to.
    /// </summary>
    public Task<MetadataZallevex?> GetZallevexAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataLpas.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);
    public async Task SaveZallevexAsync(MetadataZallevex m, CancellationToken ct = default) => await UpsertAsync(_ctx.MetadataLpas, m, m.TaskId, ct);

    public Task<MetadataScript?> GetScriptAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataScripts.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);
    public async Task SaveScriptAsync(MetadataScript m, CancellationToken ct = default) => await UpsertAsync(_ctx.MetadataScripts, m, m.TaskId, ct);

    public Task<MetadataBayesFusion?> GetBayesFusionAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataBayesFusions.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);
    public async Task SaveBayesFusionAsync(MetadataBayesFusion m, CancellationToken ct = default) => await UpsertAsync(_ctx.MetadataBayesFusions, m, m.TaskId, ct);

    public Task<MetadataGeneric?> GetGenericAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataGenerics.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);
    public async Task SaveGenericAsync(MetadataGeneric m, CancellationToken ct = default) => await UpsertAsync(_ctx.MetadataGenerics, m, m.TaskId, ct);

    /// <summary>
    /// Rows are sorted by ExecutionStartDateTime in ascending order, and an unknown definition id
    /// yields an empty list rather than null.
    /// </summary>
    public async Task<IReadOnlyList<MetadataActivity>> ListActivitiesAsync(Guid workflowDefinitionId, CancellationToken ct = default)
        => await _ctx.MetadataActivities.AsNoTracking()
            .Where(a => a.WorkflowDefinitionId == workflowDefinitionId).OrderBy(a => a.ExecutionStartDateTime).ToListAsync(ct);
    public async Task SaveActivityAsync(MetadataActivity activity, CancellationToken ct = default)
    {
        // A non-empty Id from the caller is kept; otherwise a new Guid is written onto the passed
        // object, so the caller can read the assigned Id after the call.
        if (activity.Id == Guid.Empty) activity.Id = Guid.NewGuid();
        // Add always stages an insert instead of going through UpsertAsync, and SaveChangesAsync
        // then commits every pending change on the shared context, not only this activity.
        _ctx.MetadataActivities.Add(activity);
        await _ctx.SaveChangesAsync(ct);
    }
}
