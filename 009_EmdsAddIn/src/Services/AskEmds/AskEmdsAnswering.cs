using Emds.Core.Insight;

namespace Emds.AddIn.Services.AskEmds;

/// <summary>The project facts Ask EMDS answers from.</summary>
internal sealed record AskEmdsFacts(
    Dictionary<string, object> Project,
    Dictionary<string, object> Models,
    Dictionary<string, object> Data,
    IReadOnlyList<Dictionary<string, object>> History,
    IReadOnlyList<EmdsHelpEntry>? Help = null);

/// <summary>One answer, as the conversation sees it.</summary>
/// <param name="Source">Where the answer came from; "none" by default.</param>
internal sealed record AskEmdsAnswer(
    string Question,
    string Text,
    IReadOnlyList<string> UnverifiedNumbers,
    int Tier,
    bool InFacts,
    string? Refusal,
    string Source = "none",
    IReadOnlyList<string>? GuideTopics = null)
{
    public bool IsRefused => Refusal is not null;
    /// <summary>
    /// Any tier above zero marks the answer as trimmed.
    /// </summary>
    public bool Trimmed => Tier > 0;
    /// <summary>
    /// Callers always get a list, empty when no guide topics were given.
    /// </summary>
    public IReadOnlyList<string> Topics => GuideTopics ?? [];
}
