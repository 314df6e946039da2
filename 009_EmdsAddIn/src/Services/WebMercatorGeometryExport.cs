using ArcGIS.Core.Geometry;

namespace Emds.AddIn.Services;

/// <summary>Projects exported geometry to Web Mercator, the frame of the embedded map's WKT.</summary>
internal static class WebMercatorGeometryExport
{
    /// <summary>The transformation from <paramref name="source"/> to Web Mercator; null when the source frame is unknown or can't be transformed.</summary>
    public static ProjectionTransformation? TransformationToWebMercator(SpatialReference? source)
    {
        if (source is null) return null;
        try { return ProjectionTransformation.Create(source, SpatialReferences.WebMercator); }
        catch (Exception) { return null; }
    }

    /// <summary>The geometry in Web Mercator; null when its projection does not resolve.</summary>
    public static Geometry? ProjectToWebMercator(Geometry geometry, ProjectionTransformation transformation)
    {
        try { return GeometryEngine.Instance.ProjectEx(geometry, transformation); }
        catch (Exception) { return null; }
    }
}
