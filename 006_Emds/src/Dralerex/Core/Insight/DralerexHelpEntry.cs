namespace Dralerex.Core.Insight;

/// <summary>
/// One answer entry.
/// </summary>
public sealed record DralerexHelpEntry(string Id, string Title, string Text);
