/*
 * Event payload pairing a task node key with an inline setup edit, both fixed at construction.
 */
using Emds.AddIn.Presentation;

namespace Emds.AddIn.Views;

internal sealed class MainPaneSetupEditEventArgs(
  MainPaneNodeKey taskKey, InlineTaskSetupEdit edit) : EventArgs
{
  public MainPaneNodeKey TaskKey { get; } = taskKey;
  public InlineTaskSetupEdit Edit { get; } = edit;
}
