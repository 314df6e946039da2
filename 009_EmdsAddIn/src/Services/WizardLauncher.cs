using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Dialogs;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.AddIn.ViewModels.Wizards;
using Emds.AddIn.Views;
using Emds.AddIn.Wizards;
using Emds.Core.Domain;
using Emds.Data;
using Emds.EmbeddedMap;
using Emds.Data.Repositories;
using Emds.Engines.Adapters;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System;
using System.Collections.Generic;

namespace Emds.AddIn.Services;

/// <summary>
/// Opens a per-task Pipeline Builder from the result tree. Used for PIPELINE tasks
/// and for pipeline/scenario groups created after analysis (models started from a
/// result still appear as Pipeline Builder rows).
/// </summary>
public static partial class WizardLauncher
{
    /// <summary>
    /// "Save changes…" on a single CDP/NetWeaver step row: open the normal wizard for that tool,
    /// immediately capture a model snapshot, and persist/update a one-step workflow revision for
    /// that task. This makes the edit run-stampable through the existing staging plumbing.
    /// </summary>
    public static async Task<WizardConfigureOnlyResult?> ConfigureScenarioSandboxTaskSettingsAsync(Guid taskId)
    {
        if (!await CurrentProjectWorkspaceGuard.RequireTaskWorkspaceAsync(taskId).ConfigureAwait(true))
            return null;

        EmdsTask task;
        WorkflowDefinitionPayload payload;
        WorkflowContext context;
        WorkflowDefinitionStep stepTemplate;

        // The context is disposed before the wizard opens, so no database context stays open while
        // the user edits. Everything the wizard needs is copied out first.
        using (var ctx = NewContext())
        {
            task = await ctx.Tasks.FirstOrDefaultAsync(t => t.TaskId == taskId);
            if (task == null)
            {
                MessageBox.Show(Resources.ResourceString("TaskNotFoundInDatabase"), Resources.ScenarioBuilderTitle);
                return null;
            }

            // A task without a definition gets one backfilled in this same context before the
            // lookup below.
            var workflowDefinitionId = task.WorkflowDefinitionId
                ?? await LazyBackfillWorkflowDefinitionAsync(ctx, task);
            var workflowDefinition = await ctx.WorkflowDefinitions
                .AsNoTracking()
                .FirstOrDefaultAsync(w => w.WorkflowDefinitionId == workflowDefinitionId);
            if (workflowDefinition == null)
            {
                MessageBox.Show(Resources.ResourceString("TaskWorkflowDefinitionNotFound"), Resources.ScenarioBuilderTitle);
                return null;
            }

            try
            {
                // A payload that fails to parse, or deserializes to null, degrades to an empty
                // payload carrying the definition name. FirstTaskStep then finds no step and the
                // user gets the no-configurable-step message.
                payload = JsonSerializer.Deserialize<WorkflowDefinitionPayload>(workflowDefinition.Payload)
                    ?? new WorkflowDefinitionPayload { Name = workflowDefinition.Name };
            }
            catch
            {
                payload = new WorkflowDefinitionPayload { Name = workflowDefinition.Name };
            }

            context = await BuildWorkflowContextForTaskAsync(ctx, task);
        }

        stepTemplate = FirstTaskStep(payload);
        if (stepTemplate == null)
        {
            MessageBox.Show(Resources.ResourceString("TaskNoConfigurableStep"), Resources.ScenarioBuilderTitle);
            return null;
        }

        // Existing step config wins. These keys are filled only when absent, so a saved engine
        // type, model path or task binding is never overwritten. A null EngineType becomes an
        // empty string.
        if (!stepTemplate.Config.ContainsKey("engine_type"))
            stepTemplate.Config["engine_type"] = (task.EngineType ?? string.Empty).Trim().ToUpperInvariant();
        // A blank ModelPath adds no "model_path" key at all, rather than adding an empty one.
        if (!stepTemplate.Config.ContainsKey("model_path") && !string.IsNullOrWhiteSpace(task.ModelPath))
            stepTemplate.Config["model_path"] = task.ModelPath;
        if (!stepTemplate.Config.ContainsKey("task_id"))
            stepTemplate.Config["task_id"] = task.TaskId.ToString();

        return await ConfigureStepWithWizardAsync(stepTemplate, context, payload).ConfigureAwait(true);
    }

