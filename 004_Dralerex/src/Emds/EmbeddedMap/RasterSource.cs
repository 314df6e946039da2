namespace Emds.EmbeddedMap;

/// <summary>
/// A local raster source.
/// </summary>
/// <param name="Path">Local file path of the raster.</param>
/// <param name="DatasetName">
/// Selects which dataset of the source to render. Null = default.
/// </param>
public sealed record RasterSource(
    string Path,
    string? DatasetName = null
);
