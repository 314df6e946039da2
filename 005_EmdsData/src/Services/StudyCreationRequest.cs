using Emds.Core.Domain;
namespace Emds.Data.Services
{
    /// <summary>
    /// The service trims Name, stores a blank Description as null and ignores a blank
    /// DescriptionHtml. Notes are the user's plain-text notes, kept in Metadata (comments) like the
    /// description pair; blank Notes leave the description's plain text there.
    /// </summary>
    public sealed record AnalysisCreationRequest(
        Guid StudyId,
        string Name,
        string? Description = null,
        string? Metadata = null,
        string? DescriptionHtml = null,
        string? Notes = null);

    /// <summary>
    /// Analyses can be created in the resulting study only once its OutputLayerName is not blank.
    /// </summary>
    public sealed record StudyCreationRequest(
        Guid WorkspaceId,
        string Name,
        string Description,
        string OutputLayerName,
        string ReferenceLayerName,
        LayerDataKind DataKind = LayerDataKind.Unknown,
        IReadOnlyList<string>? TargetLayers = null,
        IReadOnlyList<string>? OverlayLayers = null,
        IReadOnlyList<string>? SelectorLayers = null,
        IReadOnlyList<string>? SelectorWithDataLayers = null,
        IReadOnlyList<string>? SpatialMarkerLayers = null,
        string? OverlayName = null,
        bool SimplifyPolygons = false,
        bool DisplayBorders = false,
        int SelectedFeatureCount = 0,
        IReadOnlyList<int>? SelectedFeatureIds = null,
        IReadOnlyList<RasterCarryForwardSpec>? RasterCarryForward = null,
        RasterAlignmentSpec? RasterAlignment = null,
        string? Metadata = null,
        string? DescriptionHtml = null);
}
