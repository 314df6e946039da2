namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// One row of the wizard's Step 3 Fields grid. Each row maps an engine input
/// field to a data-source field plus per-row Key / Display flags.
/// <c>PluginPage</c> owns the underlying collection — these rows are populated
/// from <c>Study.Selections.Engines[id].Inputs</c> /
/// <c>Study.Selections.Engines[id].Outputs</c> when the wizard binds.
/// </summary>
public sealed class FieldMappingRow : ViewModelBase
{
    /// <summary>
    /// Both field names start as empty strings, so an unmapped row reads "" and never null.
    /// </summary>
    private string _modelField = string.Empty;
    public string ModelField { get => _modelField; set => SetField(ref _modelField, value, nameof(ModelField)); }

    private string _dataSourceField = string.Empty;
    public string DataSourceField { get => _dataSourceField; set => SetField(ref _dataSourceField, value, nameof(DataSourceField)); }

    /// <summary>
    /// Key and Display are independent flags. A row can be both, and this class sets no limit on
    /// how many rows are Key.
    /// </summary>
    private bool _isKey;
    public bool IsKey { get => _isKey; set => SetField(ref _isKey, value, nameof(IsKey)); }

    private bool _isDisplay;
    public bool IsDisplay { get => _isDisplay; set => SetField(ref _isDisplay, value, nameof(IsDisplay)); }

    /// <summary>
    /// Display-only description of what this model field means. Populated by
    /// <see cref="ViewModels.Pages.PluginPage"/> from the per-engine concept
    /// dictionary so the wizard's grid can show an explanation alongside the
    /// data-source dropdown. Empty when the engine has no description for the
    /// field name (the column collapses gracefully).
    /// </summary>
    private string _modelFieldDescription = string.Empty;
    /// <summary>
    /// The setter raises change notification, so a description assigned after the grid binds still
    /// appears.
    /// </summary>
    public string ModelFieldDescription
    {
        get => _modelFieldDescription;
        set => SetField(ref _modelFieldDescription, value, nameof(ModelFieldDescription));
    }
}
