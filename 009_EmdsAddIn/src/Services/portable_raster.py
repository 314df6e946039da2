"""Exchanges one raster between a workspace geodatabase and the portable package: arcpy's CopyRaster does the geodatabase
side, GDAL's Python bindings the package side (the grid check and the attribute table).

ArcGisPortableRasterStore runs it with Pro's Python: portable_raster.py <export|import> <source> <target> <info.json> <rat.json>
  export: the raster <source> (<geodatabase>/<name>) -> GeoTIFF <target>, its grid to <info.json>, its attribute table
          (if it has one) to <rat.json>.
  import: GeoTIFF <source>, checked against <info.json>, -> <target> (<geodatabase>/<name>); <rat.json>, if present,
          becomes the raster's attribute table.
"""
import json
import os
import sys
import tempfile

import arcpy
from osgeo import gdal

gdal.UseExceptions()


def grid(dataset):
    band = dataset.GetRasterBand(1)
    return {"width": dataset.RasterXSize, "height": dataset.RasterYSize, "bands": dataset.RasterCount,
            "data_type": gdal.GetDataTypeName(band.DataType), "nodata": band.GetNoDataValue(),
            "geotransform": list(dataset.GetGeoTransform()), "spatial_reference": dataset.GetProjection()}


def read_table(band):
    table = band.GetDefaultRAT()
    if table is None or table.GetRowCount() == 0:
        return None
    columns = [{"name": table.GetNameOfCol(c), "type": table.GetTypeOfCol(c), "usage": table.GetUsageOfCol(c)}
               for c in range(table.GetColumnCount())]
    getters = {gdal.GFT_Integer: table.GetValueAsInt, gdal.GFT_Real: table.GetValueAsDouble}
    rows = [[getters.get(col["type"], table.GetValueAsString)(r, c) for c, col in enumerate(columns)]
            for r in range(table.GetRowCount())]
    return {"columns": columns, "rows": rows}


def write_table(band, content):
    table = gdal.RasterAttributeTable()
    for col in content["columns"]:
        table.CreateColumn(col["name"], col["type"], col["usage"])
    for r, row in enumerate(content["rows"]):
        for c, value in enumerate(row):
            {gdal.GFT_Integer: table.SetValueAsInt, gdal.GFT_Real: table.SetValueAsDouble}.get(
                content["columns"][c]["type"], table.SetValueAsString)(r, c, value)
    band.SetDefaultRAT(table)


def main(mode, source, target, info, rat):
    os.makedirs(os.path.dirname(os.path.abspath(target)), exist_ok=True)
    if mode == "export":
        arcpy.management.CopyRaster(source, target)
        raster = gdal.Open(target)
        with open(info, "w", encoding="utf-8") as out:
            json.dump(grid(raster), out, indent=1)
        table = read_table(raster.GetRasterBand(1))
        if table is not None:
            with open(rat, "w", encoding="utf-8") as out:
                json.dump(table, out, indent=1)
    elif mode == "import":
        with open(info, encoding="utf-8") as recorded:
            expected = json.load(recorded)
        if grid(gdal.Open(source)) != expected:
            raise SystemExit(f"The raster {source} does not match its recorded grid {info}.")
        # The attribute table goes onto a staged copy, which CopyRaster then carries into the geodatabase.
        with tempfile.TemporaryDirectory() as folder:
            staged = os.path.join(folder, os.path.basename(source))
            copy = gdal.Translate(staged, gdal.Open(source), format="GTiff")
            if os.path.exists(rat):
                with open(rat, encoding="utf-8") as recorded:
                    write_table(copy.GetRasterBand(1), json.load(recorded))
            copy = None  # closing it writes the copy and its table
            arcpy.management.CopyRaster(staged, target)
    else:
        raise SystemExit(f"Unknown mode {mode}: export or import.")


if __name__ == "__main__":
    if len(sys.argv) != 6:
        raise SystemExit(__doc__)
    main(*sys.argv[1:])
