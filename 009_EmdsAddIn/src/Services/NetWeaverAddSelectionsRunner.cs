/*
 * Looks up a result's feature class and its layer placement in the database, then adds one
 * symbolized map layer for each requested NetWeaver topic and removes the layers of topics being
 * taken away. ApplyAsync runs the steps in order: resolve the context, check the workspace against
 * the open project, add layers, remove layers, then save the project. Additions always run before
 * removals, and map lookups and removals run inside QueuedTask.Run. RunAsync is the add-only form.
 * The result is false only when the context cannot be resolved or the workspace check fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.Data;
using Emds.Data.Repositories;

namespace Emds.AddIn.Services;

/// <summary>
/// Adds and removes NetWeaver hotlink topic layers for a result in the active ArcGIS map.
/// </summary>
public static class NetWeaverAddSelectionsRunner
{
    /// <summary>
    /// Passes an empty removal list, so ApplyAsync only adds layers.
    /// </summary>
    public static Task<bool> RunAsync(
        Guid resultId,
        string? taskName,
        IReadOnlyList<NetWeaverHotlinkTopicRow> topics,
        CancellationToken ct = default) =>
        ApplyAsync(resultId, taskName, topics, Array.Empty<NetWeaverHotlinkTopicRow>(), ct);

    public static async Task<bool> ApplyAsync(
        Guid resultId,
        string? taskName,
        IReadOnlyList<NetWeaverHotlinkTopicRow> topicsToAdd,
        IReadOnlyList<NetWeaverHotlinkTopicRow> topicsToRemove,
        CancellationToken ct = default)
    {
        // An empty request counts as success and skips the database lookup and the workspace
        // check.
        if (topicsToAdd.Count == 0 && topicsToRemove.Count == 0)
            return true;

        // A null context means the result, its workspace, the project file or the table name could
        // not be resolved, so the caller gets false and the map is left unchanged.
        var context = await ResolveContextAsync(resultId, taskName, ct).ConfigureAwait(true);
        if (context is null)
            return false;
        if (!await CurrentProjectWorkspaceGuard.RequireWorkspaceAsync(context.WorkspaceId, ct).ConfigureAwait(true))
            return false;

        // Failures for individual topics are absorbed inside both steps, so the method can return
        // true even if some layers were not added or removed. The removal step takes no
        // cancellation token.
        await AddTopicsAsync(context, taskName, topicsToAdd, ct).ConfigureAwait(true);
        await RemoveTopicsAsync(context, taskName, topicsToRemove).ConfigureAwait(true);
        // An exception from saving is caught here and does not change the returned value.
        try
        {
            var project = Project.Current;
            if (project is not null)
                await project.SaveEditsAsync();
        }
        catch
        {
        }
        return true;
    }

    private static async Task<SelectionContext?> ResolveContextAsync(
        Guid resultId,
        string? taskName,
        CancellationToken ct)
    {
        // The database context lives only for this lookup, and the returned record carries only
        // plain values.
        await using var ctx = new EmdsDbContext(EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString));
        var result = await new ResultRepository(ctx).GetAsync(resultId, ct);
        if (result is null)
            return null;

        var workspace = await new WorkspaceRepository(ctx).GetAsync(result.WorkspaceId, ct);
        if (workspace is null || string.IsNullOrWhiteSpace(workspace.ProjectFile))
            return null;

        var projectDir = Path.GetDirectoryName(workspace.ProjectFile);
        if (string.IsNullOrEmpty(projectDir))
            return null;

        // The file geodatabase is taken as data.gdb beside the project file. For example,
        // C:\ws\proj.aprx gives C:\ws\data.gdb.
        var fgdbPath = Path.Combine(projectDir, "data.gdb");
        var resultFcName = result.TableName;

        // Placement is resolved before the table-name check, so it runs even when the result has
        // no table name.
        var placement = await ResultPlacementResolver.ResolveForResultAsync(ctx, result, taskName, ct)
            .ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(fgdbPath) || string.IsNullOrWhiteSpace(resultFcName))
            return null;
        return new SelectionContext(result.WorkspaceId, resultId, result.TaskId, fgdbPath, resultFcName, placement);
    }

    private static async Task AddTopicsAsync(
        SelectionContext context,
        string? taskName,
        IReadOnlyList<NetWeaverHotlinkTopicRow> topics,
        CancellationToken ct)
    {
        if (topics.Count == 0)
            return;

        var creator = new ArcGisProjectFileCreator();
        var symbology = new ArcGisResultSymbologyService();

        foreach (var topic in topics)
        {
            // A topic with no column name is skipped because the fixed bins need a field to
            // classify.
            if (string.IsNullOrWhiteSpace(topic.ColumnName))
                continue;

            var layerName = ResultLayerNaming.TopicLayerName(taskName, topic.TopicName);
            try
            {
                // Each new layer is stamped from the placement, the result id, the feature-class
                // name, a NETWEAVER tag and the topic name.
                var layerUri = await creator.AddLayerToActiveMapAsync(
                    context.FgdbPath,
                    context.ResultFcName,
                    layerName,
                    context.LayerPlacement,
                    ct,
                    ResultPlacementResolver.LayerStamps(
                        context.LayerPlacement,
                        context.ResultId,
                        context.ResultFcName,
                        "NETWEAVER",
                        topic.TopicName),
                    false).ConfigureAwait(true);

                // The layer is looked up inside QueuedTask.Run. A null URI, a layer that is not
                // found, or a layer that is not a feature layer all give null, which skips
                // symbology.
                var layer = await QueuedTask.Run(() =>
                    layerUri is null
                        ? null
                        : ArcGisMapLayers.ResolveMap()?.FindLayer(layerUri, true) as FeatureLayer);
                if (layer is not null)
                    await symbology.ApplyFixedBinsAsync(layer, topic.ColumnName, ResultBinScheme.NetWeaver)
                        .ConfigureAwait(true);
            }
            catch
            {
                // One topic should not stop the remaining topics.
            }
        }
    }

    private static async Task RemoveTopicsAsync(
        SelectionContext context,
        string? taskName,
        IReadOnlyList<NetWeaverHotlinkTopicRow> topics)
    {
        if (topics.Count == 0)
            return;

        await QueuedTask.Run(() =>
        {
            var map = ArcGisMapLayers.ResolveMap();
            if (map is null)
                return;
            // Names from both the current and the legacy naming scheme are checked, so layers
            // named either way can match.
            var namesToCheck = topics
                .SelectMany(t => new[]
                {
                    ResultLayerNaming.TopicLayerName(taskName, t.TopicName),
                    ResultLayerNaming.LegacyTopicLayerName(taskName, t.TopicName),
                })
                .ToArray();
            var key = new ResultLayerKey(
                context.ResultId,
                context.TaskId,
                context.ResultFcName,
                Path.Combine(context.FgdbPath, context.ResultFcName),
                null,
                false,
                namesToCheck);
            // A matched layer is kept when its emds/topic_name stamp equals a requested topic,
            // ignoring case. Layers without that stamp fall back to a name test. ToList finishes
            // matching on the snapshot before any layer is looked up in the live map.
            var candidates = ResultLayerMatcher.Match(ArcGisMapLayers.Snapshot(map), key)
                .Where(layer => topics.Any(t =>
                    string.Equals(layer.Stamp("emds/topic_name"), t.TopicName, StringComparison.OrdinalIgnoreCase)
                    || (layer.Stamp("emds/topic_name") is null
                        && ResultLayerNaming.IsTopicLayer(layer.Name, taskName, t.TopicName))))
                .Select(layer => layer.Uri)
                .ToList()
                .Select(uri => map.FindLayer(uri, true))
                .OfType<FeatureLayer>();

            foreach (var layer in candidates)
            {
                // Each removal is tried on its own, so one failing layer does not stop the others.
                try
                {
                    map.RemoveLayer(layer);
                }
                catch
                {
                }
            }
        });
    }

    /// <summary>
    /// Holds values resolved once for each apply call and shared by the add and remove steps.
    /// </summary>
    private sealed record SelectionContext(
        Guid WorkspaceId,
        Guid ResultId,
        Guid TaskId,
        string FgdbPath,
        string ResultFcName,
        ArcGisLayerPlacement LayerPlacement);
}
