/*
 * Defines the values the main pane passes around for navigation: record keys naming a destination
 * by kind, id and optional owning task, event args carrying that key alone or with a contextual
 * action, breadcrumb entries pairing a key with a title, and a task snapshot whose init-only
 * properties default to a ready, issue-free state.
 */
using Emds.AddIn.ViewModels;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Presentation;

/// <summary>
/// Typed identity of one main-pane navigation destination.
/// </summary>
internal sealed record MainPaneNodeKey(
    WorkspaceTreeNodeKind Kind,
    Guid Id,
    Guid? OwningTaskId = null);

internal sealed class MainPaneNavigationEventArgs(MainPaneNodeKey targetKey) : EventArgs
{
    /// <summary>
    /// Because the key is a record, handlers can compare it by value, so equal kind, id and owning
    /// task mean the same destination.
    /// </summary>
    public MainPaneNodeKey TargetKey { get; } = targetKey;
}

internal sealed class MainPaneActionEventArgs(
    ContextualActionId actionId,
    MainPaneNodeKey targetKey) : EventArgs
{
    public ContextualActionId ActionId { get; } = actionId;
    public MainPaneNodeKey TargetKey { get; } = targetKey;
}

internal sealed record MainPaneBreadcrumbItem(
    MainPaneNodeKey Key,
    string Title);

/// <summary>
/// Common, owner-neutral view of a task catalog row and an open task tab.
/// </summary>
internal sealed record MainPaneTaskSnapshot
{
    /// <summary>
    /// These defaults let an initializer set only the properties that differ from a ready task with
    /// no issues.
    /// </summary>
    public MainPaneSetupState SetupState { get; init; } = MainPaneSetupState.Ready;
    public IReadOnlyList<string> IssueResourceKeys { get; init; } = [];
    public IReadOnlyList<string> OwnIssueResourceKeys { get; init; } = [];
    public string DiagnosticDetail { get; init; } = string.Empty;
    public string InputSource { get; init; } = "assessment";
    public string InputTableName { get; init; } = string.Empty;
    public string NamedResultVariable { get; init; } = string.Empty;
    public string AvailabilityText { get; init; } = string.Empty;
    public string AvailabilityResourceKey { get; init; } = string.Empty;
    /// <summary>
    /// Workflow and RunPayload are held separately, and either may be null.
    /// </summary>
    public WorkflowDefinitionPayload? Workflow { get; init; }
    public WorkflowDefinitionPayload? RunPayload { get; init; }
    public IReadOnlyDictionary<string, object>? AuthoredStepConfig { get; init; }
}
