using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.Wizards;
using Emds.Workflow.Steps;

namespace Emds.AddIn.ViewModels;

/// <summary>
/// Editor of one pipeline "task" step: its model, script and field mappings, read from and written
/// straight into the step's <see cref="WorkflowDefinitionStep.Config"/>.
/// </summary>
public sealed class TaskPipelineStepInspectorViewModel : ViewModelBase
{
    /// <summary>Settings a configuring wizard writes besides engine and model; cleared with its configuration.</summary>
    private static readonly string[] WizardSettingKeys =
    {
        "configured_via_wizard", "wizard_task_name", "field_mappings", "mapping_lines", "selected_topics",
        "primary_key", "display_field", "portfolio_parameters", "output_column_prefix", "validation_settings",
    };

    private readonly Action? _edited;
    private bool _loadingMappings;

    /// <param name="step">The task step edited in place.</param>
    /// <param name="edited">Called after every change written into the step.</param>
    public TaskPipelineStepInspectorViewModel(WorkflowDefinitionStep step, Action? edited = null)
    {
        Step = step ?? throw new ArgumentNullException(nameof(step));
        _edited = edited;
        FieldMappings.CollectionChanged += OnFieldMappingsChanged;
        LoadFieldMappings();
    }

    public WorkflowDefinitionStep Step { get; }

    /// <summary>The step's engine_type ("CDP", "NETWEAVER", …); empty when not chosen yet.</summary>
    public string EngineType => ReadString("engine_type") ?? string.Empty;

    /// <summary>
    /// The model file. A new path unpins the step from an earlier model snapshot and registry version,
    /// so the next run snapshots the file given here.
    /// </summary>
    public string? ModelPath
    {
        get => ReadString("model_path");
        set
        {
            if (string.Equals(ModelPath, value, StringComparison.Ordinal)) return;
            Step.Config["model_path"] = value ?? string.Empty;
            Step.Config.Remove("model_snapshot_id");
            Step.Config.Remove("model_registry_path");
            Step.Config.Remove("model_registry_version_id");
            Changed(nameof(ModelPath));
        }
    }

    /// <summary>The Python script of a script task.</summary>
    public string? ScriptPath
    {
        get => ReadString("script_path");
        set
        {
            if (string.Equals(ScriptPath, value, StringComparison.Ordinal)) return;
            if (string.IsNullOrEmpty(value))
                Step.Config.Remove("script_path");
            else
                Step.Config["script_path"] = value;
            Changed(nameof(ScriptPath));
        }
    }

    /// <summary>Model field → input field pairs, written to the step's field_mappings on every change.</summary>
    public ObservableCollection<FieldMappingEntry> FieldMappings { get; } = new();

    /// <summary>Writes a configuring wizard's engine, model and settings into the step.</summary>
    public void ApplyWizardResult(WizardConfigureOnlyResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        result.ApplyTo(Step.Config);
        // A wizard-chosen model is a new model: an older snapshot pin would run the old one.
        if (!string.IsNullOrWhiteSpace(result.ModelPath))
            Step.Config.Remove("model_snapshot_id");
        LoadFieldMappings();
        Changed(null);
    }

    /// <summary>Removes what a configuring wizard wrote, keeping engine, model and input choices.</summary>
    public void ClearWizardConfig()
    {
        foreach (var key in WizardSettingKeys)
            Step.Config.Remove(key);
        LoadFieldMappings();
        Changed(null);
    }

    /// <summary>Points the step at a published registry version and its local copy.</summary>
    public void ApplyPublishedModelSelection(ModelRegistryVersion version, string registryPath, string materializedPath)
    {
        ArgumentNullException.ThrowIfNull(version);
        Step.Config["model_path"] = materializedPath;
        Step.Config["model_registry_path"] = registryPath;
        Step.Config["model_registry_version_id"] = version.VersionId;
        Step.Config.Remove("model_snapshot_id");
        Changed(nameof(ModelPath));
    }

    /// <summary>Writes the complete pairs of <see cref="FieldMappings"/> to field_mappings; removes the key when none is complete.</summary>
    internal void WriteFieldMappings()
    {
        if (_loadingMappings) return;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in FieldMappings)
        {
            if (!string.IsNullOrWhiteSpace(entry.Source) && !string.IsNullOrWhiteSpace(entry.Target))
                map[entry.Source.Trim()] = entry.Target.Trim();
        }
        if (map.Count == 0)
            Step.Config.Remove("field_mappings");
        else
            Step.Config["field_mappings"] = map;
        _edited?.Invoke();
    }

    private void OnFieldMappingsChanged(object? sender, NotifyCollectionChangedEventArgs e) => WriteFieldMappings();

    /// <summary>Reads field_mappings in any stored form: a dictionary, a JSON object, or JSON text of one.</summary>
    private void LoadFieldMappings()
    {
        _loadingMappings = true;
        try
        {
            FieldMappings.Clear();
            if (!Step.Config.TryGetValue("field_mappings", out var raw) || raw is null) return;
            foreach (var (source, target) in ReadPairs(raw))
                FieldMappings.Add(new FieldMappingEntry(this, source, target));
        }
        finally
        {
            _loadingMappings = false;
        }
    }

    private static IEnumerable<(string, string)> ReadPairs(object raw)
    {
        switch (raw)
        {
            case IEnumerable<KeyValuePair<string, string>> typed:
                return typed.Select(p => (p.Key, p.Value));
            case IEnumerable<KeyValuePair<string, object?>> loose:
                return loose.Select(p => (p.Key, ToText(p.Value) ?? string.Empty));
            case JsonElement { ValueKind: JsonValueKind.Object } element:
                return element.EnumerateObject().Select(p => (p.Name, ToText(p.Value) ?? string.Empty)).ToList();
            case JsonElement { ValueKind: JsonValueKind.String } text:
                return ParseText(text.GetString());
            case string s:
                return ParseText(s);
            default:
                return Array.Empty<(string, string)>();
        }

        static IEnumerable<(string, string)> ParseText(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return Array.Empty<(string, string)>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    ? doc.RootElement.EnumerateObject().Select(p => (p.Name, ToText(p.Value) ?? string.Empty)).ToList()
                    : Array.Empty<(string, string)>();
            }
            catch (JsonException)
            {
                return Array.Empty<(string, string)>();
            }
        }
    }

    private string? ReadString(string key) => Step.Config.TryGetValue(key, out var value) ? ToText(value) : null;

    private static string? ToText(object? value) => value switch
    {
        null => null,
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
        JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
        JsonElement e => e.GetRawText(),
        bool b => b ? "true" : "false",
        _ => value.ToString(),
    };

    /// <summary>Raises the change (null = every property) and tells the builder.</summary>
    private void Changed(string? propertyName)
    {
        OnPropertyChanged(propertyName);
        _edited?.Invoke();
    }
}
