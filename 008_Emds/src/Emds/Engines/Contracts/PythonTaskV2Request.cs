/*
 * Describes one Python script run as plain data: where the script lives and runs, how it is
 * launched, and which workflow run, step and iteration it belongs to. Each input carries an
 * in-memory table with its schema manifest and source artifact id, while outputs are only
 * declared.
 */
using System.Data;

namespace Emds.Engines.Contracts;

public sealed class PythonTaskV2Request
{
    public required string ScriptPath { get; init; }
    public required string ExecutionDirectory { get; init; }
    /// <summary>
    /// Optional collections start as empty instances, so a request that sets only the required
    /// members holds no null lists or maps.
    /// </summary>
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();
    public string? PythonExecutable { get; init; }
    public double? TimeoutSeconds { get; init; }

    public IReadOnlyDictionary<string, string> ExtraEnvironment { get; init; }
        = new Dictionary<string, string>();

    public required PythonTaskV2Context Context { get; init; }
    public IReadOnlyDictionary<string, object> WorkflowVariables { get; init; }
        = new Dictionary<string, object>();

    public IReadOnlyList<PythonTaskV2Input> Inputs { get; init; } = Array.Empty<PythonTaskV2Input>();
    public IReadOnlyList<PythonTaskV2OutputDeclaration> Outputs { get; init; }
        = Array.Empty<PythonTaskV2OutputDeclaration>();
    public IReadOnlyList<string> AllowedScriptRoots { get; init; } = Array.Empty<string>();
    public PythonTaskV2Limits Limits { get; init; } = PythonTaskV2Limits.Default;
}

public sealed record PythonTaskV2Context(
    Guid WorkflowRunId,
    Guid WorkflowStepRunId,
    int IterationIndex,
    IReadOnlyDictionary<string, object> IterationVariables);

public sealed record PythonTaskV2Input(
    string Binding,
    Guid ArtifactId,
    PythonTableSchemaManifest Schema,
    DataTable Table);

/// <summary>
/// Required defaults to true, so an output counts as required unless declared otherwise.
/// </summary>
public sealed record PythonTaskV2OutputDeclaration(
    string Binding,
    string SchemaPolicy,
    bool Required = true);
