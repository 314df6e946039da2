/*
 * Immutable footer model with optional primary and secondary actions plus scope text.
 */
namespace Emds.AddIn.Presentation;

internal sealed record MainPaneFooter(MainPaneActionItem? Primary, MainPaneActionItem? Secondary, string ScopeText);
