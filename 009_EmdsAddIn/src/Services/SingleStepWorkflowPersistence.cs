namespace Emds.AddIn.Services;

/// <summary>The one-step workflow definition stored for a task and the revision bound to it.</summary>
public sealed record SingleStepWorkflowPersistence(
    Guid WorkflowDefinitionId,
    Guid WorkflowDefinitionRevisionId,
    int RevisionNumber);
