using System.Collections.Generic;
using System.Data;
using System.Drawing;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.EmbeddedMap;

namespace Emds.AddIn.Views.Hotlinks
{
    /// <summary>
    /// Portfolio hotlink host. Wires the Ranked grid and the Map GIS panel into the same
    /// hotlink VM so clicking on either side selects the same row.
    /// </summary>
    public partial class PortfolioHotlinkWindow : RadWindow
    {
        private readonly PortfolioHotlinkViewModel _vm;
        /// <summary>
        /// True only while a map click is pushing its row into the grid, so the grid's
        /// SelectionChanged does not write the same row back into the view model.
        /// </summary>
        private bool _suppressEchoLoop;

        // Categorical map legend -- 0 = red (Not in portfolio), 1 = green (In portfolio).
        // Keys are typed object so the dictionary built from a DataTable column round-trips.
        private static readonly Dictionary<object, Color> PortfolioCategories =
            new Dictionary<object, Color>
            {
                [0]    = Color.FromArgb(150, 200,  80,  80), // not in portfolio
                [1]    = Color.FromArgb(220,  60, 160,  70), // in portfolio (highlight)
                [0L]   = Color.FromArgb(150, 200,  80,  80),
                [1L]   = Color.FromArgb(220,  60, 160,  70),
            };

        public PortfolioHotlinkWindow(PortfolioHotlinkViewModel vm)
        {
            _vm = vm;
            InitializeComponent();
            DataContext = vm;

            // Bind the grid to the VM-owned RankedView.
            RankedGrid.ItemsSource = vm.RankedView;

            Loaded += OnLoaded;
            vm.SelectedRowChanged += OnSelectedRowChanged;
            MapView.FeatureClicked += OnMapFeatureClicked;
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Push the result table to the map view as a polygon layer, then apply the
            // categorical portfolio symbology. Failures are non-fatal -- the grid still works.
            try
            {
                // The polygon layer is built from the result table's WKT column and must exist
                // before symbology is applied to it; a failure leaves the map partial while the
                // grid keeps working.
                MapView.LoadFromWkt(_vm.ResultTable, "WKT", _vm.ResultLayerName, EmdsFeatureType.Polygon);
                MapView.SetDirectRendering();
                MapView.ApplyCategoricalSymbology(_vm.InPortfolioField, PortfolioCategories);
            }
            catch (System.Exception)
            {
                // Map is best-effort; the grid is authoritative.
            }
        }

        private void OnRankedGridSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (_suppressEchoLoop) return;
            // A cleared grid selection yields null here.
            _vm.SelectedRow = RankedGrid.SelectedItem as DataRowView;
        }

        private void OnSelectedRowChanged(object sender, System.EventArgs e)
        {
            // A null or non-int OID leaves the current map selection unchanged.
            if (_vm.GetSelectedOid() is not int oid) return;
            var fids = new[] { oid };
            try
            {
                MapView.SelectByFids(fids);
                MapView.ZoomToFids(fids);
            }
            catch (System.Exception)
            {
                // Selection sync is best-effort.
            }
        }

        private void OnMapFeatureClicked(object sender, (int Fid, IReadOnlyDictionary<string, object> Attributes) payload)
        {
            var oid = payload.Fid;
            var row = _vm.FindRowByOid(oid);
            if (row is null) return;

            _suppressEchoLoop = true;
            try
            {
                _vm.SelectedRow = row;
                // The row found by OID may be outside RankedView; it is then selected in the view
                // model only, not in the grid.
                if (IsRowInRanked(row))
                {
                    RankedGrid.SelectedItem = row;
                    RankedGrid.ScrollIntoView(row, null);
                }
            }
            finally
            {
                _suppressEchoLoop = false;
            }
        }

        private bool IsRowInRanked(DataRowView row)
        {
            foreach (var item in _vm.RankedView)
            {
                // Compare the underlying DataRow so a row matches even when held in a different
                // DataRowView wrapper.
                if (ReferenceEquals(((DataRowView)item).Row, row.Row)) return true;
            }
            return false;
        }

        private void OnRankedGridAutoGeneratingColumn(object sender, GridViewAutoGeneratingColumnEventArgs e)
        {
            // WKT holds the geometry text the map reads, so it is hidden from the grid; the match
            // ignores case.
            if (System.String.Equals(e.ItemPropertyInfo.Name, "WKT", System.StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        }

        private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => Close();
    }
}
