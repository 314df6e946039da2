/*
 * Shows a raster result's attribute table in a grid and renders an optional raster preview in the
 * embedded map. The constructor only stores its inputs and binds the grid. All map loading and
 * status text wait for the Loaded event.
 */
using System.Data;
using Telerik.Windows.Controls;
using Emds.Core.Domain;
using Emds.EmbeddedMap;

namespace Emds.AddIn.Views.Hotlinks
{
    /// <summary>
    /// Raster product hotlink. Two-column layout: attribute table on the left, EmbeddedMapView
    /// on the right rendering the raster preview.
    /// </summary>
    public partial class RasterHotlinkWindow : RadWindow
    {
        private readonly DataTable _rat;
        private readonly RasterImage? _image;
        private readonly string _layerName;
        private readonly ResultMetadataDto? _metadata;

        public RasterHotlinkWindow(DataTable rat, RasterImage? image, string layerName, ResultMetadataDto? metadata)
        {
            InitializeComponent();
            _rat = rat;
            _image = image;
            _layerName = layerName;
            _metadata = metadata;
            Header = Emds.AddIn.Properties.Resources.Format(
                "RasterHotlinkWindowHeaderFormat",
                layerName);
            // Binds the table's default view, so any sorting or filtering applies to the grid.
            RatGrid.ItemsSource = rat.DefaultView;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without an image the map stays empty, and the status reports only the table's total
            // row count.
            if (_image is null)
            {
                StatusText.Text = Emds.AddIn.Properties.Resources.Format(
                    "RasterHotlinkWindowStatusNoPreview", _rat.Rows.Count);
                return;
            }

            try
            {
                MapView.LoadRaster(_image, _layerName, true);
                // The status text reports the row count and the image's pixel width and height.
                StatusText.Text = Emds.AddIn.Properties.Resources.Format(
                    "RasterHotlinkWindowStatusPreviewOk",
                    _rat.Rows.Count, _image.Width, _image.Height);
            }
            catch (System.Exception ex)
            {
                // Any load failure is caught and shown with its message, so the grid stays usable.
                StatusText.Text = Emds.AddIn.Properties.Resources.Format(
                    "RasterHotlinkWindowStatusPreviewFailed", _rat.Rows.Count, ex.Message);
            }
        }
    }
}
