/*
 * Validates a study request, checks that the workspace exists, and saves a new Study whose
 * Metadata column holds a JSON object of the remaining request options. Array options that are
 * null are written as empty arrays, so readers see [] rather than null for those keys; scalar
 * options are stored as given. Caller-supplied Metadata is nested under one of two keys, depending
 * on whether it parses as JSON.
 */
namespace Emds.Data.Services; 
 
using System.Collections.Generic;
using System.Threading.Tasks;
 
public sealed class StudyCreationService : IStudyCreationService
{
    private readonly Emds.Data.Repositories.IStudyRepository _studies;
    private readonly Emds.Data.Repositories.IWorkspaceRepository _workspaces;
 
    public StudyCreationService(
        Emds.Data.Repositories.IStudyRepository studies,
        Emds.Data.Repositories.IWorkspaceRepository workspaces)
    {
        _studies = studies;
        _workspaces = workspaces;
    }
 
    public async Task<Emds.Core.Domain.Study> CreateAsync(
        StudyCreationRequest request,
        CancellationToken ct = default)
    {
        // Both checks run before any repository call, so bad input never reaches storage.
        if (request.WorkspaceId == Guid.Empty)
            throw new ArgumentException("WorkspaceId is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Study name is required.", nameof(request));
 
        // Confirm workspace exists before we touch it.
        var workspace = await _workspaces.GetAsync(request.WorkspaceId, ct)
            ?? throw new InvalidOperationException(
                $"Workspace {request.WorkspaceId} not found.");
 
        // Bundle the rest of the wizard's choices into Metadata as a JSON
        // bag so we don't need a schema change for v0.
        var metaBag = new Dictionary<string, object?>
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
            ["raster_carry_forward"] = request.RasterCarryForward ?? Array.Empty<Emds.Core.Domain.RasterCarryForwardSpec>(),
            ["raster_alignment"] = request.RasterAlignment,
        };
 
        // If the caller passed their own JSON metadata, fold it in.
        if (!string.IsNullOrEmpty(request.Metadata))
        {
            // Valid JSON is stored under "custom" as structured content, e.g. {"a":1} becomes
            // "custom":{"a":1}; text that fails to parse, such as abc, is kept as the string
            // "custom_raw":"abc". Any exception from parsing takes the fallback.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(request.Metadata);
                // Clone copies the element out of the document, which is disposed at the end of
                // this block and would otherwise leave RootElement unusable before serialization.
                metaBag["custom"] = doc.RootElement.Clone();
            }
            catch
            {
                metaBag["custom_raw"] = request.Metadata;
            }
        }
 
        // WorkspaceId comes from the loaded workspace; the name is trimmed, while the description
        // and layer names are stored as given.
        var study = new Emds.Core.Domain.Study
        {
            WorkspaceId = workspace.WorkspaceId,
            Name = request.Name.Trim(),
            Comments = request.Description,
            OutputLayerName = request.OutputLayerName,
            ReferenceLayerName = request.ReferenceLayerName,
            Metadata = System.Text.Json.JsonSerializer.Serialize(metaBag),
        };
 
        return await _studies.CreateAsync(study, ct);
    }
}
