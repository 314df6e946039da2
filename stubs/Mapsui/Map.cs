// Stand-in for Mapsui (Map, Navigator, Viewport): the map's layers, widgets and view state (center, resolution,
// screen size); zooming changes the view state only.
using System.Collections.Concurrent;
using Mapsui.Layers;
using Mapsui.Widgets;
using Mapsui.Widgets.InfoWidgets;

namespace Mapsui;

public class Map
{
    public LayerCollection Layers { get; } = new();
    public Navigator Navigator { get; } = new();
    public ConcurrentQueue<IWidget> Widgets { get; } = new([new LoggingWidget(), new PerformanceWidget()]);
}


public class Viewport
{
    public double CenterX { get; internal set; }
    public double CenterY { get; internal set; }
    /// <summary>World units per screen pixel.</summary>
    public double Resolution { get; internal set; } = 1;
    public double Width { get; internal set; }
    public double Height { get; internal set; }

    /// <summary>
    /// No rotation is applied here, unlike Mapsui's viewport.
    /// </summary>
    public MPoint ScreenToWorld(double x, double y) =>
        new(CenterX + (x - Width / 2) * Resolution, CenterY - (y - Height / 2) * Resolution);
}

public class Navigator
{
    public Viewport Viewport { get; } = new();

    public void SetSize(double width, double height)
    {
        Viewport.Width = width;
        Viewport.Height = height;
    }

    /// <summary>
    /// The duration argument is ignored here and the view jumps at once, whereas Mapsui animates
    /// when it is positive.
    /// </summary>
    public void ZoomToBox(MRect box, long duration = -1)
    {
        Viewport.CenterX = (box.MinX + box.MaxX) / 2;
        Viewport.CenterY = (box.MinY + box.MaxY) / 2;
        double w = Math.Max(Viewport.Width, 1), h = Math.Max(Viewport.Height, 1);
        double rx = box.Width / w, ry = box.Height / h;
        double res = Math.Max(rx, ry);
        if (res > 0) { Viewport.Resolution = res; }
    }

    public void ZoomIn(long duration = -1) => Viewport.Resolution /= 2;
    public void ZoomOut(long duration = -1) => Viewport.Resolution *= 2;
}
