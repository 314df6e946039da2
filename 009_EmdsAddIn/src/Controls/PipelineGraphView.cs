/*
 * Draws a tree of workflow steps on a canvas as boxes joined by elbow lines, and keeps the drawing
 * in step with the data. Assigning Steps or SelectedStep, or any change to a watched step list,
 * calls Redraw. Redraw unhooks every collection watched so far, clears the canvas and walks the
 * tree again through DrawLevel. DrawLevel subscribes each list it visits, places boxes using the
 * running _nextY and _maxX, and recurses into Children and ElseChildren; the canvas is then sized
 * from those two values so the scroll viewer can scroll.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Controls;

/// <summary>
/// Draws the pipeline as a top-down flow: one box per step in run order, inner steps indented under
/// their step and joined to it. The selected step is highlighted; clicking a box raises
/// <see cref="StepClicked"/>.
/// </summary>
public class PipelineGraphView : UserControl
{
    /// <summary>
    /// Layout sizes in device-independent pixels: each row takes NodeHeight plus RowGap, and each
    /// nesting level moves right by Indent.
    /// </summary>
    private const double NodeWidth = 240;
    private const double NodeHeight = 40;
    private const double RowGap = 14;
    private const double Indent = 32;
    private const double CanvasMargin = 12;

    private readonly Canvas _canvas = new();
    /// <summary>
    /// Collections subscribed during the last draw, kept so Redraw can unhook them before
    /// subscribing again and handlers do not pile up.
    /// </summary>
    private readonly List<ObservableCollection<WorkflowDefinitionStep>> _watched = new();
    private ObservableCollection<WorkflowDefinitionStep>? _steps;
    private WorkflowDefinitionStep? _selectedStep;
    /// <summary>
    /// Running layout state reset by each Redraw: _nextY is the top of the next box and _maxX the
    /// right edge of the widest box so far.
    /// </summary>
    private double _nextY;
    private double _maxX;

    public PipelineGraphView()
    {
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _canvas,
        };
    }

    /// <summary>Raised with the step whose box was clicked.</summary>
    public event EventHandler<WorkflowDefinitionStep>? StepClicked;

    /// <summary>The top-level steps; every assignment redraws the graph.</summary>
    public ObservableCollection<WorkflowDefinitionStep>? Steps
    {
        get => _steps;
        set
        {
            _steps = value;
            Redraw();
        }
    }

    public WorkflowDefinitionStep? SelectedStep
    {
        get => _selectedStep;
        set
        {
            // The highlight is fixed when a box is created, so a new selection redraws everything.
            _selectedStep = value;
            Redraw();
        }
    }

    private void Redraw()
    {
        foreach (var list in _watched) list.CollectionChanged -= OnStepsChanged;
        _watched.Clear();
        _canvas.Children.Clear();
        _nextY = CanvasMargin;
        _maxX = 0;
        if (_steps is not null)
            DrawLevel(_steps, depth: 0, parentBottom: null, branch: null);
        // A Canvas does not size itself from its children, so it is sized here for the
        // ScrollViewer to scroll.
        _canvas.Width = _maxX + CanvasMargin;
        _canvas.Height = _nextY + CanvasMargin;
    }

    /// <summary>Draws one sibling list; each box is joined to the one before it, or to its parent for the first.</summary>
    private void DrawLevel(ObservableCollection<WorkflowDefinitionStep> steps, int depth, Point? parentBottom, string? branch)
    {
        // Empty lists are subscribed too, so adding the first inner step also redraws.
        steps.CollectionChanged += OnStepsChanged;
        _watched.Add(steps);
        var previousBottom = parentBottom;
        var first = true;
        foreach (var step in steps)
        {
            // Example: at depth 2, a box's left edge is 12 + 2 × 32 = 76.
            var x = CanvasMargin + depth * Indent;
            var y = _nextY;
            // The first box of an inner list is joined to its parent's bottom by a dashed line,
            // and later siblings by solid lines. The first top-level step has no line.
            if (previousBottom is { } from)
                Connect(from, new Point(x + NodeWidth / 2, y), dashed: first && parentBottom is not null);

            // Only the first box of a branch carries the branch label, such as 'then' or 'else'.
            DrawNode(step, x, y, first ? branch : null);
            _nextY = y + NodeHeight + RowGap;
            _maxX = Math.Max(_maxX, x + NodeWidth);

            var bottom = new Point(x + NodeWidth / 2, y + NodeHeight);
            // Children are drawn before ElseChildren, both below the step. The first list gets the
            // 'then' label only for if_else; the second is labelled 'catch' for try_catch and
            // 'else' for any other type. The next sibling is then joined from this step's bottom,
            // so its line runs past the inner boxes.
            DrawLevel(step.Children, depth + 1, bottom, step.StepType == "if_else" ? "then" : null);
            DrawLevel(step.ElseChildren, depth + 1, bottom, step.StepType == "try_catch" ? "catch" : "else");
            previousBottom = bottom;
            first = false;
        }
    }

    private void DrawNode(WorkflowDefinitionStep step, double x, double y, string? branch)
    {
        // Selection compares by reference, so an equal but separate step object is not
        // highlighted.
        var selected = ReferenceEquals(step, _selectedStep);
        var name = string.IsNullOrWhiteSpace(step.Name) ? step.Id : step.Name;
        var border = new Border
        {
            Width = NodeWidth,
            Height = NodeHeight,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(selected ? 2.5 : 1),
            BorderBrush = selected ? Brushes.RoyalBlue : Brushes.Gray,
            Background = !step.Enabled ? Brushes.Gainsboro : selected ? Brushes.AliceBlue : Brushes.White,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = string.IsNullOrWhiteSpace(step.Description) ? null : step.Description,
            Child = new StackPanel
            {
                Margin = new Thickness(6, 2, 6, 2),
                Children =
                {
                    new TextBlock { Text = (branch is null ? string.Empty : branch + ": ") + name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = step.StepType + (step.Enabled ? string.Empty : " (disabled)"), Foreground = Brushes.DimGray, FontSize = 11 },
                },
            },
        };
        // Marking the event handled stops the click from also reaching the elements behind the
        // box.
        border.MouseLeftButtonUp += (_, e) =>
        {
            StepClicked?.Invoke(this, step);
            e.Handled = true;
        };
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);
        _canvas.Children.Add(border);
    }

    /// <summary>An elbow line from a box's bottom to the next box's top.</summary>
    private void Connect(Point from, Point to, bool dashed)
    {
        // Example: from (132, 52) to (164, 66) with RowGap 14, the line bends at y = 59, going
        // down, across, and then down to the top of the box.
        var line = new Polyline
        {
            Stroke = Brushes.DimGray,
            StrokeThickness = 1.2,
            Points = new PointCollection { from, new Point(from.X, to.Y - RowGap / 2), new Point(to.X, to.Y - RowGap / 2), to },
        };
        if (dashed) line.StrokeDashArray = new DoubleCollection { 3, 2 };
        // Inserted at index 0 so lines are drawn beneath the boxes.
        _canvas.Children.Insert(0, line);
    }

    private void OnStepsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();
}
