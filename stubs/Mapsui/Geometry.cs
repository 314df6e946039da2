// Stand-in for Mapsui (MRect, MPoint, MRaster): world-coordinate rectangles and points.
namespace Mapsui;

/// <summary>
/// X and Y are read-only here; Mapsui's MPoint lets them be set.
/// </summary>
public class MPoint(double x, double y)
{
    public double X { get; } = x;
    public double Y { get; } = y;
}

public class MRect(double minX, double minY, double maxX, double maxY)
{
    public double MinX { get; } = Math.Min(minX, maxX);
    public double MinY { get; } = Math.Min(minY, maxY);
    public double MaxX { get; } = Math.Max(minX, maxX);
    public double MaxY { get; } = Math.Max(minY, maxY);
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    public MRect Grow(double amount) => new(MinX - amount, MinY - amount, MaxX + amount, MaxY + amount);

    public MRect Join(MRect other) =>
        new(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY), Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
}

/// <summary>An image (encoded bytes) placed on a world extent.</summary>
public class MRaster(byte[] data, MRect extent) : MRect(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY)
{
    public byte[] Data { get; } = data;
}
