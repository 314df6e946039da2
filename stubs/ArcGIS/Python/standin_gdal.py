"""Stand-in for ArcGIS Pro (the host program, which can't be had here): the work the ArcGIS stand-in hands on to GDAL.
Core.Gdal.cs runs it with Pro's Python as the build lays it out, a JSON request on stdin and the answer on stdout:
  create <gdb>   an empty file geodatabase (GDAL's OpenFileGDB driver)
  read <gdb>     its tables, feature classes and rasters: {"datasets": [dataset, ...]}
  write <gdb>    {"datasets": [dataset, ...], "removed": [name, ...]}: each dataset replaces the layer or raster of its
                 name, the removed ones are deleted (a folder that is still empty becomes a file geodatabase first)
  identity       {"input": dataset, "identity": dataset}: Layer.Identity of the two, as a dataset
  project        {"from": sr, "to": sr, "points": [[x, y], ...]}: the points transformed by osr
A dataset is {"name", "shapeType" (null for a table), "sr": {"wkid", "wkt"}, "fields": [{"name", "type"}],
"rows": [{"oid", "values": {field: value}, "shape"}]}; field and shape types are the stand-in's FieldType and
GeometryType names; a shape goes in as WKT and comes out as GeoJSON geometry. A raster is {"name", "sr", "extent":
[xmin, ymin, xmax, ymax] (or null), "pixels": [[cell, ...], ...] (rows from the top)}.
GDAL 3.6 neither reads nor writes file geodatabase rasters, so the stand-in keeps a geodatabase's raster <name> in its
own storage, the one-band Float64 GeoTIFF <gdb>/standin-rasters/<name>.tif, where the stand-in's arcpy finds it too.
"""
import json
import os
import struct
import sys

from osgeo import gdal, ogr, osr

gdal.UseExceptions()
ogr.UseExceptions()
osr.UseExceptions()

TYPES = {"SmallInteger": (ogr.OFTInteger, ogr.OFSTInt16), "Integer": (ogr.OFTInteger, ogr.OFSTNone),
         "BigInteger": (ogr.OFTInteger64, ogr.OFSTNone), "Single": (ogr.OFTReal, ogr.OFSTFloat32),
         "Double": (ogr.OFTReal, ogr.OFSTNone), "String": (ogr.OFTString, ogr.OFSTNone),
         "Date": (ogr.OFTDateTime, ogr.OFSTNone), "DateOnly": (ogr.OFTDate, ogr.OFSTNone),
         "GUID": (ogr.OFTString, ogr.OFSTNone), "GlobalID": (ogr.OFTString, ogr.OFSTNone)}
TYPE_NAMES = {}
for _name, _type in TYPES.items():
    TYPE_NAMES.setdefault(_type, _name)
SHAPES = {"Point": ogr.wkbPoint, "Multipoint": ogr.wkbMultiPoint, "Polyline": ogr.wkbMultiLineString,
          "Polygon": ogr.wkbMultiPolygon}
SHAPE_NAMES = {ogr.wkbPoint: "Point", ogr.wkbMultiPoint: "Multipoint", ogr.wkbLineString: "Polyline",
               ogr.wkbMultiLineString: "Polyline", ogr.wkbPolygon: "Polygon", ogr.wkbMultiPolygon: "Polygon"}


def reference(sr):
    if not sr or not (sr.get("wkid") or sr.get("wkt")):
        return None
    result = osr.SpatialReference()
    if sr.get("wkid"):
        result.ImportFromEPSG(sr["wkid"])
    else:
        result.ImportFromWkt(sr["wkt"])
    result.SetAxisMappingStrategy(osr.OAMS_TRADITIONAL_GIS_ORDER)
    return result


def reference_out(sr):
    if sr is None:
        return None
    try:
        sr.AutoIdentifyEPSG()
    except RuntimeError:
        pass
    code = sr.GetAuthorityCode(None) if sr.GetAuthorityName(None) == "EPSG" else None
    return {"wkid": int(code or 0), "wkt": sr.ExportToWkt()}


