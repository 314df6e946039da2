using System.Text.Json;

namespace Emds.AddIn.Services.AskEmds;

/// <summary>
/// A model snapshot's summary JSON (the CDP and NetWeaver summary builders' output) cut down to
/// what Ask EMDS can ground an answer on: the model's kind and name and the names of its parts.
/// </summary>
internal static class AskEmdsModelFacts
{
    /// <summary>How many names each list keeps; the full count is given when more were cut.</summary>
    public const int MaximumNames = 40;

    /// <summary>
    /// The compact facts, or null when the JSON is blank, malformed or not an object (the caller
    /// then clips the raw text instead).
    /// </summary>
    public static Dictionary<string, object>? Compact(string? summaryJson)
    {
        if (string.IsNullOrWhiteSpace(summaryJson))
            return null;
        try
        {
            using var document = JsonDocument.Parse(summaryJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            var facts = new Dictionary<string, object>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Schema bookkeeping says nothing about the model itself.
                if (property.Name == "summary_schema_version")
                    continue;
                switch (property.Value.ValueKind)
                {
                    case JsonValueKind.String when property.Value.GetString() is { Length: > 0 } text:
                        facts[property.Name] = text;
                        break;
                    case JsonValueKind.Number:
                        facts[property.Name] = property.Value.GetRawText();
                        break;
                    case JsonValueKind.Array:
                        var names = property.Value.EnumerateArray().Select(NameOf).OfType<string>().ToList();
                        // Lists of bare numbers (such as weights keyed by criterion id) are left out.
                        if (names.Count == 0)
                            break;
                        facts[property.Name] = names.Take(MaximumNames).ToList();
                        if (names.Count > MaximumNames)
                            facts[property.Name + "_count"] = (long)names.Count;
                        break;
                }
            }
            return facts.Count == 0 ? null : facts;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A string item as it is; an object by its name, with the field a data link expects or the
    /// type of a rule; anything else has no name.
    /// </summary>
    private static string? NameOf(JsonElement item)
    {
        if (item.ValueKind == JsonValueKind.String)
            return item.GetString() is { Length: > 0 } text ? text : null;
        if (item.ValueKind != JsonValueKind.Object
            || !item.TryGetProperty("name", out var name)
            || name.ValueKind != JsonValueKind.String
            || name.GetString() is not { Length: > 0 } label)
            return null;
        if (item.TryGetProperty("expected_field", out var field) && field.ValueKind == JsonValueKind.String
            && field.GetString() is { Length: > 0 } expected && !string.Equals(expected, label, StringComparison.Ordinal))
            return label + " \u2192 " + expected;
        if (item.TryGetProperty("rule_type", out var ruleType) && ruleType.ValueKind == JsonValueKind.String
            && ruleType.GetString() is { Length: > 0 } type)
            return label + " (" + type + ")";
        return label;
    }
}
