/*
 * Immutable flow view holding a breadcrumb, an overlay label, cards and a node order, with
 * visibility flags derived from string lengths and the card count.
 */
using System;
using System.Collections.Generic;

namespace Emds.AddIn.Presentation;

internal sealed record MainPaneFlow(
    string Breadcrumb,
    string OverlayLabel,
    IReadOnlyList<MainPaneFlowCard> Cards,
    IReadOnlyList<MainPaneNodeKey> Order)
{
    public static MainPaneFlow Hidden { get; } = new(string.Empty, string.Empty, Array.Empty<MainPaneFlowCard>(), Array.Empty<MainPaneNodeKey>());

    public string BreadcrumbParent { get; init; } = string.Empty;
    public string BreadcrumbCurrent { get; init; } = string.Empty;

    public bool HasBreadcrumbParent => BreadcrumbParent.Length > 0;
    /// <summary>
    /// Depends on Cards alone, so Hidden, which has no cards, reports false.
    /// </summary>
    public bool IsAvailable => Cards.Count > 0;
    public bool HasOverlayLabel => OverlayLabel.Length > 0;
}
