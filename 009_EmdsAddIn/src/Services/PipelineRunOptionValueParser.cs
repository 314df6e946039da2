/*
 * Turns text typed for a run option into a typed value and back. Parse reads the text as JSON when
 * it can, mapping it recursively into strings, long or double numbers, bools, lists and
 * case-insensitive dictionaries, and returns the text unchanged when it is not valid JSON. Format
 * returns strings as they are and serializes anything else to JSON.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Emds.AddIn.Services;

/// <summary>
/// Converts run-option text into option values. Plain text remains a string,
/// while JSON literals and containers retain their structural type.
/// </summary>
public static class PipelineRunOptionValueParser
{
    public static object Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        try
        {
            using var document = JsonDocument.Parse(raw);
            return ConvertElement(document.RootElement)!;
        }
        catch (JsonException)
        {
            // Text that is not JSON, such as hello, comes back verbatim, while "hello" in quotes
            // becomes hello.
            return raw;
        }
    }

    public static string Format(object value)
    {
        if (value is null)
            return string.Empty;

        return value is string text
            ? text
            : JsonSerializer.Serialize(value);
    }

    private static object ConvertElement(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString()!,
        JsonValueKind.Number => ConvertNumber(element),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null!,
        JsonValueKind.Array => element.EnumerateArray().Select(ConvertElement).ToList(),
        JsonValueKind.Object => element.EnumerateObject()
            .ToDictionary(
                property => property.Name,
                property => ConvertElement(property.Value),
                StringComparer.OrdinalIgnoreCase),
        _ => element.ToString()
    };

    /// <summary>
    /// 42 becomes long 42; 42.5 fails the integer test and becomes double 42.5.
    /// </summary>
    private static object ConvertNumber(JsonElement element) =>
        element.TryGetInt64(out long integer)
            ? integer
            : element.GetDouble();
}
