using Emds.AddIn.Properties;
using Emds.Core.Provenance;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Emds.AddIn.Services;

/// <summary>
/// Makes a confirmed deletion real inside ArcGIS Pro: geodatabase tables are
/// removed with the Delete / Delete Field geoprocessing tools, and the layers
/// of removed results leave the open map. Every geodatabase mutation goes
/// through Pro's geoprocessing tools.
/// </summary>
internal static class ArcGisDeletionCleanup
{
    /// <summary>
    /// Applies the preview. The map is changed first (it holds file locks on
    /// the very tables being removed); the geoprocessing tools then perform
    /// the actual deletion. Datasets Pro refuses to remove are returned so
    /// the command can say which ones it could not deliver.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ApplyAsync(DeletionPreview preview, string fgdb)
    {
        // Layers are removed on the Pro data thread to release their locks.
        await QueuedTask.Run(() =>
        {
            // With no open map there are no layers to release, but the datasets are still deleted
            // below.
            Map map = ArcGisMapLayers.ResolveMap();
            if (map is null)
                return;

            foreach (string name in DeletionService.MapRemovals(
                         ArcGisMapLayers.Snapshot(map), preview.Plan, preview.ResultKeys))
            {
                // The recursive search also finds layers inside group layers. A name that is
                // already gone is skipped.
                Layer layer = map.FindLayer(name, recursive: true);
                if (layer is not null)
                    map.RemoveLayer(layer);
            }
        }).ConfigureAwait(true);

        var failed = new List<string>();
        // When there is nothing to delete, or the geodatabase folder is missing, the list comes
        // back empty and no failure is reported.
        if (preview.Plan.Datasets.Count == 0 || string.IsNullOrWhiteSpace(fgdb) || !Directory.Exists(fgdb))
            return failed;

        // Listed once, on the data thread, before any tool runs.
        HashSet<string> existing = await QueuedTask.Run(() => ExistingDatasets(fgdb))
            .ConfigureAwait(true);

        foreach (DatasetDeletion dataset in preview.Plan.Datasets.Where(d => existing.Contains(d.Table)))
        {
            string path = Path.Combine(fgdb, dataset.Table);
            // A source whose last derived result is going away leaves the
            // tree, so its tracking columns go rather than being orphaned.
            bool dropColumns = dataset.Columns.Count > 0;
            try
            {
                IReadOnlyList<string> arguments = await QueuedTask.Run(() => dropColumns
                    ? Geoprocessing.MakeValueArray(path, string.Join(";", dataset.Columns))
                    : Geoprocessing.MakeValueArray(path)).ConfigureAwait(true);
                IGPResult result = await Geoprocessing.ExecuteToolAsync(
                    dropColumns ? "management.DeleteField" : "management.Delete", arguments,
                    // Recorded in the project's geoprocessing history only.
                    null, null, null,
                    GPExecuteToolFlags.AddToHistory).ConfigureAwait(true);
                // A failed tool run returns a result rather than throwing, so both this path and
                // the catch record the dataset.
                if (result.IsFailed)
                    failed.Add(dataset.Table);
            }
            catch (Exception ex)
            {
                // A failed dataset does not abort the rest: it is logged,
                // remembered for the notice, and the remaining datasets go on.
                StartupDiagnostics.LogException("Delete: dataset " + dataset.Table, ex);
                failed.Add(dataset.Table);
            }
        }
        // An empty list means every existing dataset in the plan was removed.
        return failed;
    }

    /// <summary>
    /// Names of the feature classes, tables and raster datasets the
    /// geodatabase holds, compared case-insensitively. Datasets already gone
    /// are skipped, so a retried plan does not report a failure over them.
    /// </summary>
    private static HashSet<string> ExistingDatasets(string fgdb)
    {
        using var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fgdb)));
        return (geodatabase.GetDefinitions<FeatureClassDefinition>().Select(d => d.GetName())
                .Concat(geodatabase.GetDefinitions<TableDefinition>().Select(d => d.GetName()))
                .Concat(geodatabase.GetDefinitions<ArcGIS.Core.Data.Raster.RasterDatasetDefinition>()
                    .Select(d => d.GetName())))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
