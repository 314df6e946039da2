using System.Collections.ObjectModel;
using Emds.AddIn.Properties;
using Emds.Core.Domain;
using Emds.Data.Services;
using Emds.Engines.Contracts;
using Emds.Workflow.Execution;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// State of a NetWeaver task setup: the knowledge-base model, the topics to evaluate and one
/// mapping row per model input variable. It has no window of its own; the launcher drives it
/// (<c>WizardLauncher.ExecuteNetWeaverWizardRunFromSnapshotAsync</c>).
/// </summary>
public sealed class CreateNewNetWeaverViewModel : EngineTaskWizardViewModel
{
    private readonly INetWeaverEngine _engine;

    public CreateNewNetWeaverViewModel(
        INetWeaverEngine engine,
        ITaskCreationService taskCreation,
        IFieldMappingPresetSource? presets = null,
        Func<EmdsTask, IWorkflowTaskRunner>? runnerFactory = null)
        : base(taskCreation, presets, runnerFactory)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        SelectedTopics.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanFinish));
    }

    public override string EngineType => "NETWEAVER";

    /// <summary>The model's topics.</summary>
    public ObservableCollection<string> Topics { get; } = new();

    /// <summary>The topics the task evaluates.</summary>
    public ObservableCollection<string> SelectedTopics { get; } = new();

    /// <summary>
    /// Reads the model's topics and input variables through the NetWeaver engine: the topics
    /// become the choices (all selected when none was), each used input variable a mapping row
    /// whose data-source field starts as the variable's expected field. Returns the row count.
    /// </summary>
    public async Task<int> LoadModelFieldsAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ModelPath))
            throw new InvalidOperationException(Resources.ResourceString("NetWeaverWizardNoModel"));

        var metadata = await _engine.ListMetadataAsync(ModelPath!, ct).ConfigureAwait(true);
        Topics.Clear();
        foreach (var topic in metadata.Topics.Select(t => t.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct())
            Topics.Add(topic);
        foreach (var stale in SelectedTopics.Where(t => !Topics.Contains(t)).ToList())
            SelectedTopics.Remove(stale);
        if (SelectedTopics.Count == 0)
            foreach (var topic in Topics) SelectedTopics.Add(topic);

        var previous = Mappings.ToDictionary(r => r.ModelField, StringComparer.OrdinalIgnoreCase);
        Mappings.Clear();
        foreach (var input in metadata.InputVariables.Where(v => !v.IsIgnored && !string.IsNullOrWhiteSpace(v.Name)))
        {
            if (Mappings.Any(r => string.Equals(r.ModelField, input.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            Mappings.Add(previous.TryGetValue(input.Name, out var kept)
                ? kept
                : new FieldMappingRow { ModelField = input.Name, DataSourceField = input.ExpectedField ?? string.Empty });
        }
        if (Topics.Count == 0)
            AddWarning(Resources.Format("NetWeaverWizardNoTopicsFormat", ModelPath));
        return Mappings.Count;
    }

    /// <summary>At least one topic is chosen.</summary>
    protected override bool HasRequiredMappings() => SelectedTopics.Count > 0;

    /// <summary>NetWeaver keys: <c>selected_topics</c> and <c>field_mappings</c> (input column → model variable).</summary>
    protected override void AddEngineConfig(IDictionary<string, object?> config)
    {
        config["selected_topics"] = SelectedTopics.ToList();
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in CompleteMappings)
            mappings[row.DataSourceField.Trim()] = row.ModelField;
        config["field_mappings"] = mappings;
    }
}
