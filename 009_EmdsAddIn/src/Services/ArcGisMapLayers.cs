using System;
using System.Collections.Generic;
using System.Linq;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;

namespace Emds.AddIn.Services;

/// <summary>
/// Reads and writes the stamps on ArcGIS layers, and takes snapshots of the layers the app
/// organizes. Called only on the Main CIM Thread (QueuedTask).
/// </summary>
internal static class ArcGisMapLayers
{
    /// <summary>
    /// Prefers the active view's map. Otherwise it uses the first map in the project, which may not
    /// be open.
    /// </summary>
    internal static Map? ResolveMap() => MapView.Active?.Map ?? Project.Current?.GetItems<MapProjectItem>().FirstOrDefault()?.GetMap();

    internal static IReadOnlyDictionary<string, string> ReadStamps(Layer layer)
    {
        try
        {
            var properties = layer.GetDefinition()?.CustomProperties;
            // Returns the shared empty instance for a missing definition or no properties, so
            // callers must not cast and mutate the result.
            if (properties is not { Length: > 0 }) return Empty;

            // Only the add-in's own "emds/" keys are read. ArcGIS may add custom properties of
            // its own to a layer, and those are skipped.
            var stamps = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in properties)
            {
                var key = property?.Key;
                // The prefix check is case-sensitive, so "EMDS/..." keys are ignored.
                if (key is null || !key.StartsWith("emds/", StringComparison.Ordinal)) continue;
                // Properties with a null value are skipped. When a key repeats, the last entry
                // wins.
                if (property!.Value is { } value) stamps[key] = value;
            }
            return stamps;
        }
        catch (Exception)
        {
            // A layer that cannot be read is treated as unstamped.
            return Empty;
        }
    }

    /// <summary>
    /// Merges the stamps into the layer's custom properties. The definition is written back
    /// only if a value was added or changed. This never throws.
    /// </summary>
    internal static void WriteStamps(Layer layer, IReadOnlyDictionary<string, string> stamps)
    {
        if (stamps is null || stamps.Count == 0) return;
        try
        {
            var def = layer.GetDefinition();
            if (def == null) return;
            // When a key repeats, only its last value is kept, and entries with a null key are
            // dropped. Both are written back only if a stamp changes.
            var customProperties = (def.CustomProperties ?? [])
                .Where(property => property?.Key != null)
                .GroupBy(property => property!.Key!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);

            var changed = false;
            foreach (var (key, value) in stamps)
            {
                // The comparison is ordinal, so a value that differs only in case counts as a
                // change.
                if (!customProperties.TryGetValue(key, out var current) || current != value)
                {
                    customProperties[key] = value;
                    changed = true;
                }
            }

            // If nothing differs, the definition is not written back.
            if (!changed) return;

            // Keys other than the add-in's are kept and written back with the merged stamps.
            def.CustomProperties = customProperties.Select(pair => new ArcGIS.Core.CIM.CIMStringMap
            {
                Key = pair.Key,
                Value = pair.Value,
            }).ToArray();
            layer.SetDefinition(def);
        }
        catch (Exception) { /* soft-fail: the live group still organizes visually this session */ }
    }

    /// <summary>
    /// Every layer in the map, flattened, as plain snapshots.
    /// </summary>
    internal static IReadOnlyList<MapLayerSnapshot> Snapshot(Map map) =>
        map.GetLayersAsFlattenedList().Select(Snapshot).ToList();

    /// <summary>
    /// One snapshot for every direct child of the group, whether or not it is a group itself.
    /// </summary>
    internal static IReadOnlyList<MapLayerSnapshot> Children(GroupLayer group) =>
        group.Layers.Select(Snapshot).ToList();

    internal static MapLayerSnapshot Snapshot(Layer layer)
    {
        // Top-level layers have the map as parent, not a layer, so their parent URI is null.
        var parent = layer.Parent is Layer parentLayer ? parentLayer.URI : null;
        bool visible;
        // If visibility cannot be read, the layer is reported as visible.
        try { visible = layer.IsVisible; } catch (Exception) { visible = true; }
        return new MapLayerSnapshot(layer.URI, parent, layer.Name, layer is GroupLayer, visible,
            ReadStamps(layer), DatasetPathOf(layer));
    }

    // The dataset path is built from WorkspaceConnectionString + Dataset. It is null for group
    // layers and for layers that have no standard data connection.
    internal static string? DatasetPathOf(Layer layer)
    {
        if (layer is GroupLayer) return null;
        try
        {
            var connection = layer.GetDataConnection() as ArcGIS.Core.CIM.CIMStandardDataConnection;
            return connection == null ? null : ResultLayerMatcher.DatasetPath(connection.WorkspaceConnectionString,
                connection.Dataset);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();
}