    /// <summary>
    /// Finds the task step bound to taskId across nested steps. The match compares the trimmed
    /// "task_id" config against the hyphenated "D" form, ignoring case. If nothing matches, the
    /// sole task step is used only when ownsSingleStep is set and exactly one task step exists;
    /// otherwise the result is null.
    /// </summary>
    static WorkflowDefinitionStep TaskStepIn(WorkflowDefinitionPayload payload, Guid taskId, bool ownsSingleStep)
    {
        var taskSteps = PipelineValidationService.Flatten(payload.Steps)
            .Where(s => string.Equals(s.StepType, "task", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var step = taskSteps.FirstOrDefault(s => string.Equals(
            GetStepConfigString(s, "task_id").Trim(),
            taskId.ToString("D"),
            StringComparison.OrdinalIgnoreCase));

        if (step == null)
        {
            if (!ownsSingleStep || taskSteps.Count != 1)
                return null;
            step = taskSteps[0];
        }
        return step;
    }

    /// <summary>Navigate to the baseline task and open the difference comparison table with both runs preselected.</summary>
    public static async Task OpenScenarioRunComparisonAsync(
        Guid sourceTaskId,
        Guid scenarioRunId,
        Guid? baselineRunId = null)
    {
        Guid analysisId;
        using (var ctx = NewContext())
        {
            var sourceTask = await ctx.Tasks.AsNoTracking()
                .FirstOrDefaultAsync(t => t.TaskId == sourceTaskId);
            if (sourceTask == null)
            {
                MessageBox.Show(Resources.ResourceString("TaskNotFoundInDatabase"), Resources.ResourceString("CompareDifferencesEmdsCaption"));
                return;
            }

            analysisId = sourceTask.AnalysisId;
        }

        var candidates = await AnalysisDifferenceDataLoader.LoadCandidatesAsync(analysisId);
        // A comparison needs at least two candidates.
        if (candidates.Count < 2)
        {
            MessageBox.Show(Resources.ResourceString("CompareDifferencesNotEnoughFields"), Resources.ResourceString("CompareDifferencesEmdsCaption"));
            return;
        }

        // baselineRunId may be null; only the scenario run is then fixed.
        var preselect = new DifferenceComparisonPreselection(baselineRunId, scenarioRunId, true);
        var win = new DifferenceComparisonWindow(candidates, preselect)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        // Non-modal, unlike the scenario test comparison, which uses ShowDialog.
        win.Show();
    }

    static async Task<WorkflowContext> BuildWorkflowContextForTaskAsync(EmdsDbContext ctx, EmdsTask task)
    {
        var outputName = string.Empty;
        var gdbPath = string.Empty;

        var study = await new StudyRepository(ctx).GetAsync(task.StudyId);
        // The output name stays empty when the study is missing or resolves to null.
        if (study != null)
            outputName = StudyOverlayName.Resolve(study) ?? string.Empty;

        var workspace = await new WorkspaceRepository(ctx).GetAsync(task.WorkspaceId);
        if (workspace != null && !string.IsNullOrWhiteSpace(workspace.ProjectFile))
        {
            // The geodatabase path is "data.gdb" beside the project file. It stays empty when
            // there is no workspace, no project file or no directory part.
            var dir = Path.GetDirectoryName(workspace.ProjectFile);
            if (!string.IsNullOrEmpty(dir))
                gdbPath = Path.Combine(dir, "data.gdb");
        }

        return new WorkflowContext(
            task.WorkspaceId,
            task.StudyId,
            task.AnalysisId,
            task.ParentTaskId,
            outputName,
            gdbPath);
    }

    /// <summary>
    /// Runs one task's model against a throwaway scenario sandbox (parent rerun + variant) and
    /// compares baseline vs scenario KPIs as a uniqueness report. Prefer the full check mode
    /// dialog before calling this for a first test run.
    /// </summary>
    public static async Task<ScenarioSandboxTestResult> RunTaskScenarioSandboxTestAsync(
        ScenarioSandboxExecutionRequest request,
        StagingResultsStore? staging,
        Action<string>? progress = null,
        CancellationToken ct = default)
    {
        // If the sandbox run throws, nothing is published.
        var sandbox = await ScenarioSandboxExecutionService.RunAsync(request, progress, ct).ConfigureAwait(true);
        return await ScenarioSandboxTestPublisher
            .PublishSuccessAsync(request, sandbox, staging, progress, ct)
            .ConfigureAwait(true);
    }

    /// <summary>Open the difference comparison table with the latest sandbox run preselected.</summary>
    public static async Task OpenScenarioTestComparisonAsync(
        Guid sourceTaskId,
        DataTable testTable)
    {
        // The using declaration keeps this context open until the method returns, including while
        // the modal dialog below is shown.
        using var ctx = NewContext();
        var sourceTask = await ctx.Tasks.AsNoTracking()
            .FirstOrDefaultAsync(t => t.TaskId == sourceTaskId);
        if (sourceTask == null)
        {
            MessageBox.Show(Resources.ResourceString("TaskNotFoundInDatabase"), Resources.ResourceString("CompareDifferencesEmdsCaption"));
            return;
        }

        // Scenario labels are normalized before the test table is merged with the baseline.
        var normalizedTable = ScenarioTestComparisonTableNormalizer.NormalizeScenarioLabels(testTable);
        var datasets = new List<AnalysisDifferenceDataLoader.AnalysisDifferenceDataset>();

        // The baseline dataset is optional; the test run is always added.
        var baseline = await AnalysisDifferenceDataLoader.LoadBestDatasetAsync(sourceTask.AnalysisId);
        if (baseline != null)
            datasets.Add(baseline);

        datasets.Add(AnalysisDifferenceDataLoader.FromTestRun(
            normalizedTable,
            sourceTask.TaskId,
            displayName: ScenarioTestDisplayNames.ComparisonTitle,
            sourceStepRunId: null));

        var candidates = AnalysisDifferenceDataLoader.BuildMergedCandidates(datasets);
        if (candidates.Count < 2)
        {
            // Every early return clears the scenario preselection held by the loader.
            AnalysisDifferenceDataLoader.ClearScenarioPreselection();
            MessageBox.Show(Resources.ResourceString("CompareDifferencesNotEnoughFields"), Resources.ResourceString("CompareDifferencesEmdsCaption"));
            return;
        }

        var preselection = AnalysisDifferenceDataLoader.BuildScenarioTestPreselection(datasets);
        if (preselection == null)
        {
            AnalysisDifferenceDataLoader.ClearScenarioPreselection();
            MessageBox.Show(
                Resources.ResourceString("CompareDifferencesScenarioTestNoPreselection"),
                ScenarioTestDisplayNames.ComparisonTitle);
            return;
        }

        var dialog = new DifferenceComparisonWindow(candidates, preselection)
        {
            Title = ScenarioTestDisplayNames.ComparisonTitle
        };
        dialog.ShowDialog();
    }

    /// <summary>Opens the baseline analysis pipeline (or a scenario variant).</summary>
    public static async Task OpenPipelineBuilderForTaskAsync(Guid taskId, ScenarioEscalation escalation = null)
    {
        if (!await CurrentProjectWorkspaceGuard.RequireTaskWorkspaceAsync(taskId).ConfigureAwait(true))
            return;

        var vm = await LoadPipelineForTaskAsync(taskId, escalation).ConfigureAwait(true);
        if (vm == null)
            return;
        await Emds.AddIn.Commands.ShowPipelineBuilderButton.ShowOrActivateForAsync(vm);
    }

    /// <summary>
    /// Resolve the wizard-prefilled parent table and wrap the analysis pipeline as a rerun of
    /// <paramref name="taskId"/>'s subtree (that node plus all descendants). Root target adds a
    /// seed step so the user END connects to <c>task_{taskId}</c> alone.
    /// </summary>
    internal static async Task<TaskSubtreePlan> BuildTaskRunPlanAsync(
        WorkflowDefinitionPayload analysisPipeline,
        Guid taskId,
        CancellationToken ct = default)
    {
        string parentOutput = null;
        using (var ctx = NewContext())
        {
            // Selecting the nullable ParentTaskId gives null both for a missing task and for a
            // root task. Either way no parent output is resolved.
            var parentTaskId = await ctx.Tasks
                .AsNoTracking()
                .Where(t => t.TaskId == taskId)
                .Select(t => t.ParentTaskId)
                .FirstOrDefaultAsync(ct);

            if (parentTaskId.HasValue)
            {
                parentOutput = await TaskOutputResolver
                    .ResolveCurrentOutputTableAsync(ctx, parentTaskId.Value, ct);
            }
        }

        return TaskSubtreePayloadBuilder.Build(analysisPipeline, taskId, parentOutput);
    }

    public static async Task<PipelineBuilderViewModel> LoadPipelineForTaskAsync(
        Guid taskId,
        ScenarioEscalation escalation = null,
        CancellationToken ct = default,
        bool ownDefinition = false)
    {
        WorkflowDefinitionStep scenarioStep = null;
        Guid workflowDefinitionId;
        Guid analysisId;
        Guid studyId;
        Guid workspaceId;

        using (var ctx = NewContext())
        {
            Guid? shadowPipelineId = null;
            var task = await ctx.Tasks.FirstOrDefaultAsync(t => t.TaskId == taskId, ct);
            if (task == null)
            {
                MessageBox.Show(Resources.ResourceString("TaskNotFoundInDatabase"), Resources.ResourceString("PipelineBuilderCaption"));
                return null;
            }

            // A task counts as a pipeline only when its engine is WORKFLOW and it has a non-empty
            // definition id. Other tasks open through the analysis shadow pipeline.
            var isPipelineTask = string.Equals(task.EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase)
                && task.WorkflowDefinitionId.HasValue
                && task.WorkflowDefinitionId.Value != Guid.Empty;

            // Shadow sync is skipped when the caller asks for the task's own definition. A failed
            // sync leaves shadowPipelineId null, which falls through to the task's own definition.
            if (!isPipelineTask && !ownDefinition)
            {
                try
                {
                    var sync = new ShadowPipelineSyncService();
                    shadowPipelineId = await sync
                        .SyncForAnalysisAsync(ctx, task.AnalysisId, ct)
                        .ConfigureAwait(true);
                }
                catch
                {
                    // Never block opening the builder if a shadow sync hiccups.
                }
            }

            // Precedence: a pipeline task's own definition; then a non-empty shadow pipeline id;
            // then the task's stored definition id; and only when that is null, a lazily
            // backfilled one.
            workflowDefinitionId = isPipelineTask
                ? task.WorkflowDefinitionId!.Value
                : (shadowPipelineId.HasValue && shadowPipelineId.Value != Guid.Empty
                    ? shadowPipelineId.Value
                    : task.WorkflowDefinitionId
                      ?? await LazyBackfillWorkflowDefinitionAsync(ctx, task));
            analysisId = task.AnalysisId;
            studyId = task.StudyId;
            workspaceId = task.WorkspaceId;

            // A variant step is built only when the escalation carries edits; otherwise the
            // baseline pipeline opens unchanged.
            if (escalation != null && escalation.HasEdits)
            {
                scenarioStep = ScenarioPathExecutionService.BuildScenarioVariantStep(
                    task,
                    escalation.ScenarioName,
                    escalation.ModelEdits,
                    escalation.TaskSettingsOverride);
            }
        }

        var builder = await CreatePipelineBuilderViewModelAsync(
            workflowDefinitionId,
            taskId: taskId,
            analysisId: analysisId,
            studyId: studyId,
            workspaceId: workspaceId,
            taskRunPlan: null,
            scenarioStep: scenarioStep,
            ct: ct).ConfigureAwait(true);
        // A scenario's runs are compared with the task's latest completed baseline run, their parent.
        if (builder != null && scenarioStep != null)
            builder.BaselineRunId = (await new ScenarioPathExecutionService()
                .FindLatestCompletedBaselineRunForTaskAsync(new WizardDbContextFactory(), taskId, ct).ConfigureAwait(true))?.Id;
        return builder;
    }

    /// <summary>Open a transient baseline rerun pipeline for a specific scenario result row.</summary>
    public static async Task OpenScenarioSandboxForResultAsync(ProvenanceSummary baseline)
    {
        // Results without a task id cannot seed a sandbox.
        if (baseline.TaskId is not Guid taskId)
        {
            MessageBox.Show(
                Resources.ResourceString("ResultNoTaskIdForScenario"),
                Resources.ScenarioBuilderTitle);
            return;
        }

        await OpenTaskScenarioSandboxAsync(taskId, baseline.WorkflowRunId);
    }

    /// <summary>One-step <c>workflow_definitions</c> + bound revision for the Scenario Launch path.</summary>
    private static async Task<SingleStepWorkflowPersistence> PersistSingleStepWorkflowAsync(
        EmdsDbContext ctx, EmdsTask task, WorkflowDefinitionPayload payload, CancellationToken ct = default)
    {
        // "stop_partial" is the failure mode stored on every single-step definition created here.
        var payloadJson = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = false });
        // Definition names are unique in a workspace: a taken name gets the first 8 hex digits of the
        // task id, as a cloned definition's name does (InlineTaskSetupService).
        var name = payload.Name ?? task.Name;
        if (await ctx.WorkflowDefinitions.AnyAsync(d => d.WorkspaceId == task.WorkspaceId && d.Name == name, ct))
            name += " " + task.TaskId.ToString("N")[..8];
        var wfDef = new WorkflowDefinition
        {
            WorkflowDefinitionId = Guid.NewGuid(),
            WorkspaceId = task.WorkspaceId,
            Name = name,
            Description = payload.Description,
            Payload = payloadJson,
            FailureMode = "stop_partial"
        };
        ctx.WorkflowDefinitions.Add(wfDef);

        // Look in the change tracker first: attaching a second instance with the same TaskId while
        // one is already tracked would throw. After Attach, the property writes below mark the row
        // modified.
        var attachedTask = ctx.Tasks.Local.FirstOrDefault(t => t.TaskId == task.TaskId);
        if (attachedTask == null)
        {
            ctx.Tasks.Attach(task);
            attachedTask = task;
        }
        attachedTask.WorkflowDefinitionId = wfDef.WorkflowDefinitionId;
        attachedTask.UpdatedAt = DateTime.UtcNow;
        // The new definition and the task's link to it are saved before the revision is ensured
        // and before the shadow pipeline is resynced for the analysis.
        await ctx.SaveChangesAsync(ct);

        var revisionService = new WorkflowRevisionService(new ProvenanceRepository(ctx));
        var rev = await revisionService.EnsureRevisionAsync(
            wfDef, changeSummary: "single-step workflow", ct: ct).ConfigureAwait(true);

        // Shadow sync failures are swallowed. The definition and revision already persisted stand,
        // and the result is still returned.
        try
        {
            var sync = new ShadowPipelineSyncService();
            await sync.SyncForAnalysisAsync(ctx, task.AnalysisId, ct).ConfigureAwait(true);
        }
        catch
        {
        }

        return new SingleStepWorkflowPersistence(
            wfDef.WorkflowDefinitionId,
            rev.Id,
            rev.RevisionNumber);
    }

