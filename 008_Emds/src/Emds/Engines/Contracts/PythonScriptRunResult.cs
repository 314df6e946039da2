using System.Text.Json;

namespace Emds.Engines.Contracts;

public sealed record PythonScriptRunResult(
    int ExitCode,
    string Stdout,
    string Stderr,
    JsonElement? ParsedStdout,
    double DurationSeconds,
    IReadOnlyList<string> Command)
{
    /// <summary>
    /// Packages the result into the dictionary shape the workflow executor consumes as
    /// <c>task_result</c>. When the script's stdout contained a parseable JSON object, that
    /// object is returned verbatim so callers can key off script-defined fields without
    /// unwrapping a wrapper.
    /// </summary>
    public Dictionary<string, object?> ToTaskResult()
    {
        // Only a JSON object is returned in place of the envelope; arrays and scalars fall
        // through. Exit code, stdout and stderr are then absent unless the script writes them.
        if (ParsedStdout is { ValueKind: JsonValueKind.Object } parsed
            && ToPlainObject(parsed) is Dictionary<string, object?> dict)
        {
            return dict;
        }

        return new Dictionary<string, object?>
        {
            ["engine_type"] = "PythonScript",
            ["exit_code"] = ExitCode,
            ["stdout"] = Stdout,
            ["stderr"] = Stderr,
            ["parsed_stdout"] = ParsedStdout is { } p ? ToPlainObject(p) : null,
        };
    }

    /// <summary>
    /// Numbers that fit Int64 become long, others double: 42 gives 42L, 42.5 gives 42.5. Duplicate
    /// JSON keys make ToDictionary throw.
    /// </summary>
    private static object? ToPlainObject(JsonElement e)
        => e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetInt64(out var i) ? i : (object)e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Array => e.EnumerateArray().Select(ToPlainObject).ToList(),
            JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => ToPlainObject(p.Value)),
            _ => e.ToString(),
        };
}
