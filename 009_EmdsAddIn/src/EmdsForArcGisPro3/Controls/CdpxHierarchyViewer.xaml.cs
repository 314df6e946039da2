/*
 * Draws a parsed hierarchy document as a zoomable, pannable diagram on a WPF canvas, with one
 * column band per level, curved parent-to-child edges and a clickable button per block. LoadFile
 * parses a file and hands the result to LoadDocument, which stores it, rebuilds the canvas through
 * RenderHierarchy and then schedules Fit. RenderHierarchy records the drawn buttons, value labels
 * and edges in dictionaries and a list keyed by block, so selection and value refresh restyle
 * existing elements without redrawing. Node values come from the first row of tblData, resolved
 * through FieldMappings. Selecting a node highlights it and every ancestor reachable through drawn
 * edges.
 */
using EmdsForArcGisPro3.Controls.Models;
using EmdsForArcGisPro3.Controls.Services;
using Emds.AddIn.Presentation;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace EmdsForArcGisPro3.Controls
{
    public partial class CdpxHierarchyViewer : UserControl
    {
        /// <summary>
        /// Only the first row is read; with no rows every value line is blank. Replacing or editing
        /// this table does not redraw anything, so call RefreshFromTblData afterwards.
        /// </summary>
        public DataTable tblData { get; set; } = new DataTable();
        /// <summary>
        /// Maps a block name to a column name and is checked before any column-name matching in
        /// RawValue.
        /// </summary>
        public IReadOnlyDictionary<string, string>? FieldMappings { get; set; }
        private CdpxDocument? _document;
        private HBlock? _selectedBlock;
        /// <summary>
        /// Both dictionaries are cleared and refilled on every render, keyed by the block each
        /// element shows.
        /// </summary>
        private readonly Dictionary<HBlock, Button> _nodes = new();
        private readonly Dictionary<HBlock, TextBlock> _values = new();
        /// <summary>
        /// One entry per drawn parent-child pair; SelectNode walks it upward to find parents, and
        /// rendering counts a block's incoming entries to decide on a weight bar.
        /// </summary>
        private readonly List<(HBlock Parent, HBlock Child, Path Shape)> _edges = new();
        /// <summary>
        /// Non-null only while a drag-pan is in progress; the two offsets hold the scroll position
        /// at the drag's start.
        /// </summary>
        private Point? _panStart;
        private double _panHorizontal;
        private double _panVertical;
        /// <summary>
        /// Stays true until a Fit actually reaches Zoom, which clears it; any manual zoom also
        /// clears it, so the size handlers stop refitting after the user zooms.
        /// </summary>
        private bool _fitPending;

        /// <summary>
        /// Parses the hex color on each call and returns a new brush.
        /// </summary>
        private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

        public CdpxHierarchyViewer()
        {
            InitializeComponent();
            // Fit returns early until the control is visible and its viewport is measured, so
            // these handlers retry it on size and visibility changes; BeginInvoke lets layout
            // update the viewport first.
            SizeChanged += (_, _) => { if (_fitPending && ActualWidth > 0) Fit(); };
            MainScrollViewer.SizeChanged += (_, _) => { if (_fitPending) Dispatcher.BeginInvoke(Fit); };
            IsVisibleChanged += (_, _) => { if (IsVisible && _fitPending) Dispatcher.BeginInvoke(Fit); };
        }

        public void LoadFile(string filePath)
        {
            // A parse failure is shown in the status text instead of thrown, and the previously
            // drawn diagram stays in place.
            try { LoadDocument(CdpxParser.LoadFromFile(filePath)); }
            catch (Exception ex) { ShowMessage(Emds.AddIn.Properties.Resources.Format("CdpViewerModelErrorFormat", ex.Message)); }
        }

        public void ShowMessage(string message) { StatusText.Text = message; DetailsText.Text = message; }

        public void LoadDocument(CdpxDocument document)
        {
            _document = document;
            _selectedBlock = null;
            // Rendering must come first because Fit reads the canvas Width and Height it sets; the
            // deferred Fit runs after layout has measured the scroll viewer.
            RenderHierarchy();
            _fitPending = true;
            Dispatcher.BeginInvoke(Fit);
        }

        public void RefreshFromTblData()
        {
            // Only label text changes; node positions and edges are untouched.
            foreach (var (block, label) in _values)
                label.Text = RawValue(block);
            if (_selectedBlock is not null) ShowDetails(_selectedBlock);
        }

        private void RenderHierarchy()
        {
            // Everything drawn and every lookup is discarded first; with no document the canvas
            // simply stays empty.
            HierarchyCanvas.Children.Clear();
            _nodes.Clear();
            _values.Clear();
            _edges.Clear();
            if (_document is null)
            {
                return;
            }

            var nodes = CdpDiagramLayout.Arrange(_document);
            if (nodes.Count == 0)
            {
                ShowMessage(Emds.AddIn.Properties.Resources.ResourceString("CdpViewerModelUnavailable"));
                return;
            }
            // Lookup used to find each child's position when drawing edges; ToDictionary throws if
            // the layout returns the same block twice.
            var byBlock = nodes.ToDictionary(n => n.Block);
            // Distinct level numbers in ascending order; the index in this list picks the band's
            // column, e.g. the third level gets Left + 2 × ColumnPitch.
            var levels = nodes.Select(n => n.Block.Cell.Level).Distinct().OrderBy(x => x).ToList();
            // Canvas extends to the farthest node plus one node's size and a 28-pixel margin.
            HierarchyCanvas.Width = nodes.Max(n => n.X) + CdpDiagramLayout.Width + 28;
            HierarchyCanvas.Height = nodes.Max(n => n.Y) + CdpDiagramLayout.Height + 28;

            for (int index = 0; index < levels.Count; index++)
            {
                double x = CdpDiagramLayout.Left + index * CdpDiagramLayout.ColumnPitch;
                var band = new Border
                {
                    Width = 220,
                    Height = HierarchyCanvas.Height - 16,
                    Background = Brush(index % 2 == 0 ? "#F1F5F9" : "#F6F8FB"),
                    CornerRadius = new CornerRadius(8),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(band, x - 10);
                Canvas.SetTop(band, 8);
                HierarchyCanvas.Children.Add(band);
                // Uses the level's name when the document's level list has a matching Counter,
                // otherwise the raw level number.
                string label = _document.Levels?.LevelList?.FirstOrDefault(l => l.Counter == levels[index])?.Name ?? levels[index].ToString();
                var levelLabel = new TextBlock
                {
                    Text = label,
                    Width = 200,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13,
                    Foreground = Brush("#40546B"),
                    ToolTip = label,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(levelLabel, x);
                Canvas.SetTop(levelLabel, 25);
                HierarchyCanvas.Children.Add(levelLabel);
            }

            foreach (var node in nodes)
            {
                // Distinct keeps a repeated child from getting a second edge, and children the
                // layout did not place are skipped.
                foreach (var child in node.Block.ChildBlocks.Distinct())
                {
                    if (!byBlock.TryGetValue(child, out var childNode)) continue;
                    // Edges leave the parent's right side and enter the child's left side, both 28
                    // pixels below the node's top.
                    var from = new Point(node.X + CdpDiagramLayout.Width, node.Y + 28);
                    var to = new Point(childNode.X, childNode.Y + 28);
                    // Both Bezier control points sit at the horizontal midpoint, so the curve
                    // leaves and arrives horizontally; from.X 300 and to.X 400 put both controls
                    // at X 350.
                    double midpoint = (from.X + to.X) / 2;
                    var figure = new PathFigure { StartPoint = from, IsClosed = false };
                    figure.Segments.Add(new BezierSegment(new Point(midpoint, from.Y), new Point(midpoint, to.Y), to, true));
                    var geometry = new PathGeometry();
                    geometry.Figures.Add(figure);
                    var edge = new Path { Data = geometry, Stroke = Brush("#A5B3C4"), StrokeThickness = 1.4, IsHitTestVisible = false  };
                    // Edges are added to the canvas before any button, so buttons draw on top of
                    // them.
                    HierarchyCanvas.Children.Add(edge); _edges.Add((node.Block, child, edge));
                }
            }

            foreach (var item in nodes)
            {
                var block = item.Block;
                var content = new Grid { Margin = new Thickness(10, 6, 10, 7) };
                content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var nameLabel = new TextBlock
                {
                    Text = block.Name,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                content.Children.Add(nameLabel);
                var valueLabel = new TextBlock
                {
                    Text = RawValue(block),
                    Foreground = Brush("#61748A"),
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetRow(valueLabel, 1);
                content.Children.Add(valueLabel);
                _values[block] = valueLabel;
                // All edges exist by now, so this counts every drawn parent of the block.
                var incoming = _edges.Where(edge => edge.Child == block).ToList();
                var overlay = new Grid();
                overlay.Children.Add(content);
                // The bar appears only with exactly one drawn parent whose descendant entry for
                // this block has a PVector between 0 and 1; its width scales 198 pixels, so 0.25
                // gives 49.5.
                if (incoming.Count == 1 && incoming[0].Parent.Descendants?.DescendantList?.FirstOrDefault(d => d.ChildHBIndex == block.BlockID)?.PVector is { } weight && weight is >= 0 and <= 1)
                {
                    var weightBar = new Border
                    {
                        Height = 3,
                        Width = 198 * weight,
                        Background = Brush("#3982B5"),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        ToolTip = Emds.AddIn.Properties.Resources.Format("CdpViewerWeightFormat", weight)
                    };
                    overlay.Children.Add(weightBar);
                }

                var button = new Button
                {
                    Content = overlay,
                    Width = CdpDiagramLayout.Width,
                    Height = CdpDiagramLayout.Height,
                    Padding = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    Background = NodeBrush(block),
                    BorderBrush = Brush("#BCC9D7"),
                    BorderThickness = new Thickness(1),
                    Foreground = Brush("#20364D"),
                    Cursor = Cursors.Hand,
                    ToolTip = block.Name,
                    Tag = block
                };
                // Replacing the default button template shows the Background, BorderBrush and
                // BorderThickness set here and in SelectNode directly, with rounded corners, and
                // drops the default hover and pressed chrome.
                var template = new ControlTemplate(typeof(Button));
                var border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
                border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
                {
                    RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
                });
                border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
                {
                    RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
                });
                border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
                {
                    RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
                });
                border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
                template.VisualTree = border;
                button.Template = template;
                button.Click += (_, _) => SelectNode(block);
                AutomationProperties.SetName(button, block.Name);
                Canvas.SetLeft(button, item.X);
                Canvas.SetTop(button, item.Y);
                HierarchyCanvas.Children.Add(button);
                _nodes[block] = button;
            }
            // Selection was cleared in LoadDocument, so the details pane returns to its prompt.
            DetailsText.Text = Emds.AddIn.Properties.Resources.ResourceString("CdpxHierarchyViewerTextSelectANodeToViewDetails");
        }

        private SolidColorBrush NodeBrush(HBlock block)
        {
            // Highest level counter in the document, or -1 when there is no level list.
            int max = _document?.Levels?.LevelList?.Select(l => l.Counter).DefaultIfEmpty(-1).Max() ?? -1;
            // Checks run in order: the deepest level is white, then roots with no parents are
            // blue, leaves with ChildCount zero are yellow, and everything else is white.
            return Brush(block.Cell.Level == max ? "#FFFFFF" : block.ParentBlocks.Count == 0 ? "#E4F1FA" : block.ChildCount == 0 ? "#FFF5D6" : "#FFFFFF");
        }

        private void SelectNode(HBlock block)
        {
            _selectedBlock = block;
            // Breadth-first walk from the selected block up through drawn edges, collecting it and
            // all its ancestors; the HashSet stops a block being queued twice.
            var lineage = new HashSet<HBlock> { block };
            var queue = new Queue<HBlock>(); queue.Enqueue(block);
            while (queue.Count > 0 && lineage.Count <= _nodes.Count)
            {
                var current = queue.Dequeue();
                foreach (var edge in _edges.Where(edge => edge.Child == current))
                    if (lineage.Add(edge.Parent)) queue.Enqueue(edge.Parent);
            }
            foreach (var (item, button) in _nodes)
            {
                // Every button is restyled, so an earlier selection's highlight is always cleared.
                button.Background = item == block ? Brush("#DCEFFD") : NodeBrush(item);
                button.BorderBrush = lineage.Contains(item) ? Brush("#2474AA") : Brush("#BCC9D7");
                button.BorderThickness = new Thickness(item == block ? 2 : 1);
            }
            foreach (var edge in _edges)
            {
                // An edge is highlighted only when both its ends are in the lineage.
                bool inLineage = lineage.Contains(edge.Parent) && lineage.Contains(edge.Child);
                edge.Shape.Stroke = Brush(inLineage ? "#2474AA" : "#A5B3C4");
                edge.Shape.StrokeThickness = inLineage ? 2.6 : 1.4;
                edge.Shape.Opacity = inLineage ? 1 : 0.65;
            }
            ShowDetails(block);
        }

        private void ShowDetails(HBlock block)
        {
            DetailsText.Text = Emds.AddIn.Properties.Resources.Format("CdpViewerNodeDetailsFormat", block.Name, block.Cell.Level, block.BlockID, block.ChildCount, block.Note ?? "");
            string raw = RawValue(block);
            // The raw value is appended only when RawValue found a non-null cell.
            if (raw.Length > 0) DetailsText.Text += "\n\n" + raw;
            StatusText.Text = block.Name;
        }

        private string RawValue(HBlock block)
        {
            if (tblData.Rows.Count == 0)
                return "";

            string? column = null;
            // Column resolution order: explicit mapping, exact block name, then the name with
            // spaces turned into underscores ("Soil Depth" becomes "Soil_Depth"). A mapped column
            // missing from the table returns empty rather than falling back to name matching.
            if (FieldMappings != null && FieldMappings.TryGetValue(block.Name, out var mapped))
                column = mapped;
            else if (tblData.Columns.Contains(block.Name))
                column = block.Name;
            else if (tblData.Columns.Contains(block.Name.Replace(' ', '_')))
                column = block.Name.Replace(' ', '_');
            // A missing column or a null cell in the first row yields an empty string.
            if (column == null || !tblData.Columns.Contains(column) || tblData.Rows[0].IsNull(column))
                return "";
            return $"{column}: {tblData.Rows[0][column]}";
        }
        public HBlock? GetSelectedBlock() => _selectedBlock;
        /// <summary>
        /// Each button click changes the scale by a factor of 1.2, clamped in Zoom.
        /// </summary>
        private void OnZoomIn(object sender, RoutedEventArgs e) => Zoom(CanvasScale.ScaleX * 1.2);
        private void OnZoomOut(object sender, RoutedEventArgs e) => Zoom(CanvasScale.ScaleX / 1.2);
        private void OnZoomReset(object sender, RoutedEventArgs e) => Zoom(1);
        private void OnFit(object sender, RoutedEventArgs e) => Fit();
        /// <summary>
        /// Both axes share one scale limited to 15%–300%, and the label shows it as a whole
        /// percentage.
        /// </summary>
        private void Zoom(double scale) { _fitPending = false; CanvasScale.ScaleX = CanvasScale.ScaleY = Math.Clamp(scale, 0.15, 3.0); ZoomLabel.Content = $"{CanvasScale.ScaleX:P0}"; }
        private void Fit()
        {
            // Until the control is visible and the viewport has a finite positive size, Fit does
            // nothing and _fitPending stays set.
            if (!IsVisible || !double.IsFinite(MainScrollViewer.ViewportWidth) || !double.IsFinite(MainScrollViewer.ViewportHeight) || MainScrollViewer.ViewportWidth <= 0 || MainScrollViewer.ViewportHeight <= 0 || HierarchyCanvas.Width <= 0) return;
            // Picks the smaller ratio so the whole canvas fits within a 16-pixel margin, never
            // enlarging past 100%; viewport 816×416 and canvas 1600×400 give min(0.5, 1.0) = 50%.
            Zoom(Math.Min(1, Math.Min((MainScrollViewer.ViewportWidth - 16) / HierarchyCanvas.Width, (MainScrollViewer.ViewportHeight - 16) / HierarchyCanvas.Height)));
            MainScrollViewer.ScrollToHorizontalOffset(0);
            MainScrollViewer.ScrollToVerticalOffset(0);
        }
        /// <summary>
        /// Only Ctrl+wheel zooms, by 12% per notch, and is marked handled so the viewer does not
        /// also scroll; a plain wheel falls through to normal scrolling.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e) { if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return; Zoom(CanvasScale.ScaleX * (e.Delta > 0 ? 1.12 : 1 / 1.12)); e.Handled = true; }
        private void OnDetailsChanged(object sender, RoutedEventArgs e)
        {
            // The null check covers the toggle event firing before DetailsPanel is assigned.
            if (DetailsPanel != null) DetailsPanel.Visibility = DetailsToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
        private void OnPanStart(object sender, MouseButtonEventArgs e)
        {
            // Drag pans the canvas; nodes and scrollbars keep their own mouse semantics.
            for (var element = e.OriginalSource as DependencyObject; element != null; element = System.Windows.Media.VisualTreeHelper.GetParent(element))
                if (element is Button || element is System.Windows.Controls.Primitives.ScrollBar) return;
            // Capturing the mouse keeps move and release events coming even when the pointer
            // leaves the viewer mid-drag.
            _panStart = e.GetPosition(MainScrollViewer);
            _panHorizontal = MainScrollViewer.HorizontalOffset;
            _panVertical = MainScrollViewer.VerticalOffset;
            MainScrollViewer.CaptureMouse();
            MainScrollViewer.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }
        private void OnPanMove(object sender, MouseEventArgs e)
        {
            if (_panStart is not { } start) return;
            var point = e.GetPosition(MainScrollViewer);
            // Offset equals starting offset plus distance dragged the other way, so the content
            // follows the pointer: dragging 50 pixels right scrolls 50 pixels left.
            MainScrollViewer.ScrollToHorizontalOffset(_panHorizontal + start.X - point.X);
            MainScrollViewer.ScrollToVerticalOffset(_panVertical + start.Y - point.Y);
        }
        private void OnPanEnd(object sender, MouseButtonEventArgs e)
        {
            // Clearing the start point makes later moves ignored until the next drag begins.
            _panStart = null;
            MainScrollViewer.ReleaseMouseCapture();
            MainScrollViewer.Cursor = Cursors.Arrow;
        }
        private void OnPanLostCapture(object sender, MouseEventArgs e)
        {
            // Capture is already gone here, so only the drag state and cursor need resetting.
            _panStart = null;
            MainScrollViewer.Cursor = Cursors.Arrow;
        }
    }
}
