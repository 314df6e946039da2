/*
 * Validates a study request and checks that its workspace exists. It then packs the request's
 * layer lists, display options and feature selection into a JSON metadata object stored on the new
 * Study. Caller-supplied metadata goes under "custom" as parsed JSON, or under "custom_raw" as
 * text when it does not parse. When DescriptionHtml is present, the serialized metadata passes
 * through CommentFormats.WithDescription before IStudyRepository saves the study.
 */
using System.Text.Json;
using Emds.Core.Comments;
using Emds.Core.Domain;
using Emds.Data.Repositories;

namespace Emds.Data.Services;

public sealed class StudyCreationService : IStudyCreationService
{
    private readonly IStudyRepository _studies;
    private readonly IWorkspaceRepository _workspaces;

    public StudyCreationService(IStudyRepository studies, IWorkspaceRepository workspaces)
    {
        _studies = studies;
        _workspaces = workspaces;
    }

    public async Task<Study> CreateAsync(StudyCreationRequest request, CancellationToken ct = default)
    {
        if (request.WorkspaceId == Guid.Empty)
            throw new ArgumentException("WorkspaceId is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Study name is required.", nameof(request));

        // An unknown workspace id throws InvalidOperationException. The study's WorkspaceId is
        // taken from the loaded workspace.
        var workspace = await _workspaces.GetAsync(request.WorkspaceId, ct)
                        ?? throw new InvalidOperationException($"Workspace {request.WorkspaceId} not found.");

        // Null lists become empty arrays, so those keys always serialize as JSON arrays. Scalar
        // entries such as overlay_name can still serialize as null.
        var metadataDict = new Dictionary<string, object?>
        {
            ["data_kind"] = request.DataKind.ToString(),
            ["target_layers"] = request.TargetLayers ?? Array.Empty<string>(),
            ["overlay_layers"] = request.OverlayLayers ?? Array.Empty<string>(),
            ["selector_layers"] = request.SelectorLayers ?? Array.Empty<string>(),
            ["selector_with_data_layers"] = request.SelectorWithDataLayers ?? Array.Empty<string>(),
            ["spatial_marker_layers"] = request.SpatialMarkerLayers ?? Array.Empty<string>(),
            ["overlay_name"] = request.OverlayName,
            ["simplify_polygons"] = request.SimplifyPolygons,
            ["display_borders"] = request.DisplayBorders,
            ["selected_feature_count"] = request.SelectedFeatureCount,
            ["selected_feature_ids"] = request.SelectedFeatureIds ?? Array.Empty<int>(),
            ["raster_carry_forward"] = request.RasterCarryForward ?? Array.Empty<RasterCarryForwardSpec>(),
            ["raster_alignment"] = request.RasterAlignment,
        };

        if (!string.IsNullOrEmpty(request.Metadata))
        {
            try
            {
                using var doc = JsonDocument.Parse(request.Metadata);
                // Clone lets the element outlive the JsonDocument, which is disposed when the
                // using block ends. For example, the input {"a":1} is stored as a nested object.
                metadataDict["custom"] = doc.RootElement.Clone();
            }
            catch
            {
                // Any parse exception lands here, so text such as "not json" is kept verbatim
                // under a different key instead of failing creation.
                metadataDict["custom_raw"] = request.Metadata;
            }
        }

        var study = new Study
        {
            WorkspaceId = workspace.WorkspaceId,
            Name = request.Name.Trim(),
            Comments = request.Description,
            OutputLayerName = request.OutputLayerName,
            ReferenceLayerName = request.ReferenceLayerName,
            Metadata = string.IsNullOrWhiteSpace(request.DescriptionHtml)
                ? JsonSerializer.Serialize(metadataDict)
                : CommentFormats.WithDescription(
                    JsonSerializer.Serialize(metadataDict),
                    request.Description ?? string.Empty,
                    request.DescriptionHtml),
        };

        return await _studies.CreateAsync(study, ct);
    }
}
