using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace Emds.AddIn.Services;

/// <summary>
/// Switches which study-area layer groups are visible in the active map, so that only the one
/// the user expanded is displayed. It never throws into the UI: if the map is missing or stale,
/// the map is left unchanged.
/// </summary>
public sealed class ArcGisLayerVisibilityService
{
    /// <summary>
    /// Shows only the given study-area group and hides every other listed study-area group.
    /// Groups that are not study areas (e.g. "Mapping Services") are not touched. Missing groups
    /// are ignored.
    /// </summary>
    public async Task ShowOnlyStudyAreaAsync(string studyAreaName, IReadOnlyCollection<string> allStudyAreaNames, CancellationToken ct = default)
    {
        // A blank name returns before any group is changed, so no study area is hidden.
        if (string.IsNullOrWhiteSpace(studyAreaName)) return;

        // Cancellation is checked only here. Once the work is queued, the loop runs to the end.
        ct.ThrowIfCancellationRequested();
        await QueuedTask.Run(() =>
        {
            try
            {
                // With no active view, the first map in the project is used, which may not be the
                // one on screen.
                var map = MapView.Active?.Map ?? Project.Current?.GetItems<MapProjectItem>().FirstOrDefault()?.GetMap();
                if (map == null) return;

                foreach (var group in map.Layers.OfType<GroupLayer>())
                {
                    // This check runs before the list lookup, so a listed name that is also
                    // reserved is never changed.
                    if (IsAlwaysVisibleGroup(group.Name)) continue;
                    // Only top-level groups are considered. A nested group whose name matches a
                    // study area is not touched.
                    if (!allStudyAreaNames.Any(n => string.Equals(n, group.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    // Names match case-insensitively, so "Area A" and "area a" both count as the
                    // chosen area.
                    try
                    {
                        if (string.Equals(group.Name, studyAreaName, StringComparison.OrdinalIgnoreCase)) SetSubtreeVisibility(group, true);
                        else group.SetVisibility(false);
                    }
                    catch (Exception) { /* soft-fail per group */ }
                }
            }
            catch (Exception) { /* soft-fail for the whole operation */ }
        }).ConfigureAwait(true);
    }
    /// <summary>
    /// Makes every listed or assessment-stamped study-area group visible, together with all of its
    /// descendants, so that a saved project carries all of its results again. Groups that are
    /// neither listed nor stamped are left as they are.
    /// </summary>
    public async Task ShowAllAsync(IReadOnlyCollection<string> allStudyAreaNames, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await QueuedTask.Run(() =>
        {
            try
            {
                var map = MapView.Active?.Map ?? Project.Current?.GetItems<MapProjectItem>().FirstOrDefault()?.GetMap();
                if (map == null) return;
                foreach (var group in map.Layers.OfType<GroupLayer>())
                {
                    if (IsAlwaysVisibleGroup(group.Name)) continue;
                    // Only listed or stamped study-area groups are restored; every other group is left alone.
                    if (!ArcGisMapLayers.ReadStamps(group).ContainsKey("emds/assessment_id")
                        && !allStudyAreaNames.Any(n => string.Equals(n, group.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    try
                    {
                        // The parent first, then every descendant.
                        group.SetVisibility(true);
                        // The descendants are set one by one because hiding a scoped preview hides
                        // each layer in a subtree. Showing only the parent would leave those
                        // children hidden.
                        foreach (var child in group.GetLayersAsFlattenedList()) child.SetVisibility(true);
                    }
                    catch (Exception) { /* soft-fail per group */ }
                }
            }
            catch (Exception) { /* soft-fail for the whole operation */ }
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Visibility for a scoped preview: only the group path of the current selection is shown.
    /// A top-level group counts as tracked if it carries an assessment-id stamp or is one of the
    /// listed study areas. A tracked group that matches the first segment stays visible and its
    /// children are filtered by the rest of the path. Every other tracked group is hidden together
    /// with its whole subtree.
    /// </summary>
    public async Task ShowOnlyScopedAsync(IReadOnlyList<ArcGisGroupSegment> groupPath, IReadOnlyCollection<string> allStudyAreaNames, CancellationToken ct = default)
    {
        // With an empty or null path there is no scope to apply, so the map is left unchanged.
        if (groupPath == null || groupPath.Count == 0) return;
        ct.ThrowIfCancellationRequested();
        await QueuedTask.Run(() =>
        {
            try
            {
                var map = MapView.Active?.Map ?? Project.Current?.GetItems<MapProjectItem>().FirstOrDefault()?.GetMap();
                if (map == null) return;
                foreach (var group in map.Layers.OfType<GroupLayer>())
                {
                    if (IsAlwaysVisibleGroup(group.Name)) continue;
                    var stamps = ArcGisMapLayers.ReadStamps(group);
                    // A stamped group is tracked even if its name is missing from the list, so it
                    // is hidden like a listed one.
                    var tracked = stamps.ContainsKey("emds/assessment_id")
                                  || allStudyAreaNames.Any(n => string.Equals(n, group.Name, StringComparison.OrdinalIgnoreCase));
                    if (!tracked) continue;
                    if (ArcGisLayerOrganization.MatchesSegment(group.Name, stamps, groupPath[0]))
                    {
                        group.SetVisibility(true);
                        // Segment 0 was matched by this group, so the children are matched from
                        // depth 1.
                        ApplyScope(group, groupPath, 1);
                    }
                    else
                    {
                        // The whole subtree is hidden, not just the group. ShowAllAsync restores
                        // it by walking every descendant.
                        SetSubtreeVisibility(group, false);
                    }
                }
            }
            catch (Exception) { /* soft-fail for the whole operation */ }
        }).ConfigureAwait(true);
    }

    // MUST run on the MCT, because ArcGIS layer objects are bound to that thread. Walks down
    // recursively from a visible group: at each depth, the child group that matches the next
    // segment is shown and searched further; once the path is used up, the whole subtree is shown.
    private static void ApplyScope(GroupLayer group, IReadOnlyList<ArcGisGroupSegment> path, int depth)
    {
        // Once the path is used up, everything below is shown again, including layers hidden by an
        // earlier preview.
        if (depth >= path.Count)
        {
            SetSubtreeVisibility(group, true);
            return;
        }
        var want = path[depth];
        foreach (var child in group.Layers)
        {
            if (child is GroupLayer childGroup)
            {
                // Every matching child is shown, not just the first. Two groups that both match a
                // segment stay visible.
                if (ArcGisLayerOrganization.MatchesSegment(childGroup.Name, ArcGisMapLayers.ReadStamps(childGroup), want))
                {
                    childGroup.SetVisibility(true);
                    ApplyScope(childGroup, path, depth + 1);
                }
                // A group that only wraps a matching group stays visible and is searched at the same depth.
                else if (ContainsGroupMatching(childGroup, want))
                {
                    childGroup.SetVisibility(true);
                    ApplyScope(childGroup, path, depth);
                }
                else
                {
                    SetSubtreeVisibility(childGroup, false);
                }
            }
            else
            {
                // Layers that are not groups are always shown.
                try { child.SetVisibility(true); } catch { /* soft-fail */ }
            }
        }
    }

    // True when any nested group, at any depth, matches the segment by its own name and stamps.
    private static bool ContainsGroupMatching(GroupLayer group, ArcGisGroupSegment segment) =>
        group.Layers.OfType<GroupLayer>().Any(g => ArcGisLayerOrganization.MatchesSegment(g.Name, ArcGisMapLayers.ReadStamps(g), segment)
                                                   || ContainsGroupMatching(g, segment));

    /// <summary>
    /// Children are visited even if setting this layer fails, so one bad layer does not leave its
    /// subtree unchanged.
    /// </summary>
    private static void SetSubtreeVisibility(Layer layer, bool visible)
    {
        try { layer.SetVisibility(visible); } catch { /* soft-fail per layer */ }
        if (layer is GroupLayer group)
            foreach (var child in group.Layers) SetSubtreeVisibility(child, visible);
    }

    /// <summary>
    /// Hides every listed study-area group. Used when nothing is expanded, so no area is rendered.
    /// </summary>
    public async Task HideAllAsync(IReadOnlyCollection<string> allStudyAreaNames, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await QueuedTask.Run(() =>
        {
            try
            {
                var map = MapView.Active?.Map ?? Project.Current?.GetItems<MapProjectItem>().FirstOrDefault()?.GetMap();
                if (map == null) return;

                foreach (var group in map.Layers.OfType<GroupLayer>())
                {
                    if (IsAlwaysVisibleGroup(group.Name)) continue;
                    if (!allStudyAreaNames.Any(n => string.Equals(n, group.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    try { group.SetVisibility(false); }
                    catch (Exception) { /* soft-fail per group */ }
                }
            }
            catch (Exception) { /* soft-fail for the whole operation */ }
        }).ConfigureAwait(true);
    }

    // The shared base-layer group and the reserved utility groups are never touched.
    private static bool IsAlwaysVisibleGroup(string? name)
    {
        // A nameless group is not reserved, so it is filtered only by the study-area list.
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (ArcGisLayerOrganization.IsBaseLayersGroupName(name)) return true;
        // The trim applies only to the reserved names. The base-layer check gets the name as
        // given.
        var n = name.Trim();
        // The reserved add-in utility collections are not study areas, so they are left untouched.
        return string.Equals(n, "Study Areas", StringComparison.OrdinalIgnoreCase)
               || string.Equals(n, "Comparisons", StringComparison.OrdinalIgnoreCase);
    }
}
