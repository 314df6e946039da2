/*
 * Immutable status message made of a kind and its text.
 */
namespace Emds.AddIn.Presentation;

internal sealed record MainPaneMessage(MainPaneMessageKind Kind, string Text)
{
    public static MainPaneMessage None { get; } = new(MainPaneMessageKind.None, string.Empty);

    /// <summary>
    /// Hidden when the kind is None or the text is empty.
    /// </summary>
    public bool IsVisible => Kind is not MainPaneMessageKind.None && Text.Length > 0;
}
