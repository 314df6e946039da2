// Stand-in for ArcGIS Pro (the host program, which can't be had here): the stand-in's way to GDAL, which does the
// work the stand-in has no engine for (file geodatabases on disk, with its own raster storage in them, Identity,
// projections through osr). It runs Pro's Python as the build lays it out (Python/envs/arcgispro-py3/python.exe beside
// ArcGIS.dll, a launcher of /usr/bin/python3 with Debian's python3-gdal) on Python/standin_gdal.py, whose header
// describes the requests.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data
{
    internal static class Gdal
    {
        /// <summary>Runs one command of standin_gdal.py; its error message becomes a GeodatabaseException.</summary>
        public static JsonNode Run(string command, JsonNode request, string path = null)
        {
            var python = Path.Combine(Path.GetDirectoryName(typeof(Gdal).Assembly.Location)!, "Python");
            var start = new ProcessStartInfo(Path.Combine(python, "envs", "arcgispro-py3", "python.exe"))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var argument in new[] { Path.Combine(python, "standin_gdal.py"), command, path }.Where(a => a is not null))
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start) ?? throw new GeodatabaseException("GDAL's Python could not be started.");
            // Both pipes are read while the request is written, so neither side waits on a full pipe.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write((request ?? new JsonObject()).ToJsonString());
            process.StandardInput.Close();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new GeodatabaseException($"GDAL ({command}): {error.Result.Trim()}");
            return JsonNode.Parse(output.Result);
        }

        /// <summary>A table or feature class as standin_gdal.py reads it: fields without OBJECTID and Shape, shapes as WKT; a raster
        /// with its extent and its cells row by row from the top.</summary>
        public static JsonObject ToJson(DatasetData data)
        {
            var json = new JsonObject
            {
                ["name"] = data.Name,
                ["sr"] = data.SpatialReference is { } sr ? new JsonObject { ["wkid"] = sr.Wkid, ["wkt"] = sr.Wkt } : null,
            };
            if (data.Kind == DatasetKind.Raster)
            {
                json["extent"] = data.Extent is { } e ? new JsonArray(e.XMin, e.YMin, e.XMax, e.YMax) : null;
                json["pixels"] = new JsonArray(Enumerable.Range(0, data.Pixels.GetLength(0)).Select(r => (JsonNode)new JsonArray(
                    Enumerable.Range(0, data.Pixels.GetLength(1)).Select(c => (JsonNode)data.Pixels[r, c]).ToArray())).ToArray());
                return json;
            }
            json["shapeType"] = data.Kind == DatasetKind.FeatureClass ? data.ShapeType.ToString() : null;
            json["fields"] = new JsonArray(data.Fields.Where(f => f.FieldType is not (FieldType.OID or FieldType.Geometry))
                .Select(f => (JsonNode)new JsonObject { ["name"] = f.Name, ["type"] = f.FieldType.ToString() }).ToArray());
            json["rows"] = new JsonArray(data.Rows.Select(row => (JsonNode)new JsonObject
            {
                ["oid"] = row.Oid,
                ["values"] = new JsonObject(row.Values.Where(v => !v.Key.Equals(DatasetData.ShapeField, StringComparison.OrdinalIgnoreCase))
                    .Select(v => KeyValuePair.Create(v.Key, JsonSerializer.SerializeToNode(v.Value)))),
                ["shape"] = (row.Values.GetValueOrDefault(DatasetData.ShapeField) as Geometry.Geometry)?.ToString(),
            }).ToArray());
            return json;
        }

        /// <summary>A dataset standin_gdal.py gave back (shapes as GeoJSON geometry), under its own name or the one given; a raster
        /// from the stand-in's raster storage counts as written there.</summary>
        public static DatasetData FromJson(JsonNode node, string name = null)
        {
            var shapeType = (string)node["shapeType"];
            var sr = node["sr"] is { } s ? Reference((int)s["wkid"], (string)s["wkt"]) : null;
            if (node["pixels"] is JsonArray cells)
            {
                var pixels = new double[cells.Count, cells.FirstOrDefault()?.AsArray().Count ?? 0];
                for (var r = 0; r < pixels.GetLength(0); r++)
                    for (var c = 0; c < pixels.GetLength(1); c++)
                        pixels[r, c] = (double)cells[r]![c]!;
                var extent = node["extent"] is JsonArray x ? EnvelopeBuilderEx.CreateEnvelope((double)x[0], (double)x[1], (double)x[2], (double)x[3], sr) : null;
                return new DatasetData(name ?? (string)node["name"], DatasetKind.Raster, []) { Pixels = pixels, Extent = extent, SpatialReference = sr, Written = true };
            }
            var data = new DatasetData(name ?? (string)node["name"], shapeType is null ? DatasetKind.Table : DatasetKind.FeatureClass,
                node["fields"]!.AsArray().Select(f => new Field((string)f["name"], Enum.Parse<FieldType>((string)f["type"]))))
            {
                ShapeType = shapeType is null ? GeometryType.Unknown : Enum.Parse<GeometryType>(shapeType),
                SpatialReference = sr,
            };
            foreach (var row in node["rows"]!.AsArray())
            {
                var rowData = new RowData((long)row["oid"]);
                foreach (var (field, value) in row["values"]!.AsObject())
                    rowData.Values[field] = data.Coerce(field, value?.GetValueKind() switch
                    {
                        JsonValueKind.String => (string)value,
                        JsonValueKind.Number => value.AsValue().TryGetValue<long>(out var whole) ? whole : (double)value,
                        _ => null,
                    });
                if (row["shape"] is JsonObject shape) rowData.Values[DatasetData.ShapeField] = Shape(shape, sr);
                data.Rows.Add(rowData);
            }
            data.NextOid = data.Rows.Select(r => r.Oid).DefaultIfEmpty(0).Max() + 1;
            return data;
        }

        private static SpatialReference Reference(int wkid, string wkt) =>
            wkid is 4326 or 3857 ? SpatialReferenceBuilder.CreateSpatialReference(wkid) : new SpatialReference(wkid, wkt);

        private static Geometry.Geometry Shape(JsonObject geometry, SpatialReference sr)
        {
            var coordinates = geometry["coordinates"]!;
            MapPoint Point(JsonNode p) => new((double)p[0], (double)p[1], sr);
            IEnumerable<IEnumerable<MapPoint>> Parts(JsonNode parts) => parts.AsArray().Select(part => part!.AsArray().Select(Point));
            return (string)geometry["type"] switch
            {
                "Point" => Point(coordinates),
                "LineString" => new Polyline([coordinates.AsArray().Select(Point)], sr),
                "MultiLineString" => new Polyline(Parts(coordinates), sr),
                "Polygon" => new Polygon(Parts(coordinates), sr),
                "MultiPolygon" => new Polygon(coordinates.AsArray().SelectMany(Parts), sr),
                var type => throw new GeodatabaseException($"The stand-in holds no {type} shapes."),
            };
        }

        /// <summary>The points transformed by GDAL's osr from one reference to the other.</summary>
        public static IReadOnlyList<MapPoint> Project(IReadOnlyList<MapPoint> points, SpatialReference from, SpatialReference to)
        {
            JsonObject Sr(SpatialReference sr) => new() { ["wkid"] = sr.Wkid, ["wkt"] = sr.Wkt };
            var answer = Run("project", new JsonObject
            {
                ["from"] = Sr(from), ["to"] = Sr(to),
                ["points"] = new JsonArray(points.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray()),
            });
            return answer["points"]!.AsArray().Select(p => new MapPoint((double)p![0], (double)p[1], to)).ToList();
        }
    }
}
