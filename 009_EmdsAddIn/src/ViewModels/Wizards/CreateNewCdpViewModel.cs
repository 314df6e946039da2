using Emds.AddIn.Properties;
using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;
using Emds.Data.Services;
using Emds.Engines.Contracts;
using Emds.Workflow.Execution;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// State of the CDP task wizard (<see cref="Emds.AddIn.Wizards.CreateNewCdpWizard"/>): the model
/// (a file, or a published registry version), one mapping row per leaf criterion of the model,
/// the input table's columns, and the checks Finish makes.
/// </summary>
public sealed class CreateNewCdpViewModel : EngineTaskWizardViewModel
{
    private readonly ICdpEngine _engine;

    public CreateNewCdpViewModel(
        ICdpEngine engine,
        ITaskCreationService taskCreation,
        IFieldMappingPresetSource? presets = null,
        Func<EmdsTask, IWorkflowTaskRunner>? runnerFactory = null)
        : base(taskCreation, presets, runnerFactory)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public override string EngineType => "CDP";

    // ── Published model (registry) ──────────────────────────────────

    /// <summary>The published version the model comes from; null for a model file.</summary>
    public ModelRegistryVersion? RegistryVersion { get; private set; }

    /// <summary>The registry file <see cref="RegistryVersion"/> was read from.</summary>
    public string? RegistryPath { get; private set; }

    public bool IsRegistryModel => RegistryVersion is not null;

    /// <summary>Presets of a published model are keyed by its model id, so they follow every version.</summary>
    public override string ModelIdentifier =>
        RegistryVersion is { } version ? version.ModelId : base.ModelIdentifier;

    /// <summary>Takes the model from a published version: its local copy becomes the model path.</summary>
    public void UseRegistryVersion(ModelRegistryVersion version, string registryPath, string materializedPath)
    {
        ArgumentNullException.ThrowIfNull(version);
        RegistryVersion = version;
        RegistryPath = registryPath;
        if (string.IsNullOrWhiteSpace(TaskName))
            TaskName = version.ModelName;
        ModelPath = materializedPath;
        OnPropertyChanged(nameof(RegistryVersion));
        OnPropertyChanged(nameof(RegistryPath));
        OnPropertyChanged(nameof(IsRegistryModel));
        OnPropertyChanged(nameof(ModelIdentifier));
    }

    /// <summary>Drops the registry provenance (a model file was picked instead).</summary>
    public void ClearRegistryVersion()
    {
        if (RegistryVersion is null && RegistryPath is null)
            return;
        RegistryVersion = null;
        RegistryPath = null;
        OnPropertyChanged(nameof(RegistryVersion));
        OnPropertyChanged(nameof(RegistryPath));
        OnPropertyChanged(nameof(IsRegistryModel));
        OnPropertyChanged(nameof(ModelIdentifier));
    }

    // ── Model fields and mapping ────────────────────────────────────

