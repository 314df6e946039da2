/*
 * Event payload carrying one text string, fixed at construction.
 */
namespace Emds.AddIn.Views;

internal sealed class MainPaneFindEventArgs(string text) : EventArgs
{
  public string Text { get; } = text;
}
