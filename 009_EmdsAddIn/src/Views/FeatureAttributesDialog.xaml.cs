using System;
using System.Data;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Controls;
using Emds.AddIn.Services;

namespace Emds.AddIn.Views;

/// <summary>
/// Attributes dialog for features. Shows a Telerik RadGridView bound to a
/// DataTable handed in by the caller, with a Layer selector at the top.
/// Apply commits pending grid edits and hands the table to the optional
/// save callback supplied by the caller.
/// </summary>
public partial class FeatureAttributesDialog : RadWindow
{
    /// <summary>
    /// Null when the caller passes no save callback; Apply then passes null through to ApplyAsync.
    /// </summary>
    private readonly Func<DataTable, CancellationToken, Task>? _saveAsync;
    private DataTable? _table;

    public FeatureAttributesDialog()
    {
        InitializeComponent();
    }

    public FeatureAttributesDialog(DataTable table, IEnumerable<string>? layerNames = null, Func<DataTable, CancellationToken, Task>? saveAsync = null)
        : this()
    {
        _saveAsync = saveAsync;
        Load(table, layerNames);
    }

    /// <summary>
    /// Bind the dialog to a table + optional set of layer names. Layer
    /// names populate the top-right combo; when null, the selector stays
    /// empty.
    /// </summary>
    public void Load(DataTable table, IEnumerable<string>? layerNames = null)
    {
        _table = table;
        AttributeGrid.ItemsSource = table.DefaultView;

        // A null list leaves any earlier selector source in place, so a second Load without names
        // keeps the old layers.
        if (layerNames is not null)
        {
            LayerSelector.ItemsSource = layerNames;
        }
    }

    private async void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // Falls back to the grid's bound view, for when Load was never called but ItemsSource was
        // set elsewhere.
        var table = _table ?? (AttributeGrid.ItemsSource as DataView)?.Table;
        if (table is null)
        {
            MessageBox.Show(Properties.Resources.ResourceString("FeatureAttributesDialogNoTableToApply"));
            return;
        }

        try
        {
            // Commits a cell still being edited so its value reaches the table before saving.
            // Without a parameterless CommitEdit the call is skipped silently.
            AttributeGrid.GetType().GetMethod("CommitEdit", Type.EmptyTypes)?.Invoke(AttributeGrid, null);
            var outcome = await FeatureAttributeEditService.ApplyAsync(table, _saveAsync);
            MessageBox.Show(
                Properties.Resources.Format("FeatureAttributesDialogApplySuccessFormat", outcome.ChangedRowCount));
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Properties.Resources.Format("FeatureAttributesDialogApplyErrorFormat", ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("FeatureAttributesDialogHeaderFeatureAttributes"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