    /// <summary>
    /// Reads the model's leaf criteria through the CDP engine and makes one mapping row per
    /// criterion. A criterion that already had a row keeps its data-source field and flags; rows of
    /// criteria the model no longer has go. Returns the number of rows.
    /// </summary>
    public async Task<int> LoadModelFieldsAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ModelPath))
            throw new InvalidOperationException(Resources.ResourceString("CdpWizardNoModel"));

        var criteria = await _engine.ListLeafCriteriaAsync(ModelPath!, ct).ConfigureAwait(true);
        var previous = Mappings.ToDictionary(r => r.ModelField, StringComparer.OrdinalIgnoreCase);
        Mappings.Clear();
        foreach (var name in criteria.Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Mappings.Add(previous.TryGetValue(name, out var kept) ? kept : new FieldMappingRow { ModelField = name });
        }
        if (Mappings.Count == 0)
            AddWarning(Resources.Format("CdpWizardNoCriteriaFormat", ModelPath));
        return Mappings.Count;
    }

    /// <summary>
    /// Fills each unmapped row with the input column of the same name (table and engine prefixes
    /// ignored), then with a column that is a truncation of it. Returns how many rows it filled.
    /// </summary>
    public int AutoMapByName()
    {
        var columns = InputColumns.ToList();
        var prefixes = FieldNameMatcher.OverlayTablePrefixes(columns);
        var used = new HashSet<string>(
            Mappings.Where(r => !string.IsNullOrWhiteSpace(r.DataSourceField)).Select(r => r.DataSourceField),
            StringComparer.OrdinalIgnoreCase);

        int matched = 0;
        foreach (var row in Mappings.Where(r => string.IsNullOrWhiteSpace(r.DataSourceField)))
        {
            var column = FieldNameMatcher.FindExactColumn(row.ModelField, columns, used, prefixes)
                ?? columns.FirstOrDefault(c => !used.Contains(c) && FieldNameMatcher.IsTruncationMatch(row.ModelField, c));
            if (column is null)
                continue;
            row.DataSourceField = column;
            used.Add(column);
            matched++;
        }
        return matched;
    }

    /// <summary>Criteria rows with no input column.</summary>
    public IReadOnlyList<string> UnmappedCriteria =>
        Mappings.Where(r => string.IsNullOrWhiteSpace(r.DataSourceField)).Select(r => r.ModelField).ToList();

    /// <summary>A run needs every criterion fed, so unmapped criteria block creating the task.</summary>
    public bool BlocksFinishForUnmappedCriteria => UnmappedCriteria.Count > 0;

    /// <summary>Names the unmapped criteria; null when there are none.</summary>
    public string? UnmappedCriteriaWarning =>
        UnmappedCriteria is { Count: > 0 } unmapped
            ? Resources.Format("CdpUnmappedCriteriaWarningFormat", unmapped.Count, string.Join(", ", unmapped))
            : null;

    /// <summary>Names an input column attached to two or more criteria; null when every column is used once.</summary>
    public string? DuplicateMappingWarning =>
        FieldNameMatcher.FindDuplicateColumn(Mappings) is { } duplicate
            ? Resources.Format("CdpDuplicateMappingWarningFormat", duplicate.Column, string.Join(", ", duplicate.ModelFields))
            : null;

    /// <summary>The input column of the first Key row; else an object-id column of the input table.</summary>
    public string? PrimaryKeyField =>
        Mappings.FirstOrDefault(r => r.IsKey && !string.IsNullOrWhiteSpace(r.DataSourceField))?.DataSourceField
        ?? InputColumns.FirstOrDefault(c => c is "OBJECTID" or "OID" or "FID" or "ObjectId");

    /// <summary>The input column of the first Display row; else the primary key.</summary>
    public string? DisplayField =>
        Mappings.FirstOrDefault(r => r.IsDisplay && !string.IsNullOrWhiteSpace(r.DataSourceField))?.DataSourceField
        ?? PrimaryKeyField;

    /// <summary>The model has criteria, and at least one is mapped (unmapped ones are judged at Finish).</summary>
    protected override bool HasRequiredMappings() =>
        Mappings.Count > 0 && CompleteMappings.Any();

    /// <summary>A preset only fills rows of criteria this model has.</summary>
    protected override bool AddsUnknownPresetRows => false;

    protected override void NotifyMappingsChanged()
    {
        base.NotifyMappingsChanged();
        OnPropertyChanged(nameof(UnmappedCriteria));
        OnPropertyChanged(nameof(BlocksFinishForUnmappedCriteria));
        OnPropertyChanged(nameof(UnmappedCriteriaWarning));
        OnPropertyChanged(nameof(DuplicateMappingWarning));
        OnPropertyChanged(nameof(PrimaryKeyField));
        OnPropertyChanged(nameof(DisplayField));
    }

    /// <summary>
    /// CDP keys: <c>field_mappings</c> (input column → criterion), <c>primary_key</c>,
    /// <c>display_field</c>, and the registry version when the model is a published one.
    /// </summary>
    protected override void AddEngineConfig(IDictionary<string, object?> config)
    {
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in CompleteMappings)
            mappings[row.DataSourceField.Trim()] = row.ModelField;
        config["field_mappings"] = mappings;
        if (PrimaryKeyField is { } key)
            config["primary_key"] = key;
        if (DisplayField is { } display)
            config["display_field"] = display;
        if (RegistryVersion is { } version && !string.IsNullOrWhiteSpace(RegistryPath))
        {
            config["model_registry_path"] = RegistryPath;
            config["model_registry_version_id"] = version.VersionId;
        }
    }
}
