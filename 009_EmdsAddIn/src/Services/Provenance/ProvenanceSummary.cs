/*
 * Flattens a ResultProvenance into one immutable record of nullable ids, names, hashes, times and
 * JSON strings. The record holds a result, its workflow run, step run, model snapshot and
 * definition revision. The static factory copies each field from the related object that holds it.
 * When the run, step run or model object is absent, it falls back to the result's lineage ids for
 * those three identifiers.
 */
using Emds.Core.Domain;
using Emds.Data.Repositories;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Every property is init-only, so a summary is fixed once built, and record equality compares all
/// fields by value.
/// </summary>
public sealed record ProvenanceSummary
{
    /// <summary>
    /// Defaults to an empty string rather than null when an initializer leaves it unset.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;

    public Guid? ResultId { get; init; }
    public Guid? WorkspaceId { get; init; }
    public Guid? StudyId { get; init; }
    public Guid? AnalysisId { get; init; }
    public Guid? TaskId { get; init; }

    /// <summary>
    /// These come from the workflow run, except WorkflowRevisionNumber, which comes from the
    /// revision object. So the number can be null while WorkflowDefinitionRevisionId is set.
    /// </summary>
    public Guid? WorkflowRunId { get; init; }
    public Guid? WorkflowStepRunId { get; init; }
    public string? WorkflowStepId { get; init; }
    public Guid? WorkflowDefinitionId { get; init; }
    public Guid? WorkflowDefinitionRevisionId { get; init; }
    public int? WorkflowRevisionNumber { get; init; }
    public Guid? ParentRunId { get; init; }
    public string? RunKind { get; init; }
    public string? RunLabel { get; init; }
    public string? RunStatus { get; init; }
    public DateTime? RunStartTime { get; init; }
    public DateTime? RunEndTime { get; init; }

    /// <summary>
    /// ModelSnapshotId can be filled from the lineage while every other model field stays null,
    /// when the snapshot object itself is missing.
    /// </summary>
    public Guid? ModelSnapshotId { get; init; }
    public string? ModelDisplayName { get; init; }
    public string? ModelKind { get; init; }
    public string? ModelSha256 { get; init; }
    public string? ModelCanonicalSha256 { get; init; }
    public string? ModelRegistryId { get; init; }
    public string? ModelRegistryVersion { get; init; }
    public string? ModelSummaryJson { get; init; }

    /// <summary>
    /// EngineType is taken only from the step run; EngineVersion prefers the step run's value and
    /// otherwise uses the model snapshot's.
    /// </summary>
    public string? EngineType { get; init; }
    public string? EngineVersion { get; init; }

    public string? StepName { get; init; }
    public int? StepIndex { get; init; }

    /// <summary>
    /// These JSON strings are copied through as-is, without parsing or validation.
    /// </summary>
    public string? ParametersJson { get; init; }
    public string? FieldMappingsJson { get; init; }
    public string? InputRefsJson { get; init; }

    public static ProvenanceSummary FromResultProvenance(string displayName, ResultProvenance provenance)
    {
        // A null provenance yields a summary where every field except DisplayName is null.
        if (provenance is null) return new ProvenanceSummary { DisplayName = displayName };

        // Result and ResultLineage are dereferenced directly below; run, step, model and rev are
        // each read through ?. and may be null.
        var result = provenance.Result;
        var run = provenance.WorkflowRun;
        var step = provenance.StepRun;
        var model = provenance.ModelSnapshot;
        var rev = provenance.WorkflowDefinitionRevision;

        // Example: with run null and lineage RunId set, WorkflowRunId takes the lineage id while
        // RunStatus, RunStartTime and the definition ids stay null.
        return new ProvenanceSummary
        {
            DisplayName = displayName,
            ResultId = result.ResultId,
            WorkspaceId = result.WorkspaceId,
            StudyId = result.StudyId,
            AnalysisId = result.AnalysisId,
            TaskId = result.TaskId,

            WorkflowRunId = run?.Id ?? provenance.ResultLineage.RunId,
            WorkflowStepRunId = step?.Id ?? provenance.ResultLineage.StepRunId,
            WorkflowStepId = step?.WorkflowStepId,
            WorkflowDefinitionId = run?.WorkflowDefinitionId,
            WorkflowDefinitionRevisionId = run?.WorkflowDefinitionRevisionId,
            WorkflowRevisionNumber = rev?.RevisionNumber,
            ParentRunId = run?.ParentRunId,
            RunKind = run?.RunKind,
            RunLabel = run?.Label,
            RunStatus = run?.Status,
            RunStartTime = run?.StartTime,
            RunEndTime = run?.EndTime,

            ModelSnapshotId = model?.Id ?? provenance.ResultLineage.ModelSnapshotId,
            ModelDisplayName = model?.DisplayName,
            ModelKind = model?.ModelKind,
            ModelSha256 = model?.ContentSha256,
            ModelCanonicalSha256 = model?.CanonicalSha256,
            ModelRegistryId = model?.RegistryId,
            ModelRegistryVersion = model?.RegistryVersion,
            ModelSummaryJson = model?.ModelSummaryJson,

            EngineType = step?.EngineType,
            EngineVersion = step?.EngineVersion ?? model?.EngineVersion,

            StepName = step?.Name,
            StepIndex = step?.StepIndex,

            ParametersJson = step?.ParametersJson,
            FieldMappingsJson = step?.FieldMappingsJson,
            InputRefsJson = step?.InputRefsJson
        };
    }
}
