using System.Collections.Concurrent;
using System.Text.Json;
using Emds.AddIn.Commands;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.AddIn.Views;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// A pipeline run while it runs: its cancellation, the pause-after-iteration request that its
/// iteration observer reads, and its progress. It passes each iteration on to the run's checkpoint
/// coordinator and, once a requested pause finds an iteration committed, cancels the run there.
/// </summary>
public sealed class PipelineRunSession : IWorkflowIterationObserver, IDisposable
{
    private static readonly ConcurrentDictionary<Guid, PipelineRunSession> Running = new();
    private readonly IWorkflowIterationObserver? _checkpoints;

    private PipelineRunSession(Guid runId, Guid taskId, IWorkflowIterationObserver? checkpoints, CancellationToken ct)
    {
        (RunId, TaskId, _checkpoints) = (runId, taskId, checkpoints);
        Cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
    }

    public Guid RunId { get; }
    public Guid TaskId { get; }
    public CancellationTokenSource Cancellation { get; }
    public bool PauseRequested { get; private set; }
    /// <summary>True when the run has a checkpointed loop, so a pause after an iteration can be resumed.</summary>
    public bool CanPause => _checkpoints != null;
    public int CompletedIterations { get; private set; }
    public string Progress { get; private set; } = string.Empty;

    /// <summary>Registers a running run under its id until disposed.</summary>
    internal static PipelineRunSession Start(Guid runId, Guid taskId, IWorkflowIterationObserver? checkpoints, CancellationToken ct) =>
        Running[runId] = new PipelineRunSession(runId, taskId, checkpoints, ct);

    /// <summary>The running run with this run id, else the latest one started for this task id.</summary>
    public static PipelineRunSession? Find(Guid runOrTaskId) =>
        Running.TryGetValue(runOrTaskId, out var session) ? session : Running.Values.LastOrDefault(s => s.TaskId == runOrTaskId);

    public void RequestPause() => PauseRequested = true;

    public bool Observes(string loopStepId) => _checkpoints?.Observes(loopStepId) == true;

    public async Task OnIterationStartingAsync(WorkflowIterationContext context, CancellationToken ct)
    {
        Progress = Resources.Format("PipelineRunProgressFormat", context.LoopName, context.IterationIndex + 1, CompletedIterations);
        await _checkpoints!.OnIterationStartingAsync(context, ct).ConfigureAwait(false);
    }

    public async Task OnIterationCompletedAsync(WorkflowIterationContext context, CancellationToken ct)
    {
        await _checkpoints!.OnIterationCompletedAsync(context, ct).ConfigureAwait(false);
        CompletedIterations++;
        Progress = Resources.Format("PipelineRunProgressFormat", context.LoopName, context.IterationIndex + 1, CompletedIterations);
        // The iteration's checkpoint is committed; the loop stops before the next one starts.
        if (PauseRequested)
            Cancellation.Cancel();
    }

    public Task OnIterationFailedAsync(WorkflowIterationContext context, Exception error, CancellationToken ct) =>
        _checkpoints!.OnIterationFailedAsync(context, error, ct);

    public Task OnIterationCancelledAsync(WorkflowIterationContext context, CancellationToken ct) =>
        _checkpoints!.OnIterationCancelledAsync(context, ct);

    public void Dispose()
    {
        Running.TryRemove(new KeyValuePair<Guid, PipelineRunSession>(RunId, this));
        Cancellation.Dispose();
    }
}

/// <summary>A run stopped by a pause after an iteration; its message says how many iterations were committed.</summary>
public sealed class PipelineRunPausedException(string message) : OperationCanceledException(message);

/// <summary>Running, pausing, cancelling and resuming pipelines from the pane and the builder.</summary>
public static partial class WizardLauncher
{
    /// <summary>
    /// Builds the service that writes a step's result into the workspace geodatabase and the map;
    /// tests replace it, as ArcGisResultPersistenceService draws through a WPF type.
    /// </summary>
    internal static Func<EmdsDbContext, IWorkflowRunRecorder?, IResultPersistenceService> ResultPersistenceServiceFactory { get; set; } =
        (db, recorder) => new ArcGisResultPersistenceService(new ResultRepository(db), new TaskRepository(db), recorder);

