using Emds.AddIn.Services;

namespace Emds.AddIn.Presentation;

/// <summary>
/// Projects the visibility of the active map's layers onto a pane display state. Result
/// targets resolve through <see cref="ResultLayerMatcher"/>; other targets resolve their
/// declared group path to a single wrapper group.
/// </summary>
internal static class MapVisibilityProjector {
    /// <summary>Guard for malformed cyclic parent graphs. Projects stop here instead of looping.</summary>
    internal const int MaximumDepth = 64;

    /// <summary>Resolves the target's layers in the map and combines them into one display state.</summary>
    public static PaneMapState Project(IReadOnlyList<MapLayerSnapshot> map, PaneMapTarget target)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(target);

        // A result target may match several layers. A group target resolves to at most one
        // wrapper, or to none when the path does not resolve.
        IReadOnlyList<MapLayerSnapshot> members = target.Result is { } result
            ? ResultLayerMatcher.Match(map, result)
            : FindGroup(map, target.GroupPath) is { } group
                ? [group]
                : [];
        return State(map, members);
    }

    /// <summary>
    /// Combines resolved layer rows into one pane display state. When every member is visible,
    /// the ancestors of the first member are inspected for a hidden parent.
    /// </summary>
    public static PaneMapState State(
        IReadOnlyList<MapLayerSnapshot> map,
        IReadOnlyList<MapLayerSnapshot> members)
    {
        if (members.Count == 0)
        {
            // Nothing has been materialised into the active map yet.
            return PaneMapState.NotInMap;
        }

        string[] uris = members.Select(member => member.Uri).ToArray();
        int visible = members.Count(member => member.IsVisible);
        // Every member is hidden here. Ancestry is read only for a fully visible set, so
        // HiddenByParent never describes a partly hidden one.
        if (visible == 0)
        {
            return new PaneMapState(PaneMapStatus.Hidden, string.Empty, uris);
        }
        if (visible < members.Count)
        {
            // Matched members exist but not all are visible.
            return new PaneMapState(PaneMapStatus.Mixed, string.Empty, uris);
        }

        // Fully visible — a hidden ancestor still hides it. The ancestry is read from the first member.
        MapLayerSnapshot? hiddenAncestor = Ancestors(map, members[0])
            .FirstOrDefault(ancestor => !ancestor.IsVisible);
        // Ancestors yields nearest first, so the reported name is the closest hidden group.
        return hiddenAncestor is null
            ? new PaneMapState(PaneMapStatus.Shown, string.Empty, uris)
            : new PaneMapState(PaneMapStatus.HiddenByParent, hiddenAncestor.Name, uris);
    }

    /// <summary>
    /// Resolves a declared path to its wrapper group: the first segment is matched among the
    /// map's root group layers, each further segment inside the previously resolved wrapper.
    /// </summary>
    public static MapLayerSnapshot? FindGroup(
        IReadOnlyList<MapLayerSnapshot> map,
        IReadOnlyList<ArcGisGroupSegment> path)
    {
        if (path.Count == 0)
        {
            return null;
        }

        IReadOnlyDictionary<string, List<MapLayerSnapshot>> children = Children(map);
        // Layers with no parent sit under the string.Empty key, so this list is the map's top
        // level.
        MapLayerSnapshot? current = (children.GetValueOrDefault(string.Empty, []) ?? [])
            .FirstOrDefault(layer => layer.IsGroup && ArcGisLayerOrganization.MatchesSegment(layer.Name, layer.Stamps, path[0]));
        // The descent stops at the first segment that fails to resolve, and then the whole path
        // yields null.
        for (int i = 1; current is not null && i < path.Count; i++)
        {
            current = FindInside(children, current, path[i], depth: 0);
        }

        return current;
    }

    /// <summary>
    /// One level of the wrapper descent: group layers inside <paramref name="group"/>, looking
    /// through intermediate group layers when no direct child matches.
    /// </summary>
    private static MapLayerSnapshot? FindInside(
        IReadOnlyDictionary<string, List<MapLayerSnapshot>> children,
        MapLayerSnapshot group,
        ArcGisGroupSegment segment,
        int depth)
    {
        // The depth cap ends recursion on cyclic parent graphs. A group with no entry in the index
        // has no children.
        if (depth > MaximumDepth || !children.TryGetValue(group.Uri, out List<MapLayerSnapshot>? members))
        {
            return null;
        }

        List<MapLayerSnapshot> groups = members.Where(layer => layer.IsGroup).ToList();
        // A direct child match wins over deeper ones. Otherwise nested groups are searched
        // depth-first in map order, and the first hit is returned.
        return groups.FirstOrDefault(layer => ArcGisLayerOrganization.MatchesSegment(layer.Name, layer.Stamps, segment))
            ?? groups
                .Select(wrapper => FindInside(children, wrapper, segment, depth + 1))
                .FirstOrDefault(found => found is not null);
    }

    /// <summary>Parent URI → children, with the synthetic root keyed by <c>string.Empty</c>.</summary>
    internal static IReadOnlyDictionary<string, List<MapLayerSnapshot>> Children(IReadOnlyList<MapLayerSnapshot> map)
    {
        // Keys are ordinal, so URIs that differ only in case are different parents.
        Dictionary<string, List<MapLayerSnapshot>> index = new(StringComparer.Ordinal);
        foreach (MapLayerSnapshot layer in map)
        {
            string key = layer.ParentUri ?? string.Empty;
            if (!index.TryGetValue(key, out List<MapLayerSnapshot>? members))
            {
                index[key] = members = [];
            }

            members.Add(layer);
        }

        return index;
    }

    /// <summary>The parent chain of a layer, nearest first, defensive against cycles and depth.</summary>
    internal static IEnumerable<MapLayerSnapshot> Ancestors(
        IReadOnlyList<MapLayerSnapshot> map,
        MapLayerSnapshot layer)
    {
        Dictionary<string, MapLayerSnapshot> byUri = new(StringComparer.Ordinal);
        foreach (MapLayerSnapshot entry in map)
        {
            // When URIs are duplicated, the first snapshot in map order is kept.
            byUri.TryAdd(entry.Uri, entry);
        }

        // Seeded with the layer itself so a chain that loops back to it stops. The count check
        // caps the walk at 64 ancestors.
        HashSet<string> seen = new(StringComparer.Ordinal) { layer.Uri };
        for (string? uri = layer.ParentUri; uri is not null && seen.Count <= MaximumDepth; )
        {
            // A parent missing from the snapshot, or one already seen, ends the chain early.
            if (!byUri.TryGetValue(uri, out MapLayerSnapshot? parent) || !seen.Add(uri))
            {
                yield break;
            }

            yield return parent;
            uri = parent.ParentUri;
        }
    }
}
