/*
 * Decides conditions by operator name, comparing both sides either as ordinal strings or as
 * doubles. Evaluate is the entry point; CoerceFloat also serves the executor's range bounds, and
 * the other helpers back the emptiness, truthiness and membership operators. Nulls become empty
 * strings or 0 and unparsable text becomes 0, so in Evaluate only an unknown operator name throws.
 */
using System.Globalization;

namespace Emds.Workflow.Execution;

/// <summary>
/// Comparison operator evaluator.
/// </summary>
public static class OperatorEvaluator
{
    /// <summary>
    /// equals compares text, so 5 and "5" match but "Yes" and "yes" do not. Numeric operators read
    /// non-numbers as 0, so "abc" less_than 1 is true. between is inclusive, and a missing second
    /// value makes the upper bound 0.
    /// </summary>
    public static bool Evaluate(
        string op,
        object? actual,
        object? expected = null,
        object? secondValue = null)
        => op switch
        {
            "equals"                     => string.Equals(ToStr(actual), ToStr(expected), StringComparison.Ordinal),
            "not_equals"                 => !string.Equals(ToStr(actual), ToStr(expected), StringComparison.Ordinal),
            "less_than"                  => CoerceFloat(actual) <  CoerceFloat(expected),
            "greater_than"               => CoerceFloat(actual) >  CoerceFloat(expected),
            "less_than_or_equals"        => CoerceFloat(actual) <= CoerceFloat(expected),
            "greater_than_or_equals"     => CoerceFloat(actual) >= CoerceFloat(expected),
            "is_empty"                   => IsEmptyValue(actual),
            "is_not_empty"               => !IsEmptyValue(actual),
            "is_truthy"                  => IsTruthyValue(actual),
            "is_falsy"                   => !IsTruthyValue(actual),
            "contains"                   => ValueContains(actual, expected),
            "in_list"                    => ValueInList(actual, expected),
            "between"                    => CoerceFloat(actual) >= CoerceFloat(expected) &&
                                            CoerceFloat(actual) <= CoerceFloat(secondValue),
            _ => throw new ArgumentException($"Unknown operator: '{op}'"),
        };

    /// <summary>Coerce to float, defaulting to 0 on any failure.</summary>
    public static double CoerceFloat(object? v)
    {
        switch (v)
        {
            case null: return 0.0;
            case double d:  return d;
            case float f:   return f;
            case int i:     return i;
            case long l:    return l;
            case bool b:    return b ? 1.0 : 0.0;
            // Other types, such as decimal or short, are judged by their ToString text.
            default:
                var s = v.ToString();
                if (string.IsNullOrEmpty(s)) return 0.0;
                // NumberStyles.Any accepts separators, exponents and parentheses: "1,000" and
                // "1e3" give 1000, "(5)" gives -5.
                return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed : 0.0;
        }
    }

    /// <summary>
    /// Whitespace-only strings and zero-Count collections are empty; numbers, even 0, never are.
    /// </summary>
    public static bool IsEmptyValue(object? v)
        => v switch
        {
            null                 => true,
            string s             => string.IsNullOrWhiteSpace(s),
            System.Collections.ICollection c => c.Count == 0,
            _ => false,
        };

    /// <summary>
    /// String tokens (case-insensitive, after trimming) that make a value falsy.
    /// </summary>
    private static readonly HashSet<string> FalsyTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "0", "false", "no", "off", "none", "null", "",
    };

    /// <summary>
    /// Numbers are truthy when non-zero; other values are judged by trimmed text, so " No " is
    /// falsy but "0.0" and "nope" are truthy.
    /// </summary>
    public static bool IsTruthyValue(object? v)
    {
        switch (v)
        {
            case null:           return false;
            case bool b:         return b;
            case int i:          return i != 0;
            case long l:         return l != 0L;
            case double d:       return d != 0.0;
            default:
            {
                var s = v.ToString()?.Trim() ?? string.Empty;
                return !FalsyTokens.Contains(s);
            }
        }
    }

    /// <summary>
    /// In a collection the needle must equal a whole element (["ab"] does not contain "a");
    /// otherwise it is a case-sensitive substring test. A null needle is always false.
    /// </summary>
    public static bool ValueContains(object? haystack, object? needle)
    {
        if (haystack is null || needle is null) return false;
        if (haystack is System.Collections.IEnumerable e and not string)
        {
            var n = ToStr(needle);
            foreach (var x in e)
                if (string.Equals(ToStr(x), n, StringComparison.Ordinal)) return true;
            return false;
        }
        return ToStr(haystack).Contains(ToStr(needle), StringComparison.Ordinal);
    }

    /// <summary>
    /// List-membership check. <paramref name="list"/> may be a .NET collection
    /// (<c>IEnumerable</c>) or a comma-separated string. Values are compared by
    /// string equality on the <c>ToString()</c> projection.
    /// </summary>
    public static bool ValueInList(object? value, object? list)
    {
        if (list is null) return false;
        var v = ToStr(value);
        if (list is System.Collections.IEnumerable e and not string)
        {
            foreach (var x in e)
                if (string.Equals(ToStr(x), v, StringComparison.Ordinal)) return true;
            return false;
        }
        // Entries are trimmed but the value is not: "a, b" contains "b", not " b"; with empties
        // dropped, a null value never matches a string list.
        var parts = ToStr(list).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Any(p => string.Equals(p, v, StringComparison.Ordinal));
    }

    private static string ToStr(object? v) => v?.ToString() ?? string.Empty;
}
