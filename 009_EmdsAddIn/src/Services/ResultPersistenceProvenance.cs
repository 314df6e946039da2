using Emds.AddIn.Services.Provenance;

namespace Emds.AddIn.Services;

/// <summary>
/// Shared provenance/metadata shaping for local NetWeaver result persistence: engine-version extraction,
/// the engine_version and origin-link metadata, and the step completion/link tail.
/// </summary>
internal static class ResultPersistenceProvenance
{
    /// <summary>
    /// Returns the first non-blank value in key order, or null when metadata is missing or every
    /// value is blank.
    /// </summary>
    public static string? TryGetEngineVersion(ResultPersistenceRequest request)
    {
        if (request.EngineMetadata is null)
        {
            return null;
        }

        // The list order sets priority: "engine_version" wins over "Version" when both are
        // present.
        foreach (var key in new[] { "engine_version", "EngineVersion", "version", "Version" })
        {
            if (request.EngineMetadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds engine_version (when present) and the run/model/origin links — present only when provenance was
    /// captured and each link has a value.
    /// </summary>
    public static void AddMetadata(Dictionary<string, object?> dict, ResultPersistenceRequest request)
    {
        var engineVersion = TryGetEngineVersion(request);
        if (!string.IsNullOrWhiteSpace(engineVersion))
        {
            dict["engine_version"] = engineVersion;
        }

        // The early return also suppresses the upstream and derived links, even though those come
        // from the request rather than from the provenance.
        if (request.Provenance is null)
        {
            return;
        }

        dict["workflow_run_id"] = request.Provenance.WorkflowRunId;
        dict["workflow_step_run_id"] = request.Provenance.WorkflowStepRunId;
        if (request.Provenance.WorkflowDefinitionRevisionId is { } revision) dict["workflow_definition_revision_id"] = revision;
        if (request.Provenance.ModelSnapshotId is { } snapshot) dict["model_snapshot_id"] = snapshot;
        if (request.UpstreamResultId is { } upstream) dict["upstream_result_id"] = upstream;
        if (request.DerivedFromResultId is { } derived) dict["derived_from_result_id"] = derived;
    }

    /// <summary>
    /// Completes the step run with the result link and links the new result to its origin step and
    /// upstream/derived results. Callers invoke this after the durable save has succeeded.
    /// </summary>
    public static async Task CompleteStepAndLinkAsync(
        Emds.AddIn.Services.Provenance.IWorkflowRunRecorder recorder,
        ResultPersistenceRequest request,
        Guid resultId,
        CancellationToken ct)
    {
        // A missing recorder or missing provenance makes this a silent no-op, not an error.
        if (recorder is null || request.Provenance is null)
        {
            return;
        }

        var provenance = request.Provenance;
        var step = new Emds.AddIn.Services.Provenance.WorkflowStepRunContext(
            provenance.WorkflowStepRunId,
            provenance.WorkflowRunId,
            default,
            provenance.ModelSnapshotId,
            provenance.WorkflowDefinitionRevisionId);
        // The step is completed before the result is linked. If completion throws, no link is
        // recorded.
        await recorder.CompleteStepAsync(
            step,
            status: "completed",
            output: request.EngineOutput,
            resultId: resultId,
            engineVersion: TryGetEngineVersion(request),
            ct: ct).ConfigureAwait(true);

        await recorder.LinkResultAsync(
            resultId,
            provenance,
            request.UpstreamResultId,
            request.DerivedFromResultId,
            ct).ConfigureAwait(true);
    }
}
