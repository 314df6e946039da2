/*
 * Builds the canonical strings and SHA-256 digests used for workflow checkpoints, plus the
 * checkpoint status vocabulary. Iteration variables are re-serialized with object keys sorted
 * ordinally. Artifact id lists become a sorted, de-duplicated JSON array of hyphenated GUIDs,
 * which ParseArtifactIds reads back strictly. An artifact set hashes to one digest over sorted
 * per-artifact lines.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Emds.Core.Domain;

public static class WorkflowCheckpointContracts
{
    public const string Name = "emds.workflow.checkpoints";
    public const int Version = 1;
    public const string CanonicalArtifactSetChecksum = "sha256-emds-artifact-set-v1";
    public const string CanonicalJsonChecksum = "sha256-emds-canonical-json-v1";

    public static string CanonicalizeVariablesJson(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        using var document = JsonDocument.Parse(json);
        // The root must be an object, so "[]" or "5" throws while "{}" returns "{}".
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Iteration variables must be a JSON object.", nameof(json));
        using var stream = new MemoryStream();
        // Disposing the writer flushes it before the stream is read; reading inside this block
        // could return incomplete output.
        using (var writer = new Utf8JsonWriter(stream))
            WriteCanonical(writer, document.RootElement);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static string Sha256Utf8(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    public static string CanonicalArtifactIdsJson(IEnumerable<Guid> artifactIds)
    {
        ArgumentNullException.ThrowIfNull(artifactIds);
        // Duplicates are dropped and ids sort by their lowercase hyphenated text, so {b, a, a} in
        // any order serializes to ["a","b"].
        var ids = artifactIds.Distinct().Select(static id => id.ToString("D"))
            .OrderBy(static id => id, StringComparer.Ordinal).ToArray();
        return JsonSerializer.Serialize(ids);
    }

    /// <summary>The name the checkpoint repository uses for CanonicalArtifactIdsJson.</summary>
    public static string SerializeArtifactIds(IEnumerable<Guid> artifactIds) => CanonicalArtifactIdsJson(artifactIds);

    public static IReadOnlyList<Guid> ParseArtifactIds(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // A JSON null comes back as null and is reported as not an array; a non-string element
        // throws JsonException instead.
        var parsed = JsonSerializer.Deserialize<string[]>(json) ?? throw new FormatException("Artifact ID JSON must be an array.");
        var result = new List<Guid>(parsed.Length);
        foreach (var value in parsed)
        {
            // Only the hyphenated 32-digit layout passes, so braced or bare-hex ids fail, as do
            // Guid.Empty and null entries.
            if (!Guid.TryParseExact(value, "D", out var id) || id == Guid.Empty)
                throw new FormatException($"'{value}' is not a canonical artifact UUID.");
            result.Add(id);
        }
        if (result.Count != result.Distinct().Count()) throw new FormatException("Artifact IDs must be unique.");
        return result;
    }

    public static string ComputeArtifactSetSha256(IEnumerable<WorkflowArtifact> artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        var ordered = artifacts.OrderBy(static a => a.Id.ToString("D"), StringComparer.Ordinal).ToArray();
        // Each artifact becomes id|schema hash|content hash|algorithm, with hashes trimmed and
        // lowercased and missing values left blank. Lines join with '\n' and a final '\n' is
        // appended, so an empty set hashes the string "\n".
        return Sha256Utf8(string.Join('\n', ordered.Select(a =>
            string.Join('|', a.Id.ToString("D"), a.SchemaSha256.Trim().ToLowerInvariant(),
                a.ContentSha256?.Trim().ToLowerInvariant() ?? string.Empty,
                a.ChecksumAlgorithm?.Trim().ToLowerInvariant() ?? string.Empty))) + '\n');
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Sorting property names ordinally makes objects with the same content serialize
                // identically whatever their key order; array element order is left unchanged.
                foreach (var property in value.EnumerateObject().OrderBy(static p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            default: value.WriteTo(writer); break;
        }
    }
}

public static class WorkflowCheckpointStatuses
{
    public const string Preparing = "preparing";
    public const string Committed = "committed";
    public const string Failed = "failed";
    public const string Invalidated = "invalidated";
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        { Preparing, Committed, Failed, Invalidated };
    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() ?? string.Empty;
    public static bool IsKnown(string? value) => Known.Contains(Normalize(value));
    public static bool IsReusable(string? value) => Normalize(value) == Committed;
}
