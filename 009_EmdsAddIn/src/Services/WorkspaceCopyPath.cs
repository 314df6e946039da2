/*
 * Enums for copying a workspace's layers: why a copy is refused, which copy tool applies, the kind
 * of data store, and the layer class. None is the first and default member of the refusal and tool
 * enums.
 */
using Emds.Core.Domain;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Text.Json;

namespace Emds.AddIn.Services;

public enum CopyRefusal
{
    None,
    Unsupported,
    MapService,
    Basemap,
    Broken,
    SubLayer
}

public enum LayerCopyTool
{
    None,
    ExportFeatures,
    ExportTable,
    CopyRaster
}

public enum WorkspaceDataStore
{
    FileGeodatabase,
    MobileGeodatabase,
    GeoPackage,
    SQLite,
    Shapefile,
    Enterprise,
    FeatureService,
    Wfs,
    RasterFile,
    ImageService,
    Query,
    Event,
    Joined,
    Unknown
}

public enum WorkspaceLayerClass
{
    Feature,
    Raster,
    Mosaic,
    ImageService,
    StandaloneTable,
    SubtypeGroup,
    SubtypeSubLayer,
    MosaicSubLayer,
    MapImage,
    Tiled,
    VectorTile,
    Basemap,
    Wms,
    Wmts,
    Kml,
    Scene,
    Elevation,
    Stream,
    Las,
    Graphics,
    Annotation,
    Dimension,
    Network,
    Utility,
    Other
}
