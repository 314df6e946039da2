namespace Emds.EmbeddedMap;

/// <summary>
/// Kinds of geographic features the map view draws, MultiPoint distinct from Point.
/// </summary>
public enum EmdsFeatureType
{
    Point,
    Line,
    Polygon,
    MultiPoint
}
