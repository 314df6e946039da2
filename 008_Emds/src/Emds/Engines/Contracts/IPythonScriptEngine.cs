namespace Emds.Engines.Contracts;

/// <summary>Runs a Python script task: v1 over stdin/stdout, v2 over the SQLite manifest contract.</summary>
public interface IPythonScriptEngine
{
    Task<PythonScriptRunResult> RunAsync(
        PythonScriptRequest request,
        Action<string?>? logLine = null,
        CancellationToken ct = default);

    Task<PythonTaskV2RunResult> RunV2Async(
        PythonTaskV2Request request,
        Action<string?>? logLine = null,
        CancellationToken ct = default);
}

/// <summary>
/// One script run: the script and its arguments, the working directory, extra environment
/// variables, the interpreter (null to probe), a timeout in seconds (null for none) and the
/// workflow variables handed to the script.
/// </summary>
public sealed record PythonScriptRequest(
    string ScriptPath,
    IReadOnlyList<string>? Arguments = null,
    string? WorkingDirectory = null,
    IReadOnlyDictionary<string, string>? ExtraEnvironment = null,
    string? PythonExecutable = null,
    double? TimeoutSeconds = null,
    IReadOnlyDictionary<string, object?>? WorkflowVariables = null);
