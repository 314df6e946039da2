// Stand-in for llama-server (llama.cpp): instead of sampling a model, builds the answer that the
// request's JSON schema asks for out of the request's own messages (embedded JSON facts, else text).
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlamaServer;

internal sealed class SchemaAnswer
{
    private static readonly string[] NameKeys = ["name", "title", "label", "topic", "column", "id", "key", "field"];
    private readonly List<(string Label, double Value)> _numbers = [];
    private readonly List<string> _texts = [];
    private readonly string _all;
    private int _nextNumber, _nextText;
    private (string Label, double Value)? _current;
    private JsonNode? _root;
    private int _depth;
    private readonly HashSet<string> _expanding = [];
    private readonly HashSet<string> _ids = [];
    private readonly HashSet<string>? _citable;

    public SchemaAnswer(IReadOnlyList<string> contents)
    {
        _all = string.Join("\n", contents);
        // Notes that list the names a number may be cited by ("... or use one of: score, margin.").
        if (Regex.Match(_all, @"use one of: ([\w, ]+)") is { Success: true } listed)
            _citable = listed.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The last message (the user's) is read first: it carries the evidence or context.
        foreach (var content in contents.Reverse())
            foreach (var json in EmbeddedJson(content))
                Collect(json, null);
        if (_numbers.Count == 0 && _texts.Count == 0 && contents.Count > 0)
        {
            var last = contents[^1];
            _texts.AddRange(Regex.Split(last, @"(?<=[.!?])\s+").Select(s => s.Trim()).Where(s => s.Length > 0));
            foreach (Match m in Regex.Matches(last, @"(\w+)\W{1,3}(-?\d+(?:\.\d+)?)"))
                _numbers.Add((m.Groups[1].Value, double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>Plain text when no schema is asked for.</summary>
    public string Prose() => string.Join(" ", _texts.Take(3));

    public JsonNode? Build(JsonNode schema, string property)
    {
        _root ??= schema;
        // "#/$defs/name" (or "#/definitions/name") points into the root schema.
        if (schema["$ref"]?.ToString() is { } reference && reference.StartsWith("#/", StringComparison.Ordinal))
        {
            _expanding.Add(reference);
            try { return Build(Resolve(schema), property); }
            finally { _expanding.Remove(reference); }
        }
        if (schema["const"] is { } constant) return constant.DeepClone();
        if (schema["enum"] is JsonArray choices)
            return (choices.FirstOrDefault(c => c is not null && _all.Contains(c.ToString(), StringComparison.OrdinalIgnoreCase)) ?? choices[0])?.DeepClone();
        if ((schema["anyOf"] ?? schema["oneOf"]) is JsonArray alternatives)
            return Build(alternatives.FirstOrDefault(a => a?["type"]?.ToString() != "null") ?? alternatives[0]!, property);

        var type = schema["type"] switch
        {
            JsonArray types => types.Select(t => t!.ToString()).FirstOrDefault(t => t != "null") ?? "null",
            JsonValue single => single.ToString(),
            _ => schema["properties"] is not null ? "object" : schema["items"] is not null ? "array" : "string",
        };
        switch (type)
        {
            case "object":
                var saved = _current;
                var properties = schema["properties"] as JsonObject ?? [];
                // An object holding a number describes one fact: its name fields and number fields share it.
                _current = properties.Any(p => Kind(p.Value) is "number" or "integer") ? NextNumber() : null;
                var result = new JsonObject();
                // Optional properties (a "required" list that leaves them out) are answered only when
                // the request limits their values; free text is left out, as a model leaves out what it was not asked for.
                var required = (schema["required"] as JsonArray)?.Select(r => r?.ToString()).ToHashSet();
                foreach (var (name, sub) in properties)
                    if (required is null || required.Contains(name) || Constrained(sub))
                        result[name] = sub is null ? null : Build(sub, name);
                _current = saved;
                return result;
            case "array":
                var items = schema["items"] ?? new JsonObject();
                var wanted = NeedsNumber(items) ? Math.Min(3, _numbers.Count - _nextNumber)
                    : Kind(items) == "string" ? Math.Min(2, _texts.Count) : 1;
                // A schema that refers to itself (steps holding steps) gets only its minimum below the top levels.
                var count = _depth >= 2 || items["$ref"]?.ToString() is { } inner && _expanding.Contains(inner) ? schema["minItems"]?.GetValue<int>() ?? 0
                    : Math.Clamp(wanted, schema["minItems"]?.GetValue<int>() ?? 0, schema["maxItems"]?.GetValue<int>() ?? 3);
                _depth++;
                var array = new JsonArray(Enumerable.Range(0, count).Select(_ => Build(items, property)).ToArray());
                _depth--;
                return array;
            case "number":
                return JsonValue.Create((_current ?? NextNumber())?.Value ?? 0);
            case "integer":
                var fact = _current ?? NextNumber();
                return JsonValue.Create(fact is { } f && f.Value == Math.Floor(f.Value) && Math.Abs(f.Value) < int.MaxValue ? (int)f.Value : _numbers.Count);
            case "boolean":
                // A value the request states ("name=false", "name": true) wins over the name merely appearing.
                var stated = Regex.Match(_all, Regex.Escape(property) + @"""?\s*[=:]\s*(true|false)\b");
                return JsonValue.Create(stated.Success ? stated.Groups[1].Value == "true" : _all.Contains(property, StringComparison.OrdinalIgnoreCase));
            case "null":
                return null;
            default:
                var text = _current is { } named && NameKeys.Any(k => property.Contains(k, StringComparison.OrdinalIgnoreCase))
                    ? named.Label : Text();
                // An id is a name for code: the text's words joined by '_', numbered when taken already.
                if (property == "id") text = Id(text);
                var limit = schema["maxLength"]?.GetValue<int>() ?? int.MaxValue;
                return JsonValue.Create(text.Length > limit ? text[..limit] : text);
        }
    }

    private JsonNode Resolve(JsonNode schema) =>
        schema["$ref"]?.ToString() is { } reference && reference.StartsWith("#/", StringComparison.Ordinal)
            ? reference[2..].Split('/').Aggregate(_root, (node, part) => node?[part]) ?? new JsonObject()
            : schema;

    /// <summary>A schema that lists the allowed values (enum/const), itself or for its items.</summary>
    private bool Constrained(JsonNode? schema) =>
        schema is not null && (Resolve(schema) is var s && (s["enum"] is not null || s["const"] is not null || Constrained(s["items"])));

    private string Id(string text)
    {
        var id = Regex.Replace(text, "[^A-Za-z0-9]+", "_").Trim('_');
        id = id.Length == 0 ? "id" : id[..Math.Min(60, id.Length)];
        var unique = id;
        for (var n = 2; !_ids.Add(unique); n++) unique = id + "_" + n;
        return unique;
    }

    private static string? Kind(JsonNode? schema) =>
        schema?["type"] is JsonArray types ? types.Select(t => t!.ToString()).FirstOrDefault(t => t != "null") : schema?["type"]?.ToString();

    private static bool NeedsNumber(JsonNode items) =>
        Kind(items) is "number" or "integer" || (items["properties"] as JsonObject)?.Any(p => Kind(p.Value) is "number" or "integer") == true;

    private (string Label, double Value)? NextNumber() => _nextNumber < _numbers.Count ? _numbers[_nextNumber++] : null;

    /// <summary>Up to three of the request's own text facts not used yet, joined as one sentence.</summary>
    private string Text()
    {
        if (_texts.Count == 0) return "";
        var take = _texts.Skip(_nextText).Take(3).ToList();
        if (take.Count == 0) take = _texts.Take(1).ToList();
        _nextText += take.Count;
        return string.Join("; ", take).TrimEnd('.') + ".";
    }

    /// <summary>
    /// Numbers take the nearest enclosing name (an object's name/title/label field), or their own
    /// key, kept only when the request's list of citable names holds it; strings are kept as text
    /// facts. An object's scalars come before its children.
    /// </summary>
    private void Collect(JsonNode? node, string? label)
    {
        if (node is JsonArray array)
        {
            foreach (var item in array) Collect(item, label);
            return;
        }
        if (node is not JsonObject obj) return;
        var own = NameKeys.Select(k => obj[k]).OfType<JsonValue>().Select(v => v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        foreach (var (key, value) in obj)
        {
            if (value is not JsonValue scalar) continue;
            if (scalar.GetValueKind() == JsonValueKind.Number && (own ?? label ?? (_citable?.Contains(key) == false ? null : key)) is { } name)
                _numbers.Add((name, scalar.GetValue<double>()));
            else if (scalar.GetValueKind() == JsonValueKind.String && scalar.GetValue<string>().Trim() is { Length: > 0 and <= 200 } text && !_texts.Contains(text))
                _texts.Add(text);
        }
        foreach (var (_, value) in obj)
            if (value is JsonObject or JsonArray) Collect(value, own ?? label);
    }

    /// <summary>Every complete JSON object written inside the text.</summary>
    private static IEnumerable<JsonNode> EmbeddedJson(string text)
    {
        for (var i = text.IndexOf('{'); i >= 0 && i < text.Length; i = text.IndexOf('{', i + 1))
        {
            var bytes = Encoding.UTF8.GetBytes(text[i..]);
            JsonNode? node = null;
            var consumed = 0;
            try
            {
                var reader = new Utf8JsonReader(bytes);
                node = JsonNode.Parse(ref reader);
                consumed = (int)reader.BytesConsumed;
            }
            catch (JsonException)
            {
            }
            if (node is null) continue;
            yield return node;
            i += Encoding.UTF8.GetString(bytes, 0, consumed).Length - 1;
        }
    }
}
