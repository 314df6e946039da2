using System.Text.RegularExpressions;

namespace Dralerex.Workflow.Execution;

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
}