    /// <summary>Where a run's results are kept: the workspace geodatabase; null without one.</summary>
    internal static PipelineResultPersistenceOptions? ResultPersistenceFor(Workspace? workspace) =>
        workspace != null && StudyOverlayProbe.WorkspaceGeodatabasePath(workspace) is { } gdb
            ? new PipelineResultPersistenceOptions(ResultPersistenceServiceFactory, gdb, string.Empty) : null;

    /// <summary>
    /// Runs <paramref name="payload"/> under the recorded <paramref name="run"/>: results persisted into the
    /// workspace geodatabase, python V2 outputs kept as artifacts, a single checkpoint loop checkpointed, and the
    /// run held in a <see cref="PipelineRunSession"/> while it runs. A <paramref name="resume"/> plan continues
    /// its loop at the plan's next iteration from the checkpoint's variables and next input.
    /// </summary>
    internal static async Task<WorkflowExecutionResult> ExecuteRecordedRunAsync(
        WorkflowDefinitionPayload payload, WorkflowRunContext run, Guid taskId, string failureMode, string runKind,
        Guid? scenarioId, IReadOnlyDictionary<string, object?>? initialVariables, WorkflowResumePlan? resume,
        CancellationToken ct)
    {
        PipelineResultPersistenceOptions? results;
        PipelineArtifactPersistenceOptions? artifacts;
        IWorkflowIterationObserver? checkpoints = null;
        await using (var db = NewContext())
        {
            var workspace = await db.Workspaces.AsNoTracking().FirstOrDefaultAsync(w => w.WorkspaceId == run.WorkspaceId, ct);
            results = ResultPersistenceFor(workspace);
            var folder = workspace?.ProjectFile is { Length: > 0 } project ? Path.GetDirectoryName(Path.GetFullPath(project)) : null;
            var store = new ArcGisFileGeodatabaseArtifactStore();
            // Python V2 task steps keep their tables as workflow artifacts in the workspace folder.
            artifacts = folder == null || !PipelineValidationService.Flatten(payload.Steps).Any(ScenarioPathExecutionService.IsPythonV2) ? null : new PipelineArtifactPersistenceOptions(
                ctx => new WorkflowArtifactCommitService(new WorkflowArtifactRepository(ctx), store, new WorkflowArtifactValidator()),
                new WorkflowArtifactStoreLocation(folder), resume?.MaterializedArtifacts);
            var loops = ScenarioPathExecutionService.FindCheckpointLoops(payload);
            if (loops.Count == 1 && artifacts != null && run.WorkflowDefinitionRevisionId is { } revisionId)
            {
                var sha = await db.WorkflowDefinitionRevisions.AsNoTracking().Where(r => r.Id == revisionId)
                    .Select(r => r.PayloadSha256).SingleAsync(ct);
                var fingerprint = WorkflowExecutionFingerprintBuilder.Build(payload, run.WorkspaceId, run.WorkflowDefinitionId,
                    revisionId, sha, runKind, failureMode, scenarioId, payload.Inputs!);
                checkpoints = new WorkflowCheckpointCoordinator(NewContext, new WorkflowCheckpointCoordinatorOptions(
                    run, sha, runKind, scenarioId, loops[0].Id, fingerprint, ScenarioPathExecutionService.CheckpointOutputBindings(loops[0]),
                    resume?.SourceRunId, resume?.SourceRunId, resume?.SourceCheckpointId));
            }
        }

        var runner = new CompositeTaskRunner(BuildEngineRoutingRunner(), NewContext, taskId, run.AnalysisId, run.StudyId,
            run.WorkspaceId, failureMode, run, results, artifacts, scenarioId);
        using var session = PipelineRunSession.Start(run.RunId, taskId, checkpoints, ct);
        var executor = new WorkflowDefinitionExecutor(runner, session);
        try
        {
            var result = resume == null
                ? await executor.ExecuteAsync(payload, initialVariables, session.Cancellation.Token)
                : await ExecuteResumedAsync(executor, payload, initialVariables, resume, session.Cancellation.Token);
            // Results that were not saved go in the run's note; the run still counts as finished.
            if (runner.PersistenceFailures.Count > 0)
                result.ErrorMessage ??= Resources.Format("PipelineRunResultsNotSavedFormat", string.Join("; ", runner.PersistenceFailures));
            return result;
        }
        catch (OperationCanceledException) when (session.PauseRequested)
        {
            throw new PipelineRunPausedException(Resources.Format("PipelineRunPausedFormat", session.CompletedIterations));
        }
    }

