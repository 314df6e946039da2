using System.Text.Json;
using System.Text.Json.Nodes;

namespace Emds.AddIn.Presentation;

// One row of the inline section on the main pane that repairs the task config's setup
// findings. Field rows are dropdowns of the live layer's fields; the portfolio budget
// is a plain numeric box.
internal sealed record MainPaneSetupRow(
    InlineSetupRole Role,
    // The friendly, task-centric label, never a technical term.
    string Label,
    // The live layer's input fields that qualify for this role (e.g. numeric only for
    // the portfolio cost); the dropdown source.
    IReadOnlyList<string> Choices,
    // The field or value currently configured for this role; empty when nothing usable
    // is set.
    string Selected,
    // True when the row needs an answer.
    bool IsMissing,
    // The why-line under the control (a configured-but-unknown name, or the budget
    // hint); empty when there is none.
    string Hint)
{
    // The portfolio budget input is a plain-text numeric box, not a picker. Every other
    // row is a dropdown seeded from the live layer.
    public bool IsNumberBox => Role == InlineSetupRole.PortfolioBudget;

    /// <summary>
    /// Any role other than the budget, including one outside the four known roles, renders as a
    /// dropdown.
    /// </summary>
    public bool IsPicker => !IsNumberBox;

    public bool HasHint => Hint.Length > 0;
}

internal sealed record MainPaneInlineSetup(
    // Rows in role order: primary key, display field, portfolio cost, portfolio budget.
    // Empty when no setup findings remain.
    IReadOnlyList<MainPaneSetupRow> Rows,
    // A note shown with the rows (fields loading or unavailable, or other issues remain);
    // empty when there is none.
    string Note,
    // True when a finding this section cannot repair inline remains, or the layer's
    // fields are not yet known, so filling in the rows alone does not finish setup.
    bool HasOtherIssues,
    // Task-scope line shown above the rows; empty when the rows do not complete setup.
    string ScopeText)
{
    /// <summary>
    /// Returned whenever no repairable finding exists, even if unrepairable issues remain, so
    /// HasOtherIssues is false here and the section stays out of view.
    /// </summary>
    public static MainPaneInlineSetup Hidden { get; } = new(
        Array.Empty<MainPaneSetupRow>(), string.Empty, false, string.Empty);

    /// <summary>
    /// A note alone keeps the section visible: while fields load, every field row is withheld and
    /// only the note may remain.
    /// </summary>
    public bool IsVisible => Rows.Count > 0 || Note.Length > 0;

    public bool HasNote => Note.Length > 0;

    // Whether filling the rows alone, with no remaining issue, completes the setup.
    public bool CompletesSetup => Rows.Count > 0 && !HasOtherIssues;
}
