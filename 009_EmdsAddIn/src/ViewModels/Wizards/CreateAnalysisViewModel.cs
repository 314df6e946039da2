/*
 * Backs a wizard step that creates an analysis under an already saved study. The constructor
 * copies the study's id, name and output layer name. Editing Name also refreshes CanCreate.
 * CreateAsync rechecks CanCreate's two conditions, then sends a trimmed request to the injected
 * service.
 */
using Emds.Core.Domain;
using Emds.Data.Services;

namespace Emds.AddIn.ViewModels.Wizards;

public sealed class CreateAnalysisViewModel : ViewModelBase
{
    private readonly IAnalysisCreationService _service;
    private string _name = string.Empty;
    private string? _description;
    private string? _descriptionHtml;

    public CreateAnalysisViewModel(IAnalysisCreationService service, Study selectedStudy)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        ArgumentNullException.ThrowIfNull(selectedStudy);
        // An empty id is rejected here, so every request built later carries a real study id.
        if (selectedStudy.StudyId == Guid.Empty)
            throw new ArgumentException("The selected study must have a persisted id.", nameof(selectedStudy));
        StudyId = selectedStudy.StudyId;
        StudyName = selectedStudy.Name;
        StudyOutputLayerName = selectedStudy.OutputLayerName;
    }

    public Guid StudyId { get; }
    public string StudyName { get; }
    public string? StudyOutputLayerName { get; }

    /// <summary>
    /// A study counts as ready only once its output layer name is non-blank. CanCreate and
    /// CreateAsync both depend on this.
    /// </summary>
    public bool IsStudyReady => !string.IsNullOrWhiteSpace(StudyOutputLayerName);

    public string Name
    {
        get => _name;
        // CanCreate is derived from Name, so bound controls need a change notice whenever Name
        // actually changes.
        set { if (SetField(ref _name, value)) OnPropertyChanged(nameof(CanCreate)); }
    }

    public string? Description
    {
        get => _description;
        set => SetField(ref _description, value);
    }

    public string? DescriptionHtml
    {
        get => _descriptionHtml;
        set => SetField(ref _descriptionHtml, value);
    }

    public bool CanCreate => IsStudyReady && !string.IsNullOrWhiteSpace(Name);

    /// <summary>
    /// DescriptionHtml is kept only when Description has text. For example, Description "  " sends
    /// null for both, even if DescriptionHtml is set.
    /// </summary>
    public AnalysisCreationRequest BuildRequest() =>
        new(
            StudyId: StudyId,
            Name: Name.Trim(),
            Description: string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            Notes: null,
            DescriptionHtml: string.IsNullOrWhiteSpace(Description) ? null : DescriptionHtml);

    /// <summary>
    /// These checks repeat CanCreate so that callers bypassing the UI get a clear error instead of
    /// an invalid request.
    /// </summary>
    public Task<Analysis> CreateAsync(CancellationToken ct = default)
    {
        if (!IsStudyReady)
            throw new InvalidOperationException("The selected study needs a generated overlay before an analysis can be created.");
        if (string.IsNullOrWhiteSpace(Name))
            throw new InvalidOperationException("Analysis name is required.");
        return _service.CreateAsync(BuildRequest(), ct);
    }
}
