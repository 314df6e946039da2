/*
 * Immutable records for checkpoint resumption: the identity and fingerprint a resumed run must
 * supply, the eligibility verdict with the artifacts it needs, and the result of claiming a
 * checkpoint for a destination run.
 */
using System.Collections.Generic;
using System;
using Emds.Core.Domain;

namespace Emds.Data.Repositories;

public sealed record WorkflowCheckpointResumeRequirements(
    Guid WorkspaceId,
    Guid WorkflowDefinitionId,
    Guid WorkflowDefinitionRevisionId,
    string WorkflowDefinitionRevisionSha256,
    string LoopStepId,
    string RunKind,
    Guid? ScenarioId,
    string ExecutionFingerprintJson,
    string? IterationVariablesJson = null);

public sealed record WorkflowCheckpointResumeEligibility(
    bool IsEligible,
    string Code,
    string Message,
    WorkflowIterationCheckpoint? Checkpoint,
    IReadOnlyList<Guid> RequiredArtifactIds)
{
    /// <summary>
    /// Builds a refusal with IsEligible set to false and no required artifacts, attaching the
    /// checkpoint only when one is given.
    /// </summary>
    public static WorkflowCheckpointResumeEligibility Blocked(
        string code,
        string message,
        WorkflowIterationCheckpoint? checkpoint = null)
        => new(false, code, message, checkpoint, Array.Empty<Guid>());
}

public sealed record WorkflowCheckpointResumeClaim(
    bool Acquired,
    string Code,
    Guid CheckpointId,
    Guid DestinationRunId,
    DateTime? ExpiresAt);
