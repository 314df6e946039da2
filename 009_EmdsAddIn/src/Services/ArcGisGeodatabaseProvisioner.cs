/*
 * Copies each item of a workspace copy plan into the workspace geodatabase by running one ArcGIS
 * geoprocessing tool per item, and reports what was written so that it can be undone. CopyAsync
 * walks the plan in order and collects copied output paths and failure messages. RollbackAsync
 * later deletes the datasets that report lists as copied.
 */
using ArcGIS.Desktop.Core.Geoprocessing;

namespace Emds.AddIn.Services;

/// <summary>
/// Copies a <see cref="WorkspaceCopyPlan"/>'s layers into the new workspace's geodatabase with the geoprocessing
/// tool each item's <see cref="LayerCopyTool"/> names, one dataset per item under its planned output name.
/// </summary>
public sealed class ArcGisGeodatabaseProvisioner : IGeodatabaseProvisioner
{
    public async Task<GeodatabaseProvisioningReport> CopyAsync(string workspaceFolder, WorkspaceCopyPlan plan,
        IProgress<string> progress = null, CancellationToken ct = default)
    {
        var geodatabase = Path.Combine(workspaceFolder, Emds.Core.AppPaths.WorkspaceGeodatabaseName);
        var copied = new List<string>();
        var failures = new List<string>();
        var cancelled = false;
        foreach (var item in plan.Items)
        {
            // Cancellation is checked only before each item starts; it stops the loop and is
            // reported through the outcome rather than thrown.
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            progress?.Report(item.Source.Facts.Name);
            var input = item.Source.Facts.SourcePath;
            var output = Path.Combine(geodatabase, item.OutputName);
            // FeatureClassToFeatureClass takes the geodatabase and the output name as separate
            // arguments, while CopyRows and CopyRaster take the combined output path; any tool
            // value other than the two export kinds falls through to CopyRaster.
            var (tool, values) = item.Source.Tool switch
            {
                LayerCopyTool.ExportFeatures => ("conversion.FeatureClassToFeatureClass", Geoprocessing.MakeValueArray(input, geodatabase, item.OutputName)),
                LayerCopyTool.ExportTable => ("management.CopyRows", Geoprocessing.MakeValueArray(input, output)),
                _ => ("management.CopyRaster", Geoprocessing.MakeValueArray(input, output)),
            };
            var result = await Geoprocessing.ExecuteToolAsync(tool, values).ConfigureAwait(true);
            // A failed item does not stop the loop: its messages are joined with "; " under the
            // layer name, and its output path is not counted as copied.
            if (result.IsFailed) failures.Add($"{item.Source.Facts.Name}: {string.Join("; ", result.Messages.Select(m => m.Text))}");
            else copied.Add(output);
        }
        return new GeodatabaseProvisioningReport(WorkspaceCopyPlanner.DecideOutcome(plan.Items.Count, copied.Count, cancelled),
            geodatabase, copied, failures);
    }

    public async Task<IReadOnlyList<string>> RollbackAsync(GeodatabaseProvisioningReport report)
    {
        var removed = new List<string>();
        // A delete is tried for every copied dataset even after one fails; only the successful
        // ones are returned, so comparing them with CopiedDatasets shows what remains.
        foreach (var dataset in report.CopiedDatasets)
            if (!(await Geoprocessing.ExecuteToolAsync("management.Delete", Geoprocessing.MakeValueArray(dataset)).ConfigureAwait(true)).IsFailed)
                removed.Add(dataset);
        return removed;
    }
}
