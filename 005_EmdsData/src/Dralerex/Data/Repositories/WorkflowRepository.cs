using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using Dralerex.Core.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Dralerex.Data.Repositories;

/// <summary>
/// Represents the persisted provenance of one result and the run, step, and model snapshot that produced it.
/// </summary>
/// <param name="Result">Persisted result identity and execution summary.</param>
/// <param name="ResultLineage">Lineage record attached to this result when lineage is available.</param>
/// <param name="WorkflowRun">Workflow run that produced the result when lineage is available.</param>
/// <param name="StepRun">Workflow step run that produced the result when lineage is available.</param>
/// <param name="ModelSnapshot">Model state snapshot bound to the result when lineage is available.</param>
public sealed record ResultProvenance(
    Result Result,
    ResultLineage ResultLineage,
    WorkflowRun WorkflowRun,
    WorkflowStepRun StepRun,
    ModelSnapshot ModelSnapshot)
{
    /// <summary>Gets the immutable workflow definition revision used by the producing run when lineage is available.</summary>
    public WorkflowDefinitionRevision WorkflowDefinitionRevision => WorkflowRun?.WorkflowDefinitionRevision;
}

/// <summary>
/// Represents stdout and stderr captured from an executed agent script.
/// </summary>
/// <param name="Success">Whether the script exited successfully.</param>
/// <param name="StdOut">Captured standard output.</param>
/// <param name="StdErr">Captured standard error.</param>
/// <param name="ExitCode">Exit code produced by the script interpreter.</param>
/// <param name="ResultTableName">Name of the normalized result table that the result points to.</param>
public sealed record ScriptResult(bool Success, string StdOut, string StdErr, int ExitCode, string ResultTableName);

/// <summary>
/// Contains locator, identity, size, checksum, metadata, and lineage data emitted by a producing workflow step.
/// </summary>
public sealed record WorkflowArtifactFinalization(
    string LocatorJson,
    long RowCount,
    int ColumnCount,
    long? ByteSize,
    string ContentSha256,
    string ChecksumAlgorithm,
    DateTime ReadyAt,
    IReadOnlyList<WorkflowArtifactBinding> Bindings,
    IReadOnlyList<WorkflowArtifactEdge> Edges,
    Guid? ResultId = null,
    string MetadataJson = null,
    string CompatibilityOutputSummaryJson = null);
