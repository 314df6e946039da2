/*
 * Builds a vector study's overlay feature class in the workspace geodatabase with ArcGIS
 * geoprocessing and reports steps, warnings and errors. BuildAsync resolves every named layer to a
 * dataset path in one pass over the active map, then copies the target features under the overlay
 * name. Each overlay or selector layer is then intersected in turn with Identity into a temporary
 * dataset, and that dataset replaces the study feature class, so later layers build on the
 * attributes earlier ones added. StudyAreaOverlayNaming supplies the output name and the layer
 * lookup to both this builder and the raster builder.
 */
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Emds.Core.Domain;
using Emds.Data.Services;

namespace Emds.AddIn.Services;

/// <summary>
/// Builds a vector study's overlay feature class in the workspace geodatabase with ArcGIS
/// geoprocessing: the target layer (only its selected features, when some were picked) is copied
/// in under the study's overlay name, then each overlay/selector layer is laid over it with
/// Identity, so every study feature carries the attributes of the layers it falls in.
/// </summary>
public sealed class ArcGisStudyAreaOverlayBuilder : IStudyAreaOverlayBuilder
{
    public async Task<StudyAreaOverlayReport> BuildAsync(Study study, StudyCreationRequest request, string fgdbPath,
        IProgress<string> progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(study);
        ArgumentNullException.ThrowIfNull(request);
        var report = new StudyAreaOverlayReport
        {
            Mode = request.SimplifyPolygons ? "overlay (simplified)" : "overlay",
            Engine = "ArcGIS geoprocessing",
            FgdbPath = fgdbPath
        };
        // The output name is resolved once and reused for the copy, every Identity pass and the
        // final report.
        var outName = StudyAreaOverlayNaming.OutputName(study, request);
        // With overwriteoutput on, a rerun or a leftover temporary dataset of the same name is
        // replaced rather than failing the tool.
        var env = Geoprocessing.MakeEnvironmentArray(workspace: fgdbPath, overwriteoutput: true);

        var targetName = request.TargetLayers?.FirstOrDefault() ?? request.ReferenceLayerName;
        // Resolving the target and every overlay name in one call reads the map once; the target
        // name can be null here and is caught by the check below.
        var layers = await StudyAreaOverlayNaming.ResolveLayerPathsAsync(
            new[] { targetName }.Concat(request.OverlayLayers ?? Array.Empty<string>())
                .Concat(request.SelectorLayers ?? Array.Empty<string>())
                .Concat(request.SelectorWithDataLayers ?? Array.Empty<string>()), raster: false).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(targetName) || !layers.TryGetValue(targetName, out var targetPath))
        {
            report.Errors.Add($"The target layer '{targetName}' is not in the active map or has no dataset.");
            return report;
        }

        // 1. The study area itself: the target features (a where clause keeps only the selected ones).
        progress?.Report($"Copying {targetName} into the workspace geodatabase…");
        // Selected ids 3 and 7 give "OBJECTID IN (3,7)"; a null or empty selection gives an empty
        // clause, which copies every feature.
        var where = request.SelectedFeatureIds is { Count: > 0 } ids ? $"OBJECTID IN ({string.Join(",", ids)})" : string.Empty;
        var copy = await Geoprocessing.ExecuteToolAsync("conversion.FeatureClassToFeatureClass",
            Geoprocessing.MakeValueArray(targetPath, fgdbPath, outName, where), env, ct, null, GPExecuteToolFlags.None).ConfigureAwait(false);
        report.StepLog.Add($"FeatureClassToFeatureClass {targetPath} -> {outName}: {(copy.IsFailed ? "failed" : "ok")}");
        if (copy.IsFailed)
        {
            report.Errors.AddRange(copy.ErrorMessages.Select(m => m.Text));
            return report;
        }

