/*
 * Stores and reads provenance records through one EF Core context: model snapshots matched by kind
 * and content hash, numbered revisions of a workflow definition's payload, workflow runs and their
 * step runs, and links from a result to the run, step and snapshot that produced it. Runs and step
 * runs are written in two calls: a create call adds the row, and a later complete call loads it by
 * id, sets status and end time, and derives the duration from the stored start time. Every write
 * method saves at once. The two read methods eager-load the lineage graph, and the run lookup
 * builds an unsaved view when the run has no lineage row.
 */
using Emds.Core.Domain;
using Emds.Core.Provenance;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data.Repositories;

public sealed class ProvenanceRepository : IProvenanceRepository
{
    private readonly EmdsDbContext _ctx;
    public ProvenanceRepository(EmdsDbContext ctx) => _ctx = ctx;

    /// <summary>
    /// When a snapshot with the same ModelKind and ContentSha256 is already stored, that row is
    /// returned and the caller's instance is neither saved nor changed. Otherwise the caller's
    /// instance itself is added, saved and returned.
    /// </summary>
    public async Task<ModelSnapshot> GetOrCreateModelSnapshotAsync(ModelSnapshot snapshot, CancellationToken ct = default)
    {
        var existing = await _ctx.ModelSnapshots.FirstOrDefaultAsync(
            m => m.ModelKind == snapshot.ModelKind && m.ContentSha256 == snapshot.ContentSha256, ct);
        if (existing != null) return existing;
        // ByteSize is filled in only when it was left at zero. For example, 0 with a 2048-byte
        // blob becomes 2048, while a nonzero ByteSize is kept as given even if it differs from the
        // blob length.
        if (snapshot.ByteSize == 0 && snapshot.ContentBlob.Length > 0)
            snapshot.ByteSize = snapshot.ContentBlob.Length;
        _ctx.ModelSnapshots.Add(snapshot);
        await _ctx.SaveChangesAsync(ct);
        return snapshot;
    }

    public Task<ModelSnapshot?> GetModelSnapshotAsync(Guid id, CancellationToken ct = default) =>
        _ctx.ModelSnapshots.FirstOrDefaultAsync(m => m.Id == id, ct);

    /// <summary>
    /// The payload is canonicalized before hashing and storing, so the comparison is between
    /// canonical forms. It is checked only against the highest-numbered revision. If revisions 1 to
    /// 3 exist and the payload matches revision 1 but not 3, revision 4 is created; if it matches
    /// 3, revision 3 is returned and nothing is written. With no revisions yet, numbering starts at
    /// 1.
    /// </summary>
    public async Task<WorkflowDefinitionRevision> EnsureWorkflowRevisionAsync(Guid workflowDefinitionId, string payloadJson, string changeSummary, CancellationToken ct = default)
    {
        var canonical = CanonicalJson.Canonicalize(payloadJson);
        var hash = Sha256Hasher.HashString(canonical);
        var latest = await _ctx.WorkflowDefinitionRevisions.Where(r => r.WorkflowDefinitionId == workflowDefinitionId)
            .OrderByDescending(r => r.RevisionNumber).FirstOrDefaultAsync(ct);
        if (latest != null && latest.PayloadSha256 == hash) return latest;
        var revision = new WorkflowDefinitionRevision
        {
            WorkflowDefinitionId = workflowDefinitionId,
            RevisionNumber = latest == null ? 1 : latest.RevisionNumber + 1,
            Payload = canonical,
            PayloadSha256 = hash,
            ChangeSummary = changeSummary,
            CreatedBy = CurrentUser()
        };
        _ctx.WorkflowDefinitionRevisions.Add(revision);
        await _ctx.SaveChangesAsync(ct);
        return revision;
    }

    public async Task<WorkflowRun> CreateWorkflowRunAsync(WorkflowRun run, CancellationToken ct = default)
    {
        _ctx.WorkflowRuns.Add(run);
        await _ctx.SaveChangesAsync(ct);
        return run;
    }

