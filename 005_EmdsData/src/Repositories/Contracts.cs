using Emds.Core.Domain;

namespace Emds.Data.Repositories;

/// <summary>
/// In the shown implementation, GetAsync returns null for an unknown id and DeleteAsync ignores
/// one.
/// </summary>
public interface IWorkspaceRepository
{
    Task<Workspace> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Workspace>> ListAsync(CancellationToken ct = default);
    Task<Workspace> CreateAsync(Workspace workspace, CancellationToken ct = default);
    Task UpdateAsync(Workspace workspace, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

public interface IWorkflowRepository
{
    /// <summary>
    /// Resolves to null when no definition matches; callers must check.
    /// </summary>
    Task<WorkflowDefinition> GetAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Scoped to one workspace; the name alone does not identify a definition.
    /// </summary>
    Task<WorkflowDefinition> GetByNameAsync(Guid workspaceId, string name, CancellationToken ct = default);
    Task<IReadOnlyList<WorkflowDefinition>> ListByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);
    /// <summary>
    /// The implementation sets CreatedAt and UpdatedAt itself and returns the same instance.
    /// </summary>
    Task<WorkflowDefinition> CreateAsync(WorkflowDefinition definition, CancellationToken ct = default);
    Task UpdateAsync(WorkflowDefinition definition, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

/// <summary>
/// Allocation, bounded-state transitions, finalization, and graph reads for workflow_artifacts.
/// </summary>
public interface IWorkflowArtifactRepository
{
    /// <summary>
    /// Allocates from a trusted high-level factory. Resolves the identity namespace, sets
    /// <c>creating</c>, and writes complete input bindings in one transaction.
    /// </summary>
    Task<WorkflowArtifact> AllocateAsync(WorkflowArtifact artifact,
        IReadOnlyCollection<Guid> requiredInputArtifactIds = null, CancellationToken ct = default);

    /// <summary>Race-safe state transition from the expected state; returns whether this caller won.</summary>
    Task<bool> TryTransitionAsync(Guid artifactId, string expectedState, string nextState,
        CancellationToken ct = default);

    /// <summary>
    /// Atomically finalizes into <c>ready</c> with semantic identifier, metadata, result
    /// link, graph edges, and target-lineage binding. Throws if collateral is incomplete.
    /// </summary>
    Task<WorkflowArtifact> FinalizeReadyAsync(Guid artifactId, WorkflowArtifactFinalization finalization,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same error code and message shape as MarkCancelledAsync; the two are kept as
    /// separate terminal outcomes.
    /// </summary>
    Task<bool> MarkFailedAsync(Guid artifactId, string errorCode, string errorMessage, CancellationToken ct = default);

    /// <summary>Terminal producer/admin cancellation that preserves cancellation as user-cancelled lineage.</summary>
    Task<bool> MarkCancelledAsync(Guid artifactId, string errorCode, string errorMessage, CancellationToken ct = default);

    /// <summary>Fetches an artifact only if it is <c>ready</c>; other states read as not found.</summary>
    Task<WorkflowArtifact> GetReadyAsync(Guid artifactId, Guid? owningWorkspaceId = null, CancellationToken ct = default);

    /// <summary>
    /// Returns a ready artifact for <paramref name="idempotencyKey"/> or null.
    /// </summary>
    Task<WorkflowArtifact> GetByIdempotencyKeyAsync(string idempotencyKey, CancellationToken ct = default);

    /// <summary>
    /// Lists by one run and one iteration index, so artifacts from other iterations of the same run
    /// are left out.
    /// </summary>
    Task<IReadOnlyList<WorkflowArtifact>> ListByRunAndIterationAsync(Guid runId, int iterationIndex,
        CancellationToken ct = default);

    /// <summary>
    /// Input bindings are the ones written at allocation; output bindings come from finalization.
    /// </summary>
    Task<IReadOnlyList<WorkflowArtifactBinding>> GetInputsForStepAsync(Guid stepRunId, CancellationToken ct = default);
    Task<IReadOnlyList<WorkflowArtifactBinding>> GetOutputsForStepAsync(Guid stepRunId, CancellationToken ct = default);
    /// <summary>
    /// Graph walks over the edges recorded when an artifact is finalized.
    /// </summary>
    Task<IReadOnlyList<WorkflowArtifact>> GetUpstreamAsync(Guid artifactId, CancellationToken ct = default);
    Task<IReadOnlyList<WorkflowArtifact>> GetDownstreamAsync(Guid artifactId, CancellationToken ct = default);

    /// <summary>Scan surface for orphan cleanup; returns non-ready artifacts older than the cutoff.</summary>
    Task<IReadOnlyList<WorkflowArtifact>> FindIncompleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default);
}

/// <summary>
/// Iteration-level checkpoint lifecycle: aggregate prepare → commit (derived collateral, graph
/// edge, queryable metadata) or failed / invalidated.
/// </summary>
public interface IWorkflowCheckpointRepository
{
    /// <summary>Creates a prepared/requested checkpoint; several candidates per iteration are valid.</summary>
    Task<WorkflowIterationCheckpoint> PrepareAsync(WorkflowIterationCheckpoint checkpoint, CancellationToken ct = default);

    /// <summary>
    /// Derives atomic committed collateral from ready members, stamps the iteration number,
    /// promotes it to the aggregate's sole committed iteration, and records
    /// <c>checkpoint_iteration_number</c> graph edges — or fails without committed semantics.
    /// </summary>
    Task<WorkflowIterationCheckpoint> CommitAsync(Guid checkpointId,
        IReadOnlyCollection<Guid> requiredOutputArtifactIds, Guid nextInputArtifactId, DateTime committedAt,
        CancellationToken ct = default);

    /// <summary>
    /// The failure time comes from the caller rather than the clock, so retried calls can record
    /// one consistent time.
    /// </summary>
    Task<bool> MarkFailedAsync(Guid checkpointId, string errorCode, string errorMessage, DateTime failedAt,
        CancellationToken ct = default);

    /// <summary>
    /// Also takes its timestamp from the caller; the reason is stored as free text.
    /// </summary>
    Task<bool> InvalidateAsync(Guid checkpointId, string reason, DateTime invalidatedAt, CancellationToken ct = default);

    /// <summary>
    /// Returns the checkpoint in any state, unlike GetLatestCommittedAsync, which returns only the
    /// committed anchor.
    /// </summary>
    Task<WorkflowIterationCheckpoint> GetAsync(Guid checkpointId, CancellationToken ct = default);

    /// <summary>The aggregate's committed anchor (distinct from latest-looking observations).</summary>
    Task<WorkflowIterationCheckpoint> GetLatestCommittedAsync(Guid runId, string loopStepId, CancellationToken ct = default);

    /// <summary>Read-only recheck: committed ⇒ same aggregate ⇒ ready ⇒ complete.</summary>
    Task<WorkflowCheckpointResumeEligibility> EvaluateResumeEligibilityAsync(Guid checkpointId,
        WorkflowCheckpointResumeRequirements requirements, CancellationToken ct = default);

    /// <summary>
    /// Recheck + create one non-shared <c>queued</c> destination (checkpoint unchanged) +
    /// atomic claim, one transaction. Destination referential failures return an explicit
    /// completion-unknown result with claim cleanup attempted.
    /// </summary>
    Task<WorkflowCheckpointResumeClaim> TryClaimResumeAsync(Guid checkpointId, Guid destinationRunId,
        string claimToken, DateTime claimedAt, TimeSpan leaseDuration, CancellationToken ct = default);

    /// <summary>
    /// Consumes exactly the generated resume source only when destination is
    /// <c>completed</c>; failed/cancelled/superseded marks never consume the claim.
    /// </summary>
    Task<bool> ConsumeResumeClaimAsync(WorkflowRunResumeSource resumeSource, string claimToken,
        DateTime consumedAt, CancellationToken ct = default);

    /// <summary>
    /// Needs the same checkpoint, destination run and claim token that TryClaimResumeAsync was
    /// given, so only the holder can release a claim.
    /// </summary>
    Task<bool> ReleaseResumeClaimAsync(Guid checkpointId, Guid destinationRunId, string claimToken,
        CancellationToken ct = default);

    /// <summary>Typed destination source; absence means an ordinary run.</summary>
    Task<WorkflowRunResumeSource> GetResumeSourceAsync(Guid childRunId, CancellationToken ct = default);
}
