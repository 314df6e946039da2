/*
 * Copies the attribute rows of one feature layer in the current map into an in-memory DataTable,
 * leaving out geometry. LoadAsync finds the map and layer on the QueuedTask thread, builds columns
 * from the feature class fields through MapClrType, and then reads every row with a cursor. A
 * blank name, or a missing map or layer, yields an empty table.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace Emds.AddIn.Services;

public static class ActiveMapTableLoader
{
    public static async Task<DataTable> LoadAsync(string layerName)
    {
        if (string.IsNullOrWhiteSpace(layerName))
            return new DataTable();

        return await QueuedTask.Run(() =>
        {
            // Uses the active view's map; with no active view it falls back to the project's first
            // map item.
            var map = MapView.Active?.Map ?? Project.Current?.GetItems<MapProjectItem>().FirstOrDefault()?.GetMap();
            if (map is null)
                return new DataTable();

            var layers = map.GetLayersAsFlattenedList().OfType<FeatureLayer>().ToList();
            // A layer whose display name matches wins. Only when no name matches is each layer's
            // feature class dataset name compared, so "Roads" finds a layer renamed "Main roads"
            // if its feature class is Roads.
            var layer = layers.FirstOrDefault(l =>
                             string.Equals(l.Name, layerName, System.StringComparison.OrdinalIgnoreCase))
                        ?? layers.FirstOrDefault(l =>
                        {
                            // A layer whose feature class cannot be opened counts as a non-match,
                            // so the lookup continues.
                            try
                            {
                                using var fc = l.GetFeatureClass();
                                return fc?.GetName() is {} dsName
                                       && string.Equals(dsName, layerName, System.StringComparison.OrdinalIgnoreCase);
                            }
                            catch { return false; }
                        });
            if (layer is null)
                return new DataTable();

            var dt = new DataTable(layerName);
            using var featureClass = layer.GetFeatureClass();
            // Without a feature class the caller gets a table named after the layer, with no
            // columns.
            if (featureClass is null) return dt;

            var fields = featureClass.GetDefinition().GetFields();
            // Maps each table column to its field position, since geometry fields are skipped. For
            // fields OID, Shape and Name, columns 0 and 1 read fields 0 and 2.
            var colIndex = new List<int>();
            for (int i = 0; i < fields.Count; i++)
            {
                var f = fields[i];
                if (f.FieldType == FieldType.Geometry)
                    continue;
                dt.Columns.Add(f.Name, MapClrType(f.FieldType));
                colIndex.Add(i);
            }

            // A null filter reads all rows, and with recycling off each row is its own object,
            // disposed per iteration.
            using var cursor = featureClass.Search(null, false);
            while (cursor.MoveNext())
            {
                using var row = cursor.Current;
                if (row is null) continue;
                var dr = dt.NewRow();
                for (int c = 0; c < colIndex.Count; c++)
                {
                    var v = row[colIndex[c]];
                    // DataRow cannot hold null, so missing values are stored as DBNull.
                    dr[c] = v ?? System.DBNull.Value;
                }
                dt.Rows.Add(dr);
            }
            return dt;
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Field types without an entry become object columns.
    /// </summary>
    private static System.Type MapClrType(FieldType ft) => ft switch
    {
        FieldType.SmallInteger => typeof(short),
        FieldType.Integer => typeof(int),
        FieldType.Single => typeof(float),
        FieldType.Double => typeof(double),
        FieldType.String => typeof(string),
        FieldType.Date => typeof(System.DateTime),
        FieldType.OID => typeof(int),
        FieldType.GlobalID => typeof(string),
        FieldType.GUID => typeof(System.Guid),
        FieldType.XML => typeof(string),
        FieldType.Blob => typeof(byte[]),
        _ => typeof(object),
    };
}
