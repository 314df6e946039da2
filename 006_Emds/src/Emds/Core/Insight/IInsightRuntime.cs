using System.Collections.Generic;

namespace Emds.Core.Insight;

/// <summary>
/// Entry point the Insight jobs use for the local-text-generation engine.
/// </summary>
public interface IInsightRuntime
{
    /// <summary>
    /// Whether the Insight runtime is usable.
    /// </summary>
    bool Available();

    /// <summary>
    /// One completion — caption/keyword generation for photo understanding.
    /// </summary>
    /// <param name="packCanonical">The captioning pack (canonical JSON).</param>
    /// <param name="profileNotes">Caption-profile notes folded into the
    /// prompt.</param>
    /// <param name="systemRules">Direction rules folded into the system
    /// block.</param>
    /// <returns>The model text and the extracted control block.</returns>
    (string ModelText, string ControlJson) GenerateNarration(
        string packCanonical, string profileNotes, string systemRules);

    /// <summary>
    /// The Insight-namespaced provenance subtree to merge into a manifest
    /// record.
    /// </summary>
    Dictionary<string, object?> ProvenanceStamp(string packHash);

    /// <summary>
    /// Why a desired GPU backend could not start, for the capability surface:
    /// <c>""</c> when nothing fell back.
    /// </summary>
    string GpuFallbackReason => string.Empty;
}
