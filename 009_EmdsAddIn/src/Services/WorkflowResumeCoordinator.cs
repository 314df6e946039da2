using System.Data;
using Emds.Core.Domain;
using Emds.Data.Repositories;
using Emds.Workflow;
using Emds.Workflow.Data;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

/// <summary>An artifact together with its materialized table for a resumed run.</summary>
public sealed record WorkflowResumeArtifact(WorkflowArtifact Artifact, DataTable MaterializedTable);

/// <summary>A request to resume a workflow run.</summary>
public sealed record WorkflowResumeRequest(
    Guid SourceRunId,
    Guid WorkspaceId,
    Guid WorkflowDefinitionId,
    Guid WorkflowDefinitionRevisionId,
    string WorkflowDefinitionPayloadSha256,
    string RunKind,
    Guid? ScenarioId,
    string ExecutionFingerprintJson,
    string LoopStepId,
    string? IterationVariablesJson = null,
    Guid? CheckpointId = null,
    Guid? DestinationRunId = null);

/// <summary>Options for resuming workflow runs.</summary>
public sealed record WorkflowResumeServiceOptions(
    WorkflowArtifactStoreLocation ArtifactLocation,
    TimeSpan? ClaimLease = null,
    string CreatedByProduct = "emds_arcgis_pro",
    string? CreatedByVersion = null,
    string? CreatedBy = null);
