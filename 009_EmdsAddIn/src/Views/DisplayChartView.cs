using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Emds.AddIn.Views;

/// <summary>
/// A line chart of one series: a title, the y range on the left, the x range below, and the
/// points joined in order. Redrawn when the view is resized.
/// </summary>
public class DisplayChartView : UserControl
{
    /// <summary>
    /// Margin on all four sides for axes and labels. The plot needs more than 80 px each way, or
    /// nothing is drawn.
    /// </summary>
    private const double Pad = 40;
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
    private readonly Canvas _plot = new() { ClipToBounds = true, Background = Brushes.Transparent };
    private IReadOnlyList<(double X, double Y)> _points = [];

    public DisplayChartView()
    {
        var panel = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top);
        panel.Children.Add(_title);
        panel.Children.Add(_plot);
        Content = panel;
        // Drawing depends on the canvas's actual size, which is 0 before layout, so each size
        // change redraws.
        _plot.SizeChanged += (_, _) => Redraw();
    }

    /// <summary>The series shown, in the order given.</summary>
    public IReadOnlyList<(double X, double Y)> Points => _points;

    public string Title => _title.Text;

    /// <summary>Shows the series under the title; non-finite points are left out.</summary>
    public void LoadSeries(IEnumerable<(double X, double Y)> points, string title)
    {
        ArgumentNullException.ThrowIfNull(points);
        // NaN or infinite values would turn the min/max scaling into NaN for every point.
        _points = points.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToList();
        _title.Text = title ?? string.Empty;
        Redraw();
    }

    private void Redraw()
    {
        _plot.Children.Clear();
        double width = _plot.ActualWidth, height = _plot.ActualHeight;
        // When the canvas is too small, not even the no-points message is shown.
        if (width <= 2 * Pad || height <= 2 * Pad) return;
        if (_points.Count == 0)
        {
            _plot.Children.Add(new TextBlock { Text = Properties.Resources.ResourceString("DisplayChartNoPoints"), Margin = new Thickness(Pad) });
            return;
        }

        double minX = _points.Min(p => p.X), maxX = _points.Max(p => p.X);
        double minY = _points.Min(p => p.Y), maxY = _points.Max(p => p.Y);
        // A flat range is widened by one unit so every point still has a place.
        if (maxX == minX) { minX -= 0.5; maxX += 0.5; }
        if (maxY == minY) { minY -= 0.5; maxY += 0.5; }
        double plotWidth = width - 2 * Pad, plotHeight = height - 2 * Pad;
        // Screen y grows downward, so maxY maps to the top edge. For example, a width of 480 gives
        // plotWidth 400, and an x halfway through its range lands at 240.
        Point ToScreen((double X, double Y) p) => new(
            Pad + (p.X - minX) / (maxX - minX) * plotWidth,
            Pad + (maxY - p.Y) / (maxY - minY) * plotHeight);

        var axis = new Polyline { Stroke = Brushes.Gray, StrokeThickness = 1 };
        axis.Points.Add(new Point(Pad, Pad));
        axis.Points.Add(new Point(Pad, Pad + plotHeight));
        axis.Points.Add(new Point(Pad + plotWidth, Pad + plotHeight));
        _plot.Children.Add(axis);

        var line = new Polyline { Stroke = Brushes.SteelBlue, StrokeThickness = 1.5 };
        foreach (var point in _points) line.Points.Add(ToScreen(point));
        _plot.Children.Add(line);
        foreach (var point in _points)
        {
            var at = ToScreen(point);
            var dot = new Ellipse { Width = 4, Height = 4, Fill = Brushes.SteelBlue, ToolTip = $"{Number(point.X)}, {Number(point.Y)}" };
            // Dots are 4 px wide, shifted by 2 to centre them on the point.
            Canvas.SetLeft(dot, at.X - 2);
            Canvas.SetTop(dot, at.Y - 2);
            _plot.Children.Add(dot);
        }

        AddLabel(Number(maxY), 2, Pad - 8);
        AddLabel(Number(minY), 2, Pad + plotHeight - 8);
        AddLabel(Number(minX), Pad, Pad + plotHeight + 4);
        // The max-x label is shifted 24 px left so it stays inside the clipped canvas.
        AddLabel(Number(maxX), Pad + plotWidth - 24, Pad + plotHeight + 4);
    }

    private void AddLabel(string text, double left, double top)
    {
        var label = new TextBlock { Text = text, FontSize = 10, Foreground = Brushes.DimGray };
        Canvas.SetLeft(label, left);
        Canvas.SetTop(label, top);
        _plot.Children.Add(label);
    }

    private static string Number(double value) => value.ToString("G4", CultureInfo.CurrentCulture);
}