    private static Task<WorkflowExecutionResult> ExecuteResumedAsync(WorkflowDefinitionExecutor executor,
        WorkflowDefinitionPayload payload, IReadOnlyDictionary<string, object?>? initialVariables, WorkflowResumePlan resume,
        CancellationToken ct)
    {

        var next = resume.Artifacts.Single(a => a.Artifact.Id == resume.NextInputArtifactId).Artifact;
        var reference = new WorkflowArtifactReference(next.Id, $"emds.workflow.artifacts/v{next.ContractVersion}", next.ArtifactKind,
            next.Role, next.BindingName, next.WorkspaceId, next.RunId, next.IterationIndex, next.SchemaSha256,
            next.ContentSha256 ?? string.Empty, next.LocatorJson);
        var variables = new Dictionary<string, object?>(initialVariables ?? new Dictionary<string, object?>(), StringComparer.OrdinalIgnoreCase)
        {
            ["__artifact_reference__:current_input"] = reference,
            ["__previous_step_output_artifact__"] = reference,
            ["__previous_step_output_table__"] = resume.NextInputTable,
        };
        return executor.ExecuteResumedAsync(payload,
            new WorkflowExecutionResumeOptions(resume.LoopStepId, resume.NextIterationIndex, resume.SourceCheckpointId),
            variables, ct);
    }

    /// <summary>The note recorded with a run that ended in a cancellation: paused after an iteration, or cancelled.</summary>
    internal static string CancelledRunNote(OperationCanceledException ex) =>
        ex is PipelineRunPausedException ? ex.Message : Resources.ResourceString("RunCancelledByUser");

    /// <summary>Pane "Open builder" / OpenPipelineBuilder: the task's pipeline, or the analysis's shadow pipeline.</summary>
    public static Task OpenPipelineBuilderForNodeAsync(WorkspaceTreeNodeKind kind, Guid id) =>
        kind == WorkspaceTreeNodeKind.Analysis ? OpenPipelineBuilderForAnalysisAsync(id) : OpenPipelineBuilderForTaskAsync(id);

    /// <summary>The builder over an analysis's shadow pipeline; null after a message when it has none.</summary>
    internal static async Task<PipelineBuilderViewModel?> LoadPipelineForAnalysisAsync(Guid analysisId, CancellationToken ct = default)
    {
        Analysis? analysis;
        Guid? definitionId;
        using (var ctx = NewContext())
        {
            analysis = await ctx.Analyses.AsNoTracking().FirstOrDefaultAsync(a => a.AnalysisId == analysisId, ct);
            definitionId = analysis == null ? null : await new ShadowPipelineSyncService().SyncForAnalysisAsync(ctx, analysisId, ct);
        }
        if (analysis == null || definitionId is not { } defId || defId == Guid.Empty)
        {
            ShowMessage(Resources.ResourceString("PipelineBuilderNoAnalysisPipeline"), Resources.ResourceString("PipelineBuilderCaption"));
            return null;
        }
        return await CreatePipelineBuilderViewModelAsync(defId, null, analysisId, analysis.StudyId, analysis.WorkspaceId, ct: ct);
    }

    private static async Task OpenPipelineBuilderForAnalysisAsync(Guid analysisId)
    {
        if (await LoadPipelineForAnalysisAsync(analysisId) is { } vm)
            await ShowPipelineBuilderButton.ShowOrActivateForAsync(vm);
    }

    /// <summary>AddPipelineStep: the task's pipeline in the builder with a new task step added and selected.</summary>
    public static async Task AddPipelineStepAsync(Guid taskId)
    {
        if (await LoadPipelineForTaskAsync(taskId) is not { } loaded)
            return;
        var vm = ShowPipelineBuilderButton.GetOpenBuilderFor(loaded.WorkflowDefinitionId) ?? loaded;
        vm.AddStep("task");
        await ShowPipelineBuilderButton.ShowOrActivateForAsync(vm);
    }

