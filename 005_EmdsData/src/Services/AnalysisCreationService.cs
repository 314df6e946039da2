using Emds.Core.Comments;
using Emds.Core.Domain;
using Emds.Data.Repositories;

namespace Emds.Data.Services;

/// <summary>
/// Create an Analysis within a Study on the Data layer so
/// its creation obeys the same rules regardless of UI.
/// The user's notes/description (plain text + rich-text pair) are stored
/// in the Analysis's Metadata through CommentFormats.WithDescription,
/// the same way Data-series description notes are.
/// </summary>
public sealed class AnalysisCreationService : IAnalysisCreationService
{
    private readonly IAnalysisRepository _analyses;
    private readonly IStudyRepository _studies;

    public AnalysisCreationService(
        IAnalysisRepository analyses,
        IStudyRepository studies)
    {
        _analyses = analyses;
        _studies = studies;
    }

    public async Task<Analysis> CreateAsync(
        AnalysisCreationRequest request,
        CancellationToken ct = default)
    {
        // Argument checks run before any repository call, so a bad request never reaches the
        // store.
        if (request.StudyId == Guid.Empty)
            throw new ArgumentException("StudyId is required.", nameof(request));

        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Analysis name is required.", nameof(request));

        var study = await _studies.GetAsync(request.StudyId, ct);

        if (study is null)
            throw new InvalidOperationException(
                $"Study {request.StudyId} not found.");

        // A blank OutputLayerName marks a study whose overlay has not been generated, and such a
        // study takes no analyses.
        if (string.IsNullOrWhiteSpace(study.OutputLayerName))
            throw new InvalidOperationException(
                $"Study '{study.Name}' is not ready. " +
                "Generate its overlay before creating an analysis.");

        var name = request.Name.Trim();

        // Study-scoped uniqueness: analysis names are unique within a study.
        var existing = await _analyses.ListByStudyAsync(study.StudyId, ct);
        // Both names are trimmed and compared ordinal-ignoring-case, so an existing " Soil "
        // blocks a new "soil".
        if (existing.Any(a =>
            string.Equals(a.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                $"An analysis named '{name}' already exists in study '{study.Name}'.");
        }

        // The rich-text pair is written into Metadata only when DescriptionHtml is not blank;
        // otherwise Metadata passes through unchanged. A missing plain description is paired as an
        // empty string.
        var analysis = new Analysis
        {
            StudyId = study.StudyId,
            WorkspaceId = study.WorkspaceId,
            Name = name,
            // The rich-text notes live in Metadata — same convention
            // as Data-series descriptions.
            Description = string.IsNullOrWhiteSpace(request.Description)
                ? null
                : request.Description.Trim(),
            // Notes, when given, are the plain-text side of the pair (with the HTML, or empty HTML).
            Metadata = string.IsNullOrWhiteSpace(request.DescriptionHtml) && string.IsNullOrWhiteSpace(request.Notes)
                ? request.Metadata
                : CommentFormats.WithDescription(
                    request.Metadata,
                    string.IsNullOrWhiteSpace(request.Notes)
                        ? request.Description?.Trim() ?? string.Empty
                        : request.Notes.Trim(),
                    request.DescriptionHtml ?? string.Empty)
        };

        return await _analyses.CreateAsync(analysis, ct);
    }
}
