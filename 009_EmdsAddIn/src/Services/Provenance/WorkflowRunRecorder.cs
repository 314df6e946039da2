/*
 * Records provenance for workflow runs. StartRunAsync writes a running run through the provenance
 * repository and returns a context, and StartStepAsync uses that context to write running steps.
 * The Complete methods later close each row by id, with a normalized status and a fresh timestamp.
 * LinkResultAsync ties a result to its step, run and model snapshot. All timestamps and the
 * creating user come from the injected delegates.
 */
using Emds.Core.Domain;
using Emds.Data.Repositories;
using System.Text.Json;

namespace Emds.AddIn.Services.Provenance;

public sealed class WorkflowRunRecorder : IWorkflowRunRecorder
{
    private readonly IProvenanceRepository _provenance;
    /// <summary>
    /// Supplies CreatedBy for new runs; it defaults to the operating-system user name when no
    /// delegate is passed.
    /// </summary>
    private readonly Func<string> _currentUser;
    /// <summary>
    /// Single clock for every timestamp written here, so passing a fixed delegate makes the
    /// recorded times predictable.
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    public WorkflowRunRecorder(IProvenanceRepository provenance, Func<string>? currentUser = null, Func<DateTime>? utcNow = null)
    {
        _provenance = provenance;
        _currentUser = currentUser ?? (() => Environment.UserName);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public async Task<WorkflowRunContext> StartRunAsync(StartWorkflowRunRequest request, CancellationToken ct = default)
    {
        // One reading is used for both StartTime and CreatedAt, so the two values on a run match
        // exactly.
        var now = _utcNow();
        // A missing RunId gets a new Guid and a blank RunKind becomes "baseline". The context is
        // built from the run the repository returns, not from the request.
        var run = await _provenance.CreateWorkflowRunAsync(new WorkflowRun
        {
            Id = request.RunId ?? Guid.NewGuid(),
            WorkspaceId = request.WorkspaceId,
            StudyId = request.StudyId,
            AnalysisId = request.AnalysisId,
            WorkflowDefinitionId = request.WorkflowDefinitionId,
            WorkflowDefinitionRevisionId = request.WorkflowDefinitionRevisionId,
            RunKind = string.IsNullOrWhiteSpace(request.RunKind) ? "baseline" : request.RunKind,
            ScenarioId = request.ScenarioId,
            ParentRunId = request.PriorWorkflowRunId,
            Label = request.Label,
            Notes = request.Notes,
            Status = "running",
            StartTime = now,
            CreatedAt = now,
            EmdsVersion = "2026.11.0",
            GisEnvironment = "ArcGISPro",
            GisVersion = request.GisVersion ?? "3.7",
            CreatedBy = _currentUser()
        }, ct).ConfigureAwait(false);

        // Null workspace, study, analysis or definition ids become Guid.Empty in the context, so
        // later callers never receive null for them.
        return new WorkflowRunContext(run.Id, run.WorkspaceId ?? Guid.Empty, run.StudyId ?? Guid.Empty, run.AnalysisId ?? Guid.Empty, run.WorkflowDefinitionId ?? Guid.Empty, run.WorkflowDefinitionRevisionId);
    }

    public Task CompleteRunAsync(WorkflowRunContext context, string status, string? notes = null, CancellationToken ct = default)
        => _provenance.CompleteWorkflowRunAsync(context.RunId, NormalizeStatus(status), _utcNow(), notes, ct);

    public async Task<WorkflowStepRunContext> StartStepAsync(WorkflowRunContext run, StartWorkflowStepRunRequest request, CancellationToken ct = default)
    {
        var step = await _provenance.CreateWorkflowStepRunAsync(new WorkflowStepRun
        {
            RunId = run.RunId,
            WorkflowStepId = request.WorkflowStepId,
            TaskId = request.TaskId,
            ParentStepRunId = request.ParentStepRunId,
            StepIndex = request.StepIndex,
            Name = request.Name,
            EngineType = request.EngineType,
            ModelSnapshotId = request.ModelSnapshotId,
            ParametersJson = request.ParametersJson,
            FieldMappingsJson = request.FieldMappingsJson,
            InputRefsJson = request.InputRefsJson,
            OutputSummaryJson = request.InputSummaryJson,
            Status = "running",
            StartTime = _utcNow(),
            CreatedAt = _utcNow()
        }, ct).ConfigureAwait(false);
        // Carries the run's definition revision down to the step, so step-level code need not look
        // up the run.
        return new WorkflowStepRunContext(step.Id, run.RunId, step.TaskId, step.ModelSnapshotId, run.WorkflowDefinitionRevisionId);
    }

    public Task CompleteStepAsync(WorkflowStepRunContext context, string status, System.Data.DataTable? output = null, Guid? resultId = null, string? engineVersion = null, string? outputSummaryJson = null, string? errorMessage = null, CancellationToken ct = default)
    {
        // A summary supplied by the caller wins. Otherwise a 120-row, 5-column table yields
        // {"rows":120,"columns":5}, and with no table the summary stays null.
        outputSummaryJson ??= output is null ? null : JsonSerializer.Serialize(new { rows = output.Rows.Count, columns = output.Columns.Count });
        // The row count is passed separately and is null when no table is given.
        return _provenance.CompleteWorkflowStepRunAsync(context.StepRunId, NormalizeStatus(status), _utcNow(), output?.Rows.Count, resultId, engineVersion, outputSummaryJson, errorMessage, ct);
    }

    public Task<ResultLineage> LinkResultAsync(Guid resultId, ProvenanceContext context, Guid? upstreamResultId = null, Guid? derivedFromResultId = null, CancellationToken ct = default)
        => _provenance.LinkResultLineageAsync(new ResultLineage { ResultId = resultId, StepRunId = context.WorkflowStepRunId, RunId = context.WorkflowRunId, ModelSnapshotId = context.ModelSnapshotId, UpstreamResultId = upstreamResultId, DerivedFromResultId = derivedFromResultId, CreatedAt = _utcNow() }, ct);

    /// <summary>
    /// A blank or null status counts as "completed"; any other is trimmed and lower-cased, so "
    /// Failed " is stored as "failed".
    /// </summary>
    private static string NormalizeStatus(string? status) => string.IsNullOrWhiteSpace(status) ? "completed" : status.Trim().ToLowerInvariant();
}