    /// <summary>ResolvePipelineIssues: the task's pipeline in the builder with the first step that has an issue selected.</summary>
    public static async Task ResolvePipelineIssuesAsync(Guid taskId)
    {
        if (await LoadPipelineForTaskAsync(taskId) is not { } vm)
            return;
        vm.UpdateValidationPreview();
        var stepId = vm.ValidationIssues.FirstOrDefault(i => i.StepId != null)?.StepId;
        vm.SelectedStep = PipelineValidationService.Flatten(vm.Payload.Steps).FirstOrDefault(s => s.Id == stepId);
        vm.StatusMessage = vm.ValidationIssues.FirstOrDefault()?.Message ?? string.Empty;
        await ShowPipelineBuilderButton.ShowOrActivateForAsync(vm);
    }

    /// <summary>
    /// RunTask: the task and everything under it, cut from its analysis pipeline (a WORKFLOW task's own
    /// pipeline whole), with the run options asked for when the pipeline has inputs; the pane is refreshed after.
    /// </summary>
    public static async Task RunTaskAsync(Guid taskId)
    {
        if (!await CurrentProjectWorkspaceGuard.RequireTaskWorkspaceAsync(taskId))
            return;
        var vm = await LoadTaskRunAsync(taskId);
        if (vm == null)
            return;
        await RunWithOptionsAsync(vm);
    }

