/*
 * Event payload carrying one contextual action id, fixed at construction.
 */
using Emds.AddIn.Presentation;

namespace Emds.AddIn.Views;

internal sealed class MainPaneCreateEventArgs(ContextualActionId actionId) : EventArgs
{
  public ContextualActionId ActionId { get; } = actionId;
}
