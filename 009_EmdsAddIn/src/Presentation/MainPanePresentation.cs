/*
 * Holds an immutable snapshot of what the main pane shows, set through init accessors and copied
 * with with-expressions. Lists and strings default to empty, so an unfilled instance shows an
 * empty pane.
 */
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

internal sealed record class MainPanePresentation
{
    public IReadOnlyList<WorkspaceTreeNode> Roots { init; get; } = [];

    /// <summary>
    /// Roots are matched by reference in MainPaneWorkspaceSelectionPolicy, while HierarchyRoots are
    /// matched there by Task Id.
    /// </summary>
    public IReadOnlyList<WorkspaceTreeNode> HierarchyRoots { init; get; } = [];

    public WorkspaceTreeNode? SelectedNode { init; get; }

    public MainPaneNodeKey? SelectedKey { init; get; }

    public MainPaneNodeKey? ParentKey { init; get; }

    public MainPaneNodeKey? AnalysisKey { init; get; }

    public IReadOnlyList<MainPaneBreadcrumbItem> Breadcrumbs { init; get; } = [];

    public IReadOnlyList<MainPaneItem> Children { init; get; } = [];

    public string ChildrenTitle { init; get; } = string.Empty;

    public IReadOnlyList<MainPaneItem> AnalysisTasks { init; get; } = [];

    public MainPaneOverviewKind OverviewKind { init; get; }

    public string OverviewTitle { init; get; } = string.Empty;

    public string OverviewNameColumn { init; get; } = string.Empty;

    public string OverviewCountColumn { init; get; } = string.Empty;

    public IReadOnlyList<MainPaneItem> OverviewItems { init; get; } = [];

    /// <summary>
    /// This is computed from OverviewItems on each read, so it always agrees with the list.
    /// </summary>
    public bool HasOverviewItems => OverviewItems.Count > 0;

    public string OverviewEmptyTitle { init; get; } = string.Empty;

    public string OverviewEmptyDescription { init; get; } = string.Empty;

    public MainPaneItem? SelectedItem { init; get; }

    public IReadOnlyList<MainPaneActionItem> Actions { init; get; } = [];

    public MainPaneLoadState LoadState { init; get; }

    public string PageTitle { init; get; } = string.Empty;

    public string PageDescription { init; get; } = string.Empty;

    public string EmptyTitle { init; get; } = string.Empty;

    public string EmptyDescription { init; get; } = string.Empty;

    /// <summary>
    /// The workspace help topic is the default when no other topic is set.
    /// </summary>
    public string HelpTopicKey { init; get; } = MainPaneHelpTopicKeys.Workspace;

    public bool IsTruncated { init; get; }

    /// <summary>
    /// This is true whenever any key is selected, whatever its depth or ParentKey.
    /// </summary>
    public bool CanGoBack => SelectedKey is not null;
}
