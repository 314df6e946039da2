using Emds.AddIn.Services;

namespace Emds.AddIn.Presentation;

/// <summary>
/// Computes the visibility writes a show/hide intent requires — pure over a map snapshot.
/// </summary>
internal static class MapVisibilityPlanner
{
    /// <summary>
    /// Shows each matched layer and, for a show, its parent chain; hide touches only the
    /// matched layers. Scaffolding (Base Layers, Study Areas, Comparisons) is never written to.
    /// </summary>
    public static IReadOnlyList<(string Uri, bool Visible)> PlanToggle(
        IReadOnlyList<MapLayerSnapshot> map,
        IReadOnlyList<string> targetUris,
        bool show)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(targetUris);

        Dictionary<string, MapLayerSnapshot> byUri = new(StringComparer.Ordinal);
        foreach (MapLayerSnapshot layer in map)
        {
            byUri.TryAdd(layer.Uri, layer);
        }

        List<(string Uri, bool Visible)> plan = [];
        HashSet<string> planned = new(StringComparer.Ordinal);
        void Set(MapLayerSnapshot layer, bool visible)
        {
            // Writes only real changes, never to scaffolding, and each URI once, so an ancestor
            // shared by two targets is planned once. A hidden scaffolding ancestor stays hidden,
            // so a show can still leave the target hidden by its parent.
            if (layer.IsVisible != visible && !IsScaffolding(layer) && planned.Add(layer.Uri))
            {
                plan.Add((layer.Uri, visible));
            }
        }

        foreach (string uri in targetUris)
        {
            // URIs that are not in the snapshot are skipped without error.
            if (byUri.TryGetValue(uri, out MapLayerSnapshot? layer))
            {
                Set(layer, show);
                // Only a show walks the parents; a hide leaves them as they are. Entries follow
                // target order, each target before its ancestors, nearest first.
                if (show)
                {
                    foreach (MapLayerSnapshot ancestor in MapVisibilityProjector.Ancestors(map, layer))
                    {
                        Set(ancestor, visible: true);
                    }
                }
            }
        }

        return plan;
    }

    /// <summary>
    /// Group-layer scaffolding: group layers without a group-role stamp that are the Base Layers
    /// group or the "Study Areas" / "Comparisons" groups.
    /// </summary>
    private static bool IsScaffolding(MapLayerSnapshot layer) =>
        layer.IsGroup
        && layer.Stamp("emds/group_role") is null
        && (ArcGisLayerOrganization.IsBaseLayersGroupName(layer.Name)
            || string.Equals(layer.Name.Trim(), "Study Areas", StringComparison.OrdinalIgnoreCase)
            || string.Equals(layer.Name.Trim(), "Comparisons", StringComparison.OrdinalIgnoreCase));
}
