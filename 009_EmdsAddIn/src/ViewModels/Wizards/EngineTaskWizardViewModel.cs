using System.Collections.ObjectModel;
using System.IO;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.Wizards;
using Emds.Core.Domain;
using Emds.Data.Services;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// State shared by the per-engine task wizards (CDP, NetWeaver, ZALLEVEX): where the task goes
/// (workspace, study, analysis, input table), the model file, the field mapping rows, presets,
/// and the task's creation and first run. The engine-specific part is the step config
/// (<see cref="AddEngineConfig"/>) and what makes the wizard finishable.
/// </summary>
public abstract class EngineTaskWizardViewModel : ViewModelBase
{
    private readonly ITaskCreationService _taskCreation;
    private readonly IFieldMappingPresetSource? _presets;
    private readonly Func<EmdsTask, IWorkflowTaskRunner>? _runnerFactory;

    protected EngineTaskWizardViewModel(
        ITaskCreationService taskCreation,
        IFieldMappingPresetSource? presets = null,
        Func<EmdsTask, IWorkflowTaskRunner>? runnerFactory = null)
    {
        _taskCreation = taskCreation ?? throw new ArgumentNullException(nameof(taskCreation));
        _presets = presets;
        _runnerFactory = runnerFactory;
        Mappings.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (FieldMappingRow row in e.NewItems) row.PropertyChanged += (_, _) => NotifyMappingsChanged();
            NotifyMappingsChanged();
        };
    }

    /// <summary>Persistence key of the engine (<c>CDP</c>, <c>NETWEAVER</c>, <c>ZALLEVEX</c>).</summary>
    public abstract string EngineType { get; }

    // ── Where the task goes ─────────────────────────────────────────

    public Guid WorkspaceId { get; set; }
    public Guid? StudyId { get; set; }
    /// <summary>The analysis the task joins; without one a new analysis named <see cref="AnalysisName"/> is created.</summary>
    public Guid? AnalysisId { get; set; }
    public string? AnalysisName { get; set; }
    public Guid? ParentTaskId { get; set; }

    /// <summary>The study's assessment table (its overlay layer) that the task reads.</summary>
    public string? InputTableName { get; set; }

    /// <summary>The workspace geodatabase that holds <see cref="InputTableName"/> when it is not in the map.</summary>
    public string? InputGeodatabasePath { get; set; }

    /// <summary>
    /// Reads the input table's column names. Defaults to the in-map layer or workspace geodatabase
    /// dataset read through <see cref="InputFieldSchemaReader"/>.
    /// </summary>
    public Func<CancellationToken, Task<IReadOnlyList<string>>>? InputColumnsReader { get; init; }

    // ── Wizard state ────────────────────────────────────────────────

    private string? _taskName;
    /// <summary>The task's name; blank means the model file's name.</summary>
    public string? TaskName
    {
        get => _taskName;
        set
        {
            if (SetField(ref _taskName, value))
            {
                OnPropertyChanged(nameof(EffectiveTaskName));
                OnPropertyChanged(nameof(CanFinish));
            }
        }
    }

    public string EffectiveTaskName =>
        !string.IsNullOrWhiteSpace(TaskName)
            ? TaskName!.Trim()
            : string.IsNullOrWhiteSpace(ModelPath) ? EngineType : Path.GetFileNameWithoutExtension(ModelPath);

    private string? _modelPath;
    public string? ModelPath
    {
        get => _modelPath;
        set
        {
            if (SetField(ref _modelPath, value))
            {
                OnPropertyChanged(nameof(EffectiveTaskName));
                OnPropertyChanged(nameof(ModelIdentifier));
                OnPropertyChanged(nameof(CanFinish));
            }
        }
    }

    /// <summary>Key of the model in presets: its file name.</summary>
    public virtual string ModelIdentifier =>
        string.IsNullOrWhiteSpace(ModelPath) ? string.Empty : Path.GetFileName(ModelPath);

    /// <summary>Rows mapping model fields to input-table columns.</summary>
    public ObservableCollection<FieldMappingRow> Mappings { get; } = new();

    /// <summary>The input table's columns, the choices of each row's data-source field.</summary>
    public ObservableCollection<string> InputColumns { get; } = new();

    /// <summary>Problems found while loading the model or input table; shown under the grid.</summary>
    public ObservableCollection<string> Warnings { get; } = new();

    private bool _configureOnly;
    /// <summary>When set, Finish only closes with the configuration (<see cref="BuildConfigureOnlyResult"/>); no task is created.</summary>
    public bool ConfigureOnly
    {
        get => _configureOnly;
        set { if (SetField(ref _configureOnly, value)) OnPropertyChanged(nameof(CanFinish)); }
    }

    private bool _runImmediately;
    /// <summary>Whether the created task is run at once (<see cref="ExecuteRunAsync"/>).</summary>
    public bool RunImmediately
    {
        get => _runImmediately;
        set => SetField(ref _runImmediately, value);
    }

    /// <summary>The task made by <see cref="CreateTaskAsync"/>; null before.</summary>
    public EmdsTask? CreatedTask { get; private set; }

    /// <summary>The result of the last <see cref="ExecuteRunAsync"/>.</summary>
    public WorkflowExecutionResult? LastRunResult { get; private set; }

    /// <summary>
    /// A model is chosen, the engine's mapping needs are met and, unless only configuring, the task
    /// has a workspace and a study or analysis to go to.
    /// </summary>
    public bool CanFinish =>
        !string.IsNullOrWhiteSpace(ModelPath)
        && HasRequiredMappings()
        && (ConfigureOnly || (WorkspaceId != Guid.Empty && (AnalysisId is { } a && a != Guid.Empty || StudyId is { } s && s != Guid.Empty)));

    /// <summary>Engine rule for the mapping rows that Finish needs.</summary>
    protected abstract bool HasRequiredMappings();

    /// <summary>Adds the engine's own keys to a task step config.</summary>
    protected abstract void AddEngineConfig(IDictionary<string, object?> config);

    /// <summary>Whether a preset row whose model field has no row here is added as a new row.</summary>
    protected virtual bool AddsUnknownPresetRows => true;

    /// <summary>Called whenever a mapping row is added, removed or edited.</summary>
    protected virtual void NotifyMappingsChanged() => OnPropertyChanged(nameof(CanFinish));

    /// <summary>Rows with both a model field and a data-source field.</summary>
    protected IEnumerable<FieldMappingRow> CompleteMappings =>
        Mappings.Where(r => !string.IsNullOrWhiteSpace(r.ModelField) && !string.IsNullOrWhiteSpace(r.DataSourceField));

    // ── Input table ─────────────────────────────────────────────────

    /// <summary>Reads the input table's columns into <see cref="InputColumns"/>; returns their count.</summary>
    public async Task<int> LoadInputTableColumnsAsync(CancellationToken ct = default)
    {
        IReadOnlyList<string> columns;
        if (InputColumnsReader is { } reader)
        {
            columns = await reader(ct).ConfigureAwait(true);
        }
        else
        {
            var fields = await InputFieldSchemaReader.ReadAsync(InputTableName, InputGeodatabasePath).ConfigureAwait(true);
            columns = fields?.Select(f => f.Name).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();
        }

        InputColumns.Clear();
        foreach (var column in columns.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase))
            InputColumns.Add(column);
        if (InputColumns.Count == 0)
            AddWarning(Resources.Format("TaskWizardInputColumnsUnavailableFormat", InputTableName ?? string.Empty));
        return InputColumns.Count;
    }

    protected void AddWarning(string message)
    {
        if (!Warnings.Contains(message))
            Warnings.Add(message);
    }

    // ── Presets ─────────────────────────────────────────────────────

    /// <summary>
    /// Applies the preset saved for this workspace, engine, model and input table to the rows.
    /// Throws when no preset store is set, when nothing identifies the preset or when none is saved.
    /// Returns how many rows the preset set.
    /// </summary>
    public async Task<int> LoadExistingPresetAsync(CancellationToken ct = default)
    {
        var presets = RequirePresetKey();
        var preset = await presets.FindAsync(WorkspaceId, EngineType, ModelIdentifier, InputTableName ?? string.Empty, ct).ConfigureAwait(true)
            ?? throw new InvalidOperationException(Resources.Format("TaskWizardNoPresetFormat", ModelIdentifier, InputTableName ?? string.Empty));

        int applied = 0;
        foreach (var saved in FieldMappingPresetSource.Deserialize(preset.Payload))
        {
            var row = Mappings.FirstOrDefault(r => string.Equals(r.ModelField, saved.ModelField, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                if (!AddsUnknownPresetRows || string.IsNullOrWhiteSpace(saved.ModelField))
                    continue;
                row = new FieldMappingRow { ModelField = saved.ModelField };
                Mappings.Add(row);
            }
            row.DataSourceField = saved.DataSourceField ?? string.Empty;
            row.IsKey = saved.IsKey;
            row.IsDisplay = saved.IsDisplay;
            applied++;
        }
        return applied;
    }

    /// <summary>Saves the current rows as the preset of this workspace, engine, model and input table.</summary>
    public Task SavePresetAsync(CancellationToken ct = default)
    {
        var presets = RequirePresetKey();
        return presets.SaveAsync(WorkspaceId, EngineType, ModelIdentifier, InputTableName ?? string.Empty, Mappings.ToList(), ct);
    }

    private IFieldMappingPresetSource RequirePresetKey()
    {
        if (_presets is null)
            throw new InvalidOperationException(Resources.ResourceString("TaskWizardPresetsUnavailable"));
        if (WorkspaceId == Guid.Empty || string.IsNullOrWhiteSpace(ModelIdentifier))
            throw new InvalidOperationException(Resources.ResourceString("TaskWizardPresetNeedsModel"));
        return _presets;
    }

    // ── Step config, task and run ───────────────────────────────────

    /// <summary>
    /// The task step's config: the keys the pipeline runner and the shadow-pipeline sync read
    /// (<c>task_id</c>, <c>engine_type</c>, <c>model_path</c>, <c>input_table_name</c>,
    /// <c>input_source</c>) plus the engine's own.
    /// </summary>
    public Dictionary<string, object?> BuildStepConfig(Guid? taskId = null)
    {
        var config = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["engine_type"] = EngineType,
            ["model_path"] = ModelPath ?? string.Empty,
            ["input_source"] = "assessment",
            ["configured_via_wizard"] = true,
        };
        if (taskId is { } id && id != Guid.Empty)
            config["task_id"] = id.ToString("D");
        if (!string.IsNullOrWhiteSpace(InputTableName))
            config["input_table_name"] = InputTableName;
        AddEngineConfig(config);
        return config;
    }

    /// <summary>The one-step workflow of the task, as the launcher persists it.</summary>
    public WorkflowDefinitionPayload BuildWorkflowPayload(EmdsTask? task = null)
    {
        task ??= CreatedTask;
        var name = task?.Name ?? EffectiveTaskName;
        var payload = new WorkflowDefinitionPayload { Name = name };
        payload.Steps.Add(new WorkflowDefinitionStep
        {
            Name = name,
            StepType = "task",
            Config = BuildStepConfig(task?.TaskId),
        });
        return payload;
    }

    /// <summary>The configuration of a configure-only Finish.</summary>
    public WizardConfigureOnlyResult BuildConfigureOnlyResult()
    {
        var parameters = BuildStepConfig();
        parameters.Remove("engine_type");
        parameters.Remove("model_path");
        parameters.Remove("configured_via_wizard");
        return new WizardConfigureOnlyResult(EngineType, EffectiveTaskName, ModelPath, parameters);
    }

    /// <summary>Creates the task through <see cref="ITaskCreationService"/>.</summary>
    public async Task<EmdsTask> CreateTaskAsync(CancellationToken ct = default)
    {
        if (!CanFinish || ConfigureOnly)
            throw new InvalidOperationException(Resources.ResourceString("TaskWizardCannotCreate"));

        var inputTables = string.IsNullOrWhiteSpace(InputTableName)
            ? null
            : System.Text.Json.JsonSerializer.Serialize(new[] { InputTableName });
        var task = await _taskCreation.CreateAsync(new TaskCreationRequest(
            WorkspaceId,
            StudyId,
            AnalysisId,
            AnalysisName ?? string.Empty,
            EffectiveTaskName,
            EngineType,
            ModelPath,
            InputTables: inputTables,
            ParentTaskId: ParentTaskId), ct).ConfigureAwait(true);
        CreatedTask = task;
        return task;
    }

    /// <summary>
    /// Runs the created task's one-step workflow through the engine runner. A model path override
    /// (a materialized snapshot) replaces the model file; a snapshot id stamps the run.
    /// </summary>
    public async Task<WorkflowExecutionResult> ExecuteRunAsync(
        string? modelPathOverride = null,
        Guid? snapshotIdOverride = null,
        CancellationToken ct = default)
    {
        var task = CreatedTask ?? throw new InvalidOperationException(Resources.ResourceString("TaskWizardRunNeedsTask"));
        if (_runnerFactory is null)
            throw new InvalidOperationException(Resources.ResourceString("TaskWizardRunnerUnavailable"));

        var payload = BuildWorkflowPayload(task);
        var step = payload.Steps[0];
        if (!string.IsNullOrWhiteSpace(modelPathOverride))
            step.Config["model_path"] = modelPathOverride;
        if (snapshotIdOverride is { } snapshotId)
            step.Config["model_snapshot_id"] = snapshotId.ToString("D");

        var result = await new WorkflowDefinitionExecutor(_runnerFactory(task))
            .ExecuteAsync(payload, null, ct).ConfigureAwait(true);
        LastRunResult = result;
        if (!result.Success && !string.IsNullOrWhiteSpace(result.ErrorMessage))
            AddWarning(result.ErrorMessage!);
        return result;
    }

    /// <summary>
    /// Asks the local AI (006's InsightFieldSuggester) which input column feeds each unmapped model
    /// field. The columns are offered, less those already mapped, with their facts from the input
    /// table (<see cref="Emds.Core.Insight.InsightDataSummary"/>); what comes back is checked against both lists.
    /// </summary>
    internal async Task<IReadOnlyList<Emds.Core.Insight.InsightFieldSuggester.Suggestion>> SuggestFieldsAsync(
        Services.AskEmds.IGroundedRuntime runtime, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        var used = Mappings.Select(r => r.DataSourceField).Where(f => !string.IsNullOrWhiteSpace(f)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var variables = Mappings.Where(r => string.IsNullOrWhiteSpace(r.DataSourceField) && !string.IsNullOrWhiteSpace(r.ModelField))
            .Select(r => new Emds.Core.Insight.InsightFieldSuggester.VariableFacts(r.ModelField, null, null, null)).ToList();
        // A column the table doesn't hold (or a table that can't be read) is offered by name alone.
        var summary = Emds.Core.Insight.InsightDataSummary.FromDataTable(await ReadInputTableAsync().ConfigureAwait(true));
        var rows = (long)summary["row_count"]!;
        var samples = ((List<object?>)summary["sample_rows"]!).Cast<Dictionary<string, object?>>().ToList();
        var facts = ((List<object?>)summary["fields"]!).Cast<Dictionary<string, object?>>()
            .ToDictionary(f => (string)f["name"]!, StringComparer.OrdinalIgnoreCase);
        var columns = InputColumns.Where(c => !used.Contains(c)).Select(c => facts.TryGetValue(c, out var f)
            ? new Emds.Core.Insight.InsightFieldSuggester.ColumnFacts(c, (string?)f["type"] == "number", rows, (long)f["nulls"]!,
                f.GetValueOrDefault("min") as double?, f.GetValueOrDefault("max") as double?,
                samples.Select(row => row[(string)f["name"]!]).OfType<object>()
                    .Select(value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!).Distinct().Take(5).ToList())
            : new Emds.Core.Insight.InsightFieldSuggester.ColumnFacts(c, false, 0, 0, null, null, Array.Empty<string>())).ToList();
        if (variables.Count == 0 || columns.Count == 0)
            return Array.Empty<Emds.Core.Insight.InsightFieldSuggester.Suggestion>();
        var (content, _, _) = await runtime.GenerateAsync(Emds.Core.Insight.InsightFieldSuggester.SystemRules,
            [Emds.Core.Insight.InsightFieldSuggester.Context(variables, columns)],
            Emds.Core.Insight.InsightFieldSuggester.ResponseSchema(variables, columns), Emds.Core.Insight.InsightFieldSuggester.SchemaName,
            Emds.Core.Insight.InsightFieldSuggester.UserPreamble, Emds.Core.Insight.InsightFieldSuggester.UserInstruction, ct).ConfigureAwait(true);
        return Emds.Core.Insight.InsightFieldSuggester.Parse(content, variables, columns).Suggestions;
    }

    /// <summary>
    /// The input table's rows, found as <see cref="InputFieldSchemaReader"/> finds its columns: the in-map layer, else the
    /// dataset in <see cref="InputGeodatabasePath"/>; empty when neither can be read.
    /// </summary>
    private async Task<System.Data.DataTable> ReadInputTableAsync()
    {
        try
        {
            var table = await ActiveMapTableLoader.LoadAsync(InputTableName ?? string.Empty).ConfigureAwait(true);
            return table.Columns.Count > 0 || string.IsNullOrWhiteSpace(InputTableName) || string.IsNullOrWhiteSpace(InputGeodatabasePath) ? table
                : await ResultFcLoader.LoadAsync(InputGeodatabasePath, InputTableName).ConfigureAwait(true);
        }
        catch (Exception) { return new System.Data.DataTable(); }
    }

    /// <summary>Maps each accepted suggestion's model field, if still unmapped, to its column; returns how many it mapped.</summary>
    internal int ApplyFieldSuggestions(IEnumerable<Emds.Core.Insight.InsightFieldSuggester.Suggestion> accepted)
    {
        var count = 0;
        foreach (var suggestion in accepted)
            if (Mappings.FirstOrDefault(r => r.ModelField == suggestion.Variable && string.IsNullOrWhiteSpace(r.DataSourceField)) is { } row)
            {
                row.DataSourceField = suggestion.Column;
                count++;
            }
        return count;
    }
}
