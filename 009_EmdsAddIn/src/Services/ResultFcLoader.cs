/*
 * Reads every feature of one feature class in a file geodatabase into an in-memory table holding
 * the object ID, geometry as WKT text and the plain attribute columns. The work runs inside
 * QueuedTask.Run, and the table is created before any geodatabase access, so a missing folder
 * still yields a table with just the two fixed columns. Geometry is reprojected to Web Mercator
 * when a transformation from the source spatial reference is available, and the table's EsriWkt
 * extended property records which spatial reference the WKT is in. Features without a shape, or
 * whose projection or WKT export yields nothing, are left out.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Data;
using System.IO;

namespace Emds.AddIn.Services;

/// <summary>
/// Loads a result feature class from a file geodatabase into a <see cref="DataTable"/> with a
/// WKT geometry column. Read-only: no schema mutation, no edit session, no save.
/// Runs on the QueuedTask thread (ArcGIS Pro).
/// </summary>
public static class ResultFcLoader
{
    public static Task<DataTable> LoadAsync(string fgdbPath, string featureClassName) =>
        QueuedTask.Run(() =>
        {
            var table = new DataTable(featureClassName);
            table.Columns.Add("OBJECTID", typeof(long));
            table.Columns.Add("WKT", typeof(string));

            if (!Directory.Exists(fgdbPath))
                return table;

            using var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fgdbPath)));
            using var fc = geodatabase.OpenDataset<FeatureClass>(featureClassName);
            var definition = fc.GetDefinition();
            string oidField = definition.GetObjectIDField();
            // Stays null if reading the spatial reference or building the transformation throws;
            // geometry is then exported unprojected and EsriWkt is not set.
            ProjectionTransformation? toWebMercator = null;
            try
            {
                SpatialReference? sourceSr = definition.GetSpatialReference();
                toWebMercator = WebMercatorGeometryExport.TransformationToWebMercator(sourceSr);
                // Record the spatial reference of the exported geometry so the browser does not have to assume it.
                table.ExtendedProperties["EsriWkt"] = toWebMercator is not null
                    ? SpatialReferences.WebMercator.Wkt
                    : sourceSr?.Wkt ?? string.Empty;
            }
            catch
            {
                // No spatial reference: geometry is exported as stored.
            }

            // Holds only the columns actually added here, so rows are filled from exactly those
            // fields. Columns.Contains ignores case, so a source field named "wkt" is dropped
            // rather than overwriting the geometry column.
            var attrFields = new List<string>();
            foreach (var field in definition.GetFields())
            {
                if (field.FieldType == FieldType.Geometry || field.FieldType == FieldType.Blob || field.FieldType == FieldType.Raster || field.FieldType == FieldType.XML
                    || string.Equals(field.Name, oidField, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!table.Columns.Contains(field.Name))
                {
                    table.Columns.Add(field.Name, MapClrType(field.FieldType));
                    attrFields.Add(field.Name);
                }
            }

            using var cursor = fc.Search();
            while (cursor.MoveNext())
            {
                using var row = cursor.Current;
                // Rows that are not features, and features with no shape, produce no output row.
                if (row is not Feature feature) continue;

                long objectId = feature.GetObjectID();
                Geometry? geometry = feature.GetShape();
                if (geometry is null) continue;

                if (toWebMercator is not null)
                {
                    // Skip a feature whose projection does not resolve rather than emit it unprojected.
                    geometry = WebMercatorGeometryExport.ProjectToWebMercator(geometry, toWebMercator!);
                    if (geometry is null) continue;
                }

                string wkt;
                // If WKT export throws, the geometry's own string form is used instead; an empty
                // result drops the feature.
                try
                {
                    wkt = GeometryEngine.Instance.ExportToWKT(WktExportFlags.WktExportDefaults, geometry);
                }
                catch
                {
                    wkt = geometry.ToString() ?? string.Empty;
                }
                if (string.IsNullOrEmpty(wkt)) continue;

                var newRow = table.NewRow();
                newRow["OBJECTID"] = objectId;
                newRow["WKT"] = wkt;
                foreach (var f in attrFields)
                {
                    // DateOnly values become midnight DateTime values to fit the DateTime column
                    // chosen by MapClrType. A value that cannot be read or stored leaves the cell
                    // null.
                    try { newRow[f] = row[f] is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : row[f] ?? DBNull.Value; } catch { /* leave null */ }
                }
                table.Rows.Add(newRow);
            }

            return table;
        });

    /// <summary>
    /// Any field type not listed here, such as text, becomes a string column.
    /// </summary>
    private static Type MapClrType(FieldType t) => t switch
    {
        FieldType.SmallInteger => typeof(short),
        FieldType.Integer => typeof(int),
        FieldType.BigInteger => typeof(long),
        FieldType.Single => typeof(float),
        FieldType.Double => typeof(double),
        FieldType.Date or FieldType.DateOnly => typeof(DateTime),
        FieldType.OID => typeof(long),
        FieldType.GlobalID => typeof(Guid),
        _ => typeof(string),
    };
}
