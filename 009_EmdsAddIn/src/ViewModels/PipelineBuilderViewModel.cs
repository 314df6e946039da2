using System.Collections.ObjectModel;
using System.Windows.Input;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.ViewModels;

/// <summary>
/// State and commands of the pipeline builder: the payload being edited, the selected step and its
/// inspector, structural edits with undo/redo, validation, and save/run/dry-run/promote through the
/// add-in's services. Holds no WPF types beyond <see cref="ICommand"/>, so it can be driven without a
/// window.
/// </summary>
public sealed class PipelineBuilderViewModel : ViewModelBase
{
    /// <summary>Snapshots kept for undo; the oldest is dropped past this depth.</summary>
    private const int MaxUndoDepth = 100;

    private readonly Stack<Snapshot> _undo = new();
    private readonly Stack<Snapshot> _redo = new();
    private WorkflowDefinitionPayload _payload;
    private WorkflowDefinitionStep? _selectedStep;
    private object? _selectedStepInspector;
    private string _statusMessage = string.Empty;
    private IReadOnlyList<PipelineValidationIssue> _validationIssues = Array.Empty<PipelineValidationIssue>();
    private bool _isDirty;
    private bool _isAiDraftGuidanceVisible;
    private AiDraftOrigin? _draftOrigin;
    private Guid? _lastRevisionId;
    private WorkflowRunContext? _lastScenarioRun;

    public PipelineBuilderViewModel(WorkflowDefinitionPayload? payload = null)
    {
        _payload = payload ?? new WorkflowDefinitionPayload();
        UndoCommand = new EditorCommand(Undo, () => CanUndo);
        RedoCommand = new EditorCommand(Redo, () => CanRedo);
        DeleteSelectedStepCommand = new EditorCommand(DeleteSelectedStep, () => SelectedStep is not null);
        DuplicateSelectedStepCommand = new EditorCommand(DuplicateSelectedStep, () => SelectedStep is not null);
        MoveStepUpCommand = new EditorCommand(() => MoveSelectedStep(-1), () => CanMoveSelectedStep(-1));
        MoveStepDownCommand = new EditorCommand(() => MoveSelectedStep(1), () => CanMoveSelectedStep(1));
        AddStepCommand = new EditorCommand<string>(type => AddStep(type ?? "task"));
        AddChildStepCommand = new EditorCommand<string>(type => AddChildStep(type ?? "task"), _ => CanAddChildStep);
        UpdateValidationPreview();
    }

    /// <summary>The saved definition this builder edits; <see cref="Guid.Empty"/> until the first save.</summary>
    public Guid WorkflowDefinitionId { get; set; }

    /// <summary>True when the builder holds a scenario variant of a pipeline; its runs are recorded as scenario runs.</summary>
    public bool IsScenarioMode { get; set; }

    /// <summary>The baseline run a scenario-mode builder's runs are recorded under as their parent; null for none.</summary>
    public Guid? BaselineRunId { get; set; }

    public Guid WorkspaceId { get; set; }
    public Guid StudyId { get; set; }
    public Guid AnalysisId { get; set; }

    /// <summary>The task whose pipeline this is; <see cref="Guid.Empty"/> for none.</summary>
    public Guid ParentTaskId { get; set; }

    /// <summary>Workspace, study and output context handed to the step wizards; null when not resolved.</summary>
    public WorkflowContext? Context { get; set; }

    /// <summary>Failure mode stored with the definition and passed to the task runner.</summary>
    public string FailureMode { get; set; } = "stop_partial";

    public WorkflowDefinitionPayload Payload
    {
        get => _payload;
        private set
        {
            _payload = value;
            OnPropertyChanged();
        }
    }

    public WorkflowDefinitionStep? SelectedStep
    {
        get => _selectedStep;
        set
        {
            if (!SetField(ref _selectedStep, value)) return;
            SelectedStepInspector = value is not null && string.Equals(value.StepType, "task", StringComparison.OrdinalIgnoreCase)
                ? new TaskPipelineStepInspectorViewModel(value, OnInspectorEdited)
                : null;
            RaiseCommandStates();
        }
    }

