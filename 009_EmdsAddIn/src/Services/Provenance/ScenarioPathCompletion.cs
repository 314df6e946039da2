using System;
using System.Collections.Generic;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// All binding a scenario fork needs before its first step runs.
/// </summary>
public sealed record ScenarioPathExecutionPlan(
    Guid WorkspaceId,
    Guid StudyId,
    Guid AnalysisId,
    Guid ScenarioRootTaskId,
    Guid CloneRootTaskId,
    Guid WorkflowDefinitionId,
    Guid WorkflowDefinitionRevisionId,
    WorkflowDefinitionPayload Payload,
    IReadOnlyList<Guid> PathTaskIds,
    string FailureMode,
    Guid? ParentRunId,
    string ScenarioName,
    Guid ScenarioId,
    DateTime? TimestampUtc = null,
    int? PreviewLimit = null)
{
    /// <summary>
    /// Only a positive PreviewLimit counts as a preview. Null, zero and negative limits all give
    /// false, so PreviewLimit 0 is not a preview.
    /// </summary>
    public bool IsPreview => PreviewLimit is > 0;
}

/// <summary>One scenario path execution and its result.</summary>
public sealed record ScenarioPathRunResult(
    WorkflowRunContext RunContext,
    WorkflowExecutionResult ExecutionResult);
