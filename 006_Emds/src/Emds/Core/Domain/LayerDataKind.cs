namespace Emds.Core.Domain
{
    /// <summary>Discriminator for the kind of data a workspace layer carries.</summary>
    public enum LayerDataKind
    {
        /// <summary>Vector layer — features over a DuckDB Spatial geometry column.</summary>
        Vector,
        /// <summary>Raster layer — values over a 2-D grid (GeoTIFF/GRIB/ERA5/...).</summary>
        Raster,
        /// <summary>Table without geometry.</summary>
        StandaloneTable,
        /// <summary>Not yet known; the study wizard decides from the source.</summary>
        Unknown
    }
}
