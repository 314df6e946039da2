/*
 * Holds rendered PNG bytes with pixel size, bounding box, CRS, and whether the bounds are WGS84.
 */
namespace Dralerex.EmbeddedMap;

public sealed record RasterImage(
    byte[] PngBytes,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    bool BoundsAreWgs84,
    int Width,
    int Height,
    string Crs);
