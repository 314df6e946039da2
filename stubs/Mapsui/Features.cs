// Stand-in for Mapsui features (IFeature, BaseFeature, RasterFeature, Nts.GeometryFeature): an attribute bag,
// a style list and an extent.
using Mapsui.Styles;

namespace Mapsui
{
    public interface IFeature
    {
        object? this[string key] { get; set; }
        IEnumerable<string> Fields { get; }
        ICollection<IStyle> Styles { get; }
        MRect? Extent { get; }
    }

    /// <summary>
    /// Unlike Mapsui's BaseFeature, this one assigns no Id.
    /// </summary>
    public abstract class BaseFeature : IFeature
    {
        private readonly Dictionary<string, object?> _fields = new();

        public object? this[string key]
        {
            get => _fields.TryGetValue(key, out var v) ? v : null;
            set => _fields[key] = value;
        }

        public IEnumerable<string> Fields => _fields.Keys;
        public ICollection<IStyle> Styles { get; } = new List<IStyle>();
        public abstract MRect? Extent { get; }
    }
}

namespace Mapsui.Layers
{
    public class RasterFeature(MRaster raster) : BaseFeature
    {
        public MRaster Raster { get; } = raster;
        public override MRect? Extent => Raster;
    }
}

namespace Mapsui.Nts
{
    using NetTopologySuite.Geometries;

    public class GeometryFeature(Geometry geometry) : BaseFeature
    {
        public Geometry? Geometry { get; set; } = geometry;

        public override MRect? Extent => Geometry is null || Geometry.IsEmpty ? null
            : new MRect(Geometry.EnvelopeInternal.MinX, Geometry.EnvelopeInternal.MinY,
                Geometry.EnvelopeInternal.MaxX, Geometry.EnvelopeInternal.MaxY);
    }
}
