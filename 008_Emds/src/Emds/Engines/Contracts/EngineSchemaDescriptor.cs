/*
 * Records describing a schema request for an engine step, and the comparison of an expected table
 * schema with an actual one.
 */
namespace Emds.Engines.Contracts;

public sealed record EngineSchemaRequest(
    string EngineType,
    EngineTableSchema InputSchema,
    IReadOnlyDictionary<string, object?> Configuration,
    string? StepId = null);

public sealed record EngineSchemaReconciliation(
    EngineTableSchema Expected,
    EngineTableSchema Actual,
    IReadOnlyList<string> MissingExpectedColumns,
    IReadOnlyList<string> UnexpectedColumns,
    IReadOnlyList<string> TypeMismatches)
{
    /// <summary>
    /// Unexpected extra columns never affect compatibility; only missing expected columns or type
    /// mismatches do.
    /// </summary>
    public bool IsCompatible => MissingExpectedColumns.Count == 0 && TypeMismatches.Count == 0;
}