    static string DefaultRegistryPathForEngine(string engineKind)
    {
        var settings = new ModelRegistrySettingsService();
        // Any engine kind that does not normalize to "netweaver" uses the CDP registry path.
        return ModelSnapshotService.NormalizeModelKind(engineKind, null) == "netweaver"
            ? settings.NetWeaverRegistryPath
            : settings.CdpRegistryPath;
    }

    /// <summary>
    /// Snapshot the model bytes into the Model Catalog **before** the engine runs so the run can stamp
    /// against a real <c>model_snapshots.id</c>. Also writes the snapshot id back into the task row
    /// (<c>ModelSnapshotId</c>) and the first task step's <c>model_snapshot_id</c> config so the engine
    /// launch reads the snapshot-controlled path via the same partial-run plumbing the user already uses.
    /// </summary>
    static async Task<ModelSnapshot> CaptureModelSnapshotForTaskAsync(
        EmdsDbContext ctx,
        EmdsTask task,
        Emds.Workflow.Steps.WorkflowDefinitionPayload payload,
        string engineKind,
        string modelPath,
        ModelRegistryVersion registryVersion = null,
        string registryPath = null,
        CancellationToken ct = default)
    {
        // Capture is skipped only when there is no registry version and the model path is blank or
        // missing on disk. When a registry version is given, modelPath is not used. The null
        // result is accepted by both Execute*FromSnapshot methods, which then run off the view
        // model's own path.
        if (registryVersion == null
            && (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath)))
        {
            // No model file yet (analyst hasn't picked one yet). Skip capture; the run will still
            // proceed and the wizard's caller can re-open the wizard later to capture the snapshot.
            return null;
        }

