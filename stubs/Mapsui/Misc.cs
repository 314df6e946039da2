// Stand-in for Mapsui (Projections, Rendering, Widgets, Extensions): the spherical Web Mercator projection,
// the render format choice and the diagnostic widgets' on/off switches.
namespace Mapsui.Projections
{
    public static class SphericalMercator
    {
        private const double Radius = 6378137;

        public static (double x, double y) FromLonLat(double lon, double lat) =>
            (Radius * lon * Math.PI / 180, Radius * Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)));
    }
}

namespace Mapsui.Rendering
{
    public enum RenderFormat { Png }

    /// <summary>A map renderer; the stand-in has none.</summary>
    public interface IRenderer { }
}

namespace Mapsui.Widgets
{
    public enum ActiveMode { OnlyInDebugMode }

    public interface IWidget
    {
        bool Enabled { get; set; }
    }
}

namespace Mapsui.Widgets.InfoWidgets
{
    public class LoggingWidget : IWidget
    {
        public static ActiveMode ShowLoggingInMap { get; set; } = ActiveMode.OnlyInDebugMode;
        public bool Enabled { get; set; } = true;
    }

    public class PerformanceWidget : IWidget
    {
        public bool Enabled { get; set; } = true;
    }
}

namespace Mapsui.Extensions
{
    // Holds no member the project calls; MapsuiFeatureMap imports the namespace.
    internal static class NamespaceAnchor { }
}
