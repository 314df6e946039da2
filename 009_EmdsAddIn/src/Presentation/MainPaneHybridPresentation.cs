using System;
using System.Collections.Generic;
using System.Linq;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

/// <summary>
/// Pane-level state for the hybrid shell: the existing operational
/// previews plus the Create menu, the visual Step Strip, the Version
/// Switcher, and the "evaluate the next step" Flow controls.
///
/// <para>
/// Per-tab phase, last run, available-work counts, and the setup badge all
/// live on <see cref="MainPaneItem"/> so they travel with the tab and
/// support multi-run tabs.
/// </para>
/// </summary>
internal sealed record MainPaneHybridPresentation
{
    /// <summary>The classic single-workflow pane.</summary>
    public MainPanePresentation Pane { get; init; } = new();

    /// <summary>The pointer-driven Create menu (None means hidden).</summary>
    public MainPaneCreateMenu CreateMenu { get; init; } = MainPaneCreateMenu.None;

    /// <summary>
    /// Visual "Road ahead": past steps, the current step, and the remaining
    /// path (<see cref="MainPaneRoadAhead.Hidden"/> by default).
    /// </summary>
    public MainPaneRoadAhead RoadAhead { get; init; } = MainPaneRoadAhead.Hidden;

    /// <summary>
    /// The Step Strip.
    /// </summary>
    public MainPaneStepStrip StepStrip { get; init; } = MainPaneStepStrip.Hidden;

    /// <summary>The prep/review version switcher.</summary>
    public MainPaneVersionSwitcher Versions { get; init; } = MainPaneVersionSwitcher.Hidden;

    /// <summary>The next-step evaluation affordance.</summary>
    public MainPaneFlow Flow { get; init; } = MainPaneFlow.Hidden;

    /// <summary>Inline clarification questions.</summary>
    public IReadOnlyList<MainPaneAskQuestion> Questions { get; init; } = Array.Empty<MainPaneAskQuestion>();

    /// <summary>The progress / needs-your-input / done message card (None = hidden).</summary>
    public MainPaneMessage Message { get; init; } = MainPaneMessage.None;

    /// <summary>The pane footer.</summary>
    public MainPaneFooter Footer { get; init; } = new(null, null, string.Empty);

    /// <summary>The tabbed workspace's runs (empty by default).</summary>
    public IReadOnlyList<WorkspaceTreeNode> Runs { get; init; } = Array.Empty<WorkspaceTreeNode>();

    /// <summary>
    /// The dock header subtitle (empty by default).
    /// </summary>
    public string Subtitle { get; init; } = string.Empty;

    /// <summary>
    /// The inline build-settings tray. Hidden by default.
    /// </summary>
    public MainPaneInlineSetup InlineSetup { get; init; } = MainPaneInlineSetup.Hidden;

    /// <summary>The "more" action menu (empty when none).</summary>
    public IReadOnlyList<MainPaneActionItem> MoreActions { get; init; } = Array.Empty<MainPaneActionItem>();

    /// <summary>
    /// Whether the tabbed workspace shows its detail tabs.
    /// True when the Step Strip is visible, there are runs, or the selected
    /// item carries any input, summary, status, last-run or availability text.
    /// </summary>
    public bool HasDetailTabs
    {
        // Computed on every read rather than stored, so a copy made with a with-expression always
        // reflects its own values. It has no backing field, so it takes no part in record
        // equality.
        get
        {
            // Either condition alone shows the tabs, even with nothing selected, and the selected
            // item is not inspected.
            if (StepStrip.IsVisible || Runs.Count > 0)
            {
                return true;
            }

            // A null selection with no visible strip and no runs hides the tabs.
            MainPaneItem? current = Pane.SelectedItem;
            // Whitespace-only text counts as absent. For example, a Summary of "  " with the other
            // four fields null gives false, while a single non-blank LastRunText gives true.
            return current is not null
                && new[] { current.InputText, current.Summary, current.StatusText,
                           current.LastRunText, current.AvailabilityText }
                    .Any(text => !string.IsNullOrWhiteSpace(text));
        }
    }
}
