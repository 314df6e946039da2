/*
 * Declares the provenance store: model snapshots, workflow definition revisions, run and step-run
 * records with their completion, result lineage links, and provenance reads by result or by run.
 */
using Emds.Core.Domain;

namespace Emds.Data.Repositories;

public interface IProvenanceRepository
{
    Task<ModelSnapshot> GetOrCreateModelSnapshotAsync(ModelSnapshot snapshot, CancellationToken ct = default);
    Task<ModelSnapshot> GetModelSnapshotAsync(Guid id, CancellationToken ct = default);
    Task<WorkflowDefinitionRevision> EnsureWorkflowRevisionAsync(Guid workflowDefinitionId, string payloadJson, string changeSummary, CancellationToken ct = default);
    Task<WorkflowRun> CreateWorkflowRunAsync(WorkflowRun run, CancellationToken ct = default);
    Task CompleteWorkflowRunAsync(Guid runId, string status, DateTime endTime, string notes, CancellationToken ct = default);
    Task<WorkflowStepRun> CreateWorkflowStepRunAsync(WorkflowStepRun stepRun, CancellationToken ct = default);
    /// <summary>
    /// Completion takes its fields as separate arguments; rowsProcessed and resultId are nullable,
    /// so a step can finish with no row count and no linked result.
    /// </summary>
    Task CompleteWorkflowStepRunAsync(Guid stepRunId, string status, DateTime endTime, long? rowsProcessed, Guid? resultId, string engineVersion, string outputSummaryJson, string errorMessage, CancellationToken ct = default);
    Task<ResultLineage> LinkResultLineageAsync(ResultLineage lineage, CancellationToken ct = default);
    /// <summary>
    /// Both provenance reads return ResultProvenance, once keyed by a result id and once by a run
    /// id.
    /// </summary>
    Task<ResultProvenance> GetResultProvenanceAsync(Guid resultId, CancellationToken ct = default);
    Task<ResultProvenance> GetRunProvenanceAsync(Guid runId, CancellationToken ct = default);
}
