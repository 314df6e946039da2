/*
 * Static checks that turn a pane gesture into a target key, action id or event args, returning
 * null whenever the gesture should be ignored. Most of them require the presentation to be present
 * and, where they check load state, Ready (Action also accepts Stale). They also require the
 * clicked item to be the very instance held by the current presentation, compared by reference, so
 * items left over from an earlier build are rejected. Two helpers parse budget text and cap a body
 * height.
 */
using System;
using System.Globalization;
using System.Linq;
using Emds.AddIn.Presentation;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Views;

internal static class MainPaneInteraction
{
    /// <summary>
    /// Requires a user gesture whose source node maps to a key. For a mouse gesture the node must
    /// be the source itself, while keyboard navigation may land on a different node. Returns null
    /// when the resolved key is already selected, so reselecting does nothing.
    /// </summary>
    internal static MainPaneNodeKey? TreeTarget(
        MainPanePresentation? presentation,
        WorkspaceTreeNode node,
        bool userInteraction,
        WorkspaceTreeNode? interactionSource = null,
        bool keyboardNavigation = false)
    {
        if (!userInteraction || presentation is null || node is null || interactionSource is null
                || presentation.LoadState != MainPaneLoadState.Ready)
            return null;
        if (MainPaneNavigationPolicy.KeyFor(presentation.HierarchyRoots, interactionSource) is null
                || (!keyboardNavigation && !ReferenceEquals(node, interactionSource)))
            return null;
        var key = MainPaneNavigationPolicy.KeyFor(presentation.HierarchyRoots, node);
        return key == presentation.SelectedKey ? null : key;
    }

    /// <summary>
    /// Unlike TreeTarget, this needs no gesture source and also returns the currently selected key.
    /// </summary>
    internal static MainPaneNodeKey? ContextTarget(MainPanePresentation? presentation, WorkspaceTreeNode node) =>
        presentation is not null && presentation.LoadState == MainPaneLoadState.Ready && node is not null
            ? MainPaneNavigationPolicy.KeyFor(presentation.HierarchyRoots, node)
            : null;

    /// <summary>
    /// Actions stay usable while the pane is Stale, not only when it is Ready.
    /// </summary>
    internal static MainPaneActionEventArgs? Action(MainPanePresentation? presentation, MainPaneActionItem? action) =>
        presentation is not null
            && presentation.LoadState is MainPaneLoadState.Ready or MainPaneLoadState.Stale
            && action is not null
            && action.IsEnabled
            && presentation.Actions.Any(candidate => ReferenceEquals(candidate, action))
                ? new MainPaneActionEventArgs(action.Id, action.TargetKey)
                : null;

    /// <summary>
    /// Has no load-state check and needs only a create menu and an enabled option that belongs to
    /// it.
    /// </summary>
    internal static ContextualActionId? Create(MainPaneHybridPresentation? hybrid, MainPaneCreateOption? option) =>
        hybrid?.CreateMenu is { } menu
            && option is not null
            && option.IsEnabled
            && menu.Options.Any(candidate => ReferenceEquals(candidate, option))
                ? option.ActionId
                : null;

    internal static MainPaneNodeKey? FlowContextTarget(MainPaneHybridPresentation? hybrid, MainPaneFlowCard? card) =>
        hybrid is not null
            && hybrid.Pane is { LoadState: MainPaneLoadState.Ready }
            && card is not null
            && hybrid.Flow.Order.Contains(card.Key)
                ? card.Key
                : null;

    internal static MainPaneNodeKey? FlowTarget(MainPaneHybridPresentation? hybrid, MainPaneFlowCard? card)
    {
        var key = FlowContextTarget(hybrid, card);
        // The null-forgiving operator holds because FlowContextTarget returns a key only when
        // hybrid is non-null.
        return key is null || key == hybrid!.Pane.SelectedKey ? null : key;
    }

    /// <summary>
    /// Rejects the option that is already selected, so choosing the current version yields null.
    /// </summary>
    internal static MainPaneNodeKey? Version(MainPaneHybridPresentation? hybrid, MainPaneVersionOption? option) =>
        hybrid is not null
            && option is not null
            && !option.IsSelected
            && hybrid.Versions.Options.Any(candidate => ReferenceEquals(candidate, option))
                ? option.Key
                : null;

    /// <summary>
    /// Whitespace-only text trims to empty and yields null. The culture is tried first, then the
    /// invariant culture. For example, in en-US "1,250.5" gives 1250.5, "2e3" gives 2000, and "50-"
    /// gives -50 through the trailing sign.
    /// </summary>
    internal static double? ParseBudget(string? text, CultureInfo culture)
    {
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;
        const NumberStyles Styles = NumberStyles.AllowLeadingWhite
            | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowLeadingSign
            | NumberStyles.AllowTrailingSign
            | NumberStyles.AllowDecimalPoint
            | NumberStyles.AllowThousands
            | NumberStyles.AllowExponent
            | NumberStyles.AllowCurrencySymbol;
        return double.TryParse(value, Styles, culture, out var parsed)
            || double.TryParse(value, Styles, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : null;
    }

    /// <summary>
    /// A cap of 32% of the pane, never below 140. For example, 500 gives 160 and 300 gives 140. A
    /// non-finite or non-positive height means no cap.
    /// </summary>
    internal static double AskBodyMaxHeight(double paneHeight) =>
        double.IsFinite(paneHeight) && paneHeight > 0
            ? Math.Max(140, Math.Round(paneHeight * 0.32))
            : double.PositiveInfinity;
}
