namespace Emds.AddIn.ViewModels;

/// <summary>
/// One field mapping row of a task step's inspector: a model field (<see cref="Source"/>, the key of
/// field_mappings) fed by an input field (<see cref="Target"/>, its value). Edits are written back to
/// the step at once.
/// </summary>
public sealed class FieldMappingEntry : ViewModelBase
{
    private readonly TaskPipelineStepInspectorViewModel _inspector;
    private string _source;
    private string _target;

    public FieldMappingEntry(TaskPipelineStepInspectorViewModel inspector, string source, string target)
    {
        _inspector = inspector ?? throw new ArgumentNullException(nameof(inspector));
        _source = source ?? string.Empty;
        _target = target ?? string.Empty;
    }

    public string Source
    {
        get => _source;
        set
        {
            if (SetField(ref _source, value ?? string.Empty))
                _inspector.WriteFieldMappings();
        }
    }

    public string Target
    {
        get => _target;
        set
        {
            if (SetField(ref _target, value ?? string.Empty))
                _inspector.WriteFieldMappings();
        }
    }
}
