// Stand-in for Telerik UI for WPF diagrams: RadDiagram (a selector of shapes and connections on a canvas, with
// zoom, fit and a top-down tree layout), RadDiagramShape (a geometry-filled content control) and
// RadDiagramConnection (an arrow from the bottom of one shape to the top of another).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Diagrams.Core;

namespace Telerik.Windows.Diagrams.Core
{
    public enum CapType { None, Arrow1Filled }

    public enum LayoutType { Tree }

    public enum TreeLayoutType { TreeDown }

    public class TreeLayoutSettings
    {
        public TreeLayoutType TreeLayoutType { get; set; }
        public double HorizontalSeparation { get; set; } = 20;
        public double VerticalSeparation { get; set; } = 40;
        public IList<object> Roots { get; } = new List<object>();
    }
}

namespace Telerik.Windows.Controls.Diagrams
{
    // Holds no member the project calls; 002 imports the namespace.
    internal static class NamespaceAnchor { }
}

namespace Telerik.Windows.Controls
{
    public class RadDiagramItem : ContentControl
    {
        private Point _position;

        /// <summary>Top-left corner on the diagram canvas.</summary>
        public Point Position
        {
            get => _position;
            set
            {
                _position = value;
                Canvas.SetLeft(this, value.X);
                Canvas.SetTop(this, value.Y);
            }
        }

        public Brush? Stroke { get; set; } = Brushes.Black;
        public DoubleCollection? StrokeDashArray { get; set; }
        public double StrokeThickness { get; set; } = 1;

        protected Pen StrokePen() => new(Stroke, StrokeThickness) { DashStyle = new DashStyle(StrokeDashArray ?? [], 0) };
    }

    public class RadDiagramShapeBase : RadDiagramItem
    {
        public Geometry? Geometry { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            if (Geometry is null || Geometry.Bounds.IsEmpty) return;
            var b = Geometry.Bounds;
            var shape = Geometry.Clone();
            shape.Transform = new MatrixTransform(ActualWidth / b.Width, 0, 0, ActualHeight / b.Height,
                -b.X * ActualWidth / b.Width, -b.Y * ActualHeight / b.Height);
            dc.DrawGeometry(Background, StrokePen(), shape);
        }
    }

    public class RadDiagramShape : RadDiagramShapeBase
    {
        public RadDiagramShape()
        {
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
        }
    }

    public class RadDiagramConnection : RadDiagramItem
    {
        public RadDiagramShape? Source { get; set; }
        public RadDiagramShape? Target { get; set; }
        public CapType TargetCapType { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            // The line always runs from the bottom centre of Source to the top centre of Target
            // and is redrawn only when this element renders, which is why Layout invalidates every
            // connection after it moves the shapes. RadDiagram instead attaches connections to
            // shape connectors.
            if (Source is null || Target is null) return;
            var from = new Point(Source.Position.X + Source.ActualWidth / 2, Source.Position.Y + Source.ActualHeight);
            var to = new Point(Target.Position.X + Target.ActualWidth / 2, Target.Position.Y);
            dc.DrawLine(StrokePen(), from, to);
            if (TargetCapType != CapType.Arrow1Filled || from == to) return;
            var back = from - to;
            back.Normalize();
            var side = new Vector(-back.Y, back.X) * 4;
            var arrow = new StreamGeometry();
            using (var g = arrow.Open())
            {
                g.BeginFigure(to, true, true);
                g.PolyLineTo([to + back * 10 + side, to + back * 10 - side], true, false);
            }
            dc.DrawGeometry(Stroke, null, arrow);
        }
    }

    public class RadDiagram : MultiSelector
    {
        private static readonly DependencyProperty ViewTransformProperty = DependencyProperty.Register(
            "ViewTransform", typeof(Transform), typeof(RadDiagram));

        private readonly MatrixTransform _view = new();
        private Vector _offset;

        public RadDiagram()
        {
            ClipToBounds = true;
            SetValue(ViewTransformProperty, _view);
            var canvas = new FrameworkElementFactory(typeof(Canvas));
            canvas.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            canvas.SetBinding(UIElement.RenderTransformProperty, new Binding
            {
                Path = new PropertyPath(ViewTransformProperty),
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(RadDiagram), 1),
            });
            ItemsPanel = new ItemsPanelTemplate(canvas);
        }

        private double _zoom = 1;

