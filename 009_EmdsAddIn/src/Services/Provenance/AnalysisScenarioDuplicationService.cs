/*
 * Copies a stored analysis into a new scenario analysis in one database context and saves the new
 * rows together in a single call. DuplicateAsync loads the source analysis and its tasks, then
 * resolves a workflow definition, reading it from metadata or inferring one, and clones it. It
 * then clones each task in parent-before-child order, giving each distinct task workflow one
 * cloned definition. Every cloned payload goes through ScenarioTaskIdRemap with the complete
 * source-to-clone task map. After saving, it records a workflow revision, runs the shadow pipeline
 * sync and writes an activity event. The private helpers are static and share only the indented
 * serializer options.
 */
using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;
using Emds.Data.Repositories;
using System.Text.Json;
using System.Text.Json.Nodes;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Duplicates an analysis and its task tree into a clean scenario copy, without reparenting
/// or mutating the baseline analysis. Task clones carry scenario metadata for baseline task links
/// and omit copied result-table/layer references so the scenario run can produce its own outputs.
/// </summary>
public sealed record AnalysisScenarioDuplicationResult(
    Guid SourceAnalysisId,
    Guid ScenarioAnalysisId,
    string ScenarioName,
    Guid ScenarioWorkflowDefinitionId,
    IReadOnlyDictionary<Guid, Guid> SourceToCloneTaskIds);

