/*
 * Turns a cloned scenario task path into a workflow definition payload, then runs that payload
 * through WorkflowDefinitionExecutor as a recorded "scenario" run. PrepareAsync is called first
 * and returns a ScenarioPathExecutionPlan; ExecuteAsync takes that plan. When the source task is a
 * WORKFLOW task, PrepareAsync copies the payload of the workflow it points at. Otherwise it builds
 * one task step per cloned task, ordered depth-first from the scenario root. Preview metadata,
 * model edits and task-settings overrides are then written into step configs. Static helpers walk
 * step trees (children, then else-children) and copy only allow-listed setting keys from step
 * configs and task metadata JSON.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Engines;
using Emds.Workflow;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Builds and executes a Scenario-Builder task path through the standard WorkflowDefinitionExecutor.
///
/// Scenario deltas are executed from a payload copy derived from the selected complex
/// workflow or the selected task path clone.
/// </summary>
public sealed class ScenarioPathExecutionService
{
    /// <summary>
    /// Upper bound for preview row counts; NormalizePreviewLimit clamps a requested 500 down to 200
    /// and passes 50 through unchanged.
    /// </summary>
    public const int MaxPreviewLimit = 200;
    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Allow-list for settings copied into generated step configs, whether from linked step config
    /// JSON, a definition's first task step or task metadata; any other key is dropped. Matching
    /// ignores case, so "Field_Mappings" is kept.
    /// </summary>
    private static readonly HashSet<string> TaskSettingKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "field_mappings",
        "mapping_lines",
        "selected_topics",
        "primary_key",
        "display_field",
        "portfolio_parameters",
        "output_column_prefix",
        "validation_settings",
        "model_registry_path",
        "model_registry_version_id"
    };

    /// <summary>
    /// Returns the newest completed run that is not a scenario run and has a completed step run for
    /// the task, or null when there is none. Newest means latest EndTime, falling back to StartTime
    /// when EndTime is null, with CreatedAt breaking ties. The entity is read without tracking and
    /// its context is disposed on return, so it is detached.
    /// </summary>
    public async Task<WorkflowRun?> FindLatestCompletedBaselineRunForTaskAsync(
        IDbContextFactory<EmdsDbContext> dbFactory,
        Guid taskId,
        CancellationToken ct = default)
    {
        // The context lives only for this query and is disposed when the method returns.
        await using var ctx = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await ctx.WorkflowRuns
            .AsNoTracking()
            .Where(r => r.Status == "completed")
            .Where(r => r.RunKind != "scenario")
            .Where(r => r.StepRuns.Any(s => s.TaskId == taskId && s.Status == "completed"))
            .OrderByDescending(r => r.EndTime ?? r.StartTime)
            .ThenByDescending(r => r.CreatedAt)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the source, scenario-root and clone tasks and chooses how the payload is produced. It
    /// then layers preview metadata, model edits and the settings override into that payload and
    /// packages the result as a plan with a fresh ScenarioId. A positive previewLimit switches the
    /// plan to preview mode, which clamps the limit and renames the scenario.
    /// </summary>
    public async Task<ScenarioPathExecutionPlan> PrepareAsync(
        IDbContextFactory<EmdsDbContext> dbFactory,
        ScenarioTaskCloneResult cloneResult,
        string scenarioName,
        Guid? parentRunId,
        ScenarioModelEdits? modelEdits = null,
        ScenarioTaskSettingsOverride? taskSettingsOverride = null,
        int? previewLimit = null,
        CancellationToken ct = default)
    {
        await using var ctx = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // SingleAsync throws when the source task id does not exist, so a stale clone result fails
        // here rather than later.
        var sourceTask = await ctx.Tasks.SingleAsync(t => t.TaskId == cloneResult.SourceRootTaskId, ct)
            .ConfigureAwait(false);
        var scenarioRoot = await ctx.Tasks.SingleAsync(t => t.TaskId == cloneResult.ScenarioRootTaskId, ct)
            .ConfigureAwait(false);
        // The scenario root must be among CloneTaskIds, because OrderScenarioPath looks the root
        // up with Single inside this list and throws when it is absent.
        var clones = await ctx.Tasks
            .Where(t => cloneResult.CloneTaskIds.Contains(t.TaskId))
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Produces the execution order: root first, then each child subtree depth-first. Only
        // clones reachable from the root through ParentTaskId are kept.
        var orderedTasks = OrderScenarioPath(clones, cloneResult.ScenarioRootTaskId);
        var normalizedPreviewLimit = NormalizePreviewLimit(previewLimit);
        // With a preview limit, "Dry Season" becomes "Dry Season Preview". Without one the name is
        // used as given.
        var planningScenarioName = normalizedPreviewLimit.HasValue
            ? BuildPreviewScenarioName(scenarioName)
            : scenarioName;

        WorkflowDefinitionPayload payload;
        Guid workflowDefinitionId;
        Guid workflowDefinitionRevisionId;

        // A WORKFLOW source reuses a copy of its own workflow definition and keeps that
        // definition's id. Any other source builds a linear task path that is recorded against the
        // workspace's default design workflow.
        if (IsComplexWorkflowTask(sourceTask))
        {
            if (!sourceTask.WorkflowDefinitionId.HasValue)
            {
                // The message names the scenario root, while the missing id belongs to the source
                // task.
                throw new InvalidOperationException(
                    $"Task '{scenarioRoot.Name}' is WORKFLOW but has no WorkflowDefinitionId.");
            }

            var sourceWorkflowDefinitionId = sourceTask.WorkflowDefinitionId.Value;
            var sourceWorkflow = await ctx.WorkflowDefinitions
                .AsNoTracking()
                .FirstOrDefaultAsync(workflow => workflow.WorkflowDefinitionId == sourceWorkflowDefinitionId, ct)
                .ConfigureAwait(false);

            if (sourceWorkflow == null)
            {
                throw new InvalidOperationException(
                    $"Workflow definition '{sourceWorkflowDefinitionId}' was not found for task '{scenarioRoot.Name}'.");
            }

            // Picks a name not already used by a workflow in the source workflow's workspace. If
            // "X" and "X (2)" exist, the result is "X (3)".
            var scenarioWorkflowName = await FreeWorkflowNameAsync(
                    ctx,
                    sourceWorkflow.WorkspaceId,
                    planningScenarioName,
                    ct)
                .ConfigureAwait(false);

            // The payload is deserialized from the stored JSON with a new Id, so the edits below
            // change only this copy.
            payload = await LoadComplexWorkflowPayloadAsync(ctx, sourceWorkflowDefinitionId, scenarioWorkflowName, ct)
                .ConfigureAwait(false);
            // The order matters. Model edits find CDP and NetWeaver steps by their current
            // engine_type before the settings override can change it. Override task parameters are
            // written last and can replace keys that the edits set on the first task step.
            ApplyPreviewMetadata(payload, normalizedPreviewLimit);
            ApplyScenarioModelEdits(payload, modelEdits);
            ApplyScenarioTaskSettingsOverride(payload, taskSettingsOverride);
            // Replaces whatever description LoadComplexWorkflowPayloadAsync kept. The description
            // references the source task, not the scenario root.
            payload.Description = BuildWorkflowDescription(sourceTask.TaskId, normalizedPreviewLimit);

            // The run is attributed to the source workflow definition itself rather than to a new
            // scenario definition.
            workflowDefinitionId = sourceWorkflowDefinitionId;
            // The scenario run is recorded against the source workflow's current revision.
            workflowDefinitionRevisionId = (await new WorkflowRevisionService(new ProvenanceRepository(ctx))
                .EnsureRevisionAsync(sourceWorkflow, "scenario source", ct).ConfigureAwait(false)).Id;
        }
        else
        {
            // Non-workflow sources run under the workspace's default design workflow, which
            // supplies the definition and revision ids recorded for the run.
            var designWorkflow = await PersonalAssessmentWorkflowService.EnsureDefaultDesignWorkflowAsync(
                    ctx,
                    sourceTask.WorkspaceId,
                    ct)
                .ConfigureAwait(false);

            // Name uniqueness is checked in the design workflow's workspace.
            var scenarioWorkflowName = await FreeWorkflowNameAsync(
                    ctx,
                    designWorkflow.WorkspaceId,
                    planningScenarioName,
                    ct)
                .ConfigureAwait(false);

            // Settings that belong to each clone are looked up before the steps are built, because
            // BuildPayload copies them into each step config.
            var ownStepConfigs = await LoadOwnStepConfigsAsync(ctx, orderedTasks, ct).ConfigureAwait(false);
            payload = BuildPayload(
                scenarioWorkflowName,
                orderedTasks,
                cloneResult,
                parentRunId,
                ownStepConfigs);
            ApplyPreviewMetadata(payload, normalizedPreviewLimit);
            ApplyScenarioModelEdits(payload, modelEdits);
            ApplyScenarioTaskSettingsOverride(payload, taskSettingsOverride);
            payload.Description = BuildWorkflowDescription(scenarioRoot.TaskId, normalizedPreviewLimit);

            workflowDefinitionId = designWorkflow.WorkflowDefinitionId;
            // A design workflow without a revision id cannot be recorded, so planning stops here.
            workflowDefinitionRevisionId = designWorkflow.WorkflowDefinitionRevisionId
                                           ?? throw new InvalidOperationException(
                                               "The default design workflow was loaded without a revision.");
        }

        await ctx.WorkflowDefinitionRevisions
            .AsNoTracking()
            .Where(revision => revision.Id == workflowDefinitionRevisionId)
            .Select(revision => revision.PayloadSha256)
            .SingleAsync(ct)
            .ConfigureAwait(false);

        // FailureMode is "continue" for a multi-step path and "retry" for a single step. Every
        // call produces a new ScenarioId, so preparing twice yields two distinct scenarios.
        return new ScenarioPathExecutionPlan(
            sourceTask.WorkspaceId,
            sourceTask.StudyId,
            sourceTask.AnalysisId,
            scenarioRoot.TaskId,
            cloneResult.ScenarioRootTaskId,
            workflowDefinitionId,
            workflowDefinitionRevisionId,
            payload,
            orderedTasks.Select(t => t.TaskId).ToList(),
            orderedTasks.Count > 1 ? "continue" : "retry",
            parentRunId,
            planningScenarioName,
            Guid.NewGuid(),
            TimestampUtc: null,
            normalizedPreviewLimit);
    }

    /// <summary>
    /// Validates the checkpoint-loop shape and starts a "scenario" run record. It wires the engine
    /// runner, optional artifact persistence and optional checkpointing, executes the payload and
    /// closes the run record as completed, failed or cancelled. Executor failures that return a
    /// result are returned; thrown ones are recorded and rethrown.
    /// </summary>
    public async Task<ScenarioPathRunResult> ExecuteAsync(
        IDbContextFactory<EmdsDbContext> dbFactory,
        EngineRoutingTaskRunner engineRunner,
        ScenarioPathExecutionPlan plan,
        CancellationToken ct = default)
    {
        // Rejects plans that resumable checkpointing cannot handle before any run is recorded.
        // More than one loop fails, and so does a single loop that is not a top-level step. An
        // example is a for_loop nested in another step whose python v2 task would make that inner
        // loop the candidate.
        var checkpointLoops = FindCheckpointLoops(plan.Payload);
        if (checkpointLoops.Count > 1
            || (checkpointLoops.Count == 1
                && !plan.Payload.Steps.Any(step => string.Equals(step.Id, checkpointLoops[0].Id, StringComparison.Ordinal))))
        {
            throw new InvalidOperationException("Checkpoint resume requires one top-level annual feedback loop.");
        }

        // This context stays open for the whole execution because the recorder writes start and
        // completion through it.
        await using var provenanceDb = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var recorder = new WorkflowRunRecorder(new ProvenanceRepository(provenanceDb));

        // The run record carries the scenario id, parent run and notes, so it can be told apart
        // from baseline runs. FindLatestCompletedBaselineRunForTaskAsync excludes it by its
        // "scenario" kind.
        var runContext = await recorder.StartRunAsync(
            new StartWorkflowRunRequest(
                plan.WorkspaceId,
                plan.StudyId,
                plan.AnalysisId,
                plan.WorkflowDefinitionId,
                plan.WorkflowDefinitionRevisionId,
                "scenario",
                plan.ScenarioId,
                plan.ParentRunId,
                plan.ScenarioName,
                BuildRunNotes(plan)),
            ct).ConfigureAwait(false);

        // Gives the task runner and checkpoint coordinator a fresh context per call instead of
        // sharing provenanceDb.
        Func<EmdsDbContext> contextFactory = () => dbFactory.CreateDbContext();

        // When a task step declares the python V2 contract, give the engine runner
        // an artifact-persistence pair so its outputs reach the workspace geodatabase,
        // located in the directory of the workspace's project file.
        PipelineArtifactPersistenceOptions? artifactPersistence = null;
        var flattenedScenarioSteps = PipelineValidationService.Flatten(plan.Payload.Steps);
        // Same test as IsPythonV2, applied to the flattened step list so nested task steps count.
        var hasScenarioPythonV2 = flattenedScenarioSteps.Any(step =>
            string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase) &&
            step.Config.TryGetValue("python_contract", out var contractValue) &&
            string.Equals(contractValue?.ToString(), "emds.python_task/v2", StringComparison.OrdinalIgnoreCase));
        if (hasScenarioPythonV2)
        {
            var projectFileForWorkspace = await provenanceDb.Workspaces
                .AsNoTracking()
                .Where(workspace => workspace.WorkspaceId == plan.WorkspaceId)
                .Select(workspace => workspace.ProjectFile)
                .SingleOrDefaultAsync(ct)
                .ConfigureAwait(false);
            // The directory of the project file is the artifact store location; for example
            // "C:\proj\site.aprx" gives "C:\proj". A blank or missing project file leaves
            // artifactPersistence null, which also disables checkpointing below.
            var workspaceDirectory = string.IsNullOrWhiteSpace(projectFileForWorkspace)
                ? null
                : Path.GetDirectoryName(Path.GetFullPath(projectFileForWorkspace));
            if (!string.IsNullOrWhiteSpace(workspaceDirectory))
            {
                var artifactStore = new ArcGisFileGeodatabaseArtifactStore();
                var artifactValidator = new WorkflowArtifactValidator();
                // The commit service is built per DbContext passed in by the pipeline, while the
                // store and validator instances are shared across those calls.
                artifactPersistence = new PipelineArtifactPersistenceOptions(
                    dbContext => new WorkflowArtifactCommitService(
                        new WorkflowArtifactRepository(dbContext),
                        artifactStore,
                        artifactValidator),
                    new WorkflowArtifactStoreLocation(workspaceDirectory));
            }
        }

        // SingleAsync throws when the revision row is missing. The stored payload hash feeds both
        // the fingerprint and the checkpoint options.
        var definitionHash = await provenanceDb.WorkflowDefinitionRevisions
            .AsNoTracking()
            .Where(revision => revision.Id == plan.WorkflowDefinitionRevisionId)
            .Select(revision => revision.PayloadSha256)
            .SingleAsync(ct).ConfigureAwait(false);
        // The fingerprint combines payload, ids, revision hash, run kind, failure mode, scenario
        // id and runtime inputs, so a change to any of them changes it.
        var fingerprint = WorkflowExecutionFingerprintBuilder.Build(
            plan.Payload, plan.WorkspaceId,
            plan.WorkflowDefinitionId, plan.WorkflowDefinitionRevisionId, definitionHash,
            runKind: "scenario", failureMode: plan.FailureMode, scenarioId: plan.ScenarioId,
            runtimeInputs: plan.Payload.Inputs!);
        // The run's results are kept in the workspace geodatabase, as an ordinary run keeps them
        // (WizardLauncher.ExecuteRecordedRunAsync), so the sandbox's Compare finds them.
        var workspace = await provenanceDb.Workspaces.AsNoTracking()
            .FirstOrDefaultAsync(row => row.WorkspaceId == plan.WorkspaceId, ct).ConfigureAwait(false);
        // The runner gets the scenario root task, failure mode, run context and scenario id, so
        // the step runs it records are tied to this scenario run.
        var taskRunner = new CompositeTaskRunner(
            engineRunner,
            contextFactory,
            plan.ScenarioRootTaskId,
            plan.AnalysisId,
            plan.StudyId,
            plan.WorkspaceId,
            plan.FailureMode,
            runContext,
            resultPersistence: WizardLauncher.ResultPersistenceFor(workspace),
            artifactPersistence: artifactPersistence,
            scenarioId: plan.ScenarioId);

        // Checkpointing is enabled only when there is exactly one checkpoint loop and artifacts
        // can be persisted; otherwise the executor runs without an iteration observer.
        IWorkflowIterationObserver? checkpointObserver = checkpointLoops.Count == 1
            && artifactPersistence != null
            ? new WorkflowCheckpointCoordinator(
                contextFactory,
                new WorkflowCheckpointCoordinatorOptions(
                    runContext,
                    definitionHash,
                    "scenario",
                    plan.ScenarioId,
                    checkpointLoops[0].Id,
                    fingerprint,
                    CheckpointOutputBindings(checkpointLoops[0]),
                    plan.ParentRunId))
            : null;
        // The executor drives steps through the composite runner and reports loop iterations to
        // the observer when one is present.
        var executor = new WorkflowDefinitionExecutor(taskRunner, checkpointObserver);

        try
        {
            // A result with Success false is recorded as "failed" with its message and still
            // returned normally rather than thrown.
            var result = await executor.ExecuteAsync(plan.Payload, ct: ct).ConfigureAwait(false);
            await recorder.CompleteRunAsync(
                    runContext,
                    result.Success ? "completed" : "failed",
                    result.ErrorMessage,
                    ct)
                .ConfigureAwait(false);
            return new ScenarioPathRunResult(runContext, result);
        }
        catch (OperationCanceledException)
        {
            // Mark the run as cancelled before bubbling the cancellation up so
            // the persisted status matches what the user opted into.
            await recorder.CompleteRunAsync(
                runContext, "cancelled", "Cancelled by the user.", CancellationToken.None).ConfigureAwait(false);
            // Rethrowing keeps the cancellation visible to callers after the "cancelled" status is
            // stored.
            throw;
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the completion write proceed whatever state the caller's
            // token is in.
            await recorder.CompleteRunAsync(
                    runContext,
                    "failed",
                    ex.Message,
                    CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Walks the step tree depth-first while keeping a stack of the for_loop steps that enclose the
    /// current step. For each python v2 task, the innermost enclosing loop is recorded, keyed by id
    /// so repeats collapse. Loop A containing loop B containing a v2 task yields only B. If A also
    /// holds a v2 task directly, both A and B are returned.
    /// </summary>
    internal static IReadOnlyList<WorkflowDefinitionStep> FindCheckpointLoops(WorkflowDefinitionPayload payload)
    {
        var result = new Dictionary<string, WorkflowDefinitionStep>(StringComparer.Ordinal);
        var loopPath = new List<WorkflowDefinitionStep>();

        void Visit(IEnumerable<WorkflowDefinitionStep> steps)
        {
            foreach (var step in steps)
            {
                var createsLoop = string.Equals(step.StepType, "for_loop", StringComparison.OrdinalIgnoreCase);
                if (createsLoop)
                {
                    loopPath.Add(step);
                }

                // A v2 task outside every loop is ignored, so a payload without loops yields no
                // checkpoint loops.
                if (IsPythonV2(step) && loopPath.Count > 0)
                {
                    // The last entry on the stack is the nearest enclosing loop.
                    result[loopPath[^1].Id] = loopPath[^1];
                }

                Visit(step.Children);
                Visit(step.ElseChildren);
                if (createsLoop)
                {
                    // The loop is popped only after its children and else-children are visited, so
                    // steps in both branches count as inside it.
                    loopPath.RemoveAt(loopPath.Count - 1);
                }
            }
        }

        Visit(payload.Steps);
        return result.Values.ToArray();
    }

    /// <summary>
    /// True for task steps whose python_contract value, compared as text and ignoring case, is
    /// "emds.python_task/v2".
    /// </summary>
    internal static bool IsPythonV2(WorkflowDefinitionStep step)
    {
        return string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase)
               && step.Config.TryGetValue("python_contract", out var value)
               && string.Equals(value?.ToString(), "emds.python_task/v2", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lists the outputs a checkpoint must capture for a loop. The two base bindings are always
    /// present, and engine outputs are added for any descendant whose engine_type names them. A
    /// loop holding a CDP task yields interpreted_result, next_input and cdp_output. Step type is
    /// not checked, so any step with that engine_type counts.
    /// </summary>
    internal static IReadOnlyCollection<string> CheckpointOutputBindings(WorkflowDefinitionStep loop)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "interpreted_result",
            "next_input"
        };

        void Visit(IEnumerable<WorkflowDefinitionStep> steps)
        {
            foreach (var step in steps)
            {
                if (step.Config.TryGetValue("engine_type", out var value))
                {
                    if (string.Equals(value?.ToString(), "NETWEAVER", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add("netweaver_output");
                    }
                    else if (string.Equals(value?.ToString(), "CDP", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add("cdp_output");
                    }
                }

                Visit(step.Children);
                Visit(step.ElseChildren);
            }
        }

        // Only the loop's children are searched; its else-children are not.
        Visit(loop.Children);
        return result;
    }

    /// <summary>
    /// Non-positive or missing limits mean no preview: null, 0 and -5 give null, 50 gives 50 and
    /// 500 gives 200.
    /// </summary>
    private static int? NormalizePreviewLimit(int? previewLimit)
    {
        return previewLimit is > 0
            ? Math.Min(previewLimit.Value, MaxPreviewLimit)
            : null;
    }

    /// <summary>
    /// The suffix test ignores case, so "Run preview" is not renamed to "Run preview Preview".
    /// </summary>
    private static string BuildPreviewScenarioName(string scenarioName)
    {
        return scenarioName.EndsWith(" Preview", StringComparison.OrdinalIgnoreCase)
            ? scenarioName
            : scenarioName + " Preview";
    }

    /// <summary>
    /// Fills the resource format with the task id and, in preview mode, the limit.
    /// </summary>
    private static string BuildWorkflowDescription(Guid sourceTaskId, int? previewLimit)
    {
        return previewLimit is > 0
            ? string.Format(Properties.Resources.ScenarioBuilderPreviewPathDescription, sourceTaskId, previewLimit.Value)
            : string.Format(Properties.Resources.ScenarioBuilderPathDescription, sourceTaskId);
    }

    /// <summary>
    /// Preview runs get notes that include the limit; full runs get fixed notes.
    /// </summary>
    private static string BuildRunNotes(ScenarioPathExecutionPlan plan)
    {
        return plan.PreviewLimit is > 0
            ? string.Format(Properties.Resources.ScenarioBuilderPreviewRunNotes, plan.PreviewLimit.Value)
            : Properties.Resources.ScenarioBuilderTaskPathRunNotes;
    }

    /// <summary>
    /// Marks the run as a preview at the payload level and on every task step at any depth. The
    /// limit is written under three keys so step-level consumers can read it directly from their
    /// own config.
    /// </summary>
    private static void ApplyPreviewMetadata(WorkflowDefinitionPayload payload, int? previewLimit)
    {
        if (previewLimit is null or <= 0)
        {
            return;
        }

        payload.Inputs["scenario_preview"] = true;
        payload.Inputs["scenario_preview_limit"] = previewLimit.Value;

        foreach (var step in EnumerateSteps(payload.Steps))
        {
            if (!string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            step.Config["scenario_preview"] = true;
            step.Config["scenario_preview_limit"] = previewLimit.Value;
            step.Config["preview_limit"] = previewLimit.Value;
        }
    }

    /// <summary>
    /// Pre-order walk: each step, then its whole children subtree, then its else-children subtree.
    /// FirstTaskStep uses the same order.
    /// </summary>
    private static IEnumerable<WorkflowDefinitionStep> EnumerateSteps(IEnumerable<WorkflowDefinitionStep> steps)
    {
        foreach (var step in steps)
        {
            yield return step;

            foreach (var child in EnumerateSteps(step.Children))
            {
                yield return child;
            }

            foreach (var elseChild in EnumerateSteps(step.ElseChildren))
            {
                yield return elseChild;
            }
        }
    }

    /// <summary>
    /// Builds a standalone task step that reruns a baseline task's engine and model on assessment
    /// input. A blank scenarioName falls back to the baseline task name. The override is applied
    /// before the model edits here, so edit keys win over a same-named task parameter; the payload
    /// path applies them in the opposite order.
    /// </summary>
    public static WorkflowDefinitionStep BuildScenarioVariantStep(
        EmdsTask baselineTask,
        string scenarioName,
        ScenarioModelEdits? modelEdits,
        ScenarioTaskSettingsOverride? taskSettingsOverride)
    {
        var step = new WorkflowDefinitionStep
        {
            Name = string.IsNullOrWhiteSpace(scenarioName) ? baselineTask.Name : scenarioName,
            StepType = "task",
            Enabled = true,
            Config = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["engine_type"] = baselineTask.EngineType ?? string.Empty,
                ["model_path"] = baselineTask.ModelPath ?? string.Empty,
                ["input_source"] = "assessment",
                ["configured_via_wizard"] = true,
                ["scenario_variant"] = true,
                ["scenario_baseline_task_id"] = baselineTask.TaskId.ToString("D")
            }
        };

        // Carrying the baseline snapshot pins the step to that model version unless the override
        // below changes model_path.
        if (baselineTask.ModelSnapshotId is { } snapshotId)
        {
            step.Config["model_snapshot_id"] = snapshotId.ToString("D");
        }

        ApplyScenarioTaskSettingsOverride(step, taskSettingsOverride);
        ApplyScenarioModelEdits(step, modelEdits);
        return step;
    }

    /// <summary>
    /// Only the first task step in pre-order receives the override. A payload without task steps is
    /// left unchanged.
    /// </summary>
    private static void ApplyScenarioTaskSettingsOverride(
        WorkflowDefinitionPayload payload,
        ScenarioTaskSettingsOverride? settings)
    {
        if (settings == null)
        {
            return;
        }

        var step = FirstTaskStep(payload.Steps);
        if (step == null)
        {
            return;
        }

        ApplyScenarioTaskSettingsOverride(step, settings);
    }

    /// <summary>
    /// Blank fields leave the config untouched. Engine type is trimmed and upper-cased, so " cdp "
    /// becomes "CDP". The applied override is then stored under scenario_task_settings_override.
    /// </summary>
    private static void ApplyScenarioTaskSettingsOverride(
        WorkflowDefinitionStep step,
        ScenarioTaskSettingsOverride? settings)
    {
        if (settings == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(settings.TaskName))
        {
            step.Name = settings.TaskName;
        }

        if (!string.IsNullOrWhiteSpace(settings.EngineType))
        {
            step.Config["engine_type"] = settings.EngineType.Trim().ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(settings.ModelPath))
        {
            // A snapshot of the step's old model would win over another model's path.
            if (!string.Equals(ExtractString(step, "model_path"), settings.ModelPath, StringComparison.OrdinalIgnoreCase))
                step.Config.Remove("model_snapshot_id");
            // The snapshot is dropped only when the path differs ignoring case, so re-entering the
            // same path keeps the pinned snapshot.
            step.Config["model_path"] = settings.ModelPath;
        }

        // Task parameters are copied after engine_type and model_path, so a parameter with one of
        // those keys replaces the value set above.
        foreach (var pair in settings.TaskParameters)
        {
            step.Config[pair.Key] = pair.Value;
        }

        // Stored even when every field is blank, so the step still shows that an override was
        // supplied.
        step.Config["scenario_task_settings_override"] = CreateScenarioTaskSettingsPayload(settings);
    }

    /// <summary>
    /// Records the raw override values, including nulls and the engine type before trimming and
    /// upper-casing.
    /// </summary>
    private static Dictionary<string, object?> CreateScenarioTaskSettingsPayload(ScenarioTaskSettingsOverride settings)
    {
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["engine_type"] = settings.EngineType,
            ["task_name"] = settings.TaskName,
            ["model_path"] = settings.ModelPath,
            ["task_parameters"] = settings.TaskParameters
        };
    }

    /// <summary>
    /// CDP weight overrides go to the first CDP-kind task step and NetWeaver ignore overrides to
    /// the first NetWeaver-kind task step. A step with a valid snapshot id is preferred in each
    /// case. All edits fall back to the first task step only when neither targeted step was found.
    /// </summary>
    private static void ApplyScenarioModelEdits(
        WorkflowDefinitionPayload payload,
        ScenarioModelEdits? modelEdits)
    {
        if (modelEdits == null || !modelEdits.HasEdits)
        {
            return;
        }

        var payloadEdits = CreateScenarioModelEditsPayload(modelEdits);
        // A targeted step is searched for only when its list of overrides is non-empty.
        var cdpStep = modelEdits.CdpWeightOverrides.Count > 0
            ? FirstTaskStepOfKind(payload.Steps, "cdp")
            : null;
        var netWeaverStep = modelEdits.NetWeaverIgnoreOverrides.Count > 0
            ? FirstTaskStepOfKind(payload.Steps, "netweaver")
            : null;

        if (cdpStep != null)
        {
            // Both targeted steps receive the same full edits dictionary, so each can see the
            // other model's overrides as well as its own.
            cdpStep.Config["cdp_weight_overrides"] = payloadEdits["cdp_weight_overrides"];
            cdpStep.Config["scenario_model_edits"] = payloadEdits;
        }

        if (netWeaverStep != null)
        {
            netWeaverStep.Config["netweaver_ignore_overrides"] = payloadEdits["netweaver_ignore_overrides"];
            netWeaverStep.Config["scenario_model_edits"] = payloadEdits;
        }

        if (cdpStep == null && netWeaverStep == null)
        {
            var fallback = FirstTaskStep(payload.Steps);
            if (fallback != null)
            {
                ApplyScenarioModelEdits(fallback, modelEdits);
            }
        }
    }

    /// <summary>
    /// Returns the first task step in pre-order whose engine type normalizes to kind and holds a
    /// parseable model_snapshot_id. Failing that, it returns the first task step of that kind, or
    /// null when none exists.
    /// </summary>
    private static WorkflowDefinitionStep? FirstTaskStepOfKind(
        IEnumerable<WorkflowDefinitionStep> steps,
        string kind)
    {
        WorkflowDefinitionStep? fallback = null;
        foreach (var step in EnumerateSteps(steps))
        {
            if (!string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var engineType = step.Config.TryGetValue("engine_type", out var value)
                ? value?.ToString()
                : null;
            // Comparison goes through ModelSnapshotService.NormalizeModelKind rather than the raw
            // engine_type string.
            if (!string.Equals(ModelSnapshotService.NormalizeModelKind(engineType), kind, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (step.Config.TryGetValue("model_snapshot_id", out var snapshot)
                && Guid.TryParse(snapshot?.ToString(), out _))
            {
                return step;
            }

            // Only the first matching step is kept as the fallback; later steps without a snapshot
            // cannot replace it.
            fallback ??= step;
        }

        return fallback;
    }

    /// <summary>
    /// Writes the full edits payload onto one step and adds each override list under its own key
    /// only when that list has entries.
    /// </summary>
    private static void ApplyScenarioModelEdits(WorkflowDefinitionStep step, ScenarioModelEdits? modelEdits)
    {
        if (modelEdits == null || !modelEdits.HasEdits)
        {
            return;
        }

        var payloadEdits = CreateScenarioModelEditsPayload(modelEdits);
        step.Config["scenario_model_edits"] = payloadEdits;
        if (modelEdits.CdpWeightOverrides.Count > 0)
        {
            step.Config["cdp_weight_overrides"] = payloadEdits["cdp_weight_overrides"];
        }

        if (modelEdits.NetWeaverIgnoreOverrides.Count > 0)
        {
            step.Config["netweaver_ignore_overrides"] = payloadEdits["netweaver_ignore_overrides"];
        }
    }

    /// <summary>
    /// Depth-first search in the same order as EnumerateSteps. A non-task step's children and
    /// else-children are searched before its later siblings.
    /// </summary>
    private static WorkflowDefinitionStep? FirstTaskStep(IEnumerable<WorkflowDefinitionStep> steps)
    {
        foreach (var step in steps)
        {
            if (string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
            {
                return step;
            }

            var child = FirstTaskStep(step.Children);
            if (child != null)
            {
                return child;
            }

            child = FirstTaskStep(step.ElseChildren);
            if (child != null)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Both override lists are always present, possibly empty, so consumers can read either key
    /// without a missing-key check.
    /// </summary>
    private static Dictionary<string, object?> CreateScenarioModelEditsPayload(ScenarioModelEdits edits)
    {
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["model_kind"] = edits.ModelKind,
            ["cdp_weight_overrides"] = edits.CdpWeightOverrides.Select(e => new Dictionary<string, object?>
            {
                ["h_block_id"] = e.HBlockId,
                ["criterion_name"] = e.CriterionName,
                ["original_weight"] = e.OriginalWeight,
                ["weight"] = e.Weight
            }).ToList(),
            ["netweaver_ignore_overrides"] = edits.NetWeaverIgnoreOverrides.Select(e => new Dictionary<string, object?>
            {
                ["node_id"] = e.NodeId,
                ["node_name"] = e.NodeName,
                ["is_ignored"] = e.IsIgnored
            }).ToList()
        };
    }

    /// <summary>
    /// Reads every workflow name in the workspace and appends " (n)" from 2 upward until the name
    /// is unused. The comparison is ordinal, so "Plan" and "plan" count as different names.
    /// </summary>
    private static async Task<string> FreeWorkflowNameAsync(
        EmdsDbContext ctx,
        Guid workspaceId,
        string name,
        CancellationToken ct)
    {
        var existing = (await ctx.WorkflowDefinitions
                .AsNoTracking()
                .Where(w => w.WorkspaceId == workspaceId)
                .Select(w => w.Name)
                .ToListAsync(ct)
                .ConfigureAwait(false))
            .ToHashSet(StringComparer.Ordinal);

        if (!existing.Contains(name))
        {
            return name;
        }

        // Numbering starts at 2, so the first duplicate of "X" becomes "X (2)".
        var suffix = 2;
        while (true)
        {
            var candidate = $"{name} ({suffix})";
            if (!existing.Contains(candidate))
            {
                return candidate;
            }

            suffix++;
        }
    }

    /// <summary>
    /// Engine type "WORKFLOW", ignoring case, marks a task that delegates to a workflow definition.
    /// </summary>
    private static bool IsComplexWorkflowTask(EmdsTask task)
    {
        return string.Equals(task.EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deserializes a stored definition into a new payload object with a new Id and the scenario
    /// name. A blank description gets the default text. A JSON null payload becomes an empty
    /// payload, and malformed JSON is rethrown as InvalidOperationException with the parse error
    /// inside.
    /// </summary>
    private static async Task<WorkflowDefinitionPayload> LoadComplexWorkflowPayloadAsync(
        EmdsDbContext ctx,
        Guid workflowDefinitionId,
        string scenarioName,
        CancellationToken ct)
    {
        var workflow = await ctx.WorkflowDefinitions
            .AsNoTracking()
            .FirstOrDefaultAsync(w => w.WorkflowDefinitionId == workflowDefinitionId, ct)
            .ConfigureAwait(false);

        if (workflow == null)
        {
            throw new InvalidOperationException(
                $"Workflow definition '{workflowDefinitionId}' was not found for the complex scenario task.");
        }

        WorkflowDefinitionPayload payload;
        try
        {
            payload = JsonSerializer.Deserialize<WorkflowDefinitionPayload>(workflow.Payload)
                      ?? new WorkflowDefinitionPayload();
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                $"Workflow definition '{workflow.Name}' could not be parsed.",
                ex);
        }

        payload.Id = Guid.NewGuid().ToString();
        payload.Name = scenarioName;
        payload.Description = string.IsNullOrWhiteSpace(payload.Description)
            ? Properties.Resources.ScenarioBuilderWorkflowPathDescription
            : payload.Description;
        return payload;
    }

    /// <summary>
    /// Builds one top-level task step per ordered task, with the task id as the step id. The first
    /// step reads the assessment and each later step reads the previous result, so the path runs as
    /// a chain. Later writes win in each config: base keys, then the parent run, snapshot and input
    /// table, then the task's own settings, then top-level metadata keys, then metadata
    /// workflow_step_config keys.
    /// </summary>
    private static WorkflowDefinitionPayload BuildPayload(
        string scenarioName,
        IReadOnlyList<EmdsTask> orderedTasks,
        ScenarioTaskCloneResult cloneResult,
        Guid? parentRunId,
        IReadOnlyDictionary<Guid, IDictionary<string, object?>> ownStepConfigs)
    {
        var payload = new WorkflowDefinitionPayload
        {
            Id = Guid.NewGuid().ToString(),
            Name = scenarioName,
            Description = Properties.Resources.ScenarioBuilderTaskPathLabel
        };

        for (var i = 0; i < orderedTasks.Count; i++)
        {
            var task = orderedTasks[i];
            // This config dictionary uses the default, case-sensitive key comparer, unlike the
            // case-insensitive configs built elsewhere here. An unmapped clone gets an empty
            // scenario_source_task_id.
            var step = new WorkflowDefinitionStep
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
                    ["input_source"] = i == 0 ? "assessment" : "previous_result",
                    ["scenario_root_task_id"] = cloneResult.ScenarioRootTaskId.ToString(),
                    ["scenario_source_task_id"] = SourceForClone(cloneResult, task.TaskId)?.ToString() ?? string.Empty
                }
            };

            if (parentRunId.HasValue)
            {
                step.Config["scenario_parent_run_id"] = parentRunId.Value.ToString();
            }

            if (task.ModelSnapshotId is { } modelSnapshotId)
            {
                step.Config["model_snapshot_id"] = modelSnapshotId.ToString();
            }

            // Only the first step reads the assessment, so only it needs an input table name.
            if (i == 0)
            {
                var inputTable = FirstInputTableName(task.InputTables);
                if (!string.IsNullOrEmpty(inputTable))
                {
                    step.Config["input_table_name"] = inputTable;
                }
            }

            // Every ordered task has an entry from LoadOwnStepConfigsAsync, possibly empty, in
            // which case nothing is copied.
            if (ownStepConfigs.TryGetValue(task.TaskId, out var ownConfig))
            {
                CopyTaskSettings(ownConfig, step.Config);
            }

            // Metadata is applied last, so its allow-listed keys override the task's linked step
            // settings.
            CopyTaskConfigFromMetadata(task.Metadata, step.Config);

            payload.Steps.Add(step);
        }

        return payload;
    }

    /// <summary>
    /// Orders the clones depth-first in pre-order from the root. Siblings are sorted by CreatedAt,
    /// then Name. For root R with children B created before A, the order is R, B and its
    /// descendants, then A.
    /// </summary>
    private static List<EmdsTask> OrderScenarioPath(IReadOnlyList<EmdsTask> tasks, Guid rootTaskId)
    {
        var ordered = new List<EmdsTask>();
        void Visit(Guid id)
        {
            // Single throws when an id is missing or appears twice in the list.
            var task = tasks.Single(t => t.TaskId == id);
            ordered.Add(task);
            foreach (var child in tasks
                         .Where(t => t.ParentTaskId == task.TaskId)
                         .OrderBy(t => t.CreatedAt)
                         .ThenBy(t => t.Name)
                         .ToList())
            {
                Visit(child.TaskId);
            }
        }

        Visit(rootTaskId);
        return ordered;
    }

    /// <summary>
    /// Reverse lookup of the clone-to-source map; the first source whose clone id matches is
    /// returned, or null when none matches.
    /// </summary>
    private static Guid? SourceForClone(ScenarioTaskCloneResult cloneResult, Guid cloneTaskId)
    {
        foreach (var pair in cloneResult.SourceToCloneTaskIds)
        {
            if (pair.Value == cloneTaskId)
            {
                return pair.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns an allow-listed settings dictionary for every task, possibly empty. The first source
    /// is the config JSON of the workflow step linked to the task. Only when that yields nothing is
    /// the first task step of the task's own workflow definition used.
    /// </summary>
    private static async Task<Dictionary<Guid, IDictionary<string, object?>>> LoadOwnStepConfigsAsync(
        EmdsDbContext ctx,
        IReadOnlyList<EmdsTask> tasks,
        CancellationToken ct)
    {
        var result = new Dictionary<Guid, IDictionary<string, object?>>();
        if (tasks.Count == 0)
        {
            return result;
        }

        var taskIds = tasks.Select(task => task.TaskId).ToArray();
        // Tasks without a WorkflowDefinitionId contribute no definition lookup.
        var definitionIds = tasks
            .Select(task => task.WorkflowDefinitionId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToArray();

        var stepByTask = new Dictionary<Guid, string>();
        if (taskIds.Length > 0)
        {
            // Keyed by linked task id; two workflow steps linked to the same task make
            // ToDictionaryAsync throw on the duplicate key.
            stepByTask = await ctx.WorkflowSteps
                .AsNoTracking()
                .Where(step => step.LinkedTaskId.HasValue && taskIds.Contains(step.LinkedTaskId.Value))
                .Select(step => new { step.LinkedTaskId, step.ConfigJson })
                .ToDictionaryAsync(
                    step => step.LinkedTaskId!.Value,
                    step => step.ConfigJson,
                    ct)
                .ConfigureAwait(false);
        }

        // Maps each task to the raw payload JSON of its definition, when that definition exists.
        var definitionPayloadByTask = new Dictionary<Guid, string>();
        if (definitionIds.Length > 0)
        {
            var workflows = await ctx.WorkflowDefinitions
                .AsNoTracking()
                .Where(workflow => definitionIds.Contains(workflow.WorkflowDefinitionId))
                .Select(workflow => new { workflow.WorkflowDefinitionId, workflow.Payload })
                .ToListAsync(ct)
                .ConfigureAwait(false);

            var definitionToPayload = workflows.ToDictionary(
                w => w.WorkflowDefinitionId,
                w => w.Payload);

            foreach (var task in tasks)
            {
                if (task.WorkflowDefinitionId is not { } definitionId
                    || !definitionToPayload.TryGetValue(definitionId, out var payload))
                {
                    continue;
                }

                definitionPayloadByTask[task.TaskId] = payload;
            }
        }

        foreach (var task in tasks)
        {
            IDictionary<string, object?> config = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            // The case-insensitive dictionary means a key differing only in case from an
            // allow-listed key overwrites it rather than being added alongside it.
            if (stepByTask.TryGetValue(task.TaskId, out var stepJson))
            {
                try
                {
                    // Malformed or null step JSON is swallowed, which leaves config empty and lets
                    // the definition fallback run.
                    using var doc = JsonDocument.Parse(stepJson);
                    CopyConfigObject(doc.RootElement, config);
                }
                catch
                {
                    // Fallback to task metadata below.
                }
            }

            // The settings are in the config of the definition's first task step; only
            // allow-listed keys are kept.
            if (config.Count == 0 && definitionPayloadByTask.TryGetValue(task.TaskId, out var definitionPayloadJson))
            {
                // Parse failures leave config empty, so only metadata settings reach the step in
                // BuildPayload.
                try
                {
                    if (FirstTaskStep(WorkflowDefinitionJson.Deserialize(definitionPayloadJson).Steps) is { } taskStep)
                        CopyTaskSettings(taskStep.Config, config);
                }
                catch
                {
                    // Fallback handled in BuildPayload via metadata.
                }
            }

            // An entry is added even when empty, so BuildPayload's lookup always succeeds for
            // these tasks.
            result[task.TaskId] = config;
        }

        return result;
    }

    /// <summary>
    /// Accepts a JSON array of names or a bare name. ["", "Parcels"] gives "Parcels", [] gives
    /// null, and text that is not a string array is trimmed and stripped of quotes, so
    /// "\"Parcels\"" gives Parcels.
    /// </summary>
    private static string? FirstInputTableName(string inputTablesJson)
    {
        if (string.IsNullOrWhiteSpace(inputTablesJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(inputTablesJson)?
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        }
        catch
        {
            return inputTablesJson.Trim().Trim('"');
        }
    }

    /// <summary>
    /// Copies allow-listed keys from the metadata object, then from its nested workflow_step_config
    /// object, so the nested values win on duplicate keys. Any parse error is ignored and leaves
    /// earlier values in place.
    /// </summary>
    private static void CopyTaskConfigFromMetadata(string? metadataJson, IDictionary<string, object?> config)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            CopyConfigObject(doc.RootElement, config);

            if (doc.RootElement.TryGetProperty("workflow_step_config", out var configElement))
            {
                CopyConfigObject(configElement, config);
            }
        }
        catch
        {
            // Ignore metadata schema mismatches; copied defaults are enough for clone execution.
        }
    }

    /// <summary>
    /// Copies only allow-listed keys. JsonElement values are converted to plain values, and
    /// anything else is copied as is.
    /// </summary>
    private static void CopyTaskSettings(
        IDictionary<string, object?> source,
        IDictionary<string, object?> config)
    {
        foreach (var (key, value) in source)
        {
            if (TaskSettingKeys.Contains(key))
            {
                config[key] = value is JsonElement je ? NormalizeJsonValue(je) : value;
            }
        }
    }

    /// <summary>
    /// A non-object element contributes nothing; for an object, only allow-listed properties are
    /// converted and copied.
    /// </summary>
    private static void CopyConfigObject(JsonElement element, IDictionary<string, object?> config)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (!TaskSettingKeys.Contains(property.Name))
            {
                continue;
            }

            config[property.Name] = NormalizeJsonValue(property.Value);
        }
    }

    private static object? NormalizeJsonValue(JsonElement element)
    {
        // Numbers become long when they fit an Int64, otherwise double: 3 gives 3L and 2.5 gives
        // 2.5. Objects and arrays are cloned so they stay usable after the source JsonDocument is
        // disposed.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
            JsonValueKind.Object or JsonValueKind.Array => element.Clone(),
            JsonValueKind.Null => null,
            _ => element.GetRawText()
        };
    }

    private static string MergeScenarioWorkflowMetadata(
        string? metadataJson,
        Guid workflowDefinitionId,
        Guid workflowDefinitionRevisionId,
        Guid? parentRunId,
        ScenarioModelEdits? modelEdits,
        ScenarioTaskSettingsOverride? taskSettingsOverride,
        int? previewLimit)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(metadataJson))
        {
            try
            {
                var existing = JsonSerializer.Deserialize<Dictionary<string, object?>>(metadataJson);
                if (existing != null)
                {
                    foreach (var kvp in existing)
                    {
                        values[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch
            {
                values["previous_metadata"] = metadataJson;
            }
        }

        values["scenario_workflow"] = new Dictionary<string, object?>
        {
            ["workflow_definition_id"] = workflowDefinitionId,
            ["workflow_definition_revision_id"] = workflowDefinitionRevisionId,
            ["parent_run_id"] = parentRunId,
            ["created_at_utc"] = DateTime.UtcNow,
            ["preview"] = previewLimit is > 0,
            ["preview_limit"] = previewLimit
        };

        if (modelEdits != null && modelEdits.HasEdits)
        {
            values["scenario_model_edits"] = CreateScenarioModelEditsPayload(modelEdits);
        }

        if (taskSettingsOverride != null)
        {
            values["scenario_task_settings_override"] = CreateScenarioTaskSettingsPayload(taskSettingsOverride);
        }

        return JsonSerializer.Serialize(values);
    }

    /// <summary>
    /// Reads a config value as text: null when absent or null, the string itself, a JSON string
    /// element's text, or ToString() for anything else.
    /// </summary>
    private static string? ExtractString(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var value) || value == null)
        {
            return null;
        }

        if (value is string s)
        {
            return s;
        }

        if (value is JsonElement je && je.ValueKind == JsonValueKind.String)
        {
            return je.GetString();
        }

        return value.ToString();
    }
}
