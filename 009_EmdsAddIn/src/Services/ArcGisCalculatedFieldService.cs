using System;
using Emds.AddIn.Properties;
using ArcGIS.Desktop.Editing;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Emds.AddIn.Services;

/// <summary>
/// ArcGIS SDK edition: ADDS a one-to-one CALCULATED column to a FEATURE CLASS and
/// fills it in a single edit operation. The values are computed by
/// <see cref="CalculatedFieldService"/>; only the field addition and writes below are
/// SDK-specific.
/// </summary>
internal static class ArcGisCalculatedFieldService
{
  /// <summary>
  /// Evaluates the specification against the feature class's attributes, adds the
  /// column, fills it and saves the edit session. A failure after the column was
  /// added is reported as a partial failure.
  /// </summary>
  internal static async Task<DataTable> SaveAsync(string fgdb, string tableName,
      CalculatedFieldSpec spec)
  {
    // SaveEditsAsync at the end saves every pending edit in the project, so this runs only when
    // none is waiting.
    if (Project.Current.HasEdits)
      throw new InvalidOperationException(Resources.ResourceString("CdpCalcPendingEdits"));

    // Evaluate on a snapshot first so an expression error never touches the data.
    var values = await QueuedTask.Run(() =>
    {
      using var workspace = new Geodatabase(new FileGeodatabaseConnectionPath(new System.Uri(fgdb)));
      using var featureClass = workspace.OpenDataset<FeatureClass>(tableName);
      using var definition = featureClass.GetDefinition();
      var snapshot = new DataTable();
      // The object id is the key the write pass uses to match each computed value back to its
      // feature.
      snapshot.Columns.Add("OBJECTID", typeof(long));
      // Object ids, shapes, blobs, rasters and XML are left out of the snapshot.
      var fields = definition.GetFields().Where(f => f.FieldType is not (FieldType.OID
          or FieldType.Geometry or FieldType.Blob or FieldType.Raster or FieldType.XML)).ToList();
      foreach (var field in fields)
      {
        // Short and long integers both become int, and single and double become double. Any other
        // kept type, such as text or GUID, is carried as a string.
        snapshot.Columns.Add(field.Name, field.FieldType switch
        {
          FieldType.SmallInteger or FieldType.Integer => typeof(int),
          FieldType.BigInteger => typeof(long),
          FieldType.Single or FieldType.Double => typeof(double),
          FieldType.Date or FieldType.DateOnly => typeof(DateTime),
          _ => typeof(string)
        });
      }
      using var cursor = featureClass.Search(null, false);
      while (cursor.MoveNext())
      {
        using var row = cursor.Current;
        var record = snapshot.NewRow();
        record["OBJECTID"] = row.GetObjectID();
        foreach (var field in fields)
        {
          var value = row[field.Name];
          record[field.Name] = value is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : value ?? DBNull.Value;
        }
        snapshot.Rows.Add(record);
      }
      return CalculatedFieldService.Evaluate(snapshot, spec);
    });

    // Checked again because edits can start while the snapshot is being evaluated.
    if (Project.Current.HasEdits)
      throw new InvalidOperationException(Resources.ResourceString("CdpCalcPendingEdits"));

    string path = Path.Combine(fgdb, tableName);
    string type = spec.Type switch
    {
      CalculatedFieldType.Real => "DOUBLE",
      CalculatedFieldType.Integer => "LONG",
      CalculatedFieldType.Date => "DATE",
      _ => "TEXT"
    };

    // Only text gets a length of 4000 characters. Precision and scale stay at the tool defaults
    // for every type.
    var gp = await Geoprocessing.ExecuteToolAsync("management.AddField", Geoprocessing.MakeValueArray(
        path, spec.Name, type, null, null,
        spec.Type == CalculatedFieldType.Text ? (int?)4000 : null),
        null, null, null, GPExecuteToolFlags.None);
    // The feature class is still unchanged here, so this failure is not reported as partial.
    if (gp.IsFailed)
      throw new InvalidOperationException(string.Join("\n", gp.Messages.Select(m => m.Text)));

    // Once the column exists, any further failure is reported as a partial one.
    try
    {
      await QueuedTask.Run(() =>
      {
        using var workspace = new Geodatabase(new FileGeodatabaseConnectionPath(new System.Uri(fgdb)));
        using var table = workspace.OpenDataset<FeatureClass>(tableName);
        // Object ids are unique within a feature class, so ToDictionary meets no duplicate key.
        var lookup = values.Rows.Cast<DataRow>().ToDictionary(
            r => (long)r["OBJECTID"], r => r[spec.Name]);
        var op = new EditOperation { Name = Resources.ResourceString("CdpCalcTitle"), ShowProgressor = false };
        op.Callback(context =>
        {
          int written = 0;
          using var cursor = table.Search(null, false);
          while (cursor.MoveNext())
          {
            using var row = cursor.Current;
            // A change to the feature since the preview is refused rather than
            // written against a value computed over different source data.
            if (!lookup.TryGetValue(row.GetObjectID(), out var value))
              throw new InvalidOperationException(Resources.ResourceString("CdpCalcRowsChanged"));
            // Invalidate around Store so the map and attribute views refresh the edited feature.
            context.Invalidate(row);
            row[spec.Name] = value;
            row.Store();
            context.Invalidate(row);
            written++;
          }
          // A feature deleted since the preview leaves an unmatched entry, and this count catches
          // it.
          if (written != lookup.Count)
            throw new InvalidOperationException(Resources.ResourceString("CdpCalcRowsChanged"));
        }, table);
        if (!op.Execute())
          throw new InvalidOperationException(op.ErrorMessage);
      });

      // A declined save is reported as a failure.
      if (!await Project.Current.SaveEditsAsync())
        throw new InvalidOperationException(Resources.ResourceString("CdpCalcSaveFailed"));
    }
    catch (Exception ex)
    {
      // The original exception is kept as the inner one, and the message names the column that now
      // remains in place.
      throw new InvalidOperationException(
          Resources.Format("CdpCalcPartialFailureFormat", spec.Name, ex.Message), ex);
    }
    return values;
  }
}
