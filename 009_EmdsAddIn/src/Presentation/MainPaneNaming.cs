/*
 * Immutable records hold display-ready text for a pane: a task snapshot paired with its JSON
 * payload, one row per node with its depth, and actions aimed at a node key.
 */
namespace Emds.AddIn.Presentation;

internal sealed record MainPaneLoadedTask(MainPaneTaskSnapshot Snapshot, string PayloadJson);

internal sealed record MainPaneItem(
    MainPaneNodeKey Key,
    string Title,
    string KindText,
    string EngineText,
    string Summary,
    MainPaneSetupState SetupState,
    string StatusText,
    string StatusDetail,
    string InputText,
    string AvailabilityText,
    string LastRunText,
    int Depth)
{
    /// <summary>
    /// These optional texts default to empty rather than null, so callers set them with an
    /// initializer only when they have a value.
    /// </summary>
    public string ChildCountText { get; init; } = string.Empty;

    public string ScenarioText { get; init; } = string.Empty;

    public string MapText { get; init; } = string.Empty;
}

/// <summary>
/// Records compare by value, so two actions are equal only when all five fields match.
/// </summary>
internal sealed record MainPaneActionItem(
    ContextualActionId Id,
    MainPaneNodeKey TargetKey,
    string Label,
    string Description,
    bool IsEnabled);
