using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Emds.EmbeddedMap;

namespace Emds.AddIn.Services;

/// <summary>
/// Renders a raster dataset from a file geodatabase into a <see cref="RasterImage"/> for the embedded map.
/// Opens the full raster on the QueuedTask via the ArcGIS Core Data API, reads its pixel values at an
/// evaluation width and scales the data into opaque grayscale pixels; zero pixels stay transparent.
/// The image is returned as PNG together with the raster's extent in WGS84.
/// </summary>
public sealed class ArcGisRasterImageRenderer : IRasterImageRenderer
{
    /// <inheritdoc />
    public Task<RasterImage> RenderAsync(RasterSource source, int maxWidth, CancellationToken ct = default)
        => QueuedTask.Run(() => Render(source, maxWidth));

    /// <summary>
    /// Throws ArgumentException when Path or DatasetName is blank.
    /// </summary>
    private static RasterImage Render(RasterSource source, int maxWidth)
    {
        if (string.IsNullOrWhiteSpace(source.Path))
        {
            throw new ArgumentException("RasterSource.Path (FGDB path) is required.", nameof(source));
        }
        if (string.IsNullOrWhiteSpace(source.DatasetName))
        {
            throw new ArgumentException("RasterSource.DatasetName (raster dataset) is required.", nameof(source));
        }

        var path = new FileGeodatabaseConnectionPath(new Uri(source.Path));
        using var gdb = new Geodatabase(path);
        using var dataset = gdb.OpenDataset<RasterDataset>(source.DatasetName);

        using var raster = dataset.CreateFullRaster();
        var extent = raster.GetExtent();                 // the raster's native SR — reprojected to WGS84 below
        var nativeSr = extent?.SpatialReference;
        var origWidth = raster.GetWidth();
        var origHeight = raster.GetHeight();

        // The width is capped at both maxWidth and the source width and is never below 1. The
        // height keeps the aspect ratio: a 4000×3000 source with maxWidth 1000 gives 1000×750. A
        // maxWidth of zero or less gives a width of 1.
        var evalWidth = Math.Max(1, Math.Min(maxWidth, origWidth));
        var evalHeight = Math.Max(1, (int)Math.Round(evalWidth * (double)origHeight / Math.Max(1, origWidth)));

        raster.SetWidth(evalWidth);
        raster.SetHeight(evalHeight);
        if (extent is not null)
        {
            raster.SetExtent(extent);
        }

        using var pixelBlock = raster.CreatePixelBlock(evalWidth, evalHeight);
        raster.Read(0, 0, pixelBlock);

        var pixels = pixelBlock.GetPixelData(0, false);    // the first band's values as objects
        var values = new double[evalWidth * evalHeight];
        var i = 0;
        foreach (var v in pixels)
        {
            // Values past evalWidth*evalHeight are dropped. If the block holds fewer, the
            // remaining entries stay 0 and render transparent.
            if (i >= values.Length)
            {
                break;
            }
            try
            {
                values[i] = Convert.ToDouble(v);
            }
            catch
            {
                // A value that cannot be converted becomes 0, so that pixel renders transparent.
                values[i] = 0;
            }
            i++;
        }

        var min = double.MaxValue;
        var max = double.MinValue;
        foreach (var v in values)
        {
            if (v != 0)            // ignore NoData/background when bounding the value range
            {
                if (v < min)
                {
                    min = v;
                }
                if (v > max)
                {
                    max = v;
                }
            }
        }
        // min exceeds max only when no non-zero value exists. Falling back to 0..1 keeps the range
        // defined.
        if (min > max)
        {
            min = 0;
            max = 1;
        }
        // The range is at least 1, so single-valued data cannot divide by zero. For example,
        // values 10..20 give a range of 10, and 15 maps to gray 127 (127.5 truncated).
        var range = Math.Max(1d, max - min);

        // Data pixels are opaque gray, scaled over the value range; zero / NoData pixels stay fully
        // transparent. Stored as 32-bit BGRA.
        var pixels32 = new byte[evalWidth * evalHeight * 4];
        for (var idx = 0; idx < values.Length; idx++)
        {
            var v = values[idx];
            if (v == 0)
            {
                continue;      // transparent: already 0
            }
            // The minimum value maps to gray 0, which is black but still opaque, unlike zero
            // pixels.
            var gray = (byte)Math.Clamp((int)(((v - min) / range) * 255d), 0, 255);
            var p = idx * 4;
            pixels32[p + 0] = gray;    // B
            pixels32[p + 1] = gray;    // G
            pixels32[p + 2] = gray;    // R
            pixels32[p + 3] = 255;
        }

        // The stride is evalWidth * 4 because Bgra32 uses four bytes per pixel.
        var source32 = BitmapSource.Create(evalWidth, evalHeight, 96, 96, PixelFormats.Bgra32, null, pixels32, evalWidth * 4);
        source32.Freeze();

        // PNG keeps the alpha channel.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source32));

        using var stream = new MemoryStream();
        encoder.Save(stream);

        // The bounds the overlay is positioned by: the raster's extent in WGS84.
        var wgs84 = SpatialReferenceBuilder.CreateSpatialReference(4326);
        double west, south, east, north;
        // The extent is projected only when its spatial reference is known. Otherwise its
        // coordinates are used as they stand, and with no extent all four bounds are 0.
        if (extent is not null && nativeSr is not null &&
            GeometryEngine.Instance.Project(extent, wgs84) is Envelope projected)
        {
            west = projected.XMin;
            south = projected.YMin;
            east = projected.XMax;
            north = projected.YMax;
        }
        else if (extent is not null)
        {
            west = extent.XMin;
            south = extent.YMin;
            east = extent.XMax;
            north = extent.YMax;
        }
        else
        {
            west = south = east = north = 0;
        }

        return new RasterImage(
            PngBytes: stream.ToArray(),
            MinX: west,
            MinY: south,
            MaxX: east,
            MaxY: north,
            BoundsAreWgs84: true,
            Width: evalWidth,
            Height: evalHeight,
            Crs: nativeSr?.Wkt ?? string.Empty);
    }
}
