/*
 * Records that map a JSON result manifest: a contract name, a list of outputs that each bind a
 * name to a table schema and a SQLite table reference, and raw metrics kept as a JsonElement.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Emds.Engines.Contracts;

public sealed record PythonTaskV2ResultManifest(
    [property: JsonPropertyName("contract")] string Contract,
    [property: JsonPropertyName("outputs")] IReadOnlyList<PythonTaskV2ResultOutput> Outputs,
    [property: JsonPropertyName("metrics")] JsonElement Metrics);

public sealed record PythonTaskV2ResultOutput(
    [property: JsonPropertyName("binding")] string Binding,
    [property: JsonPropertyName("schema")] PythonTableSchemaManifest Schema,
    [property: JsonPropertyName("transport")] PythonSqliteTableReference Transport);
