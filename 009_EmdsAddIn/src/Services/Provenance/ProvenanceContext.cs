namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Explicit provenance parameters for writing an output Ref: the
/// WorkflowRun and WorkflowStepRun that produced it, plus the optional
/// definition revision and model snapshot.
/// </summary>
public sealed record ProvenanceContext(
    Guid WorkflowRunId,
    Guid WorkflowStepRunId,
    Guid? WorkflowDefinitionRevisionId,
    Guid? ModelSnapshotId);
