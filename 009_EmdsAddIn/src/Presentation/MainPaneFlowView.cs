using System;
using System.Collections.Generic;
using System.Linq;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

internal sealed record MainPaneRoadAheadStep(string Title, string Hint, MainPaneRoadAheadState State)
{
    public bool IsDone => State == MainPaneRoadAheadState.Done;
    public bool IsCurrent => State == MainPaneRoadAheadState.Current;
}

/// <summary>
/// The steps still ahead of the user, stacked top to bottom, with the action that starts them.
/// </summary>
internal sealed record MainPaneRoadAhead(
    IReadOnlyList<MainPaneRoadAheadStep> Steps,
    MainPaneCreateOption Action)
{
    /// <summary>The single hidden instance, used as the default so the value is never null.</summary>
    public static MainPaneRoadAhead Hidden { get; } = new MainPaneRoadAhead(Array.Empty<MainPaneRoadAheadStep>(), null);
    /// <summary>
    /// Hidden has no steps, so it never shows and its null Action goes unread by this check.
    /// </summary>
    public bool IsVisible => Steps.Count > 0;
}

internal sealed record MainPaneStripItem(string Label, string Engine)
{
    public string ChipToken => MainPaneFlowPalette.ChipTokens(Engine).Brush;
    public string ChipBorderToken => MainPaneFlowPalette.ChipTokens(Engine).BorderBrush;
}

/// <summary>
/// The composed step strip shown on a flow card.
/// </summary>
internal sealed record MainPaneStepStrip(
    IReadOnlyList<MainPaneStripItem> Items,
    string LoopText,
    bool IsPipeline)
{
    /// <summary>The single hidden instance, shared as the fallback value.</summary>
    public static MainPaneStepStrip Hidden { get; } = new MainPaneStepStrip(Array.Empty<MainPaneStripItem>(), string.Empty, false);
    /// <summary>
    /// Shown for two or more items, or a pipeline with at least one. A lone non-pipeline step stays
    /// hidden, and Hidden (zero items) never shows.
    /// </summary>
    public bool IsVisible => Items.Count > 1 || (IsPipeline && Items.Count > 0);
    public bool HasLoopText => LoopText.Length > 0;
}

internal sealed record MainPaneFlowCard(
    MainPaneNodeKey Key,
    WorkspaceTreeNode Node,
    string Detail,
    IReadOnlyList<MainPaneStripItem> Steps,
    bool IsSelected,
    IReadOnlyList<MainPaneFlowCard> Children)
{
    public bool HasSteps => Steps.Count > 0;
    /// <summary>
    /// Cards built without an init still get the band for a null key.
    /// </summary>
    public string BandToken { get; init; } = MainPaneFlowPalette.BandToken(null);
    public string BandText { get; init; } = string.Empty;
    public string BandRight { get; init; } = string.Empty;
    public string StatusLine { get; init; } = string.Empty;
    public FlowStatusKind StatusKind { get; init; }
    /// <summary>
    /// Background and glyph come from the same status kind, so they always match.
    /// </summary>
    public string StatusToken => MainPaneFlowPalette.StatusTokens(StatusKind).Brush;
    public string GlyphToken => MainPaneFlowPalette.StatusTokens(StatusKind).BorderBrush;
    /// <summary>
    /// False when the node has no latest results.
    /// </summary>
    public bool HasHotlink => Node.LatestResults.Any(result => result.IsResultWithHotlink);
}
