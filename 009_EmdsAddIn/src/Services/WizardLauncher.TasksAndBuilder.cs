using ArcGIS.Desktop.Framework.Dialogs;
using Emds.AddIn.Commands;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.AddIn.ViewModels;
using Emds.AddIn.ViewModels.Wizards;
using Emds.AddIn.Views;
using Emds.AddIn.Wizards;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Emds.Engines;
using Emds.Engines.Contracts;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Emds.AddIn.Services;

/// <summary>
/// The launcher's entry points that the ribbon, the pane and the builder call: task creation,
/// the builder's open/reuse/dirty checks, the step wizard, the workflow picker, the complex task
/// made from an assistant draft, and the small helpers the other parts share.
/// </summary>
public static partial class WizardLauncher
{
    /// <summary>Where GDAL can be downloaded when the overlay build finds it missing or too old.</summary>
    private const string GdalDownloadUrl = "https://gdal.org/en/stable/download.html";

    private static readonly Lazy<ServiceProvider> Engines =
        new(() => new ServiceCollection().AddEmdsEngines(EnginesRoot).BuildServiceProvider());

    private static TaskCreationService NewTaskCreationService(EmdsDbContext ctx) =>
        new(new TaskRepository(ctx), new AnalysisRepository(ctx));

    /// <summary>The CDP engine of <see cref="EnginesRoot"/>, shared by model summaries and snapshots.</summary>
    internal static ICdpEngine SharedCdpEngine => Engines.Value.GetRequiredService<ICdpEngine>();

    /// <summary>The NetWeaver engine of <see cref="EnginesRoot"/>, shared by model summaries and snapshots.</summary>
    internal static INetWeaverEngine SharedNetWeaverEngine => Engines.Value.GetRequiredService<INetWeaverEngine>();

    /// <summary>Shows a plain message box with a caption.</summary>
    public static void ShowMessage(string message, string caption) => MessageBox.Show(message, caption);