        // 2. Each overlay layer laid over the study area.
        var overlayNames = (request.OverlayLayers ?? Array.Empty<string>())
            .Concat(request.SelectorLayers ?? Array.Empty<string>())
            .Concat(request.SelectorWithDataLayers ?? Array.Empty<string>())
            .Where(n => !string.Equals(n, targetName, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // This path stays the same across passes because each Identity output is renamed back onto
        // it.
        var current = Path.Combine(fgdbPath, outName);
        // The overlay names leave out the target and repeated names (case-insensitive), so a layer
        // listed as both overlay and selector is laid over only once.
        foreach (var overlay in overlayNames)
        {
            // Cancellation between overlays throws, and the study feature class keeps the result
            // of the last completed pass.
            ct.ThrowIfCancellationRequested();
            if (!layers.TryGetValue(overlay, out var overlayPath))
            {
                report.Warnings.Add($"The overlay layer '{overlay}' is not in the active map; it was skipped.");
                continue;
            }
            progress?.Report($"Overlaying {overlay}…");
            // The temporary name is the same for every pass; it is free again once the previous
            // pass renamed its output onto the study name.
            var identityName = outName + "_identity";
            // "ALL" keeps every attribute field of both inputs in the Identity output.
            var identity = await Geoprocessing.ExecuteToolAsync("analysis.Identity",
                Geoprocessing.MakeValueArray(current, overlayPath, Path.Combine(fgdbPath, identityName), "ALL"),
                env, ct, null, GPExecuteToolFlags.None).ConfigureAwait(false);
            report.StepLog.Add($"Identity {overlay}: {(identity.IsFailed ? "failed" : "ok")}");
            // An Identity failure ends the whole build with errors, leaving OverlayFeatureClass
            // unset even though earlier passes were applied.
            if (identity.IsFailed)
            {
                report.Errors.AddRange(identity.ErrorMessages.Select(m => m.Text));
                return report;
            }
            // The output is confirmed by listing the geodatabase, so a tool that reports success
            // but writes nothing never leads to deleting the study area below.
            var existing = await StudyOverlayProbe.ListDatasetNamesAsync(fgdbPath).ConfigureAwait(false);
            if (!existing.Contains(identityName))
            {
                report.Warnings.Add($"Identity with '{overlay}' wrote no output; the overlay keeps the study area without it.");
                continue;
            }
            // The study feature class is deleted first so that the Identity output can be renamed
            // onto its exact path.
            await Geoprocessing.ExecuteToolAsync("management.Delete", Geoprocessing.MakeValueArray(current), env, ct, null, GPExecuteToolFlags.None).ConfigureAwait(false);
            await Geoprocessing.ExecuteToolAsync("management.Rename",
                Geoprocessing.MakeValueArray(Path.Combine(fgdbPath, identityName), current), env, ct, null, GPExecuteToolFlags.None).ConfigureAwait(false);
        }

        report.OverlayFeatureClass = outName;
        progress?.Report($"Study overlay {outName} ready.");
        return report;
    }
}

/// <summary>Names and map-layer lookups the study overlay builders share.</summary>
internal static class StudyAreaOverlayNaming
{
    /// <summary>The request's overlay name, else the study's resolved overlay name, else the convention.</summary>
    public static string OutputName(Study study, StudyCreationRequest request) =>
        StudyOverlayName.ToDatasetName(!string.IsNullOrWhiteSpace(request.OverlayName)
            ? request.OverlayName
            : StudyOverlayName.Resolve(study) ?? study.Name + StudyOverlayName.Suffix);

    /// <summary>The dataset path of each named layer of the active map (feature or raster layers).</summary>
    public static Task<Dictionary<string, string>> ResolveLayerPathsAsync(IEnumerable<string?> names, bool raster) =>
        QueuedTask.Run(() =>
        {
            // Names are matched case-insensitively, so "Roads" and "roads" refer to the same
            // layer.
            var wanted = names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // With no map the result is empty, so every caller then reports its target as not in
            // the map.
            var map = ArcGisMapLayers.ResolveMap();
            if (map == null)
                return found;
            foreach (var layer in map.GetLayersAsFlattenedList())
            {
                // With two layers of the same name in different groups, the first one in flattened
                // map order is used and later ones are ignored.
                if (!wanted.Contains(layer.Name) || found.ContainsKey(layer.Name))
                    continue;
                // Only layers of the requested kind count, so a feature layer that shares a
                // raster's name is skipped in a raster lookup, and the other way round.
                if (raster ? layer is not RasterLayer : layer is not FeatureLayer)
                    continue;
                // A layer with no dataset path is left out, which callers treat the same as a
                // layer that is not in the map.
                if (ArcGisMapLayers.DatasetPathOf(layer) is { Length: > 0 } path)
                    found[layer.Name] = path;
            }
            return found;
        });
}
