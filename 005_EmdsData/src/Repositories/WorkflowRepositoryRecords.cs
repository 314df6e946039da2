using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using Emds.Core.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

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
