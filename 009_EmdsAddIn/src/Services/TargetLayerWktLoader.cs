namespace Emds.AddIn.Services;

using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

/// <summary>
/// Loads a map feature layer's full feature set as a DataTable with
/// WKT geometry: OBJECTID + WKT + attribute columns.
/// </summary>
public static class TargetLayerWktLoader
{
    /// <summary>
    /// Loads <paramref name="layerName"/> from the active map
    /// (falling back to the first map in the current project) as
    /// a DataTable. An empty table is returned when no map or no
    /// matching feature layer is found.
    /// </summary>
    public static Task<DataTable> LoadAsync(string layerName)
    {
        // The layer name travels in an object whose Execute runs inside QueuedTask.Run, where map
        // and feature class reads are made.
        var captured = new TargetLayerCapture { LayerName = layerName };
        return QueuedTask.Run(captured.Execute);
    }

    /// <summary>Holds the layer name for the load that runs on
    /// the queued task.</summary>
    private sealed class TargetLayerCapture
    {
        public string LayerName { get; set; } = string.Empty;

        public DataTable Execute()
        {
            // Even the empty table returned early carries the OBJECTID and WKT columns.
            var table = new DataTable("Target");
            // OBJECTID + WKT come first; the source layer's
            // attribute columns are added after them.
            table.Columns.Add("OBJECTID", typeof(long));
            table.Columns.Add("WKT",      typeof(string));

            // Pull the layer through the map's flattened layer list
            // so groups (and grouped layers inside aprx) are also
            // searchable. MapView.Active.Map.GetLayers would only
            // return top-level members.
            var host = MapView.Active?.Map
                       ?? ArcGIS.Desktop.Core.Project.Current?.GetItems<MapProjectItem>()
                                                                .FirstOrDefault()?.GetMap();
            if (host is null)
            {
                return table;
            }

            // With duplicate names across groups, the first in flattened order wins, matched
            // case-insensitively.
            var layer = host.GetLayersAsFlattenedList()
                .OfType<FeatureLayer>()
                .FirstOrDefault(l => string.Equals(l.Name, this.LayerName,
                                                   StringComparison.OrdinalIgnoreCase));
            if (layer is null)
            {
                return table;
            }

            using var featureClass = layer.GetFeatureClass();
            var definition = featureClass.GetDefinition();
            var oidField = definition.GetObjectIDField();

            // Left null when the spatial reference fails or no transformation exists. Geometries
            // are then exported in their source frame.
            ProjectionTransformation? toMercator = null;
            try
            {
                var source = definition.GetSpatialReference();
                // Geometries are exported in Web Mercator when a
                // transformation to it is available.
                toMercator = WebMercatorGeometryExport
                    .TransformationToWebMercator(source!);
                // EsriWkt names the frame of the exported WKT: Web Mercator when projecting,
                // otherwise the source WKT, or empty when there is no source reference.
                table.ExtendedProperties["EsriWkt"] = toMercator is null
                    ? (source?.Wkt ?? string.Empty)
                    : ArcGIS.Core.Geometry.SpatialReferences.WebMercator.Wkt;
            }
            catch
            {
                // If the spatial reference can't be resolved, EsriWkt stays unset and the
                // geometries are exported in their source frame.
            }

            // Build the attribute columns ahead of feature iteration
            // so a malformed row never leaves a partially populated
            // shape on the table.
            var fieldNames = new System.Collections.Generic.List<string>();
            foreach (var f in definition.GetFields())
            {
                // These types are not copied into the DataTable. The object id field is skipped
                // because it already fills OBJECTID.
                if (f.FieldType == FieldType.Geometry
                    || f.FieldType == FieldType.Blob
                    || f.FieldType == FieldType.Raster
                    || f.FieldType == FieldType.XML
                    || string.Equals(f.Name, oidField, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A field whose name is already a column, such as one called WKT, is skipped so it
                // cannot clash with the leading columns.
                if (table.Columns.Contains(f.Name))
                {
                    continue; // OBJECTID set at index 0 above; safe to skip here too
                }

                table.Columns.Add(f.Name, MapClrType(f.FieldType));
                // fieldNames lists only the columns actually added, and only those are copied per
                // row.
                fieldNames.Add(f.Name);
            }

            using var cursor = featureClass.Search();
            while (cursor.MoveNext())
            {
                using var row = cursor.Current;
                if (row is not Feature feature)
                {
                    continue;
                }

                var oid = row.GetObjectID();
                var geometry = feature.GetShape();
                // Features with no shape are dropped, so the table can hold fewer rows than the
                // layer has features.
                if (geometry is null)
                {
                    continue;
                }

                if (toMercator is not null)
                {
                    geometry = WebMercatorGeometryExport
                        .ProjectToWebMercator(geometry, toMercator);
                    // A feature whose projection yields null is dropped rather than written in
                    // another frame.
                    if (geometry is null)
                    {
                        continue;
                    }
                }

                string wkt;
                try
                {
                    wkt = GeometryEngine.Instance.ExportToWKT(
                        ArcGIS.Core.Geometry.WktExportFlags.WktExportDefaults,
                        geometry);
                }
                catch
                {
                    // Rare for a well-formed feature; fall back to
                    // the geometry's ToString.
                    wkt = geometry.ToString() ?? string.Empty;
                }

                // A feature without WKT text is left out.
                if (string.IsNullOrEmpty(wkt))
                {
                    continue;
                }

                var newRow = table.NewRow();
                newRow["OBJECTID"] = oid;
                newRow["WKT"]      = wkt;
                foreach (var name in fieldNames)
                {
                    try
                    {
                        // Null attributes become DBNull. A value the column type rejects throws,
                        // and that cell stays DBNull.
                        newRow[name] = row[name] is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : row[name] ?? DBNull.Value;
                    }
                    catch
                    {
                        // Mismatched schema or unsupported value
                        // type on this row — leave the column null
                        // rather than aborting the load.
                    }
                }
                table.Rows.Add(newRow);
            }

            return table;
        }
    }

    /// <summary>
    /// Maps an ArcGIS Data FieldType to a CLR type the DataTable
    /// can carry, with string as the fall-back (geometry, blob,
    /// raster and xml are skipped before this is called).
    /// </summary>
    private static Type MapClrType(FieldType t) => t switch
    {
        FieldType.SmallInteger => typeof(short),
        FieldType.Integer      => typeof(int),
        FieldType.BigInteger   => typeof(long),
        FieldType.Single       => typeof(float),
        FieldType.Double       => typeof(double),
        FieldType.Date         => typeof(DateTime),
        FieldType.DateOnly     => typeof(DateTime),
        FieldType.OID          => typeof(long),
        FieldType.GlobalID     => typeof(Guid),
        _                      => typeof(string),
    };
}
