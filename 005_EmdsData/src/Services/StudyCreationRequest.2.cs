/*
 * Carries the inputs for creating a study in a workspace as an immutable record with value
 * equality.
 */
using Emds.Core.Domain;

namespace Emds.Data.Services;

/// <summary>
/// Only the workspace id, name, description and the output and reference layer names are required.
/// The layer lists, feature ids, raster specs, overlay name and metadata default to null;
/// simplification is on and borders are off.
/// </summary>
public sealed record StudyCreationRequest(
    Guid WorkspaceId,
    string Name,
    string Description,
    string OutputLayerName,
    string ReferenceLayerName,
    LayerDataKind DataKind = LayerDataKind.Selectors,
    IReadOnlyList<string>? TargetLayers = null,
    IReadOnlyList<string>? OverlayLayers = null,
    IReadOnlyList<string>? SelectorLayers = null,
    IReadOnlyList<string>? SelectorWithDataLayers = null,
    IReadOnlyList<string>? SpatialMarkerLayers = null,
    string? OverlayName = null,
    bool SimplifyPolygons = true,
    bool DisplayBorders = false,
    int SelectedFeatureCount = 0,
    IReadOnlyList<int>? SelectedFeatureIds = null,
    IReadOnlyList<RasterCarryForwardSpec>? RasterCarryForward = null,
    RasterAlignmentSpec? RasterAlignment = null,
    string? Metadata = null);
