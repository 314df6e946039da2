/*
 * Turns a candidate node into a main-pane key only while the pane is Normal or Truncated and the
 * node is a Task that is one of Roots by reference, with no Task root of that Id in
 * HierarchyRoots; otherwise it returns null.
 */
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

internal static class MainPaneWorkspaceSelectionPolicy
{
    public static MainPaneNodeKey? Target(
        MainPanePresentation presentation,
        WorkspaceTreeNode? candidate)
    {
        ArgumentNullException.ThrowIfNull(presentation);

        if (presentation.LoadState is not (
                MainPaneLoadState.Normal or MainPaneLoadState.Truncated) ||
            candidate?.Kind != WorkspaceTreeNodeKind.Task ||
            !presentation.Roots.Any(root => ReferenceEquals(root, candidate)) ||
            presentation.HierarchyRoots.Any(root =>
                root.Kind == WorkspaceTreeNodeKind.Task && root.Id == candidate.Id))
        {
            return null;
        }

        // The key has no owning task, so Path matches the first Task with this Id.
        return new MainPaneNodeKey(candidate.Kind, candidate.Id);
    }
}
