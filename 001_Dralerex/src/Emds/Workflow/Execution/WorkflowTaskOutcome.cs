using System.Data;
using System.Reflection;

namespace Emds.Workflow.Execution;

/// <summary>
/// Engine-owned task envelope. Legacy tasks only implicitly provide raw table/result output;
/// the separate tables preserve that original output when the current step-downstream stream is overridden.
/// </summary>
public sealed record WorkflowTaskOutcome(
    object? LegacyResult,
    DataTable? EngineOutput,
    DataTable? EffectiveOutput,
    IReadOnlyList<WorkflowArtifactOutput> ArtifactOutputs)
{
    /// <summary>
    /// Both tables start as the same instance, and a legacy result carries no artifact outputs.
    /// </summary>
    public static WorkflowTaskOutcome FromLegacy(object? value)
    {
        var table = ExtractOutputTable(value);
        return new WorkflowTaskOutcome(value, table, table, []);
    }

    /// <summary>
    /// A DataTable is returned as is; otherwise a public instance Output property is read, giving
    /// null for null input, no such property, or a non-table value.
    /// </summary>
    public static DataTable? ExtractOutputTable(object? value)
        => value is DataTable table ? table
            : value?.GetType().GetProperty("Output", BindingFlags.Instance | BindingFlags.Public)?.GetValue(value) as DataTable;
}
