using System;
using System.Data;
using System.Windows;
using Emds.AddIn.ViewModels.Hotlinks;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;

namespace Emds.AddIn.Views.Hotlinks;

/// <summary>
/// Modeless window that hosts the Location Priority Assessment hotlink
/// after the user clicks <em>Show Data</em> on the dockpane. A plain popup
/// window rather than a docked ArcGIS pane.
///
/// Layout (two tabs inside one window):
///   Tab&nbsp;1: radgridview bound to the result DataView + the
///               EmbeddedMapView rendering the same rows categorically.
///   Tab&nbsp;2: radgridview bound to ConclusionRows + the Telerik chart
///               in <c>ZallevexHotlinkWindow.xaml</c>.
///
/// Two-way row-selection wiring:
///   - Grid → Map: <see cref="OnInputGridSelectionChanged"/> writes
///     <see cref="ZallevexHotlinkViewModel.SelectedRow"/>; the VM echoes the OID
///     back through <c>SelectedRowChanged</c>, and
///     <see cref="OnSelectedRowChanged"/> asks the map view to select and
///     zoom to the selected fid.
///   - Map → Grid: <see cref="OnMapFeatureClicked"/> finds the matching
///     row in the DataView by its OID and sets grid.SelectedItem.
///   - <see cref="_suppressEchoLoop"/> guards against infinite loops while
///     the map echoes back its own selection.
/// </summary>
public partial class ZallevexHotlinkWindow : RadWindow
{
    private readonly ZallevexHotlinkViewModel _vm;
    private bool _suppressEchoLoop;

    public ZallevexHotlinkWindow(ZallevexHotlinkViewModel vm)
    {
        _vm = vm;
        InitializeComponent();

        DataContext = vm;
        // Binding the DefaultView makes grid items DataRowView, which the selection handler casts
        // to.
        InputGrid.ItemsSource = vm.ResultTable.DefaultView;
        ConclusionGrid.ItemsSource = vm.ConclusionRows;

        // Loaded fires after all controls (including EmbeddedMapView) have
        // been realised, so the map is ready to receive the data.
        Loaded += OnLoaded;

        // Cross-view echo: VM tells us a row is selected → push OIDs to map.
        vm.SelectedRowChanged += OnSelectedRowChanged;

        // Cross-view echo: map clicked → VM picks the matching row.
        MapView.FeatureClicked += OnMapFeatureClicked;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The geometry comes from the "WKT" column, the same column the grid hides by name.
            MapView.LoadFromWkt(_vm.ResultTable, "WKT", _vm.ResultLayerName,
                                Emds.EmbeddedMap.EmdsFeatureType.Polygon);

            MapView.SetDirectRendering();

            // Categorical fill keyed off the result field.
            if (_vm.ResultTable.Columns.Contains(_vm.ResultField))
            {
                // When the result field is absent, the layer still draws with direct rendering and
                // only the categorical colours are skipped.
                MapView.ApplyCategoricalSymbology(_vm.ResultField, _vm.CategoryColorMap);
            }
        }
        catch (Exception)
        {
            // Keep the window open so the user can still read the
            // attributes grid even if the map failed to render.
        }
    }

    private void OnInputGridSelectionChanged(object sender, SelectionChangeEventArgs e)
    {
        // Suppress the echo when the map itself drove this selection change
        // (otherwise we'd recurse back through OnMapFeatureClicked).
        if (_suppressEchoLoop) return;
        // A cleared selection, or an item that isn't a DataRowView, sets SelectedRow to null.
        _vm.SelectedRow = InputGrid.SelectedItem as DataRowView;
    }

    private void OnSelectedRowChanged(object sender, EventArgs e)
    {
        var oid = _vm.GetSelectedOid();
        // Without an OID, the map keeps its current selection and extent.
        if (oid is null) return;

        // Select the feature on the map and zoom onto it.
        var fids = new[] { oid.Value };
        try { MapView.SelectByFids(fids); MapView.ZoomToFids(fids); }
        catch (Exception) { /* map may be in a transient state — ignore */ }
    }

    private void OnMapFeatureClicked(object? sender,
        (int Fid, System.Collections.Generic.IReadOnlyDictionary<string, object?> Attributes) payload)
    {
        var row = _vm.FindRowByOid(payload.Fid);
        // A clicked fid with no matching row leaves the grid selection unchanged.
        if (row is null) return;

        _suppressEchoLoop = true;
        try
        {
            InputGrid.SelectedItem = row;
            InputGrid.ScrollIntoView(row);
            _vm.SelectedRow = row;
        }
        finally
        {
            // Reset in finally so a throw here can't leave grid clicks permanently cut off from
            // the view model.
            _suppressEchoLoop = false;
        }
    }

    private void OnInputGridAutoGeneratingColumn(object sender, GridViewAutoGeneratingColumnEventArgs e)
    {
        // The grid doesn't render a WKT column; the map is the geometry
        // surface. Keeps the grid from blowing out horizontally.
        if (string.Equals(e.ItemPropertyInfo.Name, "WKT", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
