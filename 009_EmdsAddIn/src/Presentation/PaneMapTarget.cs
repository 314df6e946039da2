/*
 * Works out which map layer or layer group each workspace tree node corresponds to, and walks a
 * whole tree to collect them. For is given the path from the root to a node and decides by the
 * last node's kind: container nodes map to a group path and results map to a result-layer key.
 * Collect keeps that path as a shared stack during a depth-first walk, so each call sees the chain
 * leading to the current node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

/// <summary>Where one tree object's layer lives in the map.</summary>
internal sealed record PaneMapTarget(
    ResultLayerKey? Result,
    IReadOnlyList<ArcGisGroupSegment> GroupPath)
{
    public static PaneMapTarget? For(IReadOnlyList<WorkspaceTreeNode> path, string geodatabasePath)
    {
        if (path.Count == 0)
            return null;
        var leaf = path[path.Count - 1];
        switch (leaf.Kind)
        {
            case WorkspaceTreeNodeKind.Geodatabase:
            case WorkspaceTreeNodeKind.Folder:
            case WorkspaceTreeNodeKind.Task:
                // Geodatabase, folder and task nodes target the group path built from the whole
                // chain; with no segments there is no target.
                var segments = WorkspaceTreeNode.SegmentsForPath(path);
                return segments.Count == 0 ? null : new PaneMapTarget(null, segments);
            case WorkspaceTreeNodeKind.Result:
                // LastOrDefault picks the deepest enclosing task; a result with no task above it
                // gets a null task id.
                var task = path.LastOrDefault(item => item.Kind == WorkspaceTreeNodeKind.Task);
                var dataset = leaf.Detail ?? string.Empty;
                // The full dataset path is built only when the geodatabase path is non-blank and
                // the dataset name non-empty, so w.gdb and Scores give w.gdb\Scores on Windows.
                var key = new ResultLayerKey(
                    leaf.Id,
                    task?.Id,
                    dataset,
                    string.IsNullOrWhiteSpace(geodatabasePath) || dataset.Length == 0
                        ? null
                        : Path.Combine(geodatabasePath, dataset),
                    leaf.Label,
                    leaf.IsRasterResult,
                    Array.Empty<string>());
                return new PaneMapTarget(key, Array.Empty<ArcGisGroupSegment>());
            default:
                return null;
        }
    }
}

internal static class PaneMapTargets
{
    /// <summary>Every target under a root, parents first, with bounded descent.</summary>
    public static IReadOnlyList<(WorkspaceTreeNode Node, PaneMapTarget Target)> Collect(
        WorkspaceTreeNode root,
        string geodatabasePath)
    {
        const int MaximumDepth = 64;
        const int MaximumNodes = 10000;
        var found = new List<(WorkspaceTreeNode, PaneMapTarget)>();
        var path = new List<WorkspaceTreeNode>();
        var seen = new HashSet<WorkspaceTreeNode>(ReferenceEqualityComparer.Instance);
        void Visit(WorkspaceTreeNode node)
        {
            // The reference-based seen set keeps a node that is shared, or reached again through a
            // cycle, from being visited twice; a node beyond 64 levels deep, or any node once
            // 10000 have been seen, is skipped together with its subtree.
            if (path.Count >= MaximumDepth || seen.Count >= MaximumNodes || !seen.Add(node))
                return;
            path.Add(node);
            var target = PaneMapTarget.For(path, geodatabasePath);
            // Nodes without a target are not recorded, but their children are still visited;
            // recording before recursing puts parents ahead of their children.
            if (target is not null)
                found.Add((node, target));
            foreach (var child in node.Children)
                Visit(child);
            // Popping after the children keeps path equal to the chain from the root to the node
            // being visited.
            path.RemoveAt(path.Count - 1);
        }
        Visit(root);
        return found;
    }
}
