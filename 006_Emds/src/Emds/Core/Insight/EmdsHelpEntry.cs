namespace Emds.Core.Insight;

/// <summary>
/// One answer entry.
/// </summary>
public sealed record EmdsHelpEntry(string Id, string Title, string Text);
