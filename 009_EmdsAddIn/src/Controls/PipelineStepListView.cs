/*
 * Shows a step tree as a ListBox of indented rows and keeps its selection matched to the
 * SelectedStep dependency property in both directions. Rebuild unhooks the old collections,
 * creates one ListBoxItem per step through AddRows, which also subscribes each list, and then
 * reapplies the selection. The _syncing flag stops the list's own SelectionChanged from writing
 * back into SelectedStep while rows are rebuilt or the selection is set from code.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Controls;

/// <summary>
/// The pipeline's steps as an indented list: every step with its inner steps below it ("else" for
/// the second branch). Selecting a row sets <see cref="SelectedStep"/>, which binds two-way.
/// </summary>
public class PipelineStepListView : UserControl
{
    /// <summary>
    /// Every change to the property, whether from a binding or a row click, calls SyncSelection to
    /// select the matching row.
    /// </summary>
    public static readonly DependencyProperty SelectedStepProperty = DependencyProperty.Register(
        nameof(SelectedStep), typeof(WorkflowDefinitionStep), typeof(PipelineStepListView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((PipelineStepListView)d).SyncSelection()));

    private readonly ListBox _list = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly List<ObservableCollection<WorkflowDefinitionStep>> _watched = new();
    /// <summary>
    /// Branch label for each row, kept so RefreshLabels can relabel rows without walking the tree
    /// again.
    /// </summary>
    private readonly Dictionary<ListBoxItem, string?> _branches = new();
    private ObservableCollection<WorkflowDefinitionStep>? _steps;
    /// <summary>
    /// True while rows or the selection are changed from code; OnListSelectionChanged ignores
    /// events during that time.
    /// </summary>
    private bool _syncing;

    public PipelineStepListView()
    {
        _list.SelectionChanged += OnListSelectionChanged;
        Content = _list;
    }

    /// <summary>The top-level steps; every assignment redraws the rows, so renamed steps show their new names.</summary>
    public ObservableCollection<WorkflowDefinitionStep>? Steps
    {
        get => _steps;
        set
        {
            // The same list again only refreshes the row texts, so a reassignment from inside a
            // selection change does not clear the rows under the list box.
            if (ReferenceEquals(value, _steps) && value is not null)
            {
                RefreshLabels();
                return;
            }
            _steps = value;
            Rebuild();
        }
    }

    public WorkflowDefinitionStep? SelectedStep
    {
        get => (WorkflowDefinitionStep?)GetValue(SelectedStepProperty);
        set => SetValue(SelectedStepProperty, value);
    }

    private void Rebuild()
    {
        foreach (var list in _watched) list.CollectionChanged -= OnStepsChanged;
        _watched.Clear();

        _syncing = true;
        try
        {
            // Clearing the items can raise SelectionChanged with nothing selected; the flag keeps
            // that from setting SelectedStep to null.
            _list.Items.Clear();
            _branches.Clear();
            if (_steps is not null) AddRows(_steps, depth: 0, branch: null);
        }
        finally
        {
            _syncing = false;
        }
        // Runs after the flag is reset, because SyncSelection sets and clears it itself.
        SyncSelection();
    }

    private void AddRows(ObservableCollection<WorkflowDefinitionStep> steps, int depth, string? branch)
    {
        steps.CollectionChanged += OnStepsChanged;
        _watched.Add(steps);
        foreach (var step in steps)
        {
            // The indent grows by 16 for each level, and Tag holds the step so a selected row maps
            // back to it.
            var item = new ListBoxItem { Tag = step, Padding = new Thickness(4 + depth * 16, 2, 4, 2) };
            _branches[item] = branch;
            Label(item);
            _list.Items.Add(item);
            // Rows come in depth-first order: each step, then its Children, then its ElseChildren.
            AddRows(step.Children, depth + 1, step.StepType == "if_else" ? "then" : null);
            AddRows(step.ElseChildren, depth + 1, step.StepType == "try_catch" ? "catch" : "else");
        }
    }

    private void RefreshLabels()
    {
        foreach (var item in _list.Items.OfType<ListBoxItem>())
            Label(item);
    }

    private void Label(ListBoxItem item)
    {
        var step = (WorkflowDefinitionStep)item.Tag;
        var branch = _branches.TryGetValue(item, out var b) ? b : null;
        var name = string.IsNullOrWhiteSpace(step.Name) ? step.Id : step.Name;
        var label = $"{(branch is null ? string.Empty : branch + ": ")}{name}  ({step.StepType})";
        // Disabled steps are both labelled and dimmed.
        item.Content = step.Enabled ? label : label + " (disabled)";
        item.Opacity = step.Enabled ? 1.0 : 0.6;
    }

    /// <summary>
    /// A change to any watched list, at any depth, rebuilds all rows.
    /// </summary>
    private void OnStepsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        // A selection with no ListBoxItem gives null. Setting the property triggers SyncSelection,
        // which reselects the same row while the flag is set.
        SelectedStep = (_list.SelectedItem as ListBoxItem)?.Tag as WorkflowDefinitionStep;
    }

    private void SyncSelection()
    {
        _syncing = true;
        try
        {
            // When no row holds the selected step, for example because it is not in the tree, the
            // list's selection is cleared.
            _list.SelectedItem = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => ReferenceEquals(i.Tag, SelectedStep));
        }
        finally
        {
            _syncing = false;
        }
    }
}
