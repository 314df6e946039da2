using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Outcome of a "new task created" flow: the task's id plus, when one exists, the id of that task's
/// latest result.
/// </summary>
public sealed record TaskCreationOutcome(Guid TaskId, Guid? ResultId)
{
    /// <summary>
    /// Set when the outcome describes an analysis rather than a created task.
    /// </summary>
    public Guid? DescribeAnalysisId { get; init; }

    /// <summary>
    /// TaskId is Guid.Empty and ResultId is null here, so only DescribeAnalysisId identifies this
    /// outcome.
    /// </summary>
    public static TaskCreationOutcome DescribeIt(Guid analysisId) =>
        new(Guid.Empty, default) { DescribeAnalysisId = analysisId };
}

/// <summary>
/// Resolves which task an engine run created, by comparing the workspace's tasks against a snapshot
/// of task ids taken before the run.
///
/// <para>When a run creates a whole task family, the root is a created task whose parent is not
/// itself one of the created tasks; ties break on the earliest creation.</para>
/// </summary>
internal static class CreatedTaskSelection
{
    /// <summary>Snapshot the task ids of <paramref name="workspaceId"/> before an engine run.</summary>
    public static async Task<HashSet<Guid>> SnapshotTaskIdsAsync(EmdsDbContext ctx,
        Guid workspaceId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        return (await ctx.Tasks.AsNoTracking()
            .Where(t => t.WorkspaceId == workspaceId)
            .Select(t => t.TaskId)
            .ToListAsync(ct).ConfigureAwait(true)).ToHashSet();
    }

    /// <summary>
    /// The root of the tasks created since <paramref name="before"/> was taken, with the id of its
    /// latest result (if any). Returns <c>null</c> when no task was created.
    /// </summary>
    public static async Task<TaskCreationOutcome?> ResolveAsync(EmdsDbContext ctx, Guid workspaceId,
        ISet<Guid> before, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(before);

        // Every task of the workspace is loaded first, then the snapshot check runs in memory
        // against the local set.
        var created = (await ctx.Tasks.AsNoTracking()
            .Where(t => t.WorkspaceId == workspaceId)
            .ToListAsync(ct).ConfigureAwait(true))
            .Where(t => !before.Contains(t.TaskId))
            .ToList();
        if (created.Count == 0)
            return null;

        var createdIds = created.Select(t => t.TaskId).ToHashSet();
        // A task whose parent is also new is not a root. If every new task has a new parent, the
        // earliest created task is used instead. Example: new A (no parent) and B (parent A) gives
        // A.
        var root = created.Where(t => !t.ParentTaskId.HasValue || !createdIds.Contains(t.ParentTaskId.Value))
                          .OrderBy(t => t.CreatedAt)
                          .FirstOrDefault() ?? created.OrderBy(t => t.CreatedAt).First();

        // Newest result by CreatedAt, or null when the root has no results yet.
        var resultId = await ctx.Results.AsNoTracking()
            .Where(r => r.TaskId == root.TaskId)
            .OrderByDescending(r => r.CreatedAt)
            .Select(r => (Guid?)r.ResultId)
            .FirstOrDefaultAsync(ct).ConfigureAwait(true);

        return new TaskCreationOutcome(root.TaskId, resultId);
    }
}
