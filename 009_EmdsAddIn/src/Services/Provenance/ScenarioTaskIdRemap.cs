using System.Text.Json;
using System.Text.Json.Nodes;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Rewrites task ids inside a workflow payload after tasks were cloned: every JSON string that is
/// a mapped source task id becomes its clone's id.
/// </summary>
public static class ScenarioTaskIdRemap
{
    /// <summary>Text that is not JSON, and an empty map, return the payload unchanged.</summary>
    public static string Remap(string payloadJson, Dictionary<Guid, Guid> sourceToClone)
    {
        ArgumentNullException.ThrowIfNull(sourceToClone);
        if (string.IsNullOrWhiteSpace(payloadJson) || sourceToClone.Count == 0)
            return payloadJson;
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(payloadJson);
        }
        catch (JsonException)
        {
            return payloadJson;
        }
        if (root is null)
            return payloadJson;
        var changed = Visit(root, sourceToClone);
        return changed ? root.ToJsonString() : payloadJson;
    }

    private static bool Visit(JsonNode node, Dictionary<Guid, Guid> map)
    {
        var changed = false;
        switch (node)
        {
            case JsonObject o:
                foreach (var key in o.Select(p => p.Key).ToList())
                {
                    if (Mapped(o[key], map) is { } replacement) { o[key] = replacement; changed = true; }
                    else if (o[key] is { } child) changed |= Visit(child, map);
                }
                break;
            case JsonArray a:
                for (var i = 0; i < a.Count; i++)
                {
                    if (Mapped(a[i], map) is { } replacement) { a[i] = replacement; changed = true; }
                    else if (a[i] is { } child) changed |= Visit(child, map);
                }
                break;
        }
        return changed;
    }

    private static string? Mapped(JsonNode? node, Dictionary<Guid, Guid> map) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) &&
        Guid.TryParse(text, out var id) && map.TryGetValue(id, out var clone)
            ? clone.ToString("D")
            : null;
}
