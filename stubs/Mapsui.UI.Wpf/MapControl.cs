// Stand-in for Mapsui.UI.Wpf.MapControl: a plain WPF element that holds a Map (its layers, features and view
// extent) and keeps the map's viewport at the control's size. It draws no map content.
using System.Windows;
using System.Windows.Media;

namespace Mapsui.UI.Wpf;

public class MapControl : FrameworkElement
{
    private Map _map = new();

    public Map Map
    {
        get => _map;
        set
        {
            _map = value ?? new Map();
            _map.Navigator.SetSize(ActualWidth, ActualHeight);
            RefreshGraphics();
        }
    }

    public void RefreshGraphics() => InvalidateVisual();

    /// <summary>Only a transparent surface, so the control takes mouse input.</summary>
    protected override void OnRender(DrawingContext dc) => dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        _map.Navigator.SetSize(sizeInfo.NewSize.Width, sizeInfo.NewSize.Height);
    }
}
