/*
 * Declares the data shapes for a Python task run: size limits, a run result that maps each binding
 * to its table output, diagnostics, an exception that carries a code and an optional binding, and
 * a table schema manifest mapped to snake_case JSON names. These types only hold values.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Emds.Engines.Contracts;

public sealed record PythonTaskV2Limits(
    int MaxManifestBytes,
    int MaxStdoutBytes,
    int MaxRowsPerTable,
    int MaxColumnsPerTable,
    long MaxTransportBytes,
    int MaxBindings)
{
    /// <summary>
    /// Caps the manifest and stdout at 256 KiB each and transport at 1 GiB, computed as long
    /// because of the 1024L literal, along with 1,000,000 rows, 256 columns and 32 bindings.
    /// </summary>
    public static PythonTaskV2Limits Default { get; } = new(
        MaxManifestBytes: 256 * 1024,
        MaxStdoutBytes: 256 * 1024,
        MaxRowsPerTable: 1_000_000,
        MaxColumnsPerTable: 256,
        MaxTransportBytes: 1024L * 1024 * 1024,
        MaxBindings: 32);
}

public sealed record PythonTaskV2RunResult(
    string InvocationId,
    string ExecutionDirectory,
    string OutputDatabasePath,
    IReadOnlyDictionary<string, PythonTaskV2TableOutput> Outputs,
    System.Text.Json.JsonElement Metrics,
    IReadOnlyList<PythonTaskV2Diagnostic> Diagnostics,
    PythonScriptRunResult ProcessResult);

public sealed record PythonTaskV2TableOutput(
    string Binding,
    PythonTableSchemaManifest Schema,
    DataTable Table,
    string DatabasePath,
    string TableName);

/// <summary>
/// If omitted, Binding is null and Severity is "info".
/// </summary>
public sealed record PythonTaskV2Diagnostic(
    string Code,
    string Message,
    string Binding = null,
    string Severity = "info");

/// <summary>
/// Code and Binding are set only in the constructors; the second constructor also keeps the inner
/// exception.
/// </summary>
public sealed class PythonTaskV2Exception : PythonScriptRunException
{
    public PythonTaskV2Exception(string code, string message, string binding = null)
        : base(message)
    {
        Code = code;
        Binding = binding;
    }

    public PythonTaskV2Exception(
        string code,
        string message,
        Exception inner,
        string binding = null)
        : base(message, inner)
    {
        Code = code;
        Binding = binding;
    }

    public string Code { get; }
    public string Binding { get; }
}

/// <summary>
/// Geometry defaults to null when it is not supplied.
/// </summary>
public sealed record PythonTableSchemaManifest(
    [property: System.Text.Json.Serialization.JsonPropertyName("schema_version")]
    int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("columns")]
    IReadOnlyList<PythonTableColumnManifest> Columns,
    [property: System.Text.Json.Serialization.JsonPropertyName("key_columns")]
    IReadOnlyList<string> KeyColumns,
    [property: System.Text.Json.Serialization.JsonPropertyName("geometry")]
    System.Text.Json.JsonElement? Geometry = null);