    /// <summary>The editor of the selected step's settings: a <see cref="TaskPipelineStepInspectorViewModel"/> for task steps, else null.</summary>
    public object? SelectedStepInspector
    {
        get => _selectedStepInspector;
        private set => SetField(ref _selectedStepInspector, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value ?? string.Empty);
    }

    /// <summary>The issues of the last <see cref="UpdateValidationPreview"/>, pipeline issues first.</summary>
    public IReadOnlyList<PipelineValidationIssue> ValidationIssues
    {
        get => _validationIssues;
        private set => SetField(ref _validationIssues, value);
    }

    /// <summary>True after an edit that is not saved yet.</summary>
    public bool IsDirty
    {
        get => _isDirty;
        private set => SetField(ref _isDirty, value);
    }

    /// <summary>Shown while the payload is an unreviewed local-AI draft, until dismissed.</summary>
    public bool IsAiDraftGuidanceVisible
    {
        get => _isAiDraftGuidanceVisible;
        private set => SetField(ref _isAiDraftGuidanceVisible, value);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public ICommand DeleteSelectedStepCommand { get; }
    public ICommand DuplicateSelectedStepCommand { get; }
    public ICommand MoveStepUpCommand { get; }
    public ICommand MoveStepDownCommand { get; }

    /// <summary>Adds a step of the step type given as parameter after the selected step.</summary>
    public ICommand AddStepCommand { get; }

    /// <summary>Adds a step of the step type given as parameter inside the selected composite step.</summary>
    public ICommand AddChildStepCommand { get; }

    // ---------------------------------------------------------------- payload

    /// <summary>Starts an empty pipeline under <paramref name="name"/>; the old one can be brought back with undo.</summary>
    public void NewPipeline(string name)
    {
        ReplacePayload(new WorkflowDefinitionPayload { Name = name ?? string.Empty }, markDirty: true, draftOrigin: null);
    }

    /// <summary>
    /// Puts <paramref name="payload"/> in the builder (undoable). With <paramref name="markDirty"/> the
    /// builder counts as edited; a <paramref name="draftOrigin"/> marks it as a local-AI draft, shows the
    /// review guidance and becomes the change note of the next save.
    /// </summary>
    public void ReplacePayload(WorkflowDefinitionPayload payload, bool markDirty, AiDraftOrigin? draftOrigin)
    {
        ArgumentNullException.ThrowIfNull(payload);
        PushUndo();
        SelectedStep = null;
        Payload = payload;
        _draftOrigin = draftOrigin;
        IsAiDraftGuidanceVisible = draftOrigin is not null;
        IsDirty = markDirty;
        UpdateValidationPreview();
    }

    public void DismissGuidance() => IsAiDraftGuidanceVisible = false;

    /// <summary>Validates the payload as it stands and publishes the issues.</summary>
    public void UpdateValidationPreview()
    {
        ValidationIssues = PipelineValidationService.Validate(Payload);
    }

    private bool HasBlockingIssues()
    {
        UpdateValidationPreview();
        return ValidationIssues.Any(i => string.Equals(i.Severity, "error", StringComparison.OrdinalIgnoreCase));
    }

    // ---------------------------------------------------------------- editing

    /// <summary>Adds a new step of <paramref name="stepType"/> after the selected step (or at the end) and selects it.</summary>
    public WorkflowDefinitionStep AddStep(string stepType)
    {
        var step = NewStep(stepType);
        PushUndo();
        var (list, index) = Locate(SelectedStep);
        if (list is null)
            Payload.Steps.Add(step);
        else
            list.Insert(index + 1, step);
        AfterEdit(step);
        return step;
    }

    private bool CanAddChildStep => SelectedStep is { } s && IsComposite(s);

    /// <summary>Adds a new step inside the selected composite step (task, loop, if/else, try/catch) and selects it.</summary>
    public WorkflowDefinitionStep? AddChildStep(string stepType)
    {
        if (SelectedStep is not { } parent || !IsComposite(parent)) return null;
        var step = NewStep(stepType);
        PushUndo();
        parent.Children.Add(step);
        AfterEdit(step);
        return step;
    }

    private bool CanMoveSelectedStep(int offset)
    {
        var (list, index) = Locate(SelectedStep);
        return list is not null && index + offset >= 0 && index + offset < list.Count;
    }

    /// <summary>Moves the selected step <paramref name="offset"/> places among its siblings.</summary>
    public void MoveSelectedStep(int offset)
    {
        if (!CanMoveSelectedStep(offset)) return;
        var (list, index) = Locate(SelectedStep);
        PushUndo();
        list!.Move(index, index + offset);
        AfterEdit(SelectedStep);
    }

    public void DeleteSelectedStep()
    {
        var (list, index) = Locate(SelectedStep);
        if (list is null) return;
        PushUndo();
        list.RemoveAt(index);
        // The neighbour takes the selection, so repeated deletes walk the list.
        var next = list.Count == 0 ? null : list[Math.Min(index, list.Count - 1)];
        AfterEdit(next);
    }

    public void DuplicateSelectedStep()
    {
        var (list, index) = Locate(SelectedStep);
        if (list is null) return;
        var copy = WorkflowDefinitionJson.DeserializeStep(WorkflowDefinitionJson.SerializeStep(list[index]));
        // Step ids must stay unique, so the copy and everything under it get new ones.
        foreach (var step in PipelineValidationService.Flatten(new[] { copy }))
            step.Id = Guid.NewGuid().ToString();
        copy.Name = string.IsNullOrWhiteSpace(copy.Name) ? copy.Name : copy.Name + " (copy)";
        PushUndo();
        list.Insert(index + 1, copy);
        AfterEdit(copy);
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(Capture());
        Restore(_undo.Pop());
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(Capture());
        Restore(_redo.Pop());
    }

    private void OnInspectorEdited()
    {
        IsDirty = true;
        UpdateValidationPreview();
    }

    private void AfterEdit(WorkflowDefinitionStep? select)
    {
        IsDirty = true;
        SelectedStep = select;
        // Payload is announced again so views that draw the steps redraw them.
        OnPropertyChanged(nameof(Payload));
        UpdateValidationPreview();
        RaiseCommandStates();
    }

    private void PushUndo()
    {
        _undo.Push(Capture());
        if (_undo.Count > MaxUndoDepth)
        {
            var kept = _undo.Take(MaxUndoDepth).Reverse().ToList();
            _undo.Clear();
            foreach (var s in kept) _undo.Push(s);
        }
        _redo.Clear();
        RaiseCommandStates();
    }

    private Snapshot Capture() => new(WorkflowDefinitionJson.Serialize(Payload), SelectedStep?.Id);

    private void Restore(Snapshot snapshot)
    {
        var restored = WorkflowDefinitionJson.Deserialize(snapshot.PayloadJson) ?? new WorkflowDefinitionPayload();
        SelectedStep = null;
        Payload = restored;
        IsDirty = true;
        SelectedStep = snapshot.SelectedStepId is null
            ? null
            : PipelineValidationService.Flatten(Payload.Steps).FirstOrDefault(s => s.Id == snapshot.SelectedStepId);
        UpdateValidationPreview();
        RaiseCommandStates();
    }

    /// <summary>The sibling list holding <paramref name="step"/> and its index there; (null, -1) when not found.</summary>
    private (ObservableCollection<WorkflowDefinitionStep>? List, int Index) Locate(WorkflowDefinitionStep? step)
    {
        if (step is null) return (null, -1);
        return Find(Payload.Steps);

        (ObservableCollection<WorkflowDefinitionStep>?, int) Find(ObservableCollection<WorkflowDefinitionStep> list)
        {
            var index = list.IndexOf(step);
            if (index >= 0) return (list, index);
            foreach (var child in list)
            {
                var found = Find(child.Children);
                if (found.Item1 is not null) return found;
                found = Find(child.ElseChildren);
                if (found.Item1 is not null) return found;
            }
            return (null, -1);
        }
    }

    private static bool IsComposite(WorkflowDefinitionStep step) =>
        step.StepType is "task" or "for_loop" or "if_else" or "try_catch";

    /// <summary>A new step with the config keys its type reads, so the inspector and validation start from a known shape.</summary>
    private static WorkflowDefinitionStep NewStep(string stepType)
    {
        var type = string.IsNullOrWhiteSpace(stepType) ? "task" : stepType.Trim().ToLowerInvariant();
        var step = new WorkflowDefinitionStep { StepType = type };
        switch (type)
        {
            case "task":
                step.Name = Resources.ResourceString("PipelineBuilderNewTaskStep");
                step.Config["engine_type"] = string.Empty;
                step.Config["model_path"] = string.Empty;
                step.Config["input_source"] = "previous_result";
                break;
            case "try_catch":
                step.Name = Resources.ResourceString("PipelineBuilderNewTryCatchStep");
                step.Config["error_variable"] = "last_error";
                break;
            default:
                step.Name = Resources.ResourceString("PipelineBuilderNewStep");
                break;
        }
        return step;
    }

    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        foreach (var command in new[] { UndoCommand, RedoCommand, DeleteSelectedStepCommand, DuplicateSelectedStepCommand,
                     MoveStepUpCommand, MoveStepDownCommand, AddChildStepCommand })
            (command as IRaisable)?.RaiseCanExecuteChanged();
    }

