using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Emds.Core.Domain;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Each start call returns the context that its matching complete call needs, so callers must keep
/// it. The order is: start a run, start and complete each step inside it, then complete the run.
/// Step completion takes an optional output table, result id, engine version and error details.
/// LinkResultAsync then records lineage for a result id.
/// </summary>
public interface IWorkflowRunRecorder
{
    /// <summary>
    /// Opens a new <see cref="WorkflowRun"/> for the supplied request.
    /// </summary>
    Task<WorkflowRunContext> StartRunAsync(StartWorkflowRunRequest request, CancellationToken ct = default);

    /// <summary>
    /// Closes a previously-started run, recording the final status and optional notes.
    /// </summary>
    Task CompleteRunAsync(
        WorkflowRunContext context,
        string status,
        string? notes = null,
        CancellationToken ct = default);

    /// <summary>
    /// Records the start of a step execution within an open <paramref name="run"/>.
    /// </summary>
    Task<WorkflowStepRunContext> StartStepAsync(
        WorkflowRunContext run,
        StartWorkflowStepRunRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Closes a previously-started step, recording the terminal status and the optional
    /// <paramref name="output"/> and <paramref name="resultId"/>.
    /// </summary>
    Task CompleteStepAsync(
        WorkflowStepRunContext context,
        string status,
        DataTable? output = null,
        Guid? resultId = null,
        string? engineVersion = null,
        string? outputSummaryJson = null,
        string? errorMessage = null,
        CancellationToken ct = default);

    /// <summary>
    /// Records one row in <see cref="ResultLineage"/> linking the given result to the
    /// producing step run and any upstream / derived parents.
    /// </summary>
    Task<ResultLineage> LinkResultAsync(
        Guid resultId,
        ProvenanceContext context,
        Guid? upstreamResultId = null,
        Guid? derivedFromResultId = null,
        CancellationToken ct = default);
}
