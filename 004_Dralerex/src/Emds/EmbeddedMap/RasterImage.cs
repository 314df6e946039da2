/*
 * Holds rendered PNG bytes with their bounding box, pixel dimensions and CRS.
 */
namespace Emds.EmbeddedMap;

public sealed record RasterImage(
    byte[] PngBytes,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    bool BoundsAreWgs84,
    int Width,
    int Height,
    string Crs
);