    // ---------------------------------------------------------------- persistence and runs

    /// <summary>
    /// Saves the payload as the builder's workflow definition (a new one on first save) and ensures a
    /// revision for it. Refused, with a status message, while validation reports errors.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        if (HasBlockingIssues())
        {
            StatusMessage = Resources.ResourceString("PipelineBuilderSaveBlockedByValidation");
            return;
        }
        if (WorkspaceId == Guid.Empty)
        {
            StatusMessage = Resources.ResourceString("PipelineBuilderNeedsWorkspace");
            return;
        }

        await using var ctx = WizardLauncher.NewContext();
        var shadowId = AnalysisId == Guid.Empty ? null : ShadowPipelineSyncService.ShadowDefinitionIdOf(await ctx.Analyses.AsNoTracking()
            .Where(a => a.AnalysisId == AnalysisId).Select(a => a.Metadata).FirstOrDefaultAsync(ct));
        // The analysis pipeline's task steps stand for its tasks, and a sync drops a step without one.
        if (WorkflowDefinitionId != Guid.Empty && shadowId == WorkflowDefinitionId)
            await AddTaskRowsAsync(ctx, Payload.Steps, null, ct);
        var definition = WorkflowDefinitionId == Guid.Empty
            ? null
            : await ctx.WorkflowDefinitions.FirstOrDefaultAsync(d => d.WorkflowDefinitionId == WorkflowDefinitionId, ct);
        if (definition is null)
        {
            definition = new WorkflowDefinition
            {
                WorkflowDefinitionId = WorkflowDefinitionId == Guid.Empty ? Guid.NewGuid() : WorkflowDefinitionId,
                WorkspaceId = WorkspaceId,
            };
            ctx.WorkflowDefinitions.Add(definition);
        }

