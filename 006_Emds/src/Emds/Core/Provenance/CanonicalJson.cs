using Emds.Core.Insight;

namespace Emds.Core.Provenance;

/// <summary>Stable key-ordered JSON text for hashing stored payloads.</summary>
public static class CanonicalJson
{
    /// <summary>
    /// Any JSON root; object keys sorted ordinally at every depth, whitespace dropped. Invalid JSON
    /// throws JsonException.
    /// </summary>
    public static string Canonicalize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return InsightCanonicalJson.Serialize(System.Text.Json.Nodes.JsonNode.Parse(json));
    }
}
