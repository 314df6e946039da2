/*
 * Identifies a raster by path, with an optional dataset name that defaults to null.
 */
namespace Dralerex.EmbeddedMap;

public sealed record RasterSource(string Path, string? DatasetName = null);
