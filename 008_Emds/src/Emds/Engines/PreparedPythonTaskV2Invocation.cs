/*
 * Describes a prepared Python task invocation: its execution directory, its input and output
 * database paths, and its manifest JSON.
 */
using Emds.Engines.Contracts;
using Emds.Workflow.Execution;

namespace Emds.Engines;

public sealed record PreparedPythonTaskV2Invocation(
    string ExecutionDirectory,
    string InputDatabasePath,
    string OutputDatabasePath,
    string ManifestJson);
