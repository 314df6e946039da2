// Stand-in for ArcGIS Pro (the host program, which can't be had here): ArcGIS.Core.Geometry as plain
// coordinate holders. There is no geometry engine of its own: GeometryEngine.Project transforms WGS84 <-> Web
// Mercator by the spherical formulas and any other pair of references through GDAL's osr, and ExportToWKT
// writes the held coordinates as OGC WKT.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ArcGIS.Core.Geometry
{
    public enum GeometryType { Unknown, Point, Multipoint, Polyline, Polygon, Envelope }

    [Flags]
    public enum WktExportFlags { WktExportDefaults = 0 }

    /// <summary>A spatial reference held by its WKID and/or WKT; two are equal when their WKIDs (or, without WKIDs, their WKTs) match.</summary>
    public sealed partial class SpatialReference : IEquatable<SpatialReference>
    {
        internal SpatialReference(int wkid, string wkt)
        {
            Wkid = wkid;
            Wkt = wkt ?? "";
        }

        public int Wkid { get; }
        public string Wkt { get; }

        public bool Equals(SpatialReference other) =>
            other is not null && (Wkid > 0 || other.Wkid > 0 ? Wkid == other.Wkid : string.Equals(Wkt, other.Wkt, StringComparison.Ordinal));

        public override bool Equals(object obj) => obj is SpatialReference other && Equals(other);
        public override int GetHashCode() => Wkid > 0 ? Wkid : Wkt.GetHashCode(StringComparison.Ordinal);
        public override string ToString() => Wkid > 0 ? "EPSG:" + Wkid : Wkt;

        [GeneratedRegex("AUTHORITY\\[\"EPSG\",\\s*\"?(\\d+)\"?\\]\\]\\s*$")]
        private static partial Regex OuterAuthority();

        internal static int WkidOf(string wkt) =>
            wkt is not null && OuterAuthority().Match(wkt) is { Success: true } m ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    public static class SpatialReferenceBuilder
    {
        internal const string Wgs84Wkt = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433],AUTHORITY[\"EPSG\",4326]]";
        internal const string WebMercatorWkt = "PROJCS[\"WGS_1984_Web_Mercator_Auxiliary_Sphere\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Mercator_Auxiliary_Sphere\"],PARAMETER[\"False_Easting\",0.0],PARAMETER[\"False_Northing\",0.0],PARAMETER[\"Central_Meridian\",0.0],PARAMETER[\"Standard_Parallel_1\",0.0],PARAMETER[\"Auxiliary_Sphere_Type\",0.0],UNIT[\"Meter\",1.0],AUTHORITY[\"EPSG\",3857]]";

        /// <summary>4326 and 3857 (and its alias 102100) carry a WKT; any other WKID is held with an empty WKT.</summary>
        public static SpatialReference CreateSpatialReference(int wkid) => wkid switch
        {
            4326 => new SpatialReference(4326, Wgs84Wkt),
            3857 or 102100 => new SpatialReference(3857, WebMercatorWkt),
            _ => new SpatialReference(wkid, ""),
        };

        /// <summary>Holds the WKT; the WKID is read from its outermost AUTHORITY["EPSG",n], if any.</summary>
        public static SpatialReference CreateSpatialReference(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt)) throw new ArgumentException("A WKT is required.", nameof(wkt));
            return new SpatialReference(SpatialReference.WkidOf(wkt), wkt);
        }
    }

    public static class SpatialReferences
    {
        public static SpatialReference WGS84 { get; } = SpatialReferenceBuilder.CreateSpatialReference(4326);
        public static SpatialReference WebMercator { get; } = SpatialReferenceBuilder.CreateSpatialReference(3857);
    }

    public abstract class Geometry
    {
        private protected Geometry(SpatialReference spatialReference) => SpatialReference = spatialReference;

        public SpatialReference SpatialReference { get; }
        public abstract GeometryType GeometryType { get; }
        public abstract bool IsEmpty { get; }

        /// <summary>The smallest envelope holding all coordinates (null when empty).</summary>
        public abstract Envelope Extent { get; }

        /// <summary>The same shape with each vertex (an envelope: each corner) replaced by <paramref name="map"/>'s, in the reference given.</summary>
        internal abstract Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference spatialReference);
        internal abstract void WriteWkt(StringBuilder sb);

        public override string ToString() => GeometryEngine.Instance.ExportToWKT(WktExportFlags.WktExportDefaults, this);

        internal static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        internal static Envelope ExtentOf(IEnumerable<MapPoint> points, SpatialReference sr)
        {
            var list = points as IReadOnlyCollection<MapPoint> ?? points.ToList();
            return list.Count == 0 ? null : new Envelope(list.Min(p => p.X), list.Min(p => p.Y), list.Max(p => p.X), list.Max(p => p.Y), sr);
        }
    }

    public sealed class MapPoint : Geometry
    {
        internal MapPoint(double x, double y, SpatialReference sr) : base(sr) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }
        public override GeometryType GeometryType => GeometryType.Point;
        public override bool IsEmpty => double.IsNaN(X) || double.IsNaN(Y);
        public override Envelope Extent => IsEmpty ? null : new Envelope(X, Y, X, Y, SpatialReference);
        internal override Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference sr)
        {
            var p = map(this);
            return new MapPoint(p.X, p.Y, sr);
        }
        internal override void WriteWkt(StringBuilder sb) => sb.Append(IsEmpty ? "POINT EMPTY" : $"POINT ({Num(X)} {Num(Y)})");
    }

    /// <summary>Paths (Polyline) or rings (Polygon), each a list of vertices.</summary>
    public abstract class Multipart : Geometry
    {
        private protected Multipart(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference sr) : base(sr) =>
            Parts = parts.Select(p => (IReadOnlyList<MapPoint>)p.ToList()).Where(p => p.Count > 0).ToList();

        public IReadOnlyList<IReadOnlyList<MapPoint>> Parts { get; }
        public IReadOnlyList<MapPoint> Points => Parts.SelectMany(p => p).ToList();
        public override bool IsEmpty => Parts.Count == 0;
        public override Envelope Extent => Geometry.ExtentOf(Points, SpatialReference);

        private protected static string Coords(IEnumerable<MapPoint> points) => string.Join(", ", points.Select(p => $"{Num(p.X)} {Num(p.Y)}"));
    }

    public sealed class Polyline : Multipart
    {
        internal Polyline(IEnumerable<IEnumerable<MapPoint>> paths, SpatialReference sr) : base(paths, sr) { }
        public override GeometryType GeometryType => GeometryType.Polyline;
        internal override Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference sr) => new Polyline(Parts.Select(p => p.Select(map)), sr);
        internal override void WriteWkt(StringBuilder sb) => sb.Append(
            IsEmpty ? "LINESTRING EMPTY"
            : Parts.Count == 1 ? $"LINESTRING ({Coords(Parts[0])})"
            : "MULTILINESTRING (" + string.Join(", ", Parts.Select(p => $"({Coords(p)})")) + ")");
    }

    /// <summary>Each ring is written closed; all rings are written as one polygon (no ring orientation analysis).</summary>
    public sealed class Polygon : Multipart
    {
        internal Polygon(IEnumerable<IEnumerable<MapPoint>> rings, SpatialReference sr) : base(rings, sr) { }
        public override GeometryType GeometryType => GeometryType.Polygon;
        internal override Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference sr) => new Polygon(Parts.Select(p => p.Select(map)), sr);
        internal override void WriteWkt(StringBuilder sb) => sb.Append(IsEmpty ? "POLYGON EMPTY"
            : "POLYGON (" + string.Join(", ", Parts.Select(r => $"({Coords(Closed(r))})")) + ")");

        internal static IEnumerable<MapPoint> Closed(IReadOnlyList<MapPoint> ring) =>
            ring[0].X == ring[^1].X && ring[0].Y == ring[^1].Y ? ring : ring.Append(ring[0]);
    }

    public sealed class Envelope : Geometry
    {
        internal Envelope(double xMin, double yMin, double xMax, double yMax, SpatialReference sr) : base(sr)
        {
            XMin = Math.Min(xMin, xMax); XMax = Math.Max(xMin, xMax);
            YMin = Math.Min(yMin, yMax); YMax = Math.Max(yMin, yMax);
        }

        public double XMin { get; }
        public double YMin { get; }
        public double XMax { get; }
        public double YMax { get; }
        public double Width => XMax - XMin;
        public double Height => YMax - YMin;
        public override GeometryType GeometryType => GeometryType.Envelope;
        public override bool IsEmpty => double.IsNaN(XMin) || double.IsNaN(YMin);
        public override Envelope Extent => this;
        /// <summary>The envelope of the four mapped corners.</summary>
        internal override Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference sr) => ExtentOf(
            new[] { (XMin, YMin), (XMax, YMin), (XMax, YMax), (XMin, YMax) }.Select(c => map(new MapPoint(c.Item1, c.Item2, SpatialReference))).ToList(), sr);

        public Envelope Union(Envelope other) => other is null ? this
            : new Envelope(Math.Min(XMin, other.XMin), Math.Min(YMin, other.YMin), Math.Max(XMax, other.XMax), Math.Max(YMax, other.YMax), SpatialReference);

        internal override void WriteWkt(StringBuilder sb) => sb.Append(IsEmpty ? "POLYGON EMPTY"
            : $"POLYGON (({Num(XMin)} {Num(YMin)}, {Num(XMax)} {Num(YMin)}, {Num(XMax)} {Num(YMax)}, {Num(XMin)} {Num(YMax)}, {Num(XMin)} {Num(YMin)}))");
    }

    public static class EnvelopeBuilderEx
    {
        public static Envelope CreateEnvelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference = null) =>
            new(xMin, yMin, xMax, yMax, spatialReference);
    }

    // The builders below are the stand-in's seam for a host or test to make shapes for feature rows.
    public static class MapPointBuilderEx
    {
        public static MapPoint CreateMapPoint(double x, double y, SpatialReference spatialReference = null) => new(x, y, spatialReference);
    }

    public static class PolygonBuilderEx
    {
        public static Polygon CreatePolygon(IEnumerable<MapPoint> ring, SpatialReference spatialReference = null) => new([ring], spatialReference);
        public static Polygon CreatePolygon(IEnumerable<IEnumerable<MapPoint>> rings, SpatialReference spatialReference = null) => new(rings, spatialReference);
    }

    /// <summary>A from/to pair of spatial references that GeometryEngine can project between.</summary>
    public sealed class ProjectionTransformation
    {
        private ProjectionTransformation(SpatialReference input, SpatialReference output) { InputSpatialReference = input; OutputSpatialReference = output; }

        public SpatialReference InputSpatialReference { get; }
        public SpatialReference OutputSpatialReference { get; }

        /// <summary>Throws when the pair can't be projected (a pair that needs osr is asked of GDAL without points).</summary>
        public static ProjectionTransformation Create(SpatialReference inputSpatialReference, SpatialReference outputSpatialReference)
        {
            ArgumentNullException.ThrowIfNull(inputSpatialReference);
            ArgumentNullException.ThrowIfNull(outputSpatialReference);
            if (!inputSpatialReference.Equals(outputSpatialReference) && GeometryEngine.Spherical(inputSpatialReference, outputSpatialReference) is null)
                ArcGIS.Core.Data.Gdal.Project([], inputSpatialReference, outputSpatialReference);
            return new(inputSpatialReference, outputSpatialReference);
        }
    }

    public sealed class GeometryEngine
    {
        private GeometryEngine() { }

        public static GeometryEngine Instance { get; } = new();

        private const double EarthRadius = 6378137;

        /// <summary>
        /// The geometry as it is when the references are equal (or no target is given); between WGS84 and Web Mercator by
        /// the spherical formulas; between other references through GDAL's osr, which throws when it can't.
        /// </summary>
        public Geometry Project(Geometry geometry, SpatialReference outSpatialReference)
        {
            if (geometry is null) return null;
            var from = geometry.SpatialReference;
            if (outSpatialReference is null || Equals(from, outSpatialReference)) return geometry;
            if (from is null) throw new ArgumentException("The geometry has no spatial reference to project from.", nameof(geometry));
            if (Spherical(from, outSpatialReference) is { } spherical) return geometry.Map(spherical, outSpatialReference);
            var points = new List<MapPoint>();
            geometry.Map(p => { points.Add(p); return p; }, from);
            var projected = new Queue<MapPoint>(ArcGIS.Core.Data.Gdal.Project(points, from, outSpatialReference));
            return geometry.Map(_ => projected.Dequeue(), outSpatialReference);
        }

        /// <summary>The spherical formulas from WGS84 to Web Mercator or back; null for another pair.</summary>
        internal static Func<MapPoint, MapPoint> Spherical(SpatialReference from, SpatialReference to) => (from.Wkid, to.Wkid) switch
        {
            (4326, 3857) => p => new MapPoint(EarthRadius * p.X * Math.PI / 180,
                EarthRadius * Math.Log(Math.Tan(Math.PI / 4 + p.Y * Math.PI / 360)), to),
            (3857, 4326) => p => new MapPoint(p.X / EarthRadius * 180 / Math.PI,
                (2 * Math.Atan(Math.Exp(p.Y / EarthRadius)) - Math.PI / 2) * 180 / Math.PI, to),
            _ => null,
        };

        /// <summary>As <see cref="Project"/>, to the transformation's output reference.</summary>
        public Geometry ProjectEx(Geometry geometry, ProjectionTransformation projectionTransformation) =>
            Project(geometry, projectionTransformation?.OutputSpatialReference);

        public string ExportToWKT(WktExportFlags exportFlags, Geometry geometry)
        {
            ArgumentNullException.ThrowIfNull(geometry);
            var sb = new StringBuilder();
            geometry.WriteWkt(sb);
            return sb.ToString();
        }
    }
}
