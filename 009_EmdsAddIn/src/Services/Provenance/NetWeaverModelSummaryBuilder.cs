/*
 * Builds a compact JSON summary of a NetWeaver model from the metadata the engine lists for a
 * model file. Topic names come from the metadata's explicit summary topics when there are any,
 * otherwise from a walk of the whole topic tree. Input variables that are not ignored become data
 * links. Names are trimmed, blanks dropped and duplicates removed, and both lists are sorted by
 * their synthetic ids so the same metadata always yields the same text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Emds.Engines.Contracts;

namespace Emds.AddIn.Services.Provenance;

public sealed class NetWeaverModelSummaryBuilder : IModelSummaryBuilder
{
    private readonly INetWeaverEngine _engine;

    public NetWeaverModelSummaryBuilder(INetWeaverEngine engine)
    {
        _engine = engine;
    }

    /// <summary>
    /// Matching ignores case, so "NetWeaver" and "NETWEAVER" both qualify.
    /// </summary>
    public bool CanBuild(string modelKind) =>
        string.Equals(modelKind, "netweaver", StringComparison.OrdinalIgnoreCase);

    public async Task<string> BuildSummaryJsonAsync(
        string modelPath,
        string contentSha256,
        CancellationToken ct = default)
    {
        var metadata = await _engine.ListMetadataAsync(modelPath, ct).ConfigureAwait(false);
        var topics = SummaryTopics(metadata)
            .Select(TrimName)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Select(n =>
            {
                var topic = new JsonObject
                {
                    ["id"] = "topic://" + Slug(n),
                    ["id_kind"] = "synthetic",
                    ["name"] = n
                };
                return topic;
            })
            .OrderBy(t => t["id"]?.GetValue<string>(), StringComparer.Ordinal)
            .ToArray();

        // A blank expected field falls back to the variable name, and DistinctBy keeps the first
        // variable seen for each trimmed name.
        var dataLinks = metadata.InputVariables
            .Where(v => !v.IsIgnored)
            .Select(v => new
            {
                Name = TrimName(v.Name),
                ExpectedField = TrimName(string.IsNullOrWhiteSpace(v.ExpectedField) ? v.Name : v.ExpectedField)
            })
            .Where(v => v.Name.Length > 0)
            .DistinctBy(v => v.Name, StringComparer.Ordinal)
            .Select(v => new JsonObject
            {
                ["id"] = "dl://" + Slug(v.Name),
                ["id_kind"] = "synthetic",
                ["name"] = v.Name,
                ["expected_field"] = string.IsNullOrWhiteSpace(v.ExpectedField) ? v.Name : v.ExpectedField
            })
            .OrderBy(d => d["id"]?.GetValue<string>(), StringComparer.Ordinal)
            .ToArray();

        // With no model name, the file name without extension is used, e.g. "forest.nwm" gives
        // "forest"; a blank schema version becomes "6".
        var summary = new JsonObject
        {
            ["summary_schema_version"] = 1,
            ["model_kind"] = "netweaver",
            ["name"] = TrimName(string.IsNullOrWhiteSpace(metadata.ModelName)
                ? Path.GetFileNameWithoutExtension(modelPath)
                : metadata.ModelName),
            ["schema_version"] = string.IsNullOrWhiteSpace(metadata.SchemaVersion) ? "6" : metadata.SchemaVersion.Trim(),
            ["topics"] = new JsonArray(topics.Select(t => (JsonNode)t).ToArray()),
            ["data_links"] = new JsonArray(dataLinks.Select(d => (JsonNode)d).ToArray())
        };
        return summary.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    private static IEnumerable<string> SummaryTopics(NetWeaverModelMetadata metadata)
    {
        // Explicit topics are used only when the list is non-null and non-empty.
        if (metadata.SummaryTopics is { Count: > 0 })
            return metadata.SummaryTopics.Select(t => t.Name);
        return Flatten(metadata.TopicTree).Select(t => string.IsNullOrWhiteSpace(t.Name) ? t.DisplayName : t.Name);
    }

    private static IEnumerable<Emds.Engines.Contracts.NetWeaverTopicNode> Flatten(
        IEnumerable<Emds.Engines.Contracts.NetWeaverTopicNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            // Each parent is yielded before its descendants, in pre-order.
            foreach (var child in Flatten(node.Children))
                yield return child;
        }
    }

    private static string TrimName(string? value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Whitespace runs collapse to one hyphen after trimming and lowercasing, e.g. "  Stream   Flow
    /// " gives "stream-flow".
    /// </summary>
    private static string Slug(string value) =>
        System.Text.RegularExpressions.Regex.Replace(TrimName(value).ToLowerInvariant(), @"\s+", "-");
}