    /// <summary>
    /// Throws when the run id is unknown.
    /// </summary>
    public async Task CompleteWorkflowRunAsync(Guid runId, string status, DateTime endTime, string? notes, CancellationToken ct = default)
    {
        var run = await _ctx.WorkflowRuns.FirstOrDefaultAsync(r => r.Id == runId, ct)
            ?? throw new InvalidOperationException($"Workflow run {runId} was not found.");
        run.Status = status;
        run.EndTime = endTime;
        // Duration is clamped at zero, so an end time earlier than StartTime records 0 rather than
        // a negative value. For example, a start at 10:00:00 and an end at 10:00:02.5 give 2500.
        run.DurationMs = (long)Math.Max(0, (endTime - run.StartTime).TotalMilliseconds);
        // A null notes argument keeps whatever notes the run already has.
        if (notes != null) run.Notes = notes;
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task<WorkflowStepRun> CreateWorkflowStepRunAsync(WorkflowStepRun stepRun, CancellationToken ct = default)
    {
        _ctx.WorkflowStepRuns.Add(stepRun);
        await _ctx.SaveChangesAsync(ct);
        return stepRun;
    }

    public async Task CompleteWorkflowStepRunAsync(Guid stepRunId, string status, DateTime endTime, long? rowsProcessed, Guid? resultId, string? engineVersion, string? outputSummaryJson, string? errorMessage, CancellationToken ct = default)
    {
        var step = await _ctx.WorkflowStepRuns.FirstOrDefaultAsync(s => s.Id == stepRunId, ct)
            ?? throw new InvalidOperationException($"Workflow step run {stepRunId} was not found.");
        step.Status = status;
        step.EndTime = endTime;
        step.DurationMs = (long)Math.Max(0, (endTime - step.StartTime).TotalMilliseconds);
        // Unlike the notes handling on runs, these fields and ErrorMessage are overwritten even
        // when the argument is null.
        step.RowsProcessed = rowsProcessed;
        step.ResultId = resultId;
        step.EngineVersion = engineVersion;
        // Merge, never replace: keys recorded when the step started (notably the
        // input-data facts, which an executing engine cannot recompute) must
        // survive the completion call.
        step.OutputSummaryJson = InputDataFacts.KeepInputKeys(step.OutputSummaryJson, outputSummaryJson);
        step.ErrorMessage = errorMessage;
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task<ResultLineage> LinkResultLineageAsync(ResultLineage lineage, CancellationToken ct = default)
    {
        _ctx.ResultLineages.Add(lineage);
        await _ctx.SaveChangesAsync(ct);
        return lineage;
    }

    /// <summary>
    /// Returns null when no lineage row matches resultId.
    /// </summary>
    public async Task<ResultProvenance?> GetResultProvenanceAsync(Guid resultId, CancellationToken ct = default)
    {
        var lineage = await _ctx.ResultLineages
            .Include(l => l.Result)
            .Include(l => l.Run).ThenInclude(r => r!.WorkflowDefinitionRevision)
            .Include(l => l.StepRun)
            .Include(l => l.ModelSnapshot)
            .FirstOrDefaultAsync(l => l.ResultId == resultId, ct);
        // No lineage row, or one without its result, reads as "no recorded
        // lineage" rather than an empty provenance wrapper.
        return lineage?.Result == null ? null : new ResultProvenance(lineage.Result, lineage, lineage.Run, lineage.StepRun, lineage.ModelSnapshot);
    }

    /// <summary>
    /// Looks for any lineage row carrying this RunId and uses the first one the query returns.
    /// </summary>
    public async Task<ResultProvenance?> GetRunProvenanceAsync(Guid runId, CancellationToken ct = default)
    {
        var lineage = await _ctx.ResultLineages
            .Include(l => l.Result)
            .Include(l => l.Run).ThenInclude(r => r!.WorkflowDefinitionRevision)
            .Include(l => l.StepRun)
            .Include(l => l.ModelSnapshot)
            .FirstOrDefaultAsync(l => l.RunId == runId, ct);
        if (lineage == null)
        {
            // A run without explicit lineage: hand the service the first step's
            // lineage facts so it can still reconstruct a provenance view keyed
            // on the run.
            var run = await _ctx.WorkflowRuns
                .Include(r => r.WorkflowDefinitionRevision)
                .Include(r => r.StepRuns)
                .FirstOrDefaultAsync(r => r.Id == runId, ct);
            // Null is returned only when there is neither a lineage row nor a run with this id.
            if (run == null) return null;
            // A run with no step runs leaves step null. StepRunId then becomes Guid.Empty,
            // TableName falls back to "run_result", and no snapshot is loaded.
            var step = run.StepRuns.FirstOrDefault();
            ModelSnapshot? snapshot = null;
            if (step?.ModelSnapshotId is { } snapshotId)
                snapshot = await _ctx.ModelSnapshots.FirstOrDefaultAsync(m => m.Id == snapshotId, ct);
            // This Result and the lineage below are built in memory and never added to the
            // context. Run ids that are null become Guid.Empty.
            var placeholder = new Result
            {
                WorkspaceId = run.WorkspaceId ?? Guid.Empty,
                StudyId = run.StudyId ?? Guid.Empty,
                AnalysisId = run.AnalysisId ?? Guid.Empty,
                TableName = step?.Name ?? "run_result"
            };
            var synthetic = new ResultLineage
            {
                RunId = runId,
                StepRunId = step?.Id ?? Guid.Empty,
                ModelSnapshotId = snapshot?.Id
            };
            return new ResultProvenance(placeholder, synthetic, run, step, snapshot);
        }
        // Unlike GetResultProvenanceAsync, the lineage row found here is used without checking
        // that its Result was loaded.
        return new ResultProvenance(lineage.Result!, lineage, lineage.Run, lineage.StepRun, lineage.ModelSnapshot);
    }

    /// <summary>Best-effort OS username stored on provenance rows.</summary>
    private static string? CurrentUser()
    {
        try { return Environment.UserName; }
        catch (InvalidOperationException) { return null; }
    }
}
