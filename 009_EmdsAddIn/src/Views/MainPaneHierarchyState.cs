/*
 * Keeps the tree's expansion state across presentation refreshes. Apply reads the expansion flags
 * from the previous roots and copies them onto the new roots' nodes by matching key. It clears
 * them all when the workspace id changes. When the workspace or the selection changes, it expands
 * the path to the selected key. Nodes walks the tree depth-first, skips nodes it has already
 * visited (compared by reference), and bounds the walk by depth and node count. It gives workflow
 * and task-input keys the id of their nearest task ancestor as owner.
 */
using Emds.AddIn.Presentation;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Views;

internal sealed class MainPaneHierarchyState
{
  private Guid? _workspaceId;
  private MainPaneNodeKey? _selectedKey;
  private IReadOnlyList<WorkspaceTreeNode> _previousRoots = [];
  private readonly Dictionary<MainPaneNodeKey, bool> _expanded = [];

  internal void Apply(MainPanePresentation? presentation)
  {
    _expanded.Clear();
    // Read from the old node objects, so flag changes made since the last Apply carry over.
    foreach (var (key, node) in Nodes(_previousRoots)) _expanded[key] = node.IsExpanded;

    var roots = presentation?.HierarchyRoots ?? [];
    var workspace = roots.FirstOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Workspace);
    // Without a workspace root, only the selection is recorded; the workspace id and previous
    // roots stay unchanged.
    if (workspace is null)
    {
      _selectedKey = presentation?.SelectedKey;
      return;
    }
    var changed = _workspaceId is not { } previous || previous != workspace.Id;
    if (changed) _expanded.Clear();
    foreach (var (key, node) in Nodes(roots))
      node.IsExpanded = !changed && _expanded.TryGetValue(key, out var expanded) && expanded;
    if (changed || _selectedKey != presentation!.SelectedKey)
    {
      workspace.IsExpanded = true;
      var path = MainPaneNavigationPolicy.Path(roots, presentation!.SelectedKey);
      // Every path node but the last is expanded; Max keeps Take non-negative for an empty path.
      foreach (var node in path.Take(Math.Max(0, path.Count - 1))) node.IsExpanded = true;
      foreach (var node in path.Where(node => node.IsScenarioAnalysis))
        if (node.ScenarioBaseline is { } baseline) baseline.IsExpanded = true;
    }
    _workspaceId = workspace.Id;
    _selectedKey = presentation!.SelectedKey;
    _previousRoots = roots;
  }

  private static IEnumerable<(MainPaneNodeKey Key, WorkspaceTreeNode Node)> Nodes(
    IReadOnlyList<WorkspaceTreeNode> roots)
  {
    const int maxNodes = 10_000, maxDepth = 64;
    var seen = new HashSet<WorkspaceTreeNode>(ReferenceEqualityComparer.Instance);
    var pending = new Stack<(WorkspaceTreeNode Node, Guid? Owner, int Depth)>();
    foreach (var root in roots.Reverse()) pending.Push((root, null, 0));
    while (pending.Count > 0 && seen.Count < maxNodes)
    {
      var (node, owner, depth) = pending.Pop();
      if (depth > maxDepth || !seen.Add(node)) continue;
      if (node.Kind == WorkspaceTreeNodeKind.Task) owner = node.Id;
      yield return (new(node.Kind, node.Id,
        node.Kind is WorkspaceTreeNodeKind.Workflow or WorkspaceTreeNodeKind.TaskInput ? owner : null), node);
      // Room counts queued entries too, e.g. 9,990 seen and 5 pending leave 5 children.
      var children = depth is < maxDepth
        ? Math.Min(node.Children.Count, maxNodes - seen.Count - pending.Count) : 0;
      for (var i = children - 1; i >= 0; i--) pending.Push((node.Children[i], owner, depth + 1));
    }
  }
}
