using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Emds.AddIn.ViewModels;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Lets the analyst choose among several finished result sets. The first result set is
/// pre-selected; Open does nothing while the selection is empty.
/// </summary>
public partial class ResultSelectionWindow : RadWindow
{
    /// <param name="results">The finished result sets to choose from; the first is pre-selected.</param>
    public ResultSelectionWindow(IReadOnlyList<WorkspaceTreeNode> results)
    {
        Results = results;
        // Set before binding, since this property raises no change notice; the list shows it
        // selected on first bind. An empty list leaves it null.
        SelectedResult = results.FirstOrDefault();

        InitializeComponent();
        DataContext = this;
    }

    /// <summary>The finished result sets offered for selection.</summary>
    public IReadOnlyList<WorkspaceTreeNode> Results { get; }

    /// <summary>The result the analyst picked; <see langword="null"/> when nothing is selected.</summary>
    public WorkspaceTreeNode? SelectedResult { get; set; }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        // Open with nothing selected leaves the dialog open. A true DialogResult therefore always
        // comes with a non-null SelectedResult.
        if (SelectedResult is null)
        {
            return;
        }

        DialogResult = true;
        Close();
    }
}