def put(source, dataset, name=None):
    shape = SHAPES[dataset["shapeType"]] if dataset.get("shapeType") else ogr.wkbNone
    layer = source.CreateLayer(name or dataset["name"], reference(dataset.get("sr")), shape)
    for field in dataset["fields"]:
        if field["type"] not in TYPES:
            raise ValueError(f"GDAL gets no {field['type']} field ({field['name']}) from the stand-in.")
        kind, subtype = TYPES[field["type"]]
        definition = ogr.FieldDefn(field["name"], kind)
        definition.SetSubType(subtype)
        layer.CreateField(definition)
    for row in dataset["rows"]:
        feature = ogr.Feature(layer.GetLayerDefn())
        feature.SetFID(row["oid"])
        for field, value in row["values"].items():
            if value is not None:
                feature.SetField(field, value)
        if row.get("shape"):
            feature.SetGeometry(ogr.ForceTo(ogr.CreateGeometryFromWkt(row["shape"]), shape))
        layer.CreateFeature(feature)
    return layer


def get(layer):
    shape = ogr.GT_Flatten(layer.GetGeomType())
    if shape != ogr.wkbNone and shape not in SHAPE_NAMES:
        raise ValueError(f"The stand-in holds no {ogr.GeometryTypeToName(shape)} layer ({layer.GetName()}).")
    definition = layer.GetLayerDefn()
    fields = [definition.GetFieldDefn(i) for i in range(definition.GetFieldCount())]
    rows = []
    for feature in layer:
        geometry = feature.GetGeometryRef()
        rows.append({"oid": feature.GetFID(),
                     "values": {f.GetName(): value(feature, i, f.GetType()) for i, f in enumerate(fields)},
                     "shape": json.loads(geometry.ExportToJson()) if geometry is not None else None})
    return {"name": layer.GetName(), "shapeType": SHAPE_NAMES.get(shape), "sr": reference_out(layer.GetSpatialRef()),
            "fields": [{"name": f.GetName(), "type": TYPE_NAMES.get((f.GetType(), f.GetSubType()), "String")}
                       for f in fields],
            "rows": rows}


def value(feature, i, kind):
    if not feature.IsFieldSetAndNotNull(i):
        return None
    if kind in (ogr.OFTDate, ogr.OFTDateTime):  # as the stand-in holds it: a date and time, no zone
        year, month, day, hour, minute, second, _ = feature.GetFieldAsDateTime(i)
        return f"{year:04}-{month:02}-{day:02}T{hour:02}:{minute:02}:{second:06.3f}"
    return feature.GetField(i)


def raster_folder(gdb):
    return os.path.join(gdb, "standin-rasters")


def raster_file(gdb, name):
    return os.path.join(raster_folder(gdb), name + ".tif")


def put_raster(gdb, raster):
    rows, columns = len(raster["pixels"]), len(raster["pixels"][0]) if raster["pixels"] else 0
    os.makedirs(raster_folder(gdb), exist_ok=True)
    dataset = gdal.GetDriverByName("GTiff").Create(raster_file(gdb, raster["name"]), columns, rows, 1, gdal.GDT_Float64)
    if raster.get("extent"):
        xmin, ymin, xmax, ymax = raster["extent"]
        dataset.SetGeoTransform([xmin, (xmax - xmin) / columns, 0, ymax, 0, -(ymax - ymin) / rows])
    if reference(raster.get("sr")) is not None:
        dataset.SetProjection(reference(raster["sr"]).ExportToWkt())
    cells = [cell for row in raster["pixels"] for cell in row]
    dataset.GetRasterBand(1).WriteRaster(0, 0, columns, rows, struct.pack(f"<{len(cells)}d", *cells), buf_type=gdal.GDT_Float64)
    dataset.FlushCache()


def get_raster(path):
    dataset = gdal.Open(path)
    columns, rows = dataset.RasterXSize, dataset.RasterYSize
    transform = dataset.GetGeoTransform(can_return_null=True)
    if transform is not None and (transform[2] or transform[4]):
        raise ValueError(f"The stand-in holds no rotated rasters ({path}).")
    cells = struct.unpack(f"<{columns * rows}d", dataset.GetRasterBand(1).ReadRaster(buf_type=gdal.GDT_Float64))
    return {"name": os.path.splitext(os.path.basename(path))[0], "sr": reference_out(dataset.GetSpatialRef()),
            "extent": None if transform is None else [transform[0], transform[3] + rows * transform[5],
                                                     transform[0] + columns * transform[1], transform[3]],
            "pixels": [list(cells[r * columns:(r + 1) * columns]) for r in range(rows)]}


