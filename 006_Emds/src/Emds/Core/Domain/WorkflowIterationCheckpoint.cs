namespace Emds.Core.Domain;

/// <summary>
/// Checkpoint contract v1: one attempt of one loop iteration of a run. Properties stand in the
/// column order of workflow_iteration_checkpoints.
/// </summary>
public class WorkflowIterationCheckpoint
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int ContractVersion { get; set; } = 1;
    public Guid WorkspaceId { get; set; }
    public Guid WorkflowDefinitionId { get; set; }
    public Guid WorkflowDefinitionRevisionId { get; set; }
    public string WorkflowDefinitionRevisionSha256 { get; set; } = string.Empty;
    public Guid RunId { get; set; }
    public string LoopStepId { get; set; } = string.Empty;
    public string RunKind { get; set; } = "baseline";
    public Guid? ScenarioId { get; set; }
    public int IterationIndex { get; set; }
    public string IterationVariablesJson { get; set; } = "{}";
    public string IterationVariablesSha256 { get; set; } = string.Empty;
    public string ExecutionFingerprintJson { get; set; } = "{}";
    public string ExecutionFingerprintSha256 { get; set; } = string.Empty;
    public int AttemptNumber { get; set; } = 1;
    public string Status { get; set; } = WorkflowCheckpointStatuses.Preparing;
    public string RequiredOutputArtifactIdsJson { get; set; } = "[]";
    public Guid? NextInputArtifactId { get; set; }
    public string? ArtifactSetSha256 { get; set; }
    public string? ChecksumAlgorithm { get; set; }
    public Guid? ParentRunId { get; set; }
    public Guid? SourceRunId { get; set; }
    public Guid? SourceCheckpointId { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    public Guid? ResumeClaimRunId { get; set; }
    public string? ResumeClaimTokenSha256 { get; set; }
    public DateTime? ResumeClaimedAt { get; set; }
    public DateTime? ResumeClaimExpiresAt { get; set; }
    public DateTime? ResumeClaimConsumedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CommittedAt { get; set; }
    public DateTime? FailedAt { get; set; }
    public DateTime? InvalidatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string CreatedByProduct { get; set; } = string.Empty;
    public string CreatedByVersion { get; set; } = string.Empty;
    public string? InvalidatedReason { get; set; }
}

/// <summary>Records the committed checkpoint a resumed child run was forked from.</summary>
public class WorkflowRunResumeSource
{
    public Guid ChildRunId { get; set; }
    public Guid SourceCheckpointId { get; set; }
    public Guid SourceRunId { get; set; }
    public Guid ParentRunId { get; set; }
    public Guid WorkspaceId { get; set; }
    public Guid WorkflowDefinitionId { get; set; }
    public Guid WorkflowDefinitionRevisionId { get; set; }
    public string ExecutionFingerprintSha256 { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public string CreatedByProduct { get; set; } = string.Empty;
    public string CreatedByVersion { get; set; } = string.Empty;
}
