/*
 * Turns a workspace tree selection into the nodes other actions work on: the results it stands
 * for, or the Analysis or Task that encloses it. The two ownership lookups walk the given roots
 * depth-first and match the selection by reference. Each carries the nearest qualifying ancestor
 * down through the recursion.
 */
using System.Collections.Generic;
using System.Linq;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

public static class ContextualSelectionTargetResolver
{
    /// <summary>
    /// A Run looks only at direct children, not deeper descendants. A Task uses LatestResults
    /// filtered to those with hotlinks. Null or any other kind yields an empty array.
    /// </summary>
    public static IReadOnlyList<WorkspaceTreeNode> ResolveResults(WorkspaceTreeNode? selected)
    {
        if (selected == null)
            return System.Array.Empty<WorkspaceTreeNode>();

        return selected.Kind switch
        {
            WorkspaceTreeNodeKind.Result => new[] { selected },
            WorkspaceTreeNodeKind.Run => selected.Children
                .Where(child => child.Kind == WorkspaceTreeNodeKind.Result)
                .ToArray(),
            WorkspaceTreeNodeKind.Task => selected.LatestResults
                .Where(result => result.IsResultWithHotlink)
                .ToArray(),
            _ => System.Array.Empty<WorkspaceTreeNode>()
        };
    }

    public static WorkspaceTreeNode? FindOwningAnalysis(
        IEnumerable<WorkspaceTreeNode> roots,
        WorkspaceTreeNode? selected)
    {
        ArgumentNullException.ThrowIfNull(roots);

        // A null selection also fails this pattern and returns null. The first root that contains
        // the selection ends the search, even when no Analysis lies above it and the answer is
        // null.
        if (selected?.Kind is not (WorkspaceTreeNodeKind.Task or WorkspaceTreeNodeKind.Pipeline))
            return null;

        foreach (var root in roots)
        {
            if (TryFind(root, selected, null, out var owner))
                return owner;
        }

        return null;
    }

    public static WorkspaceTreeNode? FindOwningTask(
        IEnumerable<WorkspaceTreeNode> roots,
        WorkspaceTreeNode? selected)
    {
        ArgumentNullException.ThrowIfNull(roots);

        if (selected?.Kind is not (WorkspaceTreeNodeKind.Task or WorkspaceTreeNodeKind.Pipeline))
            return null;

        foreach (var root in roots)
        {
            if (TryFindTask(root, selected, null, out var owner))
                return owner;
        }

        return null;
    }

    private static bool TryFind(
        WorkspaceTreeNode current,
        WorkspaceTreeNode selected,
        WorkspaceTreeNode? owningAnalysis,
        out WorkspaceTreeNode? result)
    {
        // The ancestor is passed by value, so an inner Analysis overrides an outer one for its own
        // subtree without affecting siblings.
        if (current.Kind == WorkspaceTreeNodeKind.Analysis)
            owningAnalysis = current;

        if (ReferenceEquals(current, selected))
        {
            result = owningAnalysis;
            return true;
        }

        foreach (var child in current.Children)
        {
            if (TryFind(child, selected, owningAnalysis, out result))
                return true;
        }

        result = null;
        return false;
    }

    private static bool TryFindTask(
        WorkspaceTreeNode current,
        WorkspaceTreeNode selected,
        WorkspaceTreeNode? owningTask,
        out WorkspaceTreeNode? result)
    {
        // This assignment happens before the reference match, so a selected Task is returned as
        // its own owner. Only a Pipeline gets an ancestor Task.
        if (current.Kind == WorkspaceTreeNodeKind.Task)
            owningTask = current;

        if (ReferenceEquals(current, selected))
        {
            result = owningTask;
            return true;
        }

        foreach (var child in current.Children)
        {
            if (TryFindTask(child, selected, owningTask, out result))
                return true;
        }

        result = null;
        return false;
    }
}
