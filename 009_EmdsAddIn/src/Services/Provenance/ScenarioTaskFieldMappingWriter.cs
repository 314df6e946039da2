using System.Text.Json;
using System.Text.Json.Nodes;
using Emds.Core.Domain;
using Emds.Data;

namespace Emds.AddIn.Services.Provenance;

/// <summary>What a field-mapping write did to the scenario task.</summary>
public sealed record ScenarioFieldMappingResult(
    bool ChangesFieldsProgrammatically,
    string? FieldMappingSummary,
    string? PayloadNormalized);

/// <summary>
/// Writes a scenario's field mappings onto the scenario task's metadata under
/// <c>field_mappings</c>, as one object from model field to input field.
/// </summary>
public static class ScenarioTaskFieldMappingWriter
{
    /// <summary>
    /// The payload is either an object {"model field": "input field"} or an array of
    /// {"source": …, "target": …}; it is stored sorted by key. A blank payload keeps the task's
    /// mappings. Fields count as changed programmatically when the stored mappings change, or
    /// when the model edits change which model nodes are used.
    /// </summary>
    public static ScenarioFieldMappingResult Apply(
        EmdsDbContext ctx,
        EmdsTask task,
        string? fieldMappingPayload,
        string? modelEditPayload)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(task);
        var modelEditsChangeFields = ScenarioTaskModelEditWriter.Read(modelEditPayload)?.NetWeaverIgnoreOverrides.Count > 0;
        var mappings = Parse(fieldMappingPayload);
        if (mappings is null)
            return new ScenarioFieldMappingResult(modelEditsChangeFields, null, null);

        var normalized = new JsonObject();
        foreach (var pair in mappings.OrderBy(p => p.Key, StringComparer.Ordinal))
            normalized[pair.Key] = pair.Value;
        var normalizedJson = normalized.ToJsonString();

        if (!ctx.Tasks.Local.Contains(task))
            ctx.Tasks.Attach(task);
        var metadata = ScenarioTaskModelEditWriter.ParseObject(task.Metadata);
        var previous = metadata["field_mappings"]?.ToJsonString();
        var changed = !string.Equals(previous, normalizedJson, StringComparison.Ordinal);
        if (changed)
        {
            metadata["field_mappings"] = JsonNode.Parse(normalizedJson);
            task.Metadata = metadata.ToJsonString();
            task.UpdatedAt = DateTime.UtcNow;
        }

        var summary = mappings.Count == 0
            ? null
            : $"{mappings.Count} field mapping(s): " +
              string.Join(", ", mappings.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key} → {p.Value}"));
        return new ScenarioFieldMappingResult(changed || modelEditsChangeFields, summary, normalizedJson);
    }

    /// <summary>Null for a blank payload; an unreadable payload throws.</summary>
    private static Dictionary<string, string>? Parse(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return null;
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(payload);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("The scenario field mappings are not valid JSON.", ex);
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        switch (root)
        {
            case JsonObject map:
                foreach (var (key, value) in map)
                    if (value is JsonValue v && v.TryGetValue<string>(out var target) && !string.IsNullOrWhiteSpace(target))
                        result[key] = target;
                break;
            case JsonArray list:
                foreach (var item in list.OfType<JsonObject>())
                {
                    var source = item["source"]?.GetValue<string>();
                    var target = item["target"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(target))
                        result[source] = target;
                }
                break;
            default:
                throw new InvalidOperationException("The scenario field mappings must be a JSON object or array.");
        }
        return result;
    }
}
