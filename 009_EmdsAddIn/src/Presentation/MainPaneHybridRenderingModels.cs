using System;
using System.Collections.Generic;
using System.Linq;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

internal sealed record MainPaneHybridPresentation
{
    public required MainPanePresentation Pane { get; init; }

    /// <summary>
    /// Null while the tree is loading or expired.
    /// </summary>
    public required MainPaneCreateMenu? CreateMenu { get; init; }

    public required MainPaneRoadAhead RoadAhead { get; init; }

    public required MainPaneStepStrip StepStrip { get; init; }

    public required MainPaneVersionSwitcher Versions { get; init; }

    public required MainPaneFlow Flow { get; init; }

    public required IReadOnlyList<MainPaneAskQuestion> Questions { get; init; }

    public required MainPaneMessage Message { get; init; }

    public required MainPaneInlineSetup InlineSetup { get; init; }

    public required MainPaneFooter Footer { get; init; }

    public required IReadOnlyList<MainPaneActionItem> MoreActions { get; init; }

    public required IReadOnlyList<Emds.AddIn.ViewModels.WorkspaceTreeNode> Runs { get; init; }

    public required string? Subtitle { get; init; }
}

internal sealed record MainPaneCreateMenu(
    MainPaneCreateOption Primary,
    IReadOnlyList<MainPaneCreateOption> Actions);

internal sealed record MainPaneCreateOption
{
    public required ContextualActionId ActionId { get; init; }
    public required string LabelText { get; init; }
    public required bool Enabled { get; init; }
    public required string UnavailableReason { get; init; }
}

internal sealed record MainPaneRoadAhead(
    IReadOnlyList<MainPaneRoadAheadStep> Steps,
    MainPaneCreateOption? ActionTarget)
{
    /// <summary>
    /// Empty steps with no target, used when the guide does not apply.
    /// </summary>
    public static MainPaneRoadAhead Hidden { get; } =
        new(Array.Empty<MainPaneRoadAheadStep>(), null);
}

internal sealed record MainPaneRoadAheadStep(
    string TitleText,
    string HintText,
    MainPaneRoadAheadState State);

/// <summary>The selected task's own ordered flow, with every effective loop
/// marker already bounded and selected nested rail rows.</summary>
internal sealed record MainPaneStepStrip(
    IReadOnlyList<MainPaneStripItem> Items,
    string LoopText,
    bool IsPipeline)
{
    public static MainPaneStepStrip Hidden { get; } =
        new(Array.Empty<MainPaneStripItem>(), string.Empty, false);
}

internal sealed record MainPaneStripItem(
    string DisplayText,
    string? EngineCanonical = null);

/// <summary>Top-level Task lineage rail. The current container (nearest
/// enclosing Analysis) switches the surrounding canvas; the selected Task may
/// be any descendant while the rail keeps a stable target list.</summary>
internal sealed record MainPaneFlow(
    string BreadcrumbCurrent,
    string OverlayNameText,
    IReadOnlyList<MainPaneFlowCard> Cards,
    IReadOnlyList<MainPaneNodeKey> AncestorOrder)
{
    public static MainPaneFlow Hidden { get; } =
        new(string.Empty, string.Empty, Array.Empty<MainPaneFlowCard>(), Array.Empty<MainPaneNodeKey>());

    /// <summary>The Parent segment of the breadcrumb; empty when the
    /// container is the Study root.</summary>
    public string BreadcrumbParent { get; init; } = string.Empty;
}

internal sealed record MainPaneFlowCard(
    MainPaneNodeKey Key,
    Emds.AddIn.ViewModels.WorkspaceTreeNode Node,
    string DetailText,
    IReadOnlyList<MainPaneStripItem> Steps,
    bool IsSelected,
    IReadOnlyList<MainPaneFlowCard> NestedCards)
{
    /// <summary>The canonical engine's semantic palette token, or null when the
    /// card carries no engine band.</summary>
    public string? BandToken { get; init; }

    /// <summary>The card's engine band caption (e.g. "NetWeaver").</summary>
    public string BandText { get; init; } = string.Empty;

    /// <summary>The band's right side: the effective loop clause.</summary>
    public string BandRight { get; init; } = string.Empty;

    /// <summary>The trailing status truth; empty when the card stands alone
    /// (setup states keep their §21.16 cues).</summary>
    public string StatusLine { get; init; } = string.Empty;

    /// <summary>The status line's kind — colour carries it with the word.</summary>
    public FlowStatusKind StatusKind { get; init; } = FlowStatusKind.None;
}

/// <summary>One of the three trailing status kinds: ran (neutral), running
/// (informational), or success-but-warning/failure (the only coloured ones).</summary>
internal enum FlowStatusKind
{
    None,
    Success,
    Running,
    Warning,
    Failed,
}

/// <summary>The design system's named family scales (DesignPalette.cs).</summary>
public enum FlowTokenScale
{
    Electric,
    Earth,
    Ocean,
    Forest,
    Ice,
    Ink,
}

internal sealed record MainPaneVersionSwitcher(
    IReadOnlyList<MainPaneVersionOption> Versions)
{
    public static MainPaneVersionSwitcher Hidden { get; } =
        new(Array.Empty<MainPaneVersionOption>());
}

internal sealed record MainPaneVersionOption(
    MainPaneNodeKey Key,
    string DisplayName,
    bool IsBaseline,
    bool IsCurrent);

internal sealed record MainPaneAskQuestion(
    string TopicId,
    string QuestionText,
    string AnswerText,
    string SourceText)
{
    /// <summary>An overlay question whose answer text is composed lazily at
    /// resolve time (run record / last issue), not in the catalog.</summary>
    public bool IsOverlay { get; init; }
}

internal sealed record MainPaneMessage(
    MainPaneMessageKind Kind,
    string Body)
{
    public static MainPaneMessage None { get; } = new(MainPaneMessageKind.None, string.Empty);
}

internal enum MainPaneMessageKind
{
    None,
    Information,
    Warning,
    Blocked,
    Error,
    Running
}

internal sealed record MainPaneInlineSetup(
    IReadOnlyList<MainPaneUserConcern> Concerns,
    IReadOnlyList<ConfigField> ConfigFields,
    bool CompletesSetup,
    string ScopeText)
{
    public static MainPaneInlineSetup Hidden { get; } =
        new(Array.Empty<MainPaneUserConcern>(), Array.Empty<ConfigField>(), false, string.Empty);
}

internal sealed record MainPaneUserConcern
{
    public required NeedKind Kind { get; init; }
    public required string SentenceText { get; init; }
    public required string ActionText { get; init; }
    public IReadOnlyList<string>? CurrentValues { get; init; }
    public Guid ProducerTaskId { get; init; }
    public string AnswerKey { get; init; } = string.Empty;
}

internal sealed record MainPaneFooter(
    MainPaneActionItem? Primary,
    MainPaneActionItem? Secondary,
    string ScopeText);
