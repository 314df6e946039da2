/*
 * Immutable records describe a scenario draft tied to a parent workflow run, with summaries of the
 * steps it lists as impacted.
 */
namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Records compare by value, but ImpactedSteps compares by list reference, not by its contents.
/// </summary>
public sealed record ScenarioDraft(
    Guid Id,
    Guid ParentWorkflowRunId,
    Guid WorkflowDefinitionId,
    Guid? WorkflowDefinitionRevisionId,
    string StartingStepId,
    Guid? ParentWorkflowStepRunId,
    string Name,
    string Status,
    bool CanRunSelectedAndDownstream,
    IReadOnlyList<ImpactedStepSummary> ImpactedSteps);

public sealed record ImpactedStepSummary(
    string WorkflowStepId,
    int StepIndex,
    string Name,
    string EngineType,
    bool IsStartingStep);
