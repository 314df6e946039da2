/*
 * Immutable raster alignment options, defaulting to nearest resampling and snap-raster extents.
 */
namespace Emds.Core.Domain;

public sealed record RasterAlignmentSpec(string? SnapToLayer = null, string Resampling = "NEAREST", string ExtentMode = "Snap raster", string? CellSize = null);
