using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Emds.Workflow.Execution;

/// <summary>
/// Resolves <c>{{ variable }}</c> template expressions against a dictionary
/// of runtime variables.
///
/// Each placeholder is replaced by the variable's <c>ToString()</c> value.
/// A leading <c>=</c> inside the braces is ignored. Unknown or null
/// variables are replaced by <c>string.Empty</c>.
/// </summary>
public static class VariableResolver
{
    /// <summary>
    /// Lazy capture plus trailing \s* strips spaces inside the braces; braces may not nest, so "{{
    /// a{b} }}" stays literal.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"\{\{\s*([^{}]+?)\s*\}\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Resolve a single value. If <paramref name="value"/> is a string, every
    /// placeholder in it is substituted; any other value is returned unchanged.
    /// </summary>
    public static object? Resolve(object? value, IReadOnlyDictionary<string, object?> variables)
    {
        // Non-string values, such as numbers or lists from config, are returned as-is with their
        // type intact.
        if (value is not string s) return value;
        return Pattern.Replace(s, m =>
        {
            var expr = m.Groups[1].Value;
            // Only the leading "=" is stripped; the rest is a plain key lookup, not an expression.
            if (expr.StartsWith('=')) expr = expr[1..].Trim();

            // Lookup uses the dictionary's own comparer, which is case-sensitive for a default
            // Dictionary.
            if (variables.TryGetValue(expr, out var resolved) && resolved is not null)
                return resolved.ToString() ?? string.Empty;
            return string.Empty;
        });
    }

    /// <summary>
    /// Resolves placeholders in a string; a <c>null</c> input yields <c>string.Empty</c>.
    /// </summary>
    public static string? ResolveString(string? value, IReadOnlyDictionary<string, object?> variables)
        => Resolve(value, variables) as string ?? string.Empty;

    /// <summary>
    /// Resolves placeholders inside strings, string lists, dictionaries and <see cref="JsonElement"/>
    /// values, keeping each value's shape: a JsonElement stays a JsonElement, a string dictionary a
    /// string dictionary, a string list a string list. Other values are returned unchanged.
    /// </summary>
    public static object? ResolveDeep(object? value, IReadOnlyDictionary<string, object?> variables)
    {
        switch (value)
        {
            case null:
                return null;
            case string:
                return Resolve(value, variables);
            case JsonElement element:
                if (!Pattern.IsMatch(element.GetRawText())) return element;
                using (var buffer = new System.IO.MemoryStream())
                {
                    using (var writer = new Utf8JsonWriter(buffer))
                        WriteResolved(writer, element, variables);
                    using var doc = JsonDocument.Parse(buffer.ToArray());
                    return doc.RootElement.Clone();
                }
            case IReadOnlyDictionary<string, string> strings:
                return strings.ToDictionary(p => p.Key, p => ResolveString(p.Value, variables) ?? string.Empty,
                    (strings as Dictionary<string, string>)?.Comparer);
            case IDictionary<string, object?> objects:
                return objects.ToDictionary(p => p.Key, p => ResolveDeep(p.Value, variables),
                    (objects as Dictionary<string, object?>)?.Comparer);
            case IEnumerable<string> list:
                return list.Select(item => ResolveString(item, variables) ?? string.Empty).ToList();
            case IList items:
                return items.Cast<object?>().Select(item => ResolveDeep(item, variables)).ToList();
            default:
                return value;
        }
    }

    private static void WriteResolved(Utf8JsonWriter writer, JsonElement element, IReadOnlyDictionary<string, object?> variables)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                writer.WriteStringValue(ResolveString(element.GetString(), variables));
                break;
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    WriteResolved(writer, property.Value, variables);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    WriteResolved(writer, item, variables);
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}
