/*
 * Carries the identifiers and optional details for starting a workflow run.
 */
namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// RunKind defaults to "baseline"; every later member defaults to null.
/// </summary>
public sealed record StartWorkflowRunRequest(
    Guid WorkspaceId,
    Guid StudyId,
    Guid AnalysisId,
    Guid WorkflowDefinitionId,
    Guid? WorkflowDefinitionRevisionId,
    string RunKind = "baseline",
    Guid? ScenarioId = null,
    Guid? PriorWorkflowRunId = null,
    string? Label = null,
    string? Notes = null,
    string? GisVersion = null,
    Guid? RunId = null);
