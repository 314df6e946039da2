/*
 * Immutable version-picker models whose options carry a node key, title, baseline flag and
 * selected flag.
 */
using System;
using System.Collections.Generic;

namespace Emds.AddIn.Presentation;

internal sealed record MainPaneVersionOption(
    MainPaneNodeKey Key,
    string Title,
    bool IsBaseline,
    bool IsSelected);

internal sealed record MainPaneVersionSwitcher(IReadOnlyList<MainPaneVersionOption> Options)
{
    public static MainPaneVersionSwitcher Hidden { get; } = new(Array.Empty<MainPaneVersionOption>());

    /// <summary>
    /// Needs two or more options, since a single one offers no choice.
    /// </summary>
    public bool IsVisible => Options.Count > 1;
}