/// <summary>
/// Holds no instance state, so one instance can serve any number of duplications; each call opens
/// and disposes its own context.
/// </summary>
public sealed class AnalysisScenarioDuplicationService
{
    /// <summary>
    /// Used only where a whole workflow payload is re-serialized; metadata JSON is written with the
    /// default compact options.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions PayloadJsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Throws InvalidOperationException when the source analysis id is unknown. A blank or
    /// whitespace name becomes the source name plus " (scenario)", and any other name is trimmed.
    /// </summary>
    public async Task<AnalysisScenarioDuplicationResult> DuplicateAsync(
        IDbContextFactory<EmdsDbContext> dbFactory,
        Guid sourceAnalysisId,
        string? scenarioName = null,
        CancellationToken ct = default)
    {
        await using var ctx = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var source = await ctx.Analyses
            .FirstOrDefaultAsync(a => a.AnalysisId == sourceAnalysisId, ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Analysis '{sourceAnalysisId}' was not found.");

        // Read without tracking, since the source tasks are only copied. The CreatedAt-then-Name
        // order is the tie order the depth sort keeps, because OrderBy is stable.
        var sourceTasks = await ctx.Tasks.AsNoTracking()
            .Where(t => t.AnalysisId == sourceAnalysisId)
            .OrderBy(t => t.CreatedAt)
            .ThenBy(t => t.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // scenarioId is written into the analysis metadata as scenario_id and is distinct from the
        // new analysis's own primary key.
        var scenarioId = Guid.NewGuid();
        var scenarioAnalysisId = Guid.NewGuid();
        scenarioName = string.IsNullOrWhiteSpace(scenarioName)
            ? source.Name + " (scenario)"
            : scenarioName.Trim();
        var now = DateTime.UtcNow;

        // Non-null only when the metadata parses as a JSON object with a workflow_definition_id
        // value that parses as a Guid.
        var workflowId = TryReadGuidMetadata(source.Metadata, "workflow_definition_id");
        var sourceWorkflow = workflowId.HasValue
            ? await ctx.WorkflowDefinitions.AsNoTracking()
                .FirstOrDefaultAsync(w => w.WorkflowDefinitionId == workflowId.Value, ct)
                .ConfigureAwait(false)
            : null;
        // Covers both a missing metadata id and an id that no longer matches a row. The inferred
        // definition itself is not added to the context; only its clone below is.
        sourceWorkflow ??= await InferAnalysisWorkflowAsync(ctx, source, sourceTasks, ct).ConfigureAwait(false);
        var scenarioWorkflow = CloneWorkflowDefinition(sourceWorkflow, scenarioName, now);
        ctx.WorkflowDefinitions.Add(scenarioWorkflow);

        var scenarioAnalysis = new Analysis
        {
            AnalysisId = scenarioAnalysisId,
            WorkspaceId = source.WorkspaceId,
            StudyId = source.StudyId,
            Name = scenarioName,
            Description = source.Description,
            Metadata = BuildScenarioAnalysisMetadata(source, scenarioId, scenarioAnalysisId, scenarioWorkflow.WorkflowDefinitionId),
            CreatedAt = now,
            UpdatedAt = now
        };
        ctx.Analyses.Add(scenarioAnalysis);

        // Filled one task at a time in the loop; parent lookups rely on parents appearing earlier,
        // and the remap after the loop relies on the map being complete.
        var sourceToCloneTaskIds = new Dictionary<Guid, Guid>();
        // Caches each source workflow id to its clone, so tasks that share a definition share one
        // cloned definition instead of getting one each.
        var workflowDefinitionMap = new Dictionary<Guid, Guid>();
        var clonedTasks = new List<EmdsTask>();
        // Starts with the analysis-level clone so its payload is remapped along with every
        // task-level clone.
        var clonedDefinitions = new List<WorkflowDefinition> { scenarioWorkflow };

        // Insert parents before children so the DB cascade/foreign keys remain satisfiable
        // even when the source tree is stored in arbitrary order.
        foreach (var sourceTask in sourceTasks.OrderBy(DepthKey(sourceTasks)))
        {
            var cloneId = Guid.NewGuid();
            sourceToCloneTaskIds[sourceTask.TaskId] = cloneId;

            Guid? cloneWorkflowId = null;
            if (sourceTask.WorkflowDefinitionId is Guid sourceTaskWorkflowId)
            {
                // Hits the database only the first time a given source workflow id is seen.
                if (!workflowDefinitionMap.TryGetValue(sourceTaskWorkflowId, out var mappedWorkflowId))
                {
                    var wf = await ctx.WorkflowDefinitions.AsNoTracking()
                        .FirstOrDefaultAsync(w => w.WorkflowDefinitionId == sourceTaskWorkflowId, ct)
                        .ConfigureAwait(false);
                    if (wf is not null)
                    {
                        var cloned = CloneWorkflowDefinition(wf, wf.Name + " (scenario)", now);
                        ctx.WorkflowDefinitions.Add(cloned);
                        clonedDefinitions.Add(cloned);
                        mappedWorkflowId = cloned.WorkflowDefinitionId;
                        workflowDefinitionMap[sourceTaskWorkflowId] = mappedWorkflowId;
                    }
                }

                cloneWorkflowId = mappedWorkflowId;
            }

            // A parent already cloned in this loop is replaced by its clone; otherwise the stored
            // parent id is copied unchanged.
            Guid? cloneParentId;
            if (sourceTask.ParentTaskId is Guid sourceParentId
                && sourceToCloneTaskIds.TryGetValue(sourceParentId, out var cloneParent))
            {
                cloneParentId = cloneParent;
            }
            else
            {
                cloneParentId = sourceTask.ParentTaskId;
            }

            // InputTables is copied from the source, while ResultTables and OutputLayerName start
            // null so the scenario produces its own outputs.
            clonedTasks.Add(new EmdsTask
            {
                TaskId = cloneId,
                WorkspaceId = sourceTask.WorkspaceId,
                StudyId = sourceTask.StudyId,
                AnalysisId = scenarioAnalysisId,
                ParentTaskId = cloneParentId,
                Name = sourceTask.Name,
                EngineType = sourceTask.EngineType,
                ModelPath = sourceTask.ModelPath,
                ModelSnapshotId = sourceTask.ModelSnapshotId,
                InputTables = sourceTask.InputTables,
                ResultTables = null,
                OutputLayerName = null,
                Metadata = BuildScenarioTaskMetadata(sourceTask, sourceTask.TaskId, cloneId, now),
                WorkflowDefinitionId = cloneWorkflowId,
                CreatedAt = now,
                UpdatedAt = now
            });
        }

        ctx.Tasks.AddRange(clonedTasks);

        // Runs only after every task has its clone id, because each payload is passed to Remap
        // with the full source-to-clone map.
        foreach (var cloned in clonedDefinitions)
            cloned.Payload = ScenarioTaskIdRemap.Remap(cloned.Payload, sourceToCloneTaskIds);

        // Persists the new analysis, the cloned definitions and the cloned tasks in one call; the
        // steps after it work with the saved rows.
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);

        // Records a revision only for the analysis-level workflow, using its remapped payload.
        await new ProvenanceRepository(ctx).EnsureWorkflowRevisionAsync(
            scenarioWorkflow.WorkflowDefinitionId,
            scenarioWorkflow.Payload,
            changeSummary: "duplicate analysis as scenario",
            ct).ConfigureAwait(false);

        // Mirror the scenario tasks into the pipeline/step shadow tables.
        await ShadowPipelineSyncService.TrySyncForAnalysisAsync(ctx, scenarioAnalysisId, ct).ConfigureAwait(false);

        await ActivityLog.TryRecordAsync(ctx, new ActivityEvent
        {
            WorkspaceId = source.WorkspaceId,
            StudyId = source.StudyId,
            AnalysisId = scenarioAnalysisId,
            Kind = "scenario_duplicated",
            Summary = $"Analysis '{source.Name}' duplicated as scenario '{scenarioName}'",
            AfterJson = ActivityLog.Json(new
            {
                sourceAnalysisId = source.AnalysisId,
                scenarioName,
                scenarioTaskCount = sourceToCloneTaskIds.Count
            })
        }, ct).ConfigureAwait(false);

        // Returns the source-to-clone map so callers can find the scenario copy of any baseline
        // task.
        return new AnalysisScenarioDuplicationResult(
            source.AnalysisId,
            scenarioAnalysisId,
            scenarioName,
            scenarioWorkflow.WorkflowDefinitionId,
            sourceToCloneTaskIds);
    }

    /// <summary>
    /// Reuses the definition of the first root task, in CreatedAt-then-Name order, when that id
    /// resolves to an existing row. Otherwise it builds a new unsaved definition with one enabled
    /// "task" step per root task, in that same order.
    /// </summary>
    private static async Task<WorkflowDefinition> InferAnalysisWorkflowAsync(
        EmdsDbContext ctx,
        Analysis source,
        IReadOnlyList<EmdsTask> sourceTasks,
        CancellationToken ct)
    {
        if (sourceTasks.FirstOrDefault(t => t.ParentTaskId is null)?.WorkflowDefinitionId is Guid complexWorkflowId)
        {
            var existing = await ctx.WorkflowDefinitions.AsNoTracking()
                .FirstOrDefaultAsync(w => w.WorkflowDefinitionId == complexWorkflowId, ct)
                .ConfigureAwait(false);
            if (existing is not null) return existing;
        }

        var analysisName = source.Name;
        var inferred = new WorkflowDefinitionPayload
        {
            Id = Guid.NewGuid().ToString(),
            Name = analysisName + " Pipeline",
            Description = "Scenario analysis pipeline"
        };

        var orderedTasks = sourceTasks
            .Where(t => t.ParentTaskId is null)
            .OrderBy(t => t.CreatedAt)
            .ThenBy(t => t.Name)
            .ToList();

        foreach (var task in orderedTasks)
        {
            // Step ids and task_id hold source task ids; the clone made from this definition has
            // its payload remapped later with the full task map.
            inferred.Steps.Add(new WorkflowDefinitionStep
            {
                Id = task.TaskId.ToString(),
                Name = task.Name,
                StepType = "task",
                Enabled = true,
                Config = new Dictionary<string, object?>
                {
                    ["task_id"] = task.TaskId.ToString(),
                    ["engine_type"] = task.EngineType,
                    ["model_path"] = task.ModelPath ?? string.Empty,
                    ["input_source"] = "assessment"
                }
            });
        }

        return new WorkflowDefinition
        {
            WorkflowDefinitionId = Guid.NewGuid(),
            WorkspaceId = source.WorkspaceId,
            Name = analysisName + " Pipeline",
            Description = "Scenario analysis pipeline",
            Payload = JsonSerializer.Serialize(inferred, PayloadJsonOptions),
            FailureMode = "stop_partial",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Gives the clone a fresh row id and, when the payload parses, a fresh payload Id and the
    /// scenario name. A payload that deserializes to null is also kept as-is.
    /// </summary>
    private static WorkflowDefinition CloneWorkflowDefinition(
        WorkflowDefinition source,
        string scenarioName,
        DateTime now)
    {
        var payload = source.Payload;
        try
        {
            var document = JsonSerializer.Deserialize<WorkflowDefinitionPayload>(source.Payload);
            if (document is not null)
            {
                document.Id = Guid.NewGuid().ToString();
                document.Name = scenarioName;
                payload = JsonSerializer.Serialize(document, PayloadJsonOptions);
            }
        }
        catch
        {
            // Preserve an unparsable payload as-is rather than blocking duplication.
        }

        return new WorkflowDefinition
        {
            WorkflowDefinitionId = Guid.NewGuid(),
            WorkspaceId = source.WorkspaceId,
            Name = scenarioName,
            Description = source.Description,
            Payload = payload,
            FailureMode = source.FailureMode,
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Starts from the source metadata, so unrelated keys carry over, then marks the analysis as a
    /// scenario, links it back to its source, and points workflow_definition_id at the cloned
    /// definition.
    /// </summary>
    private static string BuildScenarioAnalysisMetadata(
        Analysis source,
        Guid scenarioId,
        Guid scenarioAnalysisId,
        Guid scenarioWorkflowDefinitionId)
    {
        var meta = ReadMetadataObject(source.Metadata);
        meta["is_scenario"] = true;
        meta["scenario_of"] = source.AnalysisId.ToString("D");
        meta["scenario_id"] = scenarioId.ToString("D");
        meta["workflow_definition_id"] = scenarioWorkflowDefinitionId.ToString("D");
        // Dropped so the copied metadata names the workflow only through the cloned definition id
        // set above.
        meta.Remove("workflow_definition");
        return JsonSerializer.Serialize(meta);
    }

    /// <summary>
    /// Keeps the source task metadata and adds a flat baseline id plus a nested scenario object.
    /// System.Text.Json writes the Guid values as strings and now as an ISO 8601 timestamp.
    /// </summary>
    private static string BuildScenarioTaskMetadata(
        EmdsTask sourceTask,
        Guid sourceTaskId,
        Guid cloneTaskId,
        DateTime now)
    {
        var meta = ReadMetadataObject(sourceTask.Metadata);
        meta["scenario_baseline_task_id"] = sourceTaskId.ToString("D");
        meta["scenario"] = new Dictionary<string, object?>
        {
            ["source_task_id"] = sourceTaskId,
            ["cloned_task_id"] = cloneTaskId,
            ["created_at_utc"] = now,
            ["duplicate_analysis_scenario"] = true
        };
        return JsonSerializer.Serialize(meta);
    }

    /// <summary>
    /// Always returns a case-insensitive dictionary. Empty input gives an empty one, and so does
    /// the JSON literal null.
    /// </summary>
    private static Dictionary<string, object?> ReadMetadataObject(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson)) return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Values come back as JsonElement instances, which serialize back to their original
            // JSON.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, object?>>(metadataJson);
            return parsed is null
                ? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object?>(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Reached when the JSON is not an object, for example "[1,2]". It is also reached when
            // two keys differ only by case, since the case-insensitive copy constructor then
            // throws. The raw text is kept under previous_metadata rather than lost.
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["previous_metadata"] = metadataJson
            };
        }
    }

    /// <summary>
    /// Returns null for blank input, non-object JSON, a missing key, or a value that is not a Guid;
    /// a non-string value is tried through its raw JSON text.
    /// </summary>
    private static Guid? TryReadGuidMetadata(string? metadataJson, string key)
    {
        if (string.IsNullOrWhiteSpace(metadataJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            if (!doc.RootElement.TryGetProperty(key, out var prop)) return null;
            return Guid.TryParse(prop.ValueKind == JsonValueKind.String ? prop.GetString() : prop.ToString(), out var id)
                ? id
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a sort key equal to a task's distance from its root. For example, with A as root, B
    /// under A and C under B, the keys are 0, 1 and 2. Sorting by this key places every parent
    /// before its children.
    /// </summary>
    private static Func<EmdsTask, int> DepthKey(IReadOnlyList<EmdsTask> tasks)
    {
        var depth = new Dictionary<Guid, int>();

        int Depth(Guid taskId)
        {
            // Memoizes depths, so each task's parent chain is walked once in total across the
            // whole sort.
            if (depth.TryGetValue(taskId, out var cached)) return cached;
            // Single throws unless exactly one loaded task has this id, including a parent id
            // referenced by a child.
            var task = tasks.Single(t => t.TaskId == taskId);
            var value = task.ParentTaskId is Guid parentId ? Depth(parentId) + 1 : 0;
            depth[taskId] = value;
            return value;
        }

        return task => Depth(task.TaskId);
    }
}
