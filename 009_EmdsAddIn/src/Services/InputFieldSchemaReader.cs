using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace Emds.AddIn.Services;

/// <summary>
/// Reads an eligible layer's field schema (E1.4c) — the main pane's input choices are the
/// layer's own FIELDS, read through the SAME seam the geoprocessing panes use
/// (<see cref="ArcGisMapLayers.ResolveMap"/>).
/// </summary>
/// <remarks>
/// <para>
/// An input reference names the dataset the fields belong to (<c>L4-inputs</c>), so a
/// layer is read by BOTH: the in-map layer that displays it (its live field list), then
/// the geodatabase path the task previously recorded (<c>task.InputGeodatabasePath</c>)
/// — an eligible layer being in the MAP is common but never assumed (E1.4c-M2).
/// </para>
/// </remarks>
internal static class InputFieldSchemaReader
{
    /// <summary>Maps an ArcGIS.Core field type name to the reference's own coarse kind.</summary>
    internal static Presentation.InputFieldKind KindOf(string fieldType)
    {
        // Takes the FieldType enum name as text; any name not listed maps to Other.
        return fieldType switch
        {
            "OID" => Presentation.InputFieldKind.ObjectId,
            "SmallInteger" or "Integer" or "BigInteger" => Presentation.InputFieldKind.Integer,
            "Single" or "Double" => Presentation.InputFieldKind.Real,
            "String" => Presentation.InputFieldKind.Text,
            "GUID" or "GlobalID" => Presentation.InputFieldKind.Guid,
            "Date" or "DateOnly" or "TimeOnly" or "TimestampOffset" => Presentation.InputFieldKind.Date,
            _ => Presentation.InputFieldKind.Other,
        };
    }

    /// <summary>
    /// The layer's fields, or <c>null</c> when none can be read — the main pane REFUSES to
    /// guess (E1.4c: R011's <c>alternative_field</c> was a free text box until the task's
    /// name matched a node's).
    /// </summary>
    public static Task<IReadOnlyList<Presentation.InputFieldInfo>?> ReadAsync(
        string? tableName, string? geodatabasePath)
    {
        // No table name: nothing to look up, in the map or in a geodatabase.
        if (string.IsNullOrWhiteSpace(tableName))
        {
            // Returns at once without queuing work on the ArcGIS Pro worker thread.
            return Task.FromResult<IReadOnlyList<Presentation.InputFieldInfo>?>(null);
        }

        // ArcGIS.Core data and map calls must run inside QueuedTask.Run.
        return QueuedTask.Run<IReadOnlyList<Presentation.InputFieldInfo>?>(() =>
        {
            try
            {
                // 1. The in-map layer — silent (NO refresh supplier), the same seam
                //    spatial support is read through.
                var layers = ArcGisMapLayers.ResolveMap()?.GetLayersAsFlattenedList()
                    .OfType<ArcGIS.Desktop.Mapping.FeatureLayer>().ToList()
                    ?? new List<ArcGIS.Desktop.Mapping.FeatureLayer>();
                // Layer display name wins; only if none matches is each layer's feature class name
                // tried, and a layer whose class throws is skipped.
                var layer = layers.FirstOrDefault(candidate =>
                           string.Equals(candidate.Name, tableName, StringComparison.OrdinalIgnoreCase))
                       ?? layers.FirstOrDefault(candidate =>
                           {
                               try
                               {
                                   using var featureClass = candidate.GetFeatureClass();
                                   return featureClass is not null
                                       && string.Equals(featureClass.GetName(), tableName, StringComparison.OrdinalIgnoreCase);
                               }
                               catch { return false; }
                           });

                if (layer is not null)
                {
                    using var featureClass = layer.GetFeatureClass();
                    if (featureClass is not null)
                    {
                        // A matched layer with no feature class falls through to the geodatabase
                        // path.
                        return Fields(featureClass.GetDefinition().GetFields());
                    }
                }

                // 2. The recorded geodatabase TABLE — a FILE (".gdb") or ENTERPRISE (SDE)
                //    geodatabase; a path-sourced table is not in the map (§3.3). A recorded
                //    connection that vanished reports no discoverable inputs — never a guess.
                if (string.IsNullOrWhiteSpace(geodatabasePath))
                {
                    return null;
                }

                Geodatabase geodatabase;
                // Any ".sde" anywhere in the path selects the enterprise branch. For
                // "C:\c\gis.sde::Owner" the connection file is "C:\c\gis.sde" (index + 4) and
                // "Owner" (after ".sde::", index + 6) is the second argument; without "::" that
                // argument is null.
                var opened = geodatabasePath.IndexOf(".sde", StringComparison.OrdinalIgnoreCase) >= 0;
                if (opened)
                {
                    // An ENTERPRISE geodatabase is reachable only through its CONNECTION
                    // FILE (".sde"), by name — the sibling surfaces that read fields this
                    // way (the rules editor's attribute extent, Re-key from a Table) do
                    // exactly this; a directory path here could never open (E2.7c-1a).
                    var connectionFile = geodatabasePath[..(geodatabasePath.IndexOf(".sde", StringComparison.OrdinalIgnoreCase) + 4)];
                    var schemaSeparator = geodatabasePath.IndexOf(".sde::", StringComparison.OrdinalIgnoreCase);
                    geodatabase = new Geodatabase(new DatabaseConnectionFile(
                        new Uri(connectionFile, UriKind.RelativeOrAbsolute),
                        schemaSeparator >= 0 ? geodatabasePath[(schemaSeparator + 6)..] : null));
                    using (geodatabase)
                    using (ArcGIS.Core.Data.Table table = geodatabase.OpenDataset<ArcGIS.Core.Data.Table>(tableName))
                    {
                        return Fields(table.GetDefinition().GetFields());
                    }
                }

                // A file geodatabase is a directory; a missing one returns null before opening is
                // tried.
                if (!Directory.Exists(geodatabasePath))
                {
                    return null;
                }

                // new Uri here requires an absolute path; a relative one throws and the catch
                // below returns null.
                geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(
                    new Uri(geodatabasePath)));
                using (geodatabase)
                using (ArcGIS.Core.Data.Table table = geodatabase.OpenDataset<ArcGIS.Core.Data.Table>(tableName))
                {
                    return Fields(table.GetDefinition().GetFields());
                }
            }
            catch (Exception)
            {
                // No map, a lock, a vanished layer: the point does NOT run until its
                // source can be examined (fail closed) — this reader merely reports that.
                return null;
            }
        });
    }

    /// <summary>
    /// Geometry, blob, XML and raster fields are dropped; every other field is kept in its original
    /// order.
    /// </summary>
    private static IReadOnlyList<Presentation.InputFieldInfo> Fields(
        IReadOnlyList<ArcGIS.Core.Data.Field> fields)
    {
        // Geometry is not an analysis attribute; the OID earns its kind (the key itself).
        return fields
            .Where(field => field.FieldType is not (FieldType.Geometry or FieldType.Blob or FieldType.XML or FieldType.Raster))
            .Select(field => new Presentation.InputFieldInfo(field.Name, KindOf(field.FieldType.ToString())))
            .ToArray();
    }
}
