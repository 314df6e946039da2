/*
 * Turns a result pane's map status into what its check box and status label show: whether a box
 * appears, its tri-state value, and localized text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Emds.AddIn.Presentation;

/// <summary>What the open map says about a result's pane.</summary>
internal sealed record PaneMapState(
    PaneMapStatus Status,
    string HiddenBy,
    IReadOnlyList<string> LayerUris)
{
    public bool HasCheckBox => Status != PaneMapStatus.NotInMap;

    /// <summary>
    /// HiddenByParent counts as checked, Mixed gives null for an indeterminate box, and Hidden,
    /// NotInMap and Unknown give unchecked.
    /// </summary>
    public bool? IsChecked => Status switch
    {
        PaneMapStatus.Shown or PaneMapStatus.HiddenByParent => true,
        PaneMapStatus.Mixed => null,
        _ => false,
    };

    /// <summary>
    /// Text comes from the supplied resource lookup; the HiddenByParent format is filled with
    /// HiddenBy, and Unknown gets empty text.
    /// </summary>
    public string Text(Func<string, string> text) => Status switch
    {
        PaneMapStatus.Shown => text("MainPaneMapShown"),
        PaneMapStatus.Hidden => text("MainPaneMapHidden"),
        PaneMapStatus.HiddenByParent => string.Format(
            CultureInfo.CurrentCulture, text("MainPaneMapHiddenByFormat"), HiddenBy),
        PaneMapStatus.Mixed => text("MainPaneMapMixed"),
        PaneMapStatus.NotInMap => text("MainPaneMapNotInMap"),
        _ => string.Empty,
    };

    public static PaneMapState Unknown { get; } = new(PaneMapStatus.Unknown, string.Empty, Array.Empty<string>());

    public static PaneMapState NotInMap { get; } = new(PaneMapStatus.NotInMap, string.Empty, Array.Empty<string>());
}
