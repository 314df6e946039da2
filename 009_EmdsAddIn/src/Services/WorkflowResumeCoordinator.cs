using System.Data;
using Emds.Core.Domain;
using Emds.Data.Repositories;
using Emds.Workflow;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

/// <summary>Options for resuming workflow runs.</summary>
public sealed record WorkflowResumeServiceOptions(
    WorkflowArtifactStoreLocation ArtifactLocation,
    TimeSpan? ClaimLease = null,
    string CreatedByProduct = "emds_arcgis_pro",
    string? CreatedByVersion = null,
    string? CreatedBy = null);
