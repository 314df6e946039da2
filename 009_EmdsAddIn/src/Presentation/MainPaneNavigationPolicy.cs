/*
 * Finds workspace tree nodes by key or by reference through one bounded depth-first search,
 * FindPath, which returns the path from the root to the match. Find and Restore build on Path, and
 * KeyFor turns a found path into a key through KeyForPath. Hitting the depth limit or the visit
 * budget counts as not found.
 */
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

internal static class MainPaneNavigationPolicy
{
    /// <summary>
    /// A node whose path already holds 64 nodes is not entered, so a match lies at most 64 levels
    /// deep.
    /// </summary>
    internal const int MaximumDepth = 64;
    /// <summary>
    /// One budget covers a whole search across all roots. After 10000 entered nodes, each later
    /// node is rejected and the result is an empty path.
    /// </summary>
    internal const int MaximumVisitedNodes = 10000;

    public static WorkspaceTreeNode? Find(
        IEnumerable<WorkspaceTreeNode> roots,
        MainPaneNodeKey key)
        => Path(roots, key).LastOrDefault();

    public static IReadOnlyList<WorkspaceTreeNode> Path(
        IEnumerable<WorkspaceTreeNode> roots,
        MainPaneNodeKey key)
    {
        ArgumentNullException.ThrowIfNull(roots);
        if (key is null)
        {
            return [];
        }

        // A key without OwningTaskId matches the first node of that kind and Id anywhere. A key
        // with one matches only under that nearest Task ancestor.
        return FindPath(
            roots,
            (node, owningTask) => node.Kind == key.Kind &&
                node.Id == key.Id &&
                (!key.OwningTaskId.HasValue ||
                 key.OwningTaskId == owningTask));
    }

    public static MainPaneNodeKey? KeyFor(
        IEnumerable<WorkspaceTreeNode> roots,
        WorkspaceTreeNode? node)
    {
        ArgumentNullException.ThrowIfNull(roots);
        if (node is null)
        {
            return null;
        }

        var path = FindPath(roots, (candidate, _) => ReferenceEquals(candidate, node));
        return path.Count == 0 ? null : KeyForPath(path);
    }

    public static MainPaneNodeKey? Restore(
        IEnumerable<WorkspaceTreeNode> roots,
        IReadOnlyList<MainPaneNodeKey> previousPath)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(previousPath);

        // The roots are materialized once, so each Find below walks the same nodes.
        var materialized = roots as IReadOnlyList<WorkspaceTreeNode> ??
            roots.ToArray();
        // The deepest remembered key is tried first: with [A, B, C] and only C gone, B is
        // returned. An empty path gives null.
        for (var index = previousPath.Count - 1; index >= 0; index--)
        {
            if (Find(materialized, previousPath[index]) is not null)
            {
                return previousPath[index];
            }
        }

        return null;
    }

    internal static MainPaneNodeKey KeyForPath(
        IReadOnlyList<WorkspaceTreeNode> path)
    {
        var node = path[^1];
        // Only Report and Workflow keys carry the nearest Task ancestor's Id. The path must be
        // non-empty, or path[^1] throws.
        Guid? owningTask = node.Kind is
            WorkspaceTreeNodeKind.Report or WorkspaceTreeNodeKind.Workflow
            ? path.LastOrDefault(candidate => candidate.Kind == WorkspaceTreeNodeKind.Task)?.Id
            : null;
        return new MainPaneNodeKey(node.Kind, node.Id, owningTask);
    }

    private static IReadOnlyList<WorkspaceTreeNode> FindPath(
        IEnumerable<WorkspaceTreeNode> roots,
        Func<WorkspaceTreeNode, Guid?, bool> matches)
    {
        // Reference identity, not Id, marks a node as on the current path, so a cyclic node is
        // not re-entered, a shared node is walked under each branch, and the first path found wins.
        var seen = new HashSet<WorkspaceTreeNode>(ReferenceEqualityComparer.Instance);
        var visited = 0;
        var path = new List<WorkspaceTreeNode>();

        bool Walk(WorkspaceTreeNode node, Guid? owningTask)
        {
            // Depth is checked before visited++, so nodes rejected for depth do not use up the
            // visit budget.
            if (path.Count >= MaximumDepth ||
                visited++ >= MaximumVisitedNodes ||
                !seen.Add(node))
            {
                return false;
            }

            if (node.Kind == WorkspaceTreeNodeKind.Task)
            {
                // owningTask is a by-value parameter, so a Task node sets it only for itself and
                // its own subtree.
                owningTask = node.Id;
            }

            path.Add(node);
            if (matches(node, owningTask))
            {
                return true;
            }

            foreach (var child in node.Children)
            {
                if (Walk(child, owningTask))
                {
                    return true;
                }
            }

            path.RemoveAt(path.Count - 1);
            seen.Remove(node);
            return false;
        }

        foreach (var root in roots)
        {
            if (Walk(root, null))
            {
                return path.ToArray();
            }
        }

        return [];
    }
}
