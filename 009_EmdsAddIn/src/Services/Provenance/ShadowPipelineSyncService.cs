using System.Collections.ObjectModel;
using System.Text.Json;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// <para>
/// Keeps a per-analysis <b>shadow</b> <c>WorkflowDefinition</c> — one <c>"task"</c> step per real
/// <c>EmdsTask</c>, nested per the <c>EmdsTask.ParentTaskId</c> tree — in sync with the Analysis's
/// actual task tree.
/// </para>
/// <para>
/// <b>Per-step fidelity</b> reads each linked task's <c>WorkflowDefinition.Payload</c> and merges its
/// first <c>"task"</c> step's <c>Config</c> into shadow steps that still hold the synthesized
/// skeleton config. Non-task steps pass through unchanged.
/// </para>
/// <para>
/// <b>Drift</b> is reconciled in one pass: a top-level "task" step whose task_id is missing from the
/// current tree is dropped unless it is flagged <c>scenario_variant</c>; tasks not yet placed in the
/// step tree are appended as skeleton steps.
/// </para>
/// <para>
/// The shadow's id is stored under <c>workflow_definition_id</c> in the analysis <c>Metadata</c>,
/// and a head revision is ensured after every sync.
/// </para>
/// </summary>
public sealed class ShadowPipelineSyncService
{
    /// <summary>
    /// Engine type → pipeline step key. Unmapped engine types pass through lowercased — see
    /// <see cref="SynthesizeTaskConfig"/>.
    /// </summary>
    private static readonly Dictionary<string, string> EngineToPipelineKey =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["NETWEAVER"] = "netweaver",
            ["CDP"] = "cdp",
            ["ZALLEVEX"] = "zallevex",
            ["PORTFOLIO"] = "portfolio",
            ["WORKFLOW"] = "workflow",
            ["SCRIPT"] = "python_script",
            ["SMILE"] = "smile",
            ["BAYESFUSION"] = "bayesfusion",
            ["GENERIC"] = "generic",
        };

    public static async Task TrySyncForAnalysisAsync(
        EmdsDbContext ctx,
        Guid analysisId,
        CancellationToken ct = default)
    {
        // The catch-all also swallows OperationCanceledException, so a cancelled sync ends
        // quietly.
        try
        {
            await new ShadowPipelineSyncService().SyncForAnalysisAsync(ctx, analysisId, ct).ConfigureAwait(false);
        }
        catch
        {
            // Swallowed: a broken shadow must never abort the caller.
        }
    }

    public async Task<Guid?> SyncForAnalysisAsync(
        EmdsDbContext ctx,
        Guid analysisId,
        CancellationToken ct = default)
    {
        // Tracked, because Metadata and UpdatedAt are written back below.
        var analysis = await ctx.Analyses.FirstOrDefaultAsync(a => a.AnalysisId == analysisId, ct)
            .ConfigureAwait(false);
        if (analysis == null)
        {
            return null;
        }

        var tasks = ShadowPipelineMembership
            .Members(await ctx.Tasks.AsNoTracking().Where(t => t.AnalysisId == analysisId)
                .OrderBy(t => t.CreatedAt)
                .ToListAsync(ct)
                .ConfigureAwait(false));
        // With no member tasks this returns null without creating or touching any shadow or
        // metadata.
        if (tasks.Count == 0)
        {
            return null;
        }

        // ToDictionary throws on a duplicate TaskId; TrySyncForAnalysisAsync swallows that.
        var taskById = tasks.ToDictionary(t => t.TaskId);
        // A task whose parent is not among the members counts as a root. It is appended at top
        // level with input_source "assessment".
        var roots = tasks.Where(t => !t.ParentTaskId.HasValue || !taskById.ContainsKey(t.ParentTaskId.Value)).ToList();

        // ---- Resolve (or mint) the head shadow WorkflowDefinition ----
        var defId = TryReadGuidMetadata(analysis.Metadata, "workflow_definition_id");
        // Tracked: every path below mutates the head row — minting a new one or splicing the
        // reconciled steps into its payload.
        WorkflowDefinition? workflowRow = null;
        if (defId.HasValue)
        {
            var defIdValue = defId.Value;
            workflowRow = await ctx.WorkflowDefinitions
                .FirstOrDefaultAsync(w => w.WorkflowDefinitionId == defIdValue, ct).ConfigureAwait(false);
        }

        WorkflowDefinitionPayload payload;

        // This is also reached when the metadata id is missing or unparsable, or points at a row
        // that no longer exists. The new row's id then replaces the old one in the metadata.
        if (workflowRow == null)
        {
            // No head row yet — mint a new shadow definition.
            payload = new WorkflowDefinitionPayload
            {
                Id = Guid.NewGuid().ToString("D"),
                Name = analysis.Name + " Pipeline",
                Description = analysis.Description ?? string.Empty,
            };

            // The minted payload Id is a separate new Guid, not this row id. FailureMode is set
            // only here, so an existing row keeps its own.
            workflowRow = new WorkflowDefinition
            {
                WorkflowDefinitionId = Guid.NewGuid(),
                WorkspaceId = analysis.WorkspaceId,
                Name = payload.Name,
                Description = payload.Description,
                Payload = WorkflowDefinitionJson.Serialize(payload),
                FailureMode = "stop_partial",
            };
            // Freshly minted row — not yet tracked — so Add it explicitly.
            _ = ctx.WorkflowDefinitions.Add(workflowRow);

            defId = workflowRow.WorkflowDefinitionId;
        }
        else
        {
            // Existing row — reconcile its payload rather than overwriting it.
            payload = WorkflowDefinitionJson.Deserialize(workflowRow.Payload) ?? new WorkflowDefinitionPayload
            {
                Id = workflowRow.WorkflowDefinitionId.ToString("D"),
                Name = workflowRow.Name,
                Description = workflowRow.Description ?? string.Empty,
            };

            // A stored payload that deserializes to null restarts with no steps, so every live
            // task is appended as a fresh skeleton.
            if (string.IsNullOrWhiteSpace(payload.Id))
            {
                payload.Id = workflowRow.WorkflowDefinitionId.ToString("D");
            }
        }

        // ---- Per-step fidelity: the linked tasks' own config, one batched read ----
        var perTaskConfigById = await LoadPerTaskStepConfigsAsync(ctx, tasks, ct).ConfigureAwait(false);

        // ---- Reconcile the shadow's existing task steps against the live tree ----
        var treeTaskByIdString = tasks.ToDictionary(t => t.TaskId.ToString("D"), t => t, StringComparer.OrdinalIgnoreCase);
        // This set is shared by the reconcile pass and the append pass, so a task found anywhere
        // in the existing steps is not appended again. Two old steps for the same task are both
        // kept.
        var seenTaskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var reconciledSteps = new List<Emds.Workflow.Steps.WorkflowDefinitionStep>();
        foreach (var step in payload.Steps)
        {
            var reconciled = ReconcileStep(step, topLevel: true, treeTaskByIdString, seenTaskIds);
            if (reconciled != null)
            {
                reconciledSteps.Add(reconciled);
            }
        }

        // ---- Skeleton → per-step fidelity: restore the per-task config onto skeleton steps ----
        foreach (var step in PipelineValidationService.Flatten(reconciledSteps))
        {
            // This runs before the append pass, so only steps carried over from the stored payload
            // are considered. Appended steps get their linked config when they are built.
            var taskId = ExtractConfigString(step.Config, "task_id");
            if (taskId == null
                || !treeTaskByIdString.TryGetValue(taskId, out var task)
                || !perTaskConfigById.TryGetValue(task.TaskId, out var richConfig))
            {
                continue;
            }

            // isRoot comes from the live tree. A task that moved between root and child no longer
            // matches its stored input_source, so it gets no merge.
            var skeleton = SynthesizeTaskConfig(
                task,
                isRoot: !task.ParentTaskId.HasValue || !taskById.ContainsKey(task.ParentTaskId.Value));

            // Default (sync-minted) steps carry the skeleton's bare config; only splice the rich
            // per-step fidelity onto a skeleton step rather than over a step configured differently.
            if (IsUnconfiguredSkeleton(step, skeleton))
            {
                // Keys the step already holds are filtered out, so the skeleton's own task_id,
                // engine_type, model_path and input_source win here. Appended steps follow the
                // opposite rule, where the linked config overrides them.
                var richPayload = richConfig.Where(pair => !step.Config.ContainsKey(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                // Once a key outside the skeleton is added, later syncs no longer see this step as
                // a skeleton and leave it alone. The exception is when the only added keys are
                // primary_key or display_field.
                MergeRichConfig(step.Config, richPayload);
            }
        }

        // ---- Append skeletons for every task root/child not seen in the step tree yet ----
        foreach (var root in roots)
        {
            reconciledSteps.AddRange(
                CollectUnseenTaskSteps(
                    root, taskById, perTaskConfigById, seenTaskIds, isRoot: true));
        }

        // ---- Finalize: whole-payload serialize ----
        payload.Steps =
            new ObservableCollection<Emds.Workflow.Steps.WorkflowDefinitionStep>(reconciledSteps);

        // A blank payload name falls back to the analysis name plus " Pipeline".
        workflowRow.Name = string.IsNullOrWhiteSpace(payload.Name) ? analysis.Name + " Pipeline" : payload.Name;
        workflowRow.Description = payload.Description;
        workflowRow.Payload = WorkflowDefinitionJson.Serialize(payload);
        workflowRow.UpdatedAt = DateTime.UtcNow;

        analysis.Metadata = WriteGuidMetadata(analysis.Metadata, "workflow_definition_id", workflowRow.WorkflowDefinitionId);
        analysis.UpdatedAt = DateTime.UtcNow;

        // Nothing is saved before this point, so an earlier throw leaves the database unchanged.
        // Saving first also means a freshly minted row exists before a revision is ensured for it.
        _ = await ctx.SaveChangesAsync(ct).ConfigureAwait(false);

        // ---- Head WorkflowRevision ----
        var revisions = new WorkflowRevisionService(new Emds.Data.Repositories.ProvenanceRepository(ctx));
        await revisions.EnsureRevisionAsync(workflowRow, "Level A shadow pipeline sync", ct)
            .ConfigureAwait(false);

        return workflowRow.WorkflowDefinitionId;
    }

    /// <summary>
    /// Reads every distinct linked task's <c>WorkflowDefinition.Payload</c> in one batched query
    /// and maps each task to its first <c>"task"</c> step's full <c>Config</c> (or the first step's,
    /// when none is a task step).
    /// </summary>
    private static async Task<Dictionary<Guid, Dictionary<string, object?>>> LoadPerTaskStepConfigsAsync(
        EmdsDbContext ctx,
        IReadOnlyList<EmdsTask> tasks,
        CancellationToken ct)
    {
        // Null and Guid.Empty links are skipped, and a definition shared by several tasks is read
        // once.
        var runTimeDefinitionIds = tasks
            .Where(t => t.WorkflowDefinitionId != null && t.WorkflowDefinitionId != Guid.Empty)
            .Select(t => t.WorkflowDefinitionId!.Value)
            .Distinct()
            .ToList();

        if (runTimeDefinitionIds.Count == 0)
        {
            return new Dictionary<Guid, Dictionary<string, object?>>();
        }

        var payloadByDefinitionId = await ctx.WorkflowDefinitions.AsNoTracking()
            .Where(w => runTimeDefinitionIds.Contains(w.WorkflowDefinitionId))
            .ToDictionaryAsync(w => w.WorkflowDefinitionId, w => w.Payload, ct)
            .ConfigureAwait(false);

        var perTaskConfigById = new Dictionary<Guid, Dictionary<string, object?>>();
        foreach (var task in tasks)
        {
            // If the linked row is not found, or its chosen step has an empty config, the task
            // gets no entry and its steps keep the bare skeleton.
            if (task.WorkflowDefinitionId is not { } runTimeDefinitionId
                || !payloadByDefinitionId.TryGetValue(runTimeDefinitionId, out var payloadJson))
            {
                continue;
            }

            var definition = WorkflowDefinitionJson.Deserialize(payloadJson);
            var firstTaskStep = FirstTaskStep(definition);
            if (firstTaskStep?.Config is { Count: > 0 } stepConfig)
            {
                // The JSON round trip turns every value into a JsonElement. That is why the config
                // readers below handle JsonElement alongside string and bool.
                perTaskConfigById[task.TaskId] = CloneConfig(stepConfig);
            }
        }

        return perTaskConfigById;
    }

    /// <summary>
    /// Reconciles one existing shadow step against the live tree. A "task" step whose task_id is
    /// no longer in the tree is dropped when it sits at the top level (or directly under a matched
    /// task step), unless it is flagged <c>scenario_variant</c>; otherwise it is kept as is. A matched
    /// task step takes the task's current name and is marked as seen. Children are reconciled
    /// recursively.
    /// </summary>
    private static Emds.Workflow.Steps.WorkflowDefinitionStep? ReconcileStep(
        Emds.Workflow.Steps.WorkflowDefinitionStep step,
        bool topLevel,
        IReadOnlyDictionary<string, EmdsTask> treeTaskByIdString,
        HashSet<string> seenTaskIds)
    {
        // Non-task steps pass through, with their branches reconciled as non-top-level.
        if (!string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
        {
            var clone = CloneStep(step);
            clone.Children = ReconcileChildren(step.Children, treeTaskByIdString, seenTaskIds);
            clone.ElseChildren = ReconcileChildren(step.ElseChildren, treeTaskByIdString, seenTaskIds);
            return clone;
        }

        // The trimmed form is what gets written back under task_id, and the tree lookup ignores
        // case.
        var taskId = (ExtractConfigString(step.Config, "task_id") ?? string.Empty).Trim();
        var pinnedAlternativeVariant = IsConfigTruthy(step.Config, "scenario_variant");
        var currentTask = taskId.Length > 0 && treeTaskByIdString.TryGetValue(taskId, out var found) ? found : null;

        if (currentTask == null)
        {
            // A vanished task step is dropped only at top level or directly under a matched task
            // step, and never when scenario_variant is truthy. Kept steps retain their stale
            // task_id and are not marked seen.
            if (!pinnedAlternativeVariant && topLevel)
            {
                return null;
            }

            var kept = CloneStep(step);
            kept.Children = ReconcileChildren(step.Children, treeTaskByIdString, seenTaskIds);
            kept.ElseChildren = ReconcileChildren(step.ElseChildren, treeTaskByIdString, seenTaskIds);
            return kept;
        }

        if (taskId.Length > 0)
        {
            _ = seenTaskIds.Add(taskId);
        }

        var configured = CloneStep(step);
        // A blank task name keeps the step's existing name.
        if (!string.IsNullOrWhiteSpace(currentTask.Name))
        {
            configured.Name = currentTask.Name;
        }

        configured.Config ??= new Dictionary<string, object?>();
        configured.Config["task_id"] = taskId;

        configured.Children = ReconcileChildren(step.Children, treeTaskByIdString, seenTaskIds, dropVanishedTasks: true);
        configured.ElseChildren = ReconcileChildren(step.ElseChildren, treeTaskByIdString, seenTaskIds, dropVanishedTasks: true);
        return configured;
    }

    private static ObservableCollection<Emds.Workflow.Steps.WorkflowDefinitionStep> ReconcileChildren(
        IEnumerable<Emds.Workflow.Steps.WorkflowDefinitionStep> steps,
        IReadOnlyDictionary<string, EmdsTask> treeTaskByIdString,
        HashSet<string> seenTaskIds,
        bool dropVanishedTasks = false)
    {
        var result = new ObservableCollection<Emds.Workflow.Steps.WorkflowDefinitionStep>();

        foreach (var step in steps)
        {
            // Only children of a matched task step are reconciled with topLevel true. A vanished,
            // unpinned task nested directly under a matched task is dropped, while one under a
            // non-task step or under a kept vanished step survives.
            var reconciled = ReconcileStep(step, topLevel: dropVanishedTasks, treeTaskByIdString, seenTaskIds);
            if (reconciled != null)
            {
                result.Add(reconciled);
            }
        }

        return result;
    }

    /// <summary>
    /// Recursively walks the live task tree, emitting a skeleton step for each task the
    /// existing shadow definition's step tree did not place yet, nested per the
    /// <c>ParentTaskId</c> tree — children become nested <c>"task"</c> steps. For a task already
    /// placed, only its unplaced descendants are emitted.
    /// </summary>
    private static List<Emds.Workflow.Steps.WorkflowDefinitionStep> CollectUnseenTaskSteps(
        EmdsTask task,
        IReadOnlyDictionary<Guid, EmdsTask> taskById,
        IReadOnlyDictionary<Guid, Dictionary<string, object?>> perTaskConfigById,
        HashSet<string> seenTaskIds,
        bool isRoot)
    {
        var taskIdString = task.TaskId.ToString("D");
        // This scans every member on each call, so children come out in CreatedAt order.
        var children = taskById.Values
            .Where(t => t.ParentTaskId == task.TaskId)
            .OrderBy(t => t.CreatedAt)
            .ToList();

        // An already placed task emits no step itself, but its unplaced descendants are still
        // collected and returned to the caller. They attach to the nearest newly emitted ancestor,
        // or land at the top level when there is none, always with input_source "previous_result".
        if (seenTaskIds.Contains(taskIdString))
        {
            var nestedOnly = new List<Emds.Workflow.Steps.WorkflowDefinitionStep>();
            foreach (var child in children)
            {
                nestedOnly.AddRange(
                    CollectUnseenTaskSteps(
                        child, taskById, perTaskConfigById, seenTaskIds, isRoot: false));
            }

            return nestedOnly;
        }

        // The task is marked before recursing so it counts as placed for the rest of the pass.
        _ = seenTaskIds.Add(taskIdString);

        var step = new Emds.Workflow.Steps.WorkflowDefinitionStep
        {
            Name = task.Name,
            StepType = "task",
            Enabled = true,
            Config = SynthesizeTaskConfig(task, isRoot),
        };

        // The linked definition's configured step wins over the skeleton.
        Dictionary<string, object?>? perTaskConfig;
        if (perTaskConfigById.TryGetValue(task.TaskId, out perTaskConfig))
        {
            // Here the linked config overrides skeleton values, including engine_type and
            // input_source. Only task_id, and keys whose linked value is null, stay from the
            // skeleton.
            MergeRichConfig(step.Config, perTaskConfig);
        }

        var nested = new List<Emds.Workflow.Steps.WorkflowDefinitionStep>();
        foreach (var child in children)
        {
            nested.AddRange(
                CollectUnseenTaskSteps(
                    child, taskById, perTaskConfigById, seenTaskIds, isRoot: false));
        }

        step.Children = new ObservableCollection<Emds.Workflow.Steps.WorkflowDefinitionStep>(nested);
        step.ElseChildren = new ObservableCollection<Emds.Workflow.Steps.WorkflowDefinitionStep>();

        return [step];
    }

    private static bool IsConfigTruthy(IReadOnlyDictionary<string, object?>? config, string key)
    {
        if (config == null || !config.TryGetValue(key, out var value) || value == null)
        {
            return false;
        }

        return value switch
        {
            bool b => b,
            string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1",
            JsonElement je => je.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => string.Equals(je.GetString(), "true", StringComparison.OrdinalIgnoreCase),
                JsonValueKind.Number => je.TryGetInt64(out var n) && n != 0,
                _ => false,
            },
            _ => false,
        };
    }

    /// <summary>
    /// The skeleton config for a given task — and the exact config a sync-minted step holds,
    /// which <see cref="IsUnconfiguredSkeleton"/> compares against to tell "sync-minted, never
    /// configured" apart from a step saved with a different shape.
    /// </summary>
    private static Dictionary<string, object?> SynthesizeTaskConfig(EmdsTask task, bool isRoot)
    {
        var rawEngineType = (task.EngineType ?? string.Empty).Trim();
        // For example, "SCRIPT" becomes "python_script", " Custom " becomes "custom" and a null
        // engine type becomes "".
        var pipelineType = EngineToPipelineKey.TryGetValue(rawEngineType, out var mapped)
            ? mapped
            : rawEngineType.ToLowerInvariant();
        var isWorkflow = string.Equals(rawEngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase);

        // These keys and values define what counts as an untouched skeleton. Changing them makes
        // previously minted steps stop matching, and those steps then no longer receive the linked
        // config.
        var config = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["task_id"] = task.TaskId.ToString("D"),
            ["engine_type"] = pipelineType,
            ["model_path"] = task.ModelPath ?? string.Empty,
            ["input_source"] = isRoot ? "assessment" : "previous_result",
        };

        var pinnedModelId = task.ModelSnapshotId;
        if (pinnedModelId != null)
        {
            config["model_snapshot_id"] = pinnedModelId.Value.ToString("D");
        }

        // workflow_definition_id enters the skeleton only for WORKFLOW tasks.
        if (isWorkflow && task.WorkflowDefinitionId != null)
        {
            config["workflow_definition_id"] = task.WorkflowDefinitionId.Value.ToString("D");
        }

        var inputTableName = FirstInputTableName(task.InputTables);
        if (!string.IsNullOrWhiteSpace(inputTableName))
        {
            config["input_table_name"] = inputTableName;
        }

        return config;
    }

    /// <summary>
    /// Merges a linked definition's <c>"task"</c>-step <c>Config</c> into the synthesized
    /// skeleton config. <c>task_id</c> always stays the link and null values are skipped; every
    /// other key is copied over. When the rich config carries <c>field_mappings</c> or
    /// <c>configured_via_wizard</c>, the result is flagged <c>configured_via_wizard</c>, so
    /// <see cref="IsUnconfiguredSkeleton"/> no longer treats it as a skeleton.
    /// </summary>
    private static void MergeRichConfig(
        IDictionary<string, object?> target,
        IReadOnlyDictionary<string, object?> rich)
    {
        foreach (var pair in rich)
        {
            // Null values never erase skeleton keys, and task_id always stays the skeleton's link.
            if (pair.Value == null || string.Equals(pair.Key, "task_id", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            target[pair.Key] = pair.Value;
        }

        // The flag looks only at the keys passed in, which for the skeleton merge excludes keys
        // the step already had.
        if (rich.ContainsKey("field_mappings") || rich.ContainsKey("configured_via_wizard"))
        {
            target["configured_via_wizard"] = true;
        }
    }

    /// <summary>
    /// True when the step is a "task" step holding the skeleton's required keys and nothing but
    /// the skeleton's values plus <c>primary_key</c>/<c>display_field</c> — i.e. a sync-minted step
    /// that still holds its constructed shape (<see cref="SynthesizeTaskConfig"/>) — so the linked
    /// definition's rich config is safe to merge over it.
    /// </summary>
    private static bool IsUnconfiguredSkeleton(
        Emds.Workflow.Steps.WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> skeleton)
    {
        // Config is non-null here because the caller already read task_id from it.
        if (!string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase)
            || !new[] { "task_id", "engine_type", "model_path", "input_source" }
                .All(step.Config.ContainsKey))
        {
            return false;
        }

        // primary_key and display_field are tolerated with any value. Every other key must exist
        // in the skeleton with the same string form, ignoring case. Optional skeleton keys such as
        // model_snapshot_id may be absent from the step.
        return step.Config.All(pair =>
            pair.Key is "primary_key" or "display_field" ||
            (skeleton.ContainsKey(pair.Key)
             && string.Equals(
                 ExtractConfigString(step.Config, pair.Key),
                 ExtractConfigString(skeleton, pair.Key),
                 StringComparison.OrdinalIgnoreCase)));
    }

    private static Emds.Workflow.Steps.WorkflowDefinitionStep CloneStep(
        Emds.Workflow.Steps.WorkflowDefinitionStep source)
    {
        // The JSON round trip gives a deep copy, so reconciliation never mutates the stored
        // payload's steps. The fallback copy carries no children, and callers always reassign both
        // child lists.
        var cloned = WorkflowDefinitionJson.DeserializeStep(WorkflowDefinitionJson.SerializeStep(source));
        return cloned ?? new Emds.Workflow.Steps.WorkflowDefinitionStep
        {
            Name = source.Name,
            StepType = source.StepType,
            Config = CloneConfig(source.Config),
        };
    }

    private static Dictionary<string, object?> CloneConfig(
        IReadOnlyDictionary<string, object?>? config)
    {
        if (config == null || config.Count == 0)
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }

        return JsonSerializer.Deserialize<Dictionary<string, object?>>(
                   JsonSerializer.Serialize(config))
               ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
    }

    private static Emds.Workflow.Steps.WorkflowDefinitionStep? FirstTaskStep(
        Emds.Workflow.Steps.WorkflowDefinitionPayload? payload)
    {
        if (payload == null)
        {
            return null;
        }

        // Only top-level steps are searched. With no task step, the first step of any type is
        // used, and an empty step list gives null.
        foreach (var step in payload.Steps)
        {
            if (string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
            {
                return step;
            }
        }

        return payload.Steps.FirstOrDefault();
    }

    private static string? FirstInputTableName(string? inputTablesJson)
    {
        if (string.IsNullOrWhiteSpace(inputTablesJson))
        {
            return null;
        }

        try
        {
            // For example, ["", "Plots"] gives "Plots", while [] and null give null. Input that is
            // not a JSON array, such as a bare Plots or a JSON string "Plots", throws and falls
            // back to the trimmed, unquoted text Plots.
            var list = JsonSerializer.Deserialize<List<string>>(inputTablesJson);
            return list?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        }
        catch
        {
            return inputTablesJson.Trim().Trim('"');
        }
    }

    private static string? ExtractConfigString(IReadOnlyDictionary<string, object?>? config, string key)
    {
        if (config == null || !config.TryGetValue(key, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is string { Length: > 0 } text)
        {
            return text;
        }

        if (raw is JsonElement { ValueKind: JsonValueKind.String } json)
        {
            return json.GetString();
        }

        // Empty strings and non-string values fall through to ToString, so a boxed 5 reads as "5".
        return raw.ToString();
    }

    /// <summary>
    /// Reads the shadow definition's id off an analysis <c>Metadata</c> JSON blob
    /// (<c>{"workflow_definition_id":"guid"}</c>).
    /// </summary>
    internal static Guid? ShadowDefinitionIdOf(string? analysisMetadata) =>
        TryReadGuidMetadata(analysisMetadata, "workflow_definition_id");

    private static Guid? TryReadGuidMetadata(string? metadataJson, string key)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(metadataJson);
            if (!document.RootElement.TryGetProperty(key, out var element))
            {
                return null;
            }

            // A non-string property is parsed from its text. A parse failure, a missing key or a
            // non-object root all give null rather than throwing.
            return Guid.TryParse(
                element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString(),
                out var parsed)
                ? parsed
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Merges <paramref name="key"/> into a metadata JSON blob without clobbering whatever
    /// other keys the analysis row already carries. Falls back to keeping the raw string under
    /// a single <c>previous_metadata</c> key when the blob isn't a JSON object.
    /// </summary>
    private static string WriteGuidMetadata(string? metadataJson, string key, Guid value)
    {
        var dictionary = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(metadataJson))
        {
            try
            {
                var existing = JsonSerializer.Deserialize<Dictionary<string, object?>>(metadataJson);
                if (existing != null)
                {
                    foreach (var pair in existing)
                    {
                        dictionary[pair.Key] = pair.Value;
                    }
                }
            }
            catch
            {
                // For example, "[1]" or "abc" throws and is kept whole under previous_metadata.
                // "null" deserializes to null and leaves only the id key.
                dictionary["previous_metadata"] = metadataJson;
            }
        }

        dictionary[key] = value.ToString("D");
        return JsonSerializer.Serialize(dictionary);
    }
}
