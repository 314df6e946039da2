namespace Emds.AddIn.ViewModels;

/// <summary>
/// Immutable provenance of an AI-generated pipeline draft.
/// </summary>
public sealed record AiDraftOrigin(string ModelFile, string Tier, string ContextFingerprint)
{
    /// <summary>
    /// Shows at most the first 12 fingerprint characters; a shorter fingerprint appears whole.
    /// </summary>
    public string ChangeSummary =>
        $"pipeline save · local AI draft ({ModelFile}, {Tier}, ctx {ContextFingerprint[..Math.Min(12, ContextFingerprint.Length)]})";
}