    /// <summary>
    /// A step's config value as text: strings as they are, JSON strings unwrapped, other values
    /// through ToString; a missing or null value gives an empty string.
    /// </summary>
    internal static string GetStepConfigString(WorkflowDefinitionStep step, string key)
    {
        if (step?.Config == null || !step.Config.TryGetValue(key, out var raw) || raw == null)
            return string.Empty;
        return raw switch
        {
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString() ?? string.Empty,
            JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => string.Empty,
            JsonElement e => e.GetRawText(),
            _ => Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>
    /// Ribbon "Create task": the engine picker, then the engine's wizard (CDP, Zallevex) or a
    /// direct task row for engines without a wizard. Creates the analysis first when none is
    /// selected. Returns the created task (and its result) or null when nothing was created.
    /// </summary>
    public static async Task<TaskCreationOutcome?> ShowTaskCreationFlowAsync(
        Guid workspaceId, Guid? studyId, Guid? analysisId, Guid? taskId)
    {
        var caption = Resources.ResourceString("CreateTaskEmDashCaption");
        if (studyId is not { } sid || sid == Guid.Empty)
        {
            ShowMessage(Resources.ResourceString("CreateTaskSelectStudyFirst"), caption);
            return null;
        }

        HashSet<Guid> before;
        Study? study;
        string? inputGeodatabase = null;
        using (var ctx = NewContext())
        {
            before = await CreatedTaskSelection.SnapshotTaskIdsAsync(ctx, workspaceId).ConfigureAwait(true);
            study = await new StudyRepository(ctx).GetAsync(sid).ConfigureAwait(true);
            // The wizards read their input columns from the study's overlay, in the map or in the
            // workspace's data.gdb beside its project file.
            var projectFile = (await new WorkspaceRepository(ctx).GetAsync(workspaceId).ConfigureAwait(true))?.ProjectFile;
            if (!string.IsNullOrWhiteSpace(projectFile) && Path.GetDirectoryName(projectFile) is { Length: > 0 } folder)
                inputGeodatabase = Path.Combine(folder, "data.gdb");
        }
        if (study == null)
        {
            ShowMessage(Resources.ResourceString("CreateTaskStudyNotFound"), caption);
            return null;
        }

        // Without a selected analysis the new task gets one first.
        if (analysisId is not { } aid || aid == Guid.Empty)
        {
            using var ctx = NewContext();
            var analysisVm = new CreateAnalysisViewModel(
                new AnalysisCreationService(new AnalysisRepository(ctx), new StudyRepository(ctx)), study);
            var analysisWindow = new CreateAnalysisWindow(analysisVm);
            if (analysisWindow.ShowDialog() != true || analysisWindow.CreatedAnalysisId is not { } createdAnalysis)
                return null;
            aid = createdAnalysis;
        }

        var picker = new TaskEnginePickerDialog();
        if (picker.ShowDialog() != true)
            return null;
        var engine = (picker.SelectedEngine ?? "CDP").Trim().ToUpperInvariant();
        var modelPath = string.IsNullOrWhiteSpace(picker.SelectedModelPath) ? null : picker.SelectedModelPath;

        switch (engine)
        {
            case "CDP":
            {
                using var ctx = NewContext();
                var vm = new CreateNewCdpViewModel(SharedCdpEngine, NewTaskCreationService(ctx), new FieldMappingPresetSource(NewContext))
                {
                    WorkspaceId = workspaceId, StudyId = sid, AnalysisId = aid, ParentTaskId = taskId, ModelPath = modelPath,
                    InputTableName = StudyOverlayName.Resolve(study), InputGeodatabasePath = inputGeodatabase
                };
                if (new CreateNewCdpWizard(vm).ShowDialog() != true || vm.CreatedTask is not { } created)
                    return null;
                await PersistCreatedTaskAsync(ctx, created, vm.BuildWorkflowPayload(created), vm.RegistryVersion, vm.RegistryPath).ConfigureAwait(true);
                break;
            }
            case "ZALLEVEX":
            {
                using var ctx = NewContext();
                var vm = new CreateNewZallevexViewModel(NewTaskCreationService(ctx), new FieldMappingPresetSource(NewContext))
                {
                    WorkspaceId = workspaceId, StudyId = sid, AnalysisId = aid, ParentTaskId = taskId, ModelPath = modelPath,
                    InputTableName = StudyOverlayName.Resolve(study), InputGeodatabasePath = inputGeodatabase
                };
                if (new CreateNewZallevexWizard(vm).ShowDialog() != true || vm.CreatedTask is not { } created)
                    return null;
                await PersistCreatedTaskAsync(ctx, created, vm.BuildWorkflowPayload(created)).ConfigureAwait(true);
                break;
            }
            default:
            {
                using var ctx = NewContext();
                await CreatePickedTaskAsync(ctx, workspaceId, study, aid, engine, modelPath, taskId).ConfigureAwait(true);
                break;
            }
        }

        using (var ctx = NewContext())
        {
            return await CreatedTaskSelection.ResolveAsync(ctx, workspaceId, before).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Engines without a wizard get their task row straight from the picker's choice; like a wizard's
    /// task, it reads the study's overlay.
    /// </summary>
    internal static async Task<EmdsTask> CreatePickedTaskAsync(EmdsDbContext ctx, Guid workspaceId, Study study, Guid analysisId,
        string engine, string? modelPath, Guid? parentTaskId)
    {
        var service = new TaskCreationService(new TaskRepository(ctx), new AnalysisRepository(ctx));
        var created = await service.CreateAsync(new TaskCreationRequest(
            WorkspaceId: workspaceId,
            StudyId: study.StudyId,
            AnalysisId: analysisId,
            AnalysisName: string.Empty,
            Name: Resources.Format("CreateTaskDefaultNameFormat", engine),
            EngineType: engine,
            ModelPath: modelPath,
            InputTables: StudyOverlayName.Resolve(study) is { } overlay ? JsonSerializer.Serialize(new[] { overlay }) : null,
            ParentTaskId: parentTaskId)).ConfigureAwait(true);
        await PersistCreatedTaskAsync(ctx, created, SingleStepPayload(created)).ConfigureAwait(true);
        return created;
    }

    /// <summary>
    /// Ribbon "Pipeline builder": the selected task's pipeline, else the selected analysis's
    /// shadow pipeline, else a message asking for a selection.
    /// </summary>
    public static async Task OpenPipelineBuilderFromCurrentSelectionAsync()
    {
        var main = EmdsMainViewModel.Current;
        if (main?.SelectedTaskId is { } taskId && taskId != Guid.Empty)
        {
            await OpenPipelineBuilderForTaskAsync(taskId).ConfigureAwait(true);
            return;
        }

        if (main?.SelectedAnalysisId is not { } analysisId || analysisId == Guid.Empty)
        {
            ShowMessage(Resources.ResourceString("PipelineBuilderSelectTaskOrAnalysis"),
                Resources.ResourceString("PipelineBuilderCaption"));
            return;
        }

        await OpenPipelineBuilderForAnalysisAsync(analysisId).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds the builder's view model over a stored workflow definition. A task run plan's payload
    /// replaces the stored one; a scenario step opens the builder in scenario mode. Returns null
    /// (after a message) when the definition is gone.
    /// </summary>
    internal static async Task<PipelineBuilderViewModel?> CreatePipelineBuilderViewModelAsync(
        Guid workflowDefinitionId,
        Guid? taskId = null,
        Guid analysisId = default,
        Guid studyId = default,
        Guid workspaceId = default,
        TaskSubtreePlan? taskRunPlan = null,
        WorkflowDefinitionStep? scenarioStep = null,
        CancellationToken ct = default)
    {
        WorkflowDefinition? definition;
        WorkflowContext? context = null;
        var parentTaskId = Guid.Empty;
        using (var ctx = NewContext())
        {
            definition = await ctx.WorkflowDefinitions.AsNoTracking()
                .FirstOrDefaultAsync(w => w.WorkflowDefinitionId == workflowDefinitionId, ct).ConfigureAwait(true);
            if (taskId is { } tid)
            {
                var task = await ctx.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.TaskId == tid, ct).ConfigureAwait(true);
                if (task != null)
                {
                    context = await BuildWorkflowContextForTaskAsync(ctx, task).ConfigureAwait(true);
                    parentTaskId = task.ParentTaskId ?? Guid.Empty;
                }
            }
        }
        if (definition == null)
        {
            ShowMessage(Resources.ResourceString("TaskWorkflowDefinitionNotFound"), Resources.ResourceString("PipelineBuilderCaption"));
            return null;
        }

        var payload = taskRunPlan?.Payload ?? ReadPayload(definition);
        if (workspaceId == Guid.Empty)
            workspaceId = definition.WorkspaceId;
        // A scenario step is added to the payload before the builder takes it, in scenario mode.
        if (scenarioStep != null)
            payload.Steps.Add(scenarioStep);
        return new PipelineBuilderViewModel(payload)
        {
            WorkflowDefinitionId = workflowDefinitionId,
            FailureMode = definition.FailureMode,
            WorkspaceId = workspaceId,
            StudyId = studyId,
            AnalysisId = analysisId,
            ParentTaskId = parentTaskId,
            Context = context,
            IsScenarioMode = scenarioStep != null,
        };
    }

    /// <summary>The builder shown for a draft may be reused only for the same definition outside scenario mode.</summary>
    internal static bool CanReusePipelineBuilderForDraft(PipelineBuilderViewModel builder, Guid definitionId) =>
        builder != null && !builder.IsScenarioMode && builder.WorkflowDefinitionId == definitionId;

    /// <summary>
    /// True when the builder's payload or failure mode differs from the stored definition (a
    /// scenario builder or one whose definition is gone counts as unsaved when it has steps).
    /// </summary>
    internal static async Task<bool> PipelineBuilderHasUnsavedChangesAsync(PipelineBuilderViewModel builder, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(builder);
        WorkflowDefinition? stored;
        using (var ctx = NewContext())
        {
            stored = await ctx.WorkflowDefinitions.AsNoTracking()
                .FirstOrDefaultAsync(w => w.WorkflowDefinitionId == builder.WorkflowDefinitionId, ct).ConfigureAwait(true);
        }
        if (stored == null || builder.IsScenarioMode)
            return builder.Payload.Steps.Count > 0;
        if (!string.Equals(stored.FailureMode, builder.FailureMode, StringComparison.OrdinalIgnoreCase))
            return true;
        return !string.Equals(WorkflowDefinitionJson.Serialize(ReadPayload(stored)),
            WorkflowDefinitionJson.Serialize(builder.Payload), StringComparison.Ordinal);
    }

    /// <summary>
    /// A fingerprint of what the builder holds (definition, mode, failure mode, payload), compared
    /// before and after a hand-off to detect edits made in between.
    /// </summary>
    internal static string PipelineBuilderEditState(PipelineBuilderViewModel builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        var text = string.Join("\n",
            builder.WorkflowDefinitionId.ToString("D"),
            builder.IsScenarioMode ? "scenario" : "pipeline",
            builder.FailureMode ?? string.Empty,
            WorkflowDefinitionJson.Serialize(builder.Payload));
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>Puts a verified assistant draft into the builder under the builder's own definition id.</summary>
    internal static void ApplyAssistantDraft(PipelineBuilderViewModel builder, WorkflowDraftValidation validation,
        WorkflowAssistantContext currentContext)
    {
        ArgumentNullException.ThrowIfNull(builder);
        var payload = WorkflowDraftApplication.PreparePayload(validation, currentContext,
            builder.WorkflowDefinitionId.ToString("D"));
        builder.ReplacePayload(payload, markDirty: true, draftOrigin: null);
    }

    /// <summary>
    /// The builder's "Configure with wizard": opens the step engine's wizard in configure-only mode
    /// over the step's config and returns what it chose, or null when cancelled. Engines without
    /// a wizard get the engine/model picker.
    /// </summary>
    public static Task<WizardConfigureOnlyResult?> ConfigureStepWithWizardAsync(
        WorkflowDefinitionStep step, WorkflowContext context, WorkflowDefinitionPayload payload) =>
        Task.FromResult(ConfigureStepWithWizard(step, context, payload));

    private static WizardConfigureOnlyResult? ConfigureStepWithWizard(
        WorkflowDefinitionStep step, WorkflowContext context, WorkflowDefinitionPayload payload)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(context);
        var engine = GetStepConfigString(step, "engine_type").Trim().ToUpperInvariant();
        var modelPath = GetStepConfigString(step, "model_path");
        var taskName = string.IsNullOrWhiteSpace(step.Name) ? payload?.Name ?? engine : step.Name;

        switch (engine)
        {
            case "CDP":
            {
                using var ctx = NewContext();
                var vm = new CreateNewCdpViewModel(SharedCdpEngine, NewTaskCreationService(ctx), new FieldMappingPresetSource(NewContext))
                {
                    WorkspaceId = context.WorkspaceId, StudyId = context.StudyId, AnalysisId = context.AnalysisId, ParentTaskId = context.ParentTaskId,
                    ConfigureOnly = true,
                    ModelPath = string.IsNullOrWhiteSpace(modelPath) ? null : modelPath
                };
                if (new CreateNewCdpWizard(vm).ShowDialog() != true)
                    return null;
                return vm.BuildConfigureOnlyResult();
            }
            case "ZALLEVEX":
            {
                using var ctx = NewContext();
                var vm = new CreateNewZallevexViewModel(NewTaskCreationService(ctx), new FieldMappingPresetSource(NewContext))
                {
                    WorkspaceId = context.WorkspaceId, StudyId = context.StudyId, AnalysisId = context.AnalysisId, ParentTaskId = context.ParentTaskId,
                    ConfigureOnly = true,
                    ModelPath = string.IsNullOrWhiteSpace(modelPath) ? null : modelPath
                };
                if (new CreateNewZallevexWizard(vm).ShowDialog() != true)
                    return null;
                return vm.BuildConfigureOnlyResult();
            }
            default:
            {
                var picker = new TaskEnginePickerDialog();
                if (picker.ShowDialog() != true)
                    return null;
                return new WizardConfigureOnlyResult(
                    picker.SelectedEngine,
                    taskName,
                    string.IsNullOrWhiteSpace(picker.SelectedModelPath) ? null : picker.SelectedModelPath,
                    new Dictionary<string, object?>());
            }
        }
    }

    /// <summary>The builder's "Load": pick a saved pipeline of the workspace and open it in the builder.</summary>
    public static async Task ShowWorkflowPickerAsync(Guid workspaceId, Guid studyId, Guid analysisId)
    {
        List<WorkflowDefinition> definitions;
        using (var ctx = NewContext())
        {
            definitions = await ctx.WorkflowDefinitions.AsNoTracking()
                .Where(w => w.WorkspaceId == workspaceId)
                .ToListAsync().ConfigureAwait(true);
        }

        var rows = definitions.Select(d => new WorkflowPickerDialog.Row(
            d.WorkflowDefinitionId,
            d.Name,
            d.Description ?? string.Empty,
            PipelineValidationService.Flatten(ReadPayload(d).Steps).Count(),
            d.UpdatedAt)).ToList();
        var dialog = new WorkflowPickerDialog(rows);
        if (dialog.ShowDialog() != true || dialog.SelectedWorkflowDefinitionId is not { } definitionId)
            return;

        // A WORKFLOW task bound to the definition gives the builder its task context.
        Guid? boundTaskId;
        using (var ctx = NewContext())
        {
            boundTaskId = await ctx.Tasks.AsNoTracking()
                .Where(t => t.WorkflowDefinitionId == definitionId && t.AnalysisId == analysisId)
                .Select(t => (Guid?)t.TaskId)
                .FirstOrDefaultAsync().ConfigureAwait(true);
        }
        var vm = await CreatePipelineBuilderViewModelAsync(definitionId, boundTaskId, analysisId, studyId, workspaceId)
            .ConfigureAwait(true);
        if (vm != null)
            await ShowPipelineBuilderButton.ShowOrActivateForAsync(vm).ConfigureAwait(true);
    }

    /// <summary>
    /// The assistant's "Create complex task" from a verified draft: asks for the task's name,
    /// rechecks the assistant's governance, stores a WORKFLOW task with its definition and
    /// revision in the draft's scope and opens the builder on it. Returns the new task id, or null
    /// when the user cancels.
    /// </summary>
    internal static async Task<Guid?> ShowCreateComplexTaskFromDraftAsync(
        WorkflowDraftValidation validation,
        WorkflowAssistantContext currentContext,
        Func<Task<WorkflowAssistantContext>> recheckContext,
        string analysisContextLabel)
    {
        ArgumentNullException.ThrowIfNull(currentContext);
        ArgumentNullException.ThrowIfNull(recheckContext);
        var definitionId = Guid.NewGuid();
        // Verifies the draft against the current context before anything is asked.
        WorkflowDraftApplication.PreparePayload(validation, currentContext, definitionId.ToString("D"));

        var wizard = new CreateComplexTaskWizard(analysisContextLabel);
        if (wizard.ShowDialog() != true)
            return null;

        currentContext = await RecheckWorkflowDraftContextAsync(validation, currentContext, recheckContext).ConfigureAwait(true);
        var payload = WorkflowDraftApplication.PreparePayload(validation, currentContext, definitionId.ToString("D"));
        payload.Name = wizard.TaskName;
        payload.Description = wizard.Description;
        var scope = currentContext.Scope;

        Guid taskId;
        using (var ctx = NewContext())
        {
            var definition = new WorkflowDefinition
            {
                WorkflowDefinitionId = definitionId,
                WorkspaceId = scope.WorkspaceId,
                Name = wizard.TaskName,
                Description = wizard.Description,
                Payload = WorkflowDefinitionJson.Serialize(payload),
                FailureMode = "stop_partial"
            };
            ctx.WorkflowDefinitions.Add(definition);
            var task = await new TaskCreationService(new TaskRepository(ctx), new AnalysisRepository(ctx))
                .CreateAsync(new TaskCreationRequest(
                    WorkspaceId: scope.WorkspaceId,
                    StudyId: scope.StudyId,
                    AnalysisId: scope.AnalysisId,
                    AnalysisName: string.Empty,
                    Name: wizard.TaskName,
                    EngineType: "WORKFLOW",
                    ModelPath: null)).ConfigureAwait(true);
            var tracked = await ctx.Tasks.FirstAsync(t => t.TaskId == task.TaskId).ConfigureAwait(true);
            tracked.WorkflowDefinitionId = definitionId;
            tracked.UpdatedAt = DateTime.UtcNow;
            await ctx.SaveChangesAsync().ConfigureAwait(true);
            await new WorkflowRevisionService(new ProvenanceRepository(ctx))
                .EnsureRevisionAsync(definition, changeSummary: "assistant draft").ConfigureAwait(true);
            taskId = task.TaskId;
        }

        var builder = await LoadPipelineForTaskAsync(taskId).ConfigureAwait(true);
        if (builder != null)
            await ShowPipelineBuilderButton.ShowOrActivateForAsync(builder).ConfigureAwait(true);
        return taskId;
    }

    /// <summary>
    /// Gives a task without a workflow definition its one-step definition (the task's engine,
    /// model and id) and returns the new definition's id.
    /// </summary>
    internal static async Task<Guid> LazyBackfillWorkflowDefinitionAsync(EmdsDbContext ctx, EmdsTask task, CancellationToken ct = default)
    {
        var persisted = await PersistSingleStepWorkflowAsync(ctx, task, SingleStepPayload(task), ct).ConfigureAwait(true);
        return persisted.WorkflowDefinitionId;
    }

    /// <summary>The one-step workflow of a task made without a wizard: the task's engine, model and id.</summary>
    internal static WorkflowDefinitionPayload SingleStepPayload(EmdsTask task)
    {
        var engine = (task.EngineType ?? string.Empty).Trim().ToUpperInvariant();
        var step = new WorkflowDefinitionStep
        {
            Name = task.Name,
            StepType = "task",
            Config = new Dictionary<string, object?>
            {
                ["engine_type"] = engine,
                ["task_id"] = task.TaskId.ToString()
            }
        };
        // A Python task's picked file is its script, which every reader of the step takes from script_path.
        if (!string.IsNullOrWhiteSpace(task.ModelPath))
            step.Config[engine == "PYTHONSCRIPT" ? "script_path" : "model_path"] = task.ModelPath;
        var payload = new WorkflowDefinitionPayload { Name = task.Name };
        payload.Steps.Add(step);
        return payload;
    }

    /// <summary>
    /// After the task row is written: its model snapshot (when a model file or published version is
    /// given; the step gets its <c>model_snapshot_id</c>) and then its one-step workflow.
    /// </summary>
    internal static async Task<SingleStepWorkflowPersistence> PersistCreatedTaskAsync(EmdsDbContext ctx, EmdsTask task,
        WorkflowDefinitionPayload payload, ModelRegistryVersion? registryVersion = null, string? registryPath = null, CancellationToken ct = default)
    {
        await CaptureModelSnapshotForTaskAsync(ctx, task, payload, task.EngineType, task.ModelPath, registryVersion, registryPath, ct).ConfigureAwait(true);
        return await PersistSingleStepWorkflowAsync(ctx, task, payload, ct).ConfigureAwait(true);
    }

    /// <summary>Writes the overlay build's outcome into the study's metadata (see <see cref="StudyOverlayReadiness"/>).</summary>
    internal static async Task RecordStudyOverlayOutcomeAsync(Guid studyId, string status, string? overlayDataset, string? error)
    {
        try
        {
            using var ctx = NewContext();
            var study = await ctx.Studies.FirstOrDefaultAsync(s => s.StudyId == studyId).ConfigureAwait(true);
            if (study == null)
                return;
            study.Metadata = StudyOverlayReadiness.WithOutcome(study.Metadata, status, overlayDataset, error, DateTime.UtcNow);
            study.UpdatedAt = DateTime.UtcNow;
            await ctx.SaveChangesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // The study exists either way; a failed write is logged rather than shown.
            StartupDiagnostics.LogException("RecordStudyOverlayOutcomeAsync", ex);
        }
    }

    /// <summary>Tells the user GDAL is missing (or too old) and offers to open its download page.</summary>
    internal static void PromptGdalDownload(string? tooOldVersion)
    {
        var message = string.IsNullOrWhiteSpace(tooOldVersion)
            ? Resources.ResourceString("GdalMissingPrompt")
            : Resources.Format("GdalTooOldPromptFormat", tooOldVersion);
        var answer = System.Windows.MessageBox.Show(message, Resources.ResourceString("GdalDownloadCaption"),
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
        if (answer != System.Windows.MessageBoxResult.Yes)
            return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GdalDownloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowMessage(Resources.Format("GdalDownloadOpenFailedFormat", ex.Message), Resources.ResourceString("GdalDownloadCaption"));
        }
    }

    /// <summary>A stored definition's payload; an unreadable payload gives an empty one carrying the name.</summary>
    private static WorkflowDefinitionPayload ReadPayload(WorkflowDefinition definition)
    {
        try
        {
            return JsonSerializer.Deserialize<WorkflowDefinitionPayload>(definition.Payload)
                ?? new WorkflowDefinitionPayload { Name = definition.Name };
        }
        catch (JsonException)
        {
            return new WorkflowDefinitionPayload { Name = definition.Name };
        }
    }
}
