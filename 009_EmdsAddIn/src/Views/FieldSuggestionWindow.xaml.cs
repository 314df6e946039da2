/*
 * Wraps each incoming suggestion in a row whose accept flag starts false, binds the rows to the
 * grid, and lets the caller read the ticked ones through Accepted once the window closes with
 * DialogResult true. Cancel closes with DialogResult false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using Emds.Core.Insight;

namespace Emds.AddIn.Views;

/// <summary>
/// Confirmation window for auto-suggested Field/Insight template updates.
/// </summary>
public partial class FieldSuggestionWindow : RadWindow
{
    private readonly List<FieldSuggestionRow> _rows;

    public FieldSuggestionWindow(IReadOnlyList<InsightFieldSuggester.Suggestion> suggestions)
    {
        ArgumentNullException.ThrowIfNull(suggestions);
        InitializeComponent();
        _rows = suggestions.Select(suggestion => new FieldSuggestionRow(suggestion)).ToList();
        SuggestionGrid.ItemsSource = _rows;
    }

    /// <summary>
    /// Rebuilt from the rows on every read, so it reflects the flags at the moment it is read.
    /// </summary>
    public IReadOnlyList<InsightFieldSuggester.Suggestion> Accepted =>
        _rows.Where(row => row.Accept).Select(row => row.Suggestion).ToList();

    private void OnApplyClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Commits a checkbox still in edit mode before DialogResult is set, so the last tick
        // counts in Accepted.
        SuggestionGrid.CommitEdit();
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
