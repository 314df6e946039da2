/*
 * Reads and writes per-task metadata records of six kinds, one record per TaskId, plus activity
 * records grouped by workflow definition. Reads use no-tracking queries, so the returned objects
 * are detached snapshots. Every metadata save goes through UpsertAsync, which inserts the record
 * or replaces the task's existing one. Activities are only appended. All methods share the
 * injected EmdsDbContext, and each save commits at once with SaveChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class MetadataRepository : IMetadataRepository
{
    /// <summary>
    /// Shared with every method; tracked entities left behind by an upsert stay in this context
    /// until it is disposed.
    /// </summary>
    private readonly EmdsDbContext _ctx;
    public MetadataRepository(EmdsDbContext ctx) => _ctx = ctx;

    // ---- CDP
    public Task<MetadataCdp?> GetCdpAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataCdps.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);

    public async Task SaveCdpAsync(MetadataCdp m, CancellationToken ct = default)
    {
        await UpsertAsync(_ctx.MetadataCdps, m, m.TaskId, ct);
    }

    // ---- NetWeaver
    public Task<MetadataNw?> GetNetWeaverAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataNws.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);

    public async Task SaveNetWeaverAsync(MetadataNw m, CancellationToken ct = default)
    {
        await UpsertAsync(_ctx.MetadataNws, m, m.TaskId, ct);
    }

    // ---- ZALLEVEX
    public Task<MetadataZallevex?> GetZallevexAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataLpas.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);

    /// <summary>
    /// Reads and writes the MetadataLpas set, so the Zallevex record for a task lives in that
    /// table.
    /// </summary>
    public async Task SaveZallevexAsync(MetadataZallevex m, CancellationToken ct = default)
    {
        await UpsertAsync(_ctx.MetadataLpas, m, m.TaskId, ct);
    }

    // ---- Script
    public Task<MetadataScript?> GetScriptAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataScripts.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);

    public async Task SaveScriptAsync(MetadataScript m, CancellationToken ct = default)
    {
        await UpsertAsync(_ctx.MetadataScripts, m, m.TaskId, ct);
    }

    // ---- Bayes Fusion
    public Task<MetadataBayesFusion?> GetBayesFusionAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataBayesFusions.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);

    public async Task SaveBayesFusionAsync(MetadataBayesFusion m, CancellationToken ct = default)
    {
        await UpsertAsync(_ctx.MetadataBayesFusions, m, m.TaskId, ct);
    }

    // ---- Generic task
    public Task<MetadataGeneric?> GetGenericAsync(Guid taskId, CancellationToken ct = default) =>
        _ctx.MetadataGenerics.AsNoTracking().FirstOrDefaultAsync(m => m.TaskId == taskId, ct);

    public async Task SaveGenericAsync(MetadataGeneric m, CancellationToken ct = default)
    {
        await UpsertAsync(_ctx.MetadataGenerics, m, m.TaskId, ct);
    }

    // ---- Activities
    public async Task<IReadOnlyList<MetadataActivity>> ListActivitiesAsync(Guid workflowDefinitionId, CancellationToken ct = default) =>
        await _ctx.MetadataActivities.AsNoTracking()
            .Where(a => a.WorkflowDefinitionId == workflowDefinitionId)
            .OrderBy(a => a.ExecutionStartDateTime)
            .ToListAsync(ct);

    /// <summary>
    /// Always inserts, never updates, so saving the same activity object twice adds or fails on a
    /// duplicate key rather than overwriting.
    /// </summary>
    public async Task SaveActivityAsync(MetadataActivity activity, CancellationToken ct = default)
    {
        // A caller-supplied Id is kept; only the empty Guid is replaced with a fresh one.
        if (activity.Id == Guid.Empty) activity.Id = Guid.NewGuid();
        _ctx.MetadataActivities.Add(activity);
        await _ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Generic insert-or-replace keyed on a property named "TaskId", which every T passed in must
    /// map, or the query fails.
    /// </summary>
    private async Task UpsertAsync<T>(DbSet<T> set, T entity, Guid taskId, CancellationToken ct) where T : class
    {
        // This query is tracked, so a found row becomes attached to _ctx.
        var existing = await set.FirstOrDefaultAsync(e => EF.Property<Guid>(e, "TaskId") == taskId, ct);
        if (existing is null)
        {
            set.Add(entity);
        }
        else
        {
            // Two different instances with the same key cannot both be tracked, so the loaded copy
            // is detached before Update attaches the caller's object.
            if (!ReferenceEquals(existing, entity))
                _ctx.Entry(existing).State = EntityState.Detached;
            // Update marks every property modified, so the whole row is overwritten with the
            // caller's values.
            set.Update(entity);
        }

        await _ctx.SaveChangesAsync(ct);
    }
}