        var repo = new ProvenanceRepository(ctx);
        ModelSnapshot snapshot;
        if (registryVersion != null)
        {
            // An explicit registryPath overrides the per-engine default.
            var registry = new SharedModelRegistryService(
                string.IsNullOrWhiteSpace(registryPath)
                    ? DefaultRegistryPathForEngine(engineKind)
                    : registryPath);
            snapshot = await registry.ImportSnapshotAsync(repo, registryVersion, ct: ct).ConfigureAwait(true);
        }
        else
        {
            var snapService = new ModelSnapshotService(
                repo,
                new IModelSummaryBuilder[]
                {
                    new CdpModelSummaryBuilder(SharedCdpEngine),
                    new NetWeaverModelSummaryBuilder(SharedNetWeaverEngine)
                });
            snapshot = await snapService.ImportFromFileAsync(
                modelPath,
                engineKind,
                ct: ct).ConfigureAwait(true);
        }

        // Write the snapshot id back to the task row + the first task step's config.
        var attachedTask = ctx.Tasks.Local.FirstOrDefault(t => t.TaskId == task.TaskId);
        // Same tracker check as the single-step persistence path, so a task loaded earlier in this
        // context is reused rather than attached twice.
        if (attachedTask == null)
        {
            ctx.Tasks.Attach(task);
            attachedTask = task;
        }
        attachedTask.ModelSnapshotId = snapshot.Id;
        attachedTask.UpdatedAt = DateTime.UtcNow;

