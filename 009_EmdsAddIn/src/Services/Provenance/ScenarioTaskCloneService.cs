/*
 * Clones a source task and its descendant tasks into new tasks of the same analysis and applies
 * scenario edits to the cloned root. For workflow runs, it also clones other workflow run roots
 * that share the source's run. The sourceToClone map from source id to clone id is filled as
 * clones are added and then drives the relinking of LinkedRunId and SequenceGroupId, the
 * hidden-task list and the result. Model edits, backup promotion, field mappings, source input
 * files and artifact path rewrites all act on the tracked clone root. Everything is added to one
 * context and persisted by a single SaveChangesAsync at the end, so a throw before then leaves
 * those clones unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

public sealed class ScenarioTaskCloneService
{
    public async Task<ScenarioTaskCloneResult> CloneAsync(
        IDbContextFactory<EmdsDbContext> dbFactory,
        ScenarioTaskCloneRequest request,
        CancellationToken ct = default)
    {
        // ParentRunId is the baseline run the scenario starts from; the analysis is the source task's own.
        Guid analysisId;
        // A short-lived context resolves the analysis. A missing source task yields Guid.Empty
        // here, and the not-found check below then throws.
        await using (var lookup = dbFactory.CreateDbContext())
            analysisId = await lookup.Tasks.Where(t => t.TaskId == request.SourceTaskId)
                .Select(t => t.AnalysisId).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        var shared = await ModelLinkWriter.EnsureSharedLinkStateAsync(
            dbFactory, analysisId, ct).ConfigureAwait(false);
        // Refuses to clone from a shared analysis before any task is added.
        if (shared?.IsShared == true)
            throw new InvalidOperationException(
                "This analysis is already shared and locked. Use Re-open for editing before creating a scenario.");

        await using var ctx = dbFactory.CreateDbContext();
        // Loads the analysis's tasks tracked, oldest first; the relinking loops below edit these
        // entities as well as the new clones.
        var allTasks = await ctx.Tasks
            .Where(t => t.AnalysisId == analysisId)
            .OrderBy(t => t.CreatedAt)
            .ToListAsync(ct).ConfigureAwait(false);
        var source = allTasks.FirstOrDefault(t => t.TaskId == request.SourceTaskId)
                     ?? throw new InvalidOperationException(
                         $"Task {request.SourceTaskId:D} was not found in analysis {analysisId:D}.");

        var now = DateTime.UtcNow;
        // The clone root gets the requested name and keeps the source's parent, so it sits beside
        // the source in the tree.
        var trackedRoot = CloneTask(source, request.NewTaskName, source.ParentTaskId, request, now);
        ctx.Tasks.Add(trackedRoot);
        var sourceToClone = new Dictionary<Guid, Guid> { [source.TaskId] = trackedRoot.TaskId };
        CloneChildren(ctx, allTasks, source.TaskId, trackedRoot.TaskId, request, sourceToClone, now);

        // Workflow orchestrators own extra hidden child tasks with LinkedRunId and
        // don't necessarily have EmdsTask.ParentTaskId links. Clone the whole
        // source workflow run as a hidden scenario run so Try again reproduces it
        // end-to-end. Individual engine tasks can still use ScopeTaskId/ScopeDescendants.
        var workflowRunRootIds = CollectSubtree(
                allTasks,
                request.ScopeTaskId ?? request.SourceTaskId,
                request.ScopeTaskId.HasValue && request.ScopeDescendants || IsWorkflowTask(source))
            .ToHashSet();
        // Other "EMDS_WORKFLOW" tasks outside that set whose run key (LinkedRunId, else own id)
        // matches the source's run key.
        var additionalRunRootIds = allTasks
            .Where(t => t.TaskId != source.TaskId &&
                        !workflowRunRootIds.Contains(t.TaskId) &&
                        string.Equals(t.EngineType, "EMDS_WORKFLOW", StringComparison.OrdinalIgnoreCase) &&
                        (t.LinkedRunId ?? t.TaskId) == (source.LinkedRunId ?? source.TaskId))
            .OrderBy(t => t.CreatedAt)
            .Select(t => t.TaskId)
            .ToList();
        // Copies the source run's RunLinks onto the clone root's run key with new ids and IsShared
        // false, keeping PriorRunId and timestamps. The query runs synchronously against the
        // database.
        if (additionalRunRootIds.Count > 0)
            ctx.RunLinks.AddRange(
                ctx.RunLinks
                    .Where(l => l.RunId == source.LinkedRunId || l.RunId == source.TaskId)
                    .ToList()
                    .Select(l => new RunLink
                    {
                        RunLinkId = Guid.NewGuid(),
                        RunId = trackedRoot.LinkedRunId ?? trackedRoot.TaskId,
                        PriorRunId = l.PriorRunId,
                        IsShared = false,
                        CreatedAt = l.CreatedAt,
                        UpdatedAt = l.UpdatedAt,
                    }));

        foreach (var rootTaskId in additionalRunRootIds)
        {
            // Roots already reached as descendants of the source keep their existing clone and are
            // not cloned again.
            if (!sourceToClone.ContainsKey(rootTaskId))
            {
                var sourceRoot = allTasks.FirstOrDefault(t => t.TaskId == rootTaskId);
                if (sourceRoot == null) continue;
                var cloneRoot = CloneTask(sourceRoot, sourceRoot.Name, null, request, now);
                ctx.Tasks.Add(cloneRoot);
                sourceToClone[rootTaskId] = cloneRoot.TaskId;
                CloneChildren(ctx, allTasks, rootTaskId, cloneRoot.TaskId, request, sourceToClone, now);
            }
        }

        // Any tracked task in the analysis whose LinkedRunId names a cloned source is pointed at
        // that source's clone, and the linked_run_id attachment in its metadata is updated to
        // match.
        foreach (var task in ctx.Tasks.Local.Where(t =>
                     t.AnalysisId == analysisId &&
                     t.LinkedRunId.HasValue &&
                     sourceToClone.ContainsKey(t.LinkedRunId.Value)))
        {
            task.LinkedRunId = sourceToClone[task.LinkedRunId!.Value];
            task.UpdatedAt = now;
            task.Metadata = OrchestratorMapper.SetNamedAttachment(
                task.Metadata, "linked_run_id", task.LinkedRunId);
        }
        // SequenceGroupId is remapped only for groups whose id lies in the workflow subtree set
        // and was cloned.
        foreach (var task in ctx.Tasks.Local.Where(t =>
                     t.AnalysisId == analysisId &&
                     t.SequenceGroupId.HasValue &&
                     workflowRunRootIds.Contains(t.SequenceGroupId.Value) &&
                     sourceToClone.ContainsKey(t.SequenceGroupId.Value)))
        {
            task.SequenceGroupId = sourceToClone[task.SequenceGroupId!.Value];
            task.UpdatedAt = now;
        }

        // This is the clone root itself, looked up from the change tracker.
        var editTask = ctx.Tasks.Local.First(
            t => t.TaskId == trackedRoot.TaskId && t.AnalysisId == analysisId);

        var relativeParameters = ModelLinkService.ComputeRelativeWorkingDirectory(
            analysisId, trackedRoot.TaskId);
        ScenarioTaskModelEditWriter.ApplyToTaskMetadata(
            ctx,
            editTask,
            analysisId,
            trackedRoot.TaskId,
            request.ModelEditPayload,
            relativeParameters);

        var accessoryTasks = ctx.Tasks.Local
            .Where(t => t.AnalysisId == analysisId)
            .Where(SharedModelBackup.IsAccessoryOfModelSnapshotRoot)
            .ToList();
        var backupResult = ScenarioBackupPromotion.Promote(
            accessoryTasks,
            sourceModelSnapshotTaskId: null,
            analysisId);
        // When promotion among accessory tasks changed nothing and model edits exist, falls back
        // to the first task (other than the clone root) whose name and engine type carry the
        // backup prefixes. It updates that task only when its working directory actually moves,
        // setting the snapshot id only if none was set.
        if (!backupResult.Changed && !string.IsNullOrWhiteSpace(request.ModelEditPayload))
        {
            var fallbackBackup = ctx.Tasks.Local
                .Where(t => t.AnalysisId == analysisId &&
                            t.TaskId != trackedRoot.TaskId)
                .FirstOrDefault(t =>
                    t.Name.StartsWith(
                        ModelLinkService.BackupNamePrefix, StringComparison.OrdinalIgnoreCase) &&
                    t.EngineType.StartsWith(
                        ModelLinkService.BackupEngineTypePrefix, StringComparison.OrdinalIgnoreCase));
            if (fallbackBackup?.WorkingDirectory is { Length: > 0 } fallbackSnapshotDir)
            {
                var promoted = SharedModelBackup.EnsureSharedFromSnapshot(
                    analysisId,
                    fallbackBackup.TaskId,
                    fallbackSnapshotDir,
                    trackedRoot.WorkingDirectory ?? string.Empty,
                    Array.Empty<string>());
                if (!string.Equals(
                        promoted.WorkingDirectory, fallbackBackup.WorkingDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    fallbackBackup.WorkingDirectory = promoted.WorkingDirectory;
                    if (promoted.ModelSnapshotId.HasValue &&
                        !fallbackBackup.ModelSnapshotId.HasValue)
                        fallbackBackup.ModelSnapshotId = promoted.ModelSnapshotId;
                    fallbackBackup.UpdatedAt = DateTime.UtcNow;
                    backupResult = ScenarioBackupPromotion.Result.Promoted(fallbackBackup.WorkingDirectory);
                }
            }
        }
        // Thrown before SaveChangesAsync, so the clones added to this context are never saved.
        if (!string.IsNullOrWhiteSpace(request.ModelEditPayload) &&
            ScenarioTaskModelEditWriter.CdpHasScenarioOverrides(request.ModelEditPayload) &&
            string.IsNullOrWhiteSpace(backupResult.WorkingDirectory))
            throw new InvalidOperationException(
                "Scenario CDP overrides require a shared model backup. Create one from this model before cloning.");

        var fieldMappings = ScenarioTaskFieldMappingWriter.Apply(
            ctx,
            editTask,
            request.FieldMappingPayload,
            request.ModelEditPayload);

        // Every task created by this call, including the root and additional run roots.
        var clonedTasks = ctx.Tasks.Local
            .Where(t => t.AnalysisId == analysisId && sourceToClone.ContainsValue(t.TaskId))
            .ToList();
        var runFilesResult = SourceInputFileNormalizer.Apply(
            ctx,
            editTask,
            clonedTasks,
            request.SourceInputFilePayload,
            requireLocalSourceFile: request.UseUpdatedSourceFile);
        // Rewrites are resolved now but applied just before saving.
        var artifactRewrites = ModelEditArtifactCloner.ResolveAndRewriteBeforePersistence(
            ctx,
            editTask,
            request.ModelEditPayload,
            SourceInputFileNormalizer.PreferredRoots,
            analysisId,
            sourceToClone.Values.ToHashSet());

        // Stays empty when IncludeByproducts is set, so no metadata is rewritten below.
        var hiddenTaskIds = new List<Guid>();
        if (!request.IncludeByproducts)
        {
            // Products stay in the original run (still openable). The scenario run
            // keeps the chain of custody via lineage instead of recomputing detail
            // layers. Hide the cloned root + descendants (and, for workflows, the
            // whole clone run).
            hiddenTaskIds = CollectSubtree(
                    ctx.Tasks.Local.Where(t => t.AnalysisId == analysisId).ToList(),
                    trackedRoot.TaskId,
                    includeDescendants: true)
                .ToList();
            // Adds clones of additional run roots and their descendants that lie outside the root
            // subtree, without duplicates.
            if (additionalRunRootIds.Count > 0)
                hiddenTaskIds.AddRange(sourceToClone.Values.Except(hiddenTaskIds));
        }
        foreach (var taskId in hiddenTaskIds)
        {
            var hidden = ctx.Tasks.Local.First(t => t.TaskId == taskId && t.AnalysisId == analysisId);
            // Each listed task's scenario block is rebuilt with the request's source task id as
            // source_task_id and its own id as cloned_task_id.
            hidden.Metadata = MergeMetadata(hidden.Metadata, request, request.SourceTaskId, hidden.TaskId, now);
            hidden.UpdatedAt = now;
        }
        ModelEditArtifactCloner.ApplyPathRewrites(ctx, editTask, artifactRewrites);

        // One save persists the clones, copied run links, relinked tasks and all edits together.
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        // The clone count includes the root and every additional run root.
        return new ScenarioTaskCloneResult(
            trackedRoot.TaskId,
            sourceToClone.Count,
            hiddenTaskIds,
            sourceToClone,
            editTask.Metadata,
            backupResult.WorkingDirectory,
            backupResult.CreatedFromSource,
            fieldMappings.ChangesFieldsProgrammatically,
            fieldMappings.FieldMappingSummary,
            fieldMappings.PayloadNormalized,
            runFilesResult,
            artifactRewrites);
    }

    /// <summary>
    /// Depth first: children are ordered by CreatedAt then Name, and each child is added and mapped
    /// before its own children are cloned.
    /// </summary>
    private static void CloneChildren(
        EmdsDbContext ctx,
        IReadOnlyList<EmdsTask> allTasks,
        Guid sourceParentId,
        Guid cloneParentId,
        ScenarioTaskCloneRequest request,
        Dictionary<Guid, Guid> sourceToClone,
        DateTime now)
    {
        foreach (var child in allTasks
                     .Where(t => t.ParentTaskId == sourceParentId)
                     .OrderBy(t => t.CreatedAt)
                     .ThenBy(t => t.Name))
        {
            var cloned = CloneTask(child, child.Name, cloneParentId, request, now);
            ctx.Tasks.Add(cloned);
            sourceToClone[child.TaskId] = cloned.TaskId;
            CloneChildren(ctx, allTasks, child.TaskId, cloned.TaskId, request, sourceToClone, now);
        }
    }

    /// <summary>
    /// Gets a new id and copies identity, model and input fields. Result tables and output layer
    /// are cleared. LinkedRunId, SequenceGroupId and WorkingDirectory are not set here.
    /// </summary>
    private static EmdsTask CloneTask(
        EmdsTask source,
        string name,
        Guid? parentTaskId,
        ScenarioTaskCloneRequest request,
        DateTime now)
    {
        var taskId = Guid.NewGuid();
        return new EmdsTask
        {
            TaskId = taskId,
            WorkspaceId = source.WorkspaceId,
            StudyId = source.StudyId,
            AnalysisId = source.AnalysisId,
            ParentTaskId = parentTaskId,
            Name = name,
            EngineType = source.EngineType,
            ModelPath = source.ModelPath,
            ModelSnapshotId = source.ModelSnapshotId,
            InputTables = source.InputTables,
            ResultTables = null,
            OutputLayerName = null,
            Metadata = MergeMetadata(source.Metadata, request, source.TaskId, taskId, now),
            WorkflowDefinitionId = source.WorkflowDefinitionId,
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Preorder walk over ParentTaskId links. For root A with children B and C, where B has child
    /// D, the result is A, B, D, C when B comes first in the list. The root id is returned even
    /// when no task carries it.
    /// </summary>
    private static IReadOnlyList<Guid> CollectSubtree(
        IReadOnlyList<EmdsTask> allTasks,
        Guid rootTaskId,
        bool includeDescendants)
    {
        var ids = new List<Guid> { rootTaskId };
        if (!includeDescendants) return ids;
        foreach (var child in allTasks.Where(t => t.ParentTaskId == rootTaskId))
            ids.AddRange(CollectSubtree(allTasks, child.TaskId, includeDescendants));
        return ids;
    }

    private static bool IsWorkflowTask(EmdsTask task) =>
        string.Equals(task.EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps existing metadata keys and replaces any existing scenario block. Only when
    /// isReplacementSource is true is a workspace block that marks the task hidden added.
    /// </summary>
    private static string MergeMetadata(
        string? sourceMetadata,
        ScenarioTaskCloneRequest request,
        Guid sourceTaskId,
        Guid clonedTaskId,
        DateTime now,
        bool isReplacementSource = false)
    {
        var metadata = ReadMetadata(sourceMetadata);
        metadata["scenario"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["source_task_id"] = sourceTaskId,
            ["cloned_task_id"] = clonedTaskId,
            ["parent_run_id"] = request.ParentRunId,
            ["clone_mode"] = request.Mode.ToString(),
            ["created_at_utc"] = now,
            ["is_replacement_source"] = isReplacementSource
        };
        if (isReplacementSource)
        {
            metadata["workspace"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["hidden"] = true,
                ["hidden_reason"] = "replaced_by_scenario",
                ["replaced_by_task_id"] = clonedTaskId,
                ["replaced_at_utc"] = now
            };
        }
        return JsonSerializer.Serialize(metadata);
    }

    /// <summary>
    /// Because a successfully parsed object uses a case-insensitive comparer, an existing
    /// "Scenario" key is overwritten rather than duplicated. A JSON null gives an empty dictionary,
    /// and non-object or malformed JSON is kept as a string under source_metadata.
    /// </summary>
    private static Dictionary<string, object?> ReadMetadata(string? metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata)) return new Dictionary<string, object?>(StringComparer.Ordinal);
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(metadata);
            return parsed?.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.OrdinalIgnoreCase)
                   ?? new Dictionary<string, object?>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["source_metadata"] = metadata
            };
        }
    }
}
