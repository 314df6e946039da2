/*
 * Lists the four geometry kinds a feature can take.
 */
namespace Dralerex.EmbeddedMap;

public enum DralerexFeatureType
{
    Point,
    Line,
    Polygon,
    MultiPoint
}
