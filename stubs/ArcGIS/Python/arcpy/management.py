"""Stand-in for arcpy.management (ArcGIS Pro's geoprocessing tools in Python): CopyRaster between GeoTIFF files and
file geodatabase rasters. GDAL 3.6 neither reads nor writes file geodatabase rasters, so a raster <gdb>/<name> (<gdb> a
folder ending in .gdb) is the stand-in's own storage, the GeoTIFF that standin_gdal.raster_file names, where the ArcGIS
stand-in's .NET side reads and writes it too.
"""
import os

from osgeo import gdal

import standin_gdal


def _file(path):
    """The GeoTIFF that holds the raster at the path, and whether it is a geodatabase raster."""
    gdb, name = os.path.split(os.path.abspath(path))
    if gdb.lower().endswith(".gdb"):
        return standin_gdal.raster_file(gdb, name), True
    return path, False


def CopyRaster(in_raster, out_rasterdataset):
    """Copies the raster cell for cell (its grid, reference and attribute table) to the output, which must not exist."""
    source, _ = _file(in_raster)
    target, in_gdb = _file(out_rasterdataset)
    if not os.path.exists(source):
        raise RuntimeError(f"The input raster {in_raster} does not exist.")
    if in_gdb and not os.path.exists(os.path.join(os.path.dirname(os.path.abspath(out_rasterdataset)), "a00000001.gdbtable")):
        raise RuntimeError(f"The output workspace of {out_rasterdataset} is not a file geodatabase.")
    if not in_gdb and not target.lower().endswith((".tif", ".tiff")):
        raise RuntimeError(f"The ArcGIS stand-in's arcpy writes GeoTIFF and file geodatabase rasters only, not {out_rasterdataset}.")
    if os.path.exists(target):
        raise RuntimeError(f"The output raster {out_rasterdataset} already exists.")
    os.makedirs(os.path.dirname(os.path.abspath(target)), exist_ok=True)
    gdal.Translate(target, gdal.Open(source), format="GTiff").FlushCache()
    return out_rasterdataset
