namespace Emds.Core.Domain;

/// <summary>
/// Typed parameters for aligning raster layers: snap target, resampling
/// method, extent mode, and cell size.
/// </summary>
public sealed record RasterAlignmentSpec(
    string? SnapToLayer = null,
    string? Resampling = "NEAREST",
    string? ExtentMode = "Snap raster",
    string? CellSize = null);

/// <summary>
/// Typed parameters for carrying a raster layer's bands and value attribute
/// table columns forward.
/// </summary>
public sealed record RasterCarryForwardSpec(
    string LayerName,
    IReadOnlyList<int> Bands,
    IReadOnlyList<string> RatColumns,
    bool CarryAllRatColumns = true);
