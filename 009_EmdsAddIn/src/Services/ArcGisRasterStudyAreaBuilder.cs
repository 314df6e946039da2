/*
 * Builds a raster study's overlay in the workspace geodatabase with ArcGIS geoprocessing and
 * returns a report of steps, warnings and errors, without throwing for missing layers. BuildAsync
 * resolves the target, snap and carry-forward names to dataset paths through
 * StudyAreaOverlayNaming. It builds one environment array that every copy shares, copies the
 * target first, then copies each carried raster. A missing or failed target ends the build with
 * errors, while problems with a carried raster only add warnings.
 */
using ArcGIS.Desktop.Core.Geoprocessing;
using Emds.Core.Domain;
using Emds.Data.Services;

namespace Emds.AddIn.Services;

/// <summary>
/// Builds a raster study's overlay raster in the workspace geodatabase with ArcGIS geoprocessing:
/// the target raster is copied in under the study's overlay name, aligned by the request's snap
/// raster, cell size, extent and resampling; the carried-forward rasters are copied beside it
/// under the same alignment.
/// </summary>
public sealed class ArcGisRasterStudyAreaBuilder : IStudyAreaOverlayBuilder
{
    public async Task<StudyAreaOverlayReport> BuildAsync(Study study, StudyCreationRequest request, string fgdbPath,
        IProgress<string> progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(study);
        ArgumentNullException.ThrowIfNull(request);
        var alignment = request.RasterAlignment;
        var report = new StudyAreaOverlayReport
        {
            Mode = "raster" + (alignment is null ? string.Empty : $" ({alignment.Resampling}, {alignment.ExtentMode})"),
            Engine = "ArcGIS geoprocessing",
            FgdbPath = fgdbPath
        };
        var outName = StudyAreaOverlayNaming.OutputName(study, request);
        // The first target layer is used; with no target list the reference layer name is used
        // instead, which may be null and is caught by the check below.
        var targetName = request.TargetLayers?.FirstOrDefault() ?? request.ReferenceLayerName;
        // The target is removed case-insensitively from the carry-forward list, so it is not
        // copied a second time under a carried name.
        var carried = (request.RasterCarryForward ?? Array.Empty<RasterCarryForwardSpec>())
            .Where(c => !string.Equals(c.LayerName, targetName, StringComparison.OrdinalIgnoreCase)).ToList();
        var paths = await StudyAreaOverlayNaming.ResolveLayerPathsAsync(
            new[] { targetName, alignment?.SnapToLayer }.Concat(carried.Select(c => c.LayerName)), raster: true).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(targetName) || !paths.TryGetValue(targetName, out var targetPath))
        {
            report.Errors.Add($"The target raster '{targetName}' is not in the active map or has no dataset.");
            return report;
        }

        // A snap layer that does not resolve leaves snap null, which also turns off the snap
        // extent; the build then runs without snapping.
        var snap = alignment?.SnapToLayer is { } snapName && paths.TryGetValue(snapName, out var snapPath) ? snapPath : null;
        var env = Geoprocessing.MakeEnvironmentArray(
            workspace: fgdbPath,
            snapRaster: snap,
            cellSize: string.IsNullOrWhiteSpace(alignment?.CellSize) ? null : alignment!.CellSize,
            extent: snap != null && string.Equals(alignment?.ExtentMode, "Snap raster", StringComparison.OrdinalIgnoreCase) ? snap : null,
            resamplingMethod: alignment?.Resampling,
            overwriteoutput: true);

        progress?.Report($"Copying {targetName} into the workspace geodatabase…");
        var copy = await Geoprocessing.ExecuteToolAsync("management.CopyRaster",
            Geoprocessing.MakeValueArray(targetPath, Path.Combine(fgdbPath, outName)), env, ct, null, GPExecuteToolFlags.None).ConfigureAwait(false);
        report.StepLog.Add($"CopyRaster {targetPath} -> {outName}: {(copy.IsFailed ? "failed" : "ok")}");
        if (copy.IsFailed)
        {
            report.Errors.AddRange(copy.ErrorMessages.Select(m => m.Text));
            return report;
        }

        foreach (var spec in carried)
        {
            // Cancellation between carried rasters throws rather than returning a partial report.
            ct.ThrowIfCancellationRequested();
            if (!paths.TryGetValue(spec.LayerName, out var path))
            {
                report.Warnings.Add($"The raster '{spec.LayerName}' is not in the active map; it was not carried forward.");
                continue;
            }
            progress?.Report($"Carrying {spec.LayerName} forward…");
            // Each carried raster gets the overlay name, an underscore, then the layer's dataset
            // name, so it sits beside the target under a shared prefix.
            var name = $"{outName}_{StudyOverlayName.ToDatasetName(spec.LayerName)}";
            var carry = await Geoprocessing.ExecuteToolAsync("management.CopyRaster",
                Geoprocessing.MakeValueArray(path, Path.Combine(fgdbPath, name)), env, ct, null, GPExecuteToolFlags.None).ConfigureAwait(false);
            report.StepLog.Add($"CopyRaster {path} -> {name}: {(carry.IsFailed ? "failed" : "ok")}");
            if (carry.IsFailed)
                report.Warnings.AddRange(carry.ErrorMessages.Select(m => $"{spec.LayerName}: {m.Text}"));
        }

        // This is set only after the target copy succeeded; a report returned early leaves it
        // unset.
        report.OverlayFeatureClass = outName;
        progress?.Report($"Study raster {outName} ready.");
        return report;
    }
}