        // The payload is changed in place, so the caller sees "model_snapshot_id" on its own copy.
        // No step present means only the task row is stamped.
        var step = FirstTaskStep(payload);
        if (step != null)
        {
            step.Config["model_snapshot_id"] = snapshot.Id.ToString();
        }

        await ctx.SaveChangesAsync(ct).ConfigureAwait(true);
        return snapshot;
    }

    /// <summary>
    /// Drive a CDP wizard's actual engine execution off a snapshot. We materialize the bytes to a
    /// temp file (verifying the hash), point the wizard's view model at that path, and call
    /// <see cref="CreateNewCdpViewModel.ExecuteRunAsync"/>. The wizard's existing
    /// <see cref="TaskExecutionRecorder"/> + <see cref="WorkflowRunRecorder"/> wiring then threads
    /// the same snapshot id through every output row and the run-row linkage — so a Scenario
    /// Launch and a manual wizard run produce identical, fully-stamped provenance.
    /// </summary>
    internal static async Task<Emds.Workflow.Execution.WorkflowExecutionResult> ExecuteCdpWizardRunFromSnapshotAsync(
        EmdsDbContext ctx,
        CreateNewCdpViewModel vm,
        ModelSnapshot snapshot,
        CancellationToken ct = default)
    {
        // Without RunImmediately no engine run starts and null is returned.
        if (!vm.RunImmediately)
        {
            return null;
        }

        if (snapshot != null)
        {
            var materializer = new ModelSnapshotMaterializer(new ProvenanceRepository(ctx));
            // The handle is disposed only after ExecuteRunAsync completes, so the materialized
            // temp path stays valid for the whole engine run.
            await using var handle = await materializer.MaterializeAsync(snapshot.Id, ct).ConfigureAwait(true);
            return await vm.ExecuteRunAsync(handle.TempPath, snapshotIdOverride: snapshot.Id, ct: ct).ConfigureAwait(true);
        }
        // No snapshot: the view model runs from its own model path with no snapshot override.
        return await vm.ExecuteRunAsync(ct: ct).ConfigureAwait(true);
    }

    /// <inheritdoc cref="ExecuteCdpWizardRunFromSnapshotAsync(EmdsDbContext, CreateNewCdpViewModel, ModelSnapshot, CancellationToken)"/>
    static async Task ExecuteNetWeaverWizardRunFromSnapshotAsync(
        EmdsDbContext ctx,
        CreateNewNetWeaverViewModel vm,
        ModelSnapshot snapshot,
        CancellationToken ct = default)
    {
        // Without RunImmediately no engine run starts.
        if (!vm.RunImmediately)
        {
            return;
        }

        if (snapshot != null)
        {
            var materializer = new ModelSnapshotMaterializer(new ProvenanceRepository(ctx));
            await using var handle = await materializer.MaterializeAsync(snapshot.Id, ct).ConfigureAwait(true);
            await vm.ExecuteRunAsync(handle.TempPath, snapshotIdOverride: snapshot.Id, ct: ct).ConfigureAwait(true);
            return;
        }
        await vm.ExecuteRunAsync(ct: ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Open a `staging`-state run scoped to the just-saved single-step workflow definition + a
    /// per-step run row for its task step. The wizard's existing
    /// <see cref="TaskExecutionRecorder"/> + <see cref="WorkflowRunRecorder"/> wiring then opens a
    /// child step row when the engine actually executes (same plumbing the pipeline runner uses),
    /// and the run's terminal status flips to <c>succeeded</c> or <c>failed</c> via
    /// <see cref="WorkflowRunRecorder.CompleteRunAsync"/> when the wizard's Finish callback fires.
    /// Children produced by the engine therefore inherit the same run_id/step_run_id/revision_id
    /// stamps every pipeline-task output gets — keeping the provenance contract uniform.
    /// </summary>
    static async Task<ProvenanceContext> StartSingleStepRunAsync(
        EmdsDbContext ctx,
        EmdsTask task,
        WorkflowDefinitionPayload payload,
        SingleStepWorkflowPersistence workflow,
        ModelSnapshot snapshot,
        string engineKind,
        CancellationToken ct = default,
        string inputSummaryJson = null)
    {
        var step = FirstTaskStep(payload);

        var repo = new ProvenanceRepository(ctx);
        var recorder = new WorkflowRunRecorder(repo);

        // Single-step runs are recorded as the baseline role with no parent run.
        var run = await recorder.StartRunAsync(new StartWorkflowRunRequest(
            WorkspaceId: task.WorkspaceId,
            StudyId: task.StudyId,
            AnalysisId: task.AnalysisId,
            WorkflowDefinitionId: workflow.WorkflowDefinitionId,
            WorkflowDefinitionRevisionId: workflow.WorkflowDefinitionRevisionId,
            RunKind: "baseline",
            PriorWorkflowRunId: null,
            Label: task.Name), ct).ConfigureAwait(true);

        // The step may be null. In that case StepKey is null, the order is 0 and the name falls
        // back to the task name. Config is serialized with paths redacted.
        var stepRun = await recorder.StartStepAsync(
            run,
            new StartWorkflowStepRunRequest(
                WorkflowStepId: step?.Id,
                TaskId: task.TaskId,
                StepIndex: StepIndexOf(payload, step),
                Name: step?.Name ?? task.Name,
                EngineType: engineKind,
                ModelSnapshotId: snapshot?.Id,
                ParametersJson: step is null ? null : CompositeTaskRunner.SerializeStepConfig(step, excludeLargeRunInputs: true),
                FieldMappingsJson: step is null ? null : CompositeTaskRunner.SerializeStepConfigValue(step, "field_mappings"),
                InputRefsJson: step is null ? null : CompositeTaskRunner.SerializeInputRefs(step),
                InputSummaryJson: inputSummaryJson), ct).ConfigureAwait(true);

        return new ProvenanceContext(
            run.RunId,
            stepRun.StepRunId,
            workflow.WorkflowDefinitionRevisionId,
            snapshot?.Id);
    }

    /// <summary>
    /// Prefers the first top-level "task" step and otherwise takes the first step of any type.
    /// Nested steps are not searched, and null comes back only when Steps is empty.
    /// </summary>
    static WorkflowDefinitionStep FirstTaskStep(WorkflowDefinitionPayload payload)
    {
        return payload.Steps.FirstOrDefault(s => string.Equals(s.StepType, "task", StringComparison.OrdinalIgnoreCase))
            ?? payload.Steps.FirstOrDefault();
    }

    /// <summary>
    /// A null step, or one not in the top-level list (IndexOf gives -1), maps to order 0.
    /// </summary>
    static int StepIndexOf(WorkflowDefinitionPayload payload, WorkflowDefinitionStep step) =>
        step == null ? 0 : Math.Max(0, payload.Steps.IndexOf(step));

}