        public double Zoom
        {
            get => _zoom;
            set
            {
                _zoom = value;
                _view.Matrix = new Matrix(value, 0, 0, value, _offset.X, _offset.Y);
            }
        }

        /// <summary>
        /// useUndoRedo is ignored here and in AddConnection, so nothing added can be undone, unlike
        /// RadDiagram, which keeps an undo and redo history.
        /// </summary>
        public RadDiagramShape AddShape(object shape, Point? position = null, bool? useUndoRedo = null)
        {
            var s = (RadDiagramShape)shape;
            if (position is { } p) s.Position = p;
            Items.Add(s);
            return s;
        }

        public RadDiagramConnection AddConnection(object connection, bool? useUndoRedo = null)
        {
            var c = (RadDiagramConnection)connection;
            Items.Add(c);
            return c;
        }

        /// <summary>Lays the shapes out as trees growing down from the roots (shapes without an incoming
        /// connection when the settings name none): leaves side by side, each parent centred over its
        /// children.</summary>
        public void Layout(LayoutType type = LayoutType.Tree, object? settings = null)
        {
            UpdateLayout();
            var shapes = Items.OfType<RadDiagramShape>().ToList();
            var links = Items.OfType<RadDiagramConnection>().ToList();
            // The type argument and the settings' TreeLayoutType are ignored, so every call gives
            // the same top-down tree. RadDiagram also offers other layouts, such as Sugiyama.
            var tree = settings as TreeLayoutSettings ?? new TreeLayoutSettings();
            var roots = tree.Roots.OfType<RadDiagramShape>().ToList();
            if (roots.Count == 0) roots = shapes.Where(s => !links.Any(c => c.Target == s)).ToList();
            double rowHeight = shapes.Select(SizeOf).Select(s => s.Height).DefaultIfEmpty(0).Max() + tree.VerticalSeparation;
            double nextX = 0;
            var placed = new HashSet<RadDiagramShape>();

            double Place(RadDiagramShape shape, int depth)
            {
                placed.Add(shape);
                double width = SizeOf(shape).Width;
                var centres = new List<double>();
                foreach (var child in links.Where(c => c.Source == shape).Select(c => c.Target))
                {
                    if (child is not null && !placed.Contains(child)) centres.Add(Place(child, depth + 1));
                }
                double centre = centres.Count > 0 ? (centres[0] + centres[^1]) / 2 : nextX + width / 2;
                nextX = Math.Max(nextX, centre + width / 2 + tree.HorizontalSeparation);
                shape.Position = new Point(centre - width / 2, depth * rowHeight);
                return centre;
            }

            foreach (var root in roots.Concat(shapes).Where(s => !placed.Contains(s)).ToList())
            {
                if (!placed.Contains(root)) Place(root, 0);
            }
            links.ForEach(c => c.InvalidateVisual());
        }

        public void AutoFit() => AutoFit(new Thickness(0), false);

        /// <summary>Zooms and pans so that every shape fits inside the padded view.</summary>
        public void AutoFit(Thickness padding, bool useAnimation = false)
        {
            // useAnimation is ignored, so the view jumps straight to the new zoom and offset.
            var shapes = Items.OfType<RadDiagramShape>().ToList();
            double width = ActualWidth - padding.Left - padding.Right, height = ActualHeight - padding.Top - padding.Bottom;
            if (shapes.Count == 0 || width <= 0 || height <= 0) return;
            var bounds = shapes.Select(s => new Rect(s.Position, SizeOf(s))).Aggregate(Rect.Union);
            double zoom = Math.Min(width / Math.Max(bounds.Width, 1), height / Math.Max(bounds.Height, 1));
            _offset = new Vector(padding.Left + (width - bounds.Width * zoom) / 2 - bounds.X * zoom,
                padding.Top + (height - bounds.Height * zoom) / 2 - bounds.Y * zoom);
            Zoom = zoom;
        }

        /// <summary>A left click selects the shape under the pointer, or clears the selection.</summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Shapes cannot be dragged here, and a click on a connection clears the selection,
            // whereas RadDiagram lets users move shapes and select connections.
            base.OnMouseLeftButtonDown(e);
            DependencyObject? d = e.OriginalSource as DependencyObject;
            while (d is not null && d is not RadDiagramShape)
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            SelectedItem = d;
        }

        private static Size SizeOf(FrameworkElement e) => new(
            double.IsNaN(e.Width) ? e.ActualWidth : e.Width, double.IsNaN(e.Height) ? e.ActualHeight : e.Height);
    }
}
