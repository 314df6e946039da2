// Stand-in for Telerik UI for WPF charts: RadCartesianChart with its axes and series. A plain stand-in: it keeps
// the axes, the series and their items and draws nothing.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Telerik.Windows.Controls.ChartView;

namespace Telerik.Windows.Controls.ChartView
{
    public abstract class CartesianAxis { }

    public class CategoricalAxis : CartesianAxis { }

    public class LinearAxis : CartesianAxis { }

    public abstract class ChartSeries : FrameworkElement
    {
        public IEnumerable? ItemsSource { get; set; }
    }

    public class BarSeries : ChartSeries
    {
        /// <summary>Item property that names each bar's category.</summary>
        public string? CategoryBinding { get; set; }
        /// <summary>Item property that gives each bar's value.</summary>
        public string? ValueBinding { get; set; }
    }

    public class ScatterPointSeries : ChartSeries { }

    public class ScatterLineSeries : ScatterPointSeries { }
}

namespace Telerik.Windows.Controls
{
    [ContentProperty(nameof(Series))]
    public class RadCartesianChart : Control
    {
        public CartesianAxis? HorizontalAxis { get; set; }
        public CartesianAxis? VerticalAxis { get; set; }
        public Collection<ChartSeries> Series { get; } = new();
    }
}