    /// <summary>The builder view model that runs the task's subtree; null after a message when the task can't run alone.</summary>
    internal static async Task<PipelineBuilderViewModel?> LoadTaskRunAsync(Guid taskId, CancellationToken ct = default)
    {
        var vm = await LoadPipelineForTaskAsync(taskId, ct: ct);
        if (vm == null)
            return null;
        EmdsTask? task;
        using (var ctx = NewContext())
            task = await ctx.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.TaskId == taskId, ct);
        if (string.Equals(task?.EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase))
            return vm;
        var plan = await BuildTaskRunPlanAsync(vm.Payload, taskId, ct);
        if (plan.Payload == null)
        {
            ShowMessage(plan.Refusal.ToString(), Resources.ResourceString("PipelineBuilderCaption"));
            return null;
        }
        return await CreatePipelineBuilderViewModelAsync(vm.WorkflowDefinitionId, taskId, vm.AnalysisId, vm.StudyId, vm.WorkspaceId,
            taskRunPlan: plan, ct: ct);
    }

    /// <summary>RunPipeline: the selected pipeline task's (or analysis's) whole pipeline.</summary>
    public static async Task RunPipelineAsync(WorkspaceTreeNodeKind kind, Guid id)
    {
        var vm = kind == WorkspaceTreeNodeKind.Analysis ? await LoadPipelineForAnalysisAsync(id) : await LoadPipelineForTaskAsync(id);
        if (vm != null)
            await RunWithOptionsAsync(vm);
    }

    /// <summary>RetryRun: runs the failed or cancelled run's pipeline again; a task's run, as Run task runs the task.</summary>
    public static async Task RetryRunAsync(Guid runId, Guid? taskId = null)
    {
        if (await LoadRetryRunAsync(runId, taskId) is { } vm)
            await RunWithOptionsAsync(vm);
    }

    /// <summary>
    /// The builder view model that retries the run: for a task other than a WORKFLOW task, the task's run
    /// as Run task builds it; otherwise the run's definition.
    /// </summary>
    internal static async Task<PipelineBuilderViewModel?> LoadRetryRunAsync(Guid runId, Guid? taskId, CancellationToken ct = default)
    {
        WorkflowRun? run;
        EmdsTask? task;
        using (var ctx = NewContext())
        {
            run = await ctx.WorkflowRuns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == runId, ct);
            task = await ctx.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.TaskId == taskId, ct);
        }
        if (run?.WorkflowDefinitionId is not { } definitionId)
            return null;
        if (task != null && !string.Equals(task.EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase))
            return await LoadTaskRunAsync(task.TaskId, ct);
        return await CreatePipelineBuilderViewModelAsync(definitionId, null, run.AnalysisId ?? Guid.Empty, run.StudyId ?? Guid.Empty,
            run.WorkspaceId ?? Guid.Empty, ct: ct);
    }

    /// <summary>Asks for the run options when the pipeline has inputs, runs it, tells the outcome and refreshes the pane.</summary>
    private static async Task RunWithOptionsAsync(PipelineBuilderViewModel vm)
    {
        IReadOnlyDictionary<string, object?>? options = null;
        if (vm.Payload.Inputs.Count > 0)
        {
            var window = new PipelineRunOptionsWindow(PipelineDryRunService.DefaultVariables(vm.Payload));
            if (window.ShowDialog() != true)
                return;
            options = window.Overrides();
        }
        try
        {
            await vm.RunAsync(options);
            ShowMessage(vm.StatusMessage, Resources.ResourceString("PipelineBuilderCaption"));
        }
        catch (OperationCanceledException)
        {
            ShowMessage(vm.StatusMessage, Resources.ResourceString("PipelineBuilderCaption"));
        }
        await EmdsMainViewModel.RefreshForCurrentProjectAsync();
    }

    /// <summary>PauseAfterCurrentIteration: the running run stops once its current iteration is checkpointed.</summary>
    public static bool PauseAfterCurrentIteration(Guid runOrTaskId)
    {
        if (PipelineRunSession.Find(runOrTaskId) is not { CanPause: true } session)
            return false;
        session.RequestPause();
        return true;
    }

    /// <summary>CancelRun: cancels the running run at once.</summary>
    public static bool CancelRun(Guid runOrTaskId)
    {
        if (PipelineRunSession.Find(runOrTaskId) is not { } session)
            return false;
        session.Cancellation.Cancel();
        return true;
    }

    /// <summary>ViewProgress: the running run's progress, or a message that it is not running.</summary>
    public static void ViewProgress(Guid runOrTaskId) =>
        ShowMessage(PipelineRunSession.Find(runOrTaskId) is { } session
                ? (session.Progress.Length > 0 ? session.Progress : Resources.ResourceString("PipelineRunStarted"))
                : Resources.ResourceString("PipelineRunNotRunning"),
            Resources.ResourceString("PipelineBuilderCaption"));

    /// <summary>ReviewFailure: the run's outcome note and each failed step's error.</summary>
    public static async Task ReviewFailureAsync(Guid runId) =>
        ShowMessage(await DescribeRunFailureAsync(runId), Resources.ResourceString("PipelineBuilderCaption"));

    internal static async Task<string> DescribeRunFailureAsync(Guid runId, CancellationToken ct = default)
    {
        using var ctx = NewContext();
        var run = await ctx.WorkflowRuns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == runId, ct);
        if (run == null)
            return Resources.ResourceString("PipelineRunNotFound");
        var steps = await ctx.WorkflowStepRuns.AsNoTracking()
            .Where(s => s.RunId == runId && s.ErrorMessage != null).Select(s => s.ErrorMessage!).ToListAsync(ct);
        return string.Join(Environment.NewLine, new[] { $"{run.Label} ({run.Status})", run.Notes ?? string.Empty }.Concat(steps)
            .Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    /// <summary>ResumeFromCheckpoint: continues a paused, cancelled or failed run from its latest committed checkpoint.</summary>
    public static async Task ResumeFromCheckpointAsync(Guid runId)
    {
        try
        {
            var result = await ResumeRunAsync(runId);
            ShowMessage(result.Success
                    ? Resources.Format("PipelineRunResumedFormat", result.ResumeStartIterationIndex + 1)
                    : Resources.Format("RunFailedFormat", result.ErrorMessage),
                Resources.ResourceString("PipelineBuilderCaption"));
        }
        catch (Exception ex) when (ex is WorkflowResumePreflightException or OperationCanceledException)
        {
            ShowMessage(ex.Message, Resources.ResourceString("PipelineBuilderCaption"));
        }
        await EmdsMainViewModel.RefreshForCurrentProjectAsync();
    }

    /// <summary>
    /// Prepares the resume of <paramref name="runId"/>'s latest committed checkpoint (claim, eligibility,
    /// artifacts), records the continuation run, and executes the run's revision from the checkpoint on.
    /// </summary>
    internal static async Task<WorkflowExecutionResult> ResumeRunAsync(Guid runId, CancellationToken ct = default)
    {
        await using var db = NewContext();
        var run = await db.WorkflowRuns.AsNoTracking().FirstAsync(r => r.Id == runId, ct);
        var checkpoint = await db.WorkflowIterationCheckpoints.AsNoTracking()
            .Where(c => c.RunId == runId && c.Status == "committed")
            .OrderByDescending(c => c.IterationIndex).FirstOrDefaultAsync(ct)
            ?? throw new WorkflowResumePreflightException("checkpoint_not_found", "No committed checkpoint was found for the source run.");
        var revision = await db.WorkflowDefinitionRevisions.AsNoTracking().FirstAsync(r => r.Id == checkpoint.WorkflowDefinitionRevisionId, ct);
        var definition = await db.WorkflowDefinitions.AsNoTracking().FirstAsync(d => d.WorkflowDefinitionId == checkpoint.WorkflowDefinitionId, ct);
        var workspace = await db.Workspaces.AsNoTracking().FirstAsync(w => w.WorkspaceId == checkpoint.WorkspaceId, ct);
        var folder = Path.GetDirectoryName(Path.GetFullPath(workspace.ProjectFile!))!;

        var store = new ArcGisFileGeodatabaseArtifactStore();
        WorkflowResumeService Service(EmdsDbContext ctx) => new(new WorkflowCheckpointRepository(ctx), new WorkflowArtifactRepository(ctx),
            new WorkflowArtifactMaterializer(store, new WorkflowArtifactValidator()),
            new WorkflowResumeServiceOptions(new WorkflowArtifactStoreLocation(folder)));
        var plan = await Service(db).PrepareAsync(new WorkflowResumeRequest(checkpoint.Id, runId, checkpoint.WorkspaceId,
            checkpoint.WorkflowDefinitionId, checkpoint.WorkflowDefinitionRevisionId, checkpoint.WorkflowDefinitionRevisionSha256,
            checkpoint.RunKind, checkpoint.ScenarioId, checkpoint.ExecutionFingerprintJson, checkpoint.IterationVariablesJson,
            checkpoint.LoopStepId), ct);

        var recorder = new WorkflowRunRecorder(new ProvenanceRepository(db));
        WorkflowRunContext continuation;
        try
        {
            continuation = await recorder.StartRunAsync(new StartWorkflowRunRequest(plan.WorkspaceId, run.StudyId ?? Guid.Empty,
                run.AnalysisId ?? Guid.Empty, plan.WorkflowDefinitionId, plan.WorkflowDefinitionRevisionId, plan.RunKind, plan.ScenarioId,
                runId, run.Label, Resources.Format("PipelineRunResumedFormat", plan.NextIterationIndex + 1), RunId: plan.DestinationRunId), ct);
            // The claim is consumed on a context of its own: the preflight's context still tracks the unclaimed checkpoint.
            await using var claimDb = NewContext();
            await Service(claimDb).ConsumeAsync(plan, ct);
        }
        catch
        {
            await using var releaseDb = NewContext();
            await Service(releaseDb).ReleaseUnconsumedAsync(plan, CancellationToken.None);
            throw;
        }

        var payload = WorkflowDefinitionJson.Deserialize(revision.Payload)!;
        var variables = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(checkpoint.IterationVariablesJson)!
            .ToDictionary(pair => pair.Key, pair => (object?)(pair.Value.ValueKind switch
            {
                JsonValueKind.Number => pair.Value.TryGetInt64(out var whole) ? whole : pair.Value.GetDouble(),
                JsonValueKind.String => pair.Value.GetString(),
                JsonValueKind.True or JsonValueKind.False => pair.Value.GetBoolean(),
                _ => null,
            }), StringComparer.OrdinalIgnoreCase);
        var taskId = await db.Tasks.AsNoTracking().Where(t => t.WorkflowDefinitionId == plan.WorkflowDefinitionId)
            .Select(t => t.TaskId).FirstOrDefaultAsync(ct);
        try
        {
            var result = await ExecuteRecordedRunAsync(payload, continuation, taskId, definition.FailureMode, plan.RunKind,
                plan.ScenarioId, variables, plan, ct);
            await recorder.CompleteRunAsync(continuation, result.Success ? "completed" : "failed", result.ErrorMessage, CancellationToken.None);
            return result;
        }
        catch (OperationCanceledException ex)
        {
            await recorder.CompleteRunAsync(continuation, "cancelled", CancelledRunNote(ex), CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            await recorder.CompleteRunAsync(continuation, "failed", ex.Message, CancellationToken.None);
            throw;
        }
    }
}
