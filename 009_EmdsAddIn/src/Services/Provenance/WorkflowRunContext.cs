namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Identifiers of a running WorkflowRun and the workspace, study, analysis
/// and workflow definition it belongs to.
/// </summary>
public sealed record WorkflowRunContext(
    Guid RunId,
    Guid WorkspaceId,
    Guid StudyId,
    Guid AnalysisId,
    Guid WorkflowDefinitionId,
    Guid? WorkflowDefinitionRevisionId);

/// <summary>
/// Caller-supplied input for a single WorkflowStepRun, paired with a
/// WorkflowStep row through WorkflowStepId. EngineType names the engine;
/// the optional JSON fields carry the step's parameters, field mappings,
/// input references and input summary.
/// </summary>
public sealed record StartWorkflowStepRunRequest(
    string WorkflowStepId,
    Guid? TaskId,
    int StepIndex,
    string Name,
    string EngineType,
    Guid? ModelSnapshotId = null,
    string? ParametersJson = null,
    string? FieldMappingsJson = null,
    string? InputRefsJson = null,
    Guid? ParentStepRunId = null,
    string? InputSummaryJson = null);

/// <summary>
/// Execution context for an in-flight WorkflowStepRun.
/// </summary>
public sealed record WorkflowStepRunContext(
    Guid StepRunId,
    Guid RunId,
    Guid? TaskId,
    Guid? ModelSnapshotId,
    Guid? WorkflowDefinitionRevisionId);
