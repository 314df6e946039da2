namespace Emds.EmbeddedMap;

/// <summary>Minimal, self-owned shape-family discriminator.</summary>
public enum EmdsFeatureType
{
    /// <summary>
    /// Members take implicit values from zero; reordering them changes their numbers.
    /// </summary>
    Point,
    Line,
    Polygon,
    MultiPoint,
}