        definition.Name = Payload.Name;
        definition.Description = Payload.Description;
        definition.Payload = WorkflowDefinitionJson.Serialize(Payload);
        definition.FailureMode = string.IsNullOrWhiteSpace(FailureMode) ? "stop_partial" : FailureMode;
        definition.UpdatedAt = DateTime.UtcNow;
        await ctx.SaveChangesAsync(ct);
        WorkflowDefinitionId = definition.WorkflowDefinitionId;

        var revision = await new WorkflowRevisionService(new ProvenanceRepository(ctx))
            .EnsureRevisionAsync(definition, _draftOrigin?.ChangeSummary ?? "pipeline save", ct);
        _lastRevisionId = revision.Id;

        // A task's own definition feeds the analysis shadow pipeline, so that one is resynced; the
        // shadow itself is not, as a sync would rewrite what was just saved.
        if (AnalysisId != Guid.Empty && shadowId != WorkflowDefinitionId)
            await ShadowPipelineSyncService.TrySyncForAnalysisAsync(ctx, AnalysisId, ct);

        _draftOrigin = null;
        IsDirty = false;
        StatusMessage = Resources.Format("PipelineBuilderSavedFormat", definition.Name);
    }

    /// <summary>
    /// Gives each task step without a task its task row (under the task of the step it sits in) and
    /// writes the row's id into the step; a scenario variant stays as it is.
    /// </summary>
    private async Task AddTaskRowsAsync(EmdsDbContext ctx, IEnumerable<WorkflowDefinitionStep> steps, Guid? parentTaskId, CancellationToken ct)
    {
        foreach (var step in steps)
        {
            var taskId = parentTaskId;
            if (step.StepType == "task" && !step.Config.ContainsKey("scenario_variant"))
            {
                if (!Guid.TryParse(WizardLauncher.GetStepConfigString(step, "task_id"), out var id))
                {
                    var engine = WizardLauncher.GetStepConfigString(step, "engine_type");
                    id = (await new TaskCreationService(new TaskRepository(ctx), new AnalysisRepository(ctx)).CreateAsync(new TaskCreationRequest(
                        WorkspaceId, StudyId, AnalysisId, string.Empty, string.IsNullOrWhiteSpace(step.Name) ? engine : step.Name, engine,
                        WizardLauncher.GetStepConfigString(step, "model_path"), ParentTaskId: parentTaskId), ct)).TaskId;
                    step.Config["task_id"] = id.ToString("D");
                }
                taskId = id;
            }
            await AddTaskRowsAsync(ctx, step.Children, taskId, ct);
            await AddTaskRowsAsync(ctx, step.ElseChildren, taskId, ct);
        }
    }

    /// <summary>
    /// Saves pending edits, then runs the payload through the workflow executor over the engines and
    /// records the run (a scenario run in scenario mode) with its results; <paramref name="initialVariables"/> are the
    /// run options. Failures come back as an unsuccessful result.
    /// </summary>
    public async Task<WorkflowExecutionResult> RunAsync(
        IReadOnlyDictionary<string, object?>? initialVariables = null, CancellationToken ct = default)
    {
        if (HasBlockingIssues())
            return Failed(StatusMessage = Resources.ResourceString("PipelineBuilderRunBlockedByValidation"));

        if (IsDirty || WorkflowDefinitionId == Guid.Empty)
        {
            await SaveAsync(ct);
            if (IsDirty || WorkflowDefinitionId == Guid.Empty)
                return Failed(StatusMessage);
        }

        StatusMessage = Resources.Format("PipelineBuilderRunningFormat", Payload.Name);
        await using var db = WizardLauncher.NewContext();
        if (_lastRevisionId is null)
        {
            var definition = await db.WorkflowDefinitions.AsNoTracking()
                .FirstAsync(d => d.WorkflowDefinitionId == WorkflowDefinitionId, ct);
            _lastRevisionId = (await new WorkflowRevisionService(new ProvenanceRepository(db))
                .EnsureRevisionAsync(definition, "pipeline run", ct)).Id;
        }

        var recorder = new WorkflowRunRecorder(new ProvenanceRepository(db));
        var runKind = IsScenarioMode ? "scenario" : "baseline";
        var runContext = await recorder.StartRunAsync(new StartWorkflowRunRequest(
            WorkspaceId, StudyId, AnalysisId, WorkflowDefinitionId, _lastRevisionId, runKind, PriorWorkflowRunId: BaselineRunId, Label: Payload.Name), ct);

        // The executor works on a copy, so the edited steps are not touched while it runs.
        var payload = WorkflowDefinitionJson.Deserialize(WorkflowDefinitionJson.Serialize(Payload));

        try
        {
            var result = await WizardLauncher.ExecuteRecordedRunAsync(payload, runContext, ParentTaskId, FailureMode, runKind,
                null, initialVariables, null, ct);
            await recorder.CompleteRunAsync(runContext, result.Success ? "completed" : "failed", result.ErrorMessage, ct);
            if (IsScenarioMode && result.Success)
                _lastScenarioRun = runContext;
            // A finished run's note tells the results that were not saved.
            StatusMessage = result.Success
                ? Resources.Format("PipelineBuilderRunFinishedFormat", Payload.Name, result.Events.Count)
                  + (result.ErrorMessage is { } note ? " " + note : string.Empty)
                : Resources.Format("PipelineBuilderRunFailedFormat", Payload.Name, result.ErrorMessage);
            return result;
        }
        catch (OperationCanceledException ex)
        {
            await recorder.CompleteRunAsync(runContext, "cancelled", WizardLauncher.CancelledRunNote(ex), CancellationToken.None);
            StatusMessage = Resources.Format("PipelineBuilderRunFailedFormat", Payload.Name, WizardLauncher.CancelledRunNote(ex));
            throw;
        }
        catch (Exception ex)
        {
            await recorder.CompleteRunAsync(runContext, "failed", ex.Message, CancellationToken.None);
            StatusMessage = Resources.Format("PipelineBuilderRunFailedFormat", Payload.Name, ex.Message);
            return Failed(ex.Message);
        }
    }

    /// <summary>
    /// Runs the payload (or only the selected step) against mock <paramref name="variables"/>, without
    /// engines or records; the outcome lands in <see cref="StatusMessage"/>.
    /// </summary>
    public async Task<WorkflowExecutionResult> DryRunAsync(
        IReadOnlyDictionary<string, object?> variables, bool selectedOnly, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(variables);
        UpdateValidationPreview();
        var only = selectedOnly ? SelectedStep : null;
        if (selectedOnly && only is null)
            return Failed(StatusMessage = Resources.ResourceString("SelectStepBeforeDryRun"));

        try
        {
            var result = (await PipelineDryRunService.RunAsync(Payload, variables, only, ct)).Execution;
            StatusMessage = result.Success
                ? Resources.Format("PipelineBuilderDryRunFinishedFormat", result.Events.Count, result.Variables.Count)
                : Resources.Format("PipelineBuilderDryRunFailedFormat", result.ErrorMessage);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusMessage = Resources.Format("PipelineBuilderDryRunFailedFormat", ex.Message);
            return Failed(ex.Message);
        }
    }

    /// <summary>
    /// Promotes the last successful scenario run of this builder to a baseline run. Needs
    /// <paramref name="force"/> (the user's confirmation); throws when there is nothing to promote.
    /// </summary>
    public async Task PromoteScenarioAsync(bool force, CancellationToken ct = default)
    {
        if (!IsScenarioMode || _lastScenarioRun is null)
            throw new InvalidOperationException(Resources.ResourceString("PipelineBuilderPromoteNeedsScenarioRun"));

        await using var db = WizardLauncher.NewContext();
        var recorder = new WorkflowRunRecorder(new ProvenanceRepository(db));
        var promoted = await new ScenarioRunService().PromoteScenarioAsync(
            recorder, _lastScenarioRun, Payload.Name, force, ct: ct);
        // The promoted baseline takes the scenario's outcome, so it is closed at once.
        await recorder.CompleteRunAsync(promoted, "completed", Resources.PipelineBuilderPromotedScenarioNotes, ct);
        StatusMessage = Resources.Format("PipelineBuilderPromotedFormat", Payload.Name);
    }

    private static WorkflowExecutionResult Failed(string? message) => new() { Success = false, ErrorMessage = message };

    private sealed record Snapshot(string PayloadJson, string? SelectedStepId);

    private interface IRaisable
    {
        void RaiseCanExecuteChanged();
    }

    /// <summary>A command over the view model's methods; CanExecuteChanged is raised by the view model after each change.</summary>
    private sealed class EditorCommand(Action execute, Func<bool> canExecute) : ICommand, IRaisable
    {
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => canExecute();
        public void Execute(object? parameter)
        {
            if (canExecute()) execute();
        }
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class EditorCommand<T>(Action<T?> execute, Func<T?, bool>? canExecute = null) : ICommand, IRaisable
    {
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter is T t ? t : default) ?? true;
        public void Execute(object? parameter)
        {
            var value = parameter is T t ? t : default;
            if (CanExecute(value)) execute(value);
        }
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