def rasters(gdb):
    folder = raster_folder(gdb)
    return [get_raster(os.path.join(folder, f)) for f in sorted(os.listdir(folder)) if f.endswith(".tif")] \
        if os.path.isdir(folder) else []


def create(path):
    if ogr.GetDriverByName("OpenFileGDB").CreateDataSource(path) is None:
        raise ValueError(f"GDAL could not create the file geodatabase {path}.")


def write(path, request):
    if not os.path.exists(os.path.join(path, "a00000001.gdbtable")):
        if os.path.isdir(path):
            if os.listdir(path):
                raise ValueError(f"{path} is a folder with files in it, not a file geodatabase.")
            os.rmdir(path)
        create(path)
    source = gdal.OpenEx(path, gdal.OF_VECTOR | gdal.OF_UPDATE)
    for name in request["removed"] + [d["name"] for d in request["datasets"]]:
        for i in range(source.GetLayerCount()):
            if source.GetLayer(i).GetName().lower() == name.lower():
                source.DeleteLayer(i)
                break
        for stale in (raster_file(path, name), raster_file(path, name) + ".aux.xml"):
            if os.path.exists(stale):
                os.remove(stale)
    for dataset in request["datasets"]:
        if "pixels" in dataset:
            put_raster(path, dataset)
        else:
            put(source, dataset)


def identity(request):
    # An identity field named as an input field gets "_1" after its name, as in Pro; the input's fields keep theirs.
    taken = {f["name"].lower() for f in request["input"]["fields"]}
    renamed = {f["name"]: f["name"] + "_1" if f["name"].lower() in taken else f["name"] for f in request["identity"]["fields"]}
    for f in request["identity"]["fields"]:
        f["name"] = renamed[f["name"]]
    for row in request["identity"]["rows"]:
        row["values"] = {renamed.get(k, k): v for k, v in row["values"].items()}
    memory = ogr.GetDriverByName("Memory").CreateDataSource("identity")
    layer = put(memory, request["input"], "input")
    result = memory.CreateLayer("result", layer.GetSpatialRef(), layer.GetGeomType())
    # As in Pro, no pieces of a lower dimension than the input's (a line where two polygons only touch).
    layer.Identity(put(memory, request["identity"], "identity"), result, ["KEEP_LOWER_DIMENSION_GEOMETRIES=NO"])
    answer = get(result)
    for oid, row in enumerate(answer["rows"], 1):
        row["oid"] = oid
    return answer


def project(request):
    source, target = reference(request["from"]), reference(request["to"])
    if source is None or target is None:
        raise ValueError("A spatial reference without WKID or WKT can't be projected from or to.")
    transformation = osr.CoordinateTransformation(source, target)
    points = transformation.TransformPoints(request["points"]) if request["points"] else []
    if any(p[0] == float("inf") or p[1] == float("inf") for p in points):
        raise ValueError("A point falls outside the target spatial reference.")
    return {"points": [[p[0], p[1]] for p in points]}


def main(command, path=None):
    request = json.load(sys.stdin)
    if command == "create":
        create(path)
    elif command == "read":
        source = gdal.OpenEx(path, gdal.OF_VECTOR)
        return {"datasets": [get(source.GetLayer(i)) for i in range(source.GetLayerCount())] + rasters(path)}
    elif command == "write":
        write(path, request)
    elif command == "identity":
        return identity(request)
    elif command == "project":
        return project(request)
    else:
        raise ValueError(f"Unknown command {command}.")
    return {}


if __name__ == "__main__":
    try:
        json.dump(main(*sys.argv[1:]), sys.stdout)
    except Exception as error:  # the stand-in reports the message as the tool's failure
        sys.exit(f"{type(error).__name__}: {error}")
