/*
 * Immutable records that System.Text.Json can serialize into the snake_case JSON manifest for one
 * task invocation. The manifest carries the run context, untyped variables, input tables stored in
 * SQLite, and output locations. The records nest: the manifest holds a context, a list of inputs
 * and an outputs record. Each input pairs a schema with a table reference. Because
 * JsonPropertyName fixes every wire name, renaming a C# property leaves the JSON unchanged, but
 * editing one of those strings changes the contract.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emds.Engines.Contracts;

public sealed record PythonTaskV2InvocationManifest(
  [property: JsonPropertyName("contract")] string Contract,
  [property: JsonPropertyName("invocation_id")] string InvocationId,
  [property: JsonPropertyName("context")] PythonTaskV2InvocationContext Context,
  [property: JsonPropertyName("variables")] JsonElement Variables,
  [property: JsonPropertyName("inputs")] IReadOnlyList<PythonTaskV2InvocationInput> Inputs,
  [property: JsonPropertyName("outputs")] PythonTaskV2InvocationOutputs Outputs);

public sealed record PythonTaskV2InvocationContext(
  [property: JsonPropertyName("workflow_run_id")] string WorkflowRunId,
  [property: JsonPropertyName("workflow_step_run_id")] string WorkflowStepRunId,
  [property: JsonPropertyName("iteration_index")] int IterationIndex,
  [property: JsonPropertyName("iteration_variables")] JsonElement IterationVariables);

public sealed record PythonTaskV2InvocationInput(
  [property: JsonPropertyName("binding")] string Binding,
  [property: JsonPropertyName("artifact_id")] string ArtifactId,
  [property: JsonPropertyName("schema")] PythonTableSchemaManifest Schema,
  [property: JsonPropertyName("transport")] PythonSqliteTableReference Transport);

public sealed record PythonTaskV2InvocationOutputs(
  [property: JsonPropertyName("directory")] string Directory,
  [property: JsonPropertyName("database")] string Database,
  [property: JsonPropertyName("accepted_bindings")] IReadOnlyList<string> AcceptedBindings);

public sealed record PythonTableColumnManifest(
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("logical_type")] string LogicalType,
  [property: JsonPropertyName("nullable")] bool Nullable);

/// <summary>
/// Locates a table by file path and table name, with Format naming the storage kind as a free
/// string.
/// </summary>
public sealed record PythonSqliteTableReference(
  [property: JsonPropertyName("format")] string Format,
  [property: JsonPropertyName("path")] string Path,
  [property: JsonPropertyName("table")] string Table);
