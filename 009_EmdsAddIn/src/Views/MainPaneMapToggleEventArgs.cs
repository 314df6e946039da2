/*
 * Event payload carrying one tree node, fixed at construction.
 */
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Views;

internal sealed class MainPaneMapToggleEventArgs(WorkspaceTreeNode node) : EventArgs
{
  public WorkspaceTreeNode Node { get; } = node;
}
