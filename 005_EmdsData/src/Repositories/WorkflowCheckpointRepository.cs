/*
 * Stores workflow iteration checkpoints in a SQLite-backed EF Core context and moves each one
 * through a status lifecycle. PrepareAsync inserts a "preparing" row that is idempotent by key.
 * CommitAsync binds a verified artifact set and sets "committed", while MarkFailedAsync and
 * InvalidateAsync move a row to "failed" or "invalidated". Resuming runs
 * EvaluateResumeEligibilityAsync for read-only checks, then TryClaimResumeAsync for a time-limited
 * lease keyed by a hashed token, then either ConsumeResumeClaimAsync, which records a
 * resume-source row, or ReleaseResumeClaimAsync. Transitions use conditional ExecuteUpdateAsync
 * statements whose filter repeats the expected prior state, so a lost race shows up as zero
 * affected rows. Every public method first calls EnsureAvailable, which runs the checkpoint schema
 * migration when no result is cached on the context.
 */
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace Emds.Data.Repositories;

/// <summary>
/// Keeps no state apart from the context, so its transactions and the cached migration result
/// belong to whoever owns that EmdsDbContext.
/// </summary>
public sealed class WorkflowCheckpointRepository : IWorkflowCheckpointRepository
{
    /// <summary>
    /// Shared context; EnsureAvailable caches its migration result on this object, not on the
    /// repository.
    /// </summary>
    private readonly EmdsDbContext _ctx;

    public WorkflowCheckpointRepository(EmdsDbContext ctx)
    {
        _ctx = ctx;
    }

    /// <summary>
    /// Mutates the caller's checkpoint in place, then returns either that object once inserted or
    /// an existing row with the same idempotency key whose coordinates match. Reusing a key with
    /// different coordinates throws. An existing row is returned in whatever status it has now,
    /// which may already be committed or failed.
    /// </summary>
    public async Task<WorkflowIterationCheckpoint> PrepareAsync(
        WorkflowIterationCheckpoint checkpoint,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        // Besides throwing on bad input, this trims and lowercases several fields, and it must run
        // before the key lookup so EnsureSamePreparation compares normalized values.
        ValidatePreparation(checkpoint);

        // A caller-supplied Id is kept; only an empty Id gets a fresh GUID.
        checkpoint.Id = checkpoint.Id == Guid.Empty ? Guid.NewGuid() : checkpoint.Id;
        // Stored lowercase so the lowercase comparison in EvaluateResumeEligibilityAsync and the
        // equality in EnsureSamePreparation see the same form.
        checkpoint.RunKind = checkpoint.RunKind.Trim().ToLowerInvariant();
        // Each hash is taken over the canonicalized text, and the resume checks later recompute it
        // the same way and compare both text and hash.
        checkpoint.IterationVariablesJson = WorkflowCheckpointContracts.CanonicalizeVariablesJson(
            checkpoint.IterationVariablesJson);
        checkpoint.IterationVariablesSha256 = WorkflowCheckpointContracts.Sha256Utf8(
            checkpoint.IterationVariablesJson);
        checkpoint.ExecutionFingerprintJson = WorkflowCheckpointContracts.CanonicalizeVariablesJson(
            checkpoint.ExecutionFingerprintJson);
        checkpoint.ExecutionFingerprintSha256 = WorkflowCheckpointContracts.Sha256Utf8(
            checkpoint.ExecutionFingerprintJson);
        // Whatever the caller supplied, a new row starts with no artifacts, errors, terminal
        // timestamps or resume claim; only the later transition methods write those.
        checkpoint.Status = "preparing";
        // An empty JSON array stands in until CommitAsync writes the real artifact ID list.
        checkpoint.RequiredOutputArtifactIdsJson = "[]";
        checkpoint.NextInputArtifactId = null;
        checkpoint.ArtifactSetSha256 = null;
        checkpoint.ChecksumAlgorithm = null;
        checkpoint.ErrorCode = null;
        checkpoint.ErrorMessage = null;
        // An Unspecified kind is relabeled as UTC without shifting the clock value.
        checkpoint.CreatedAt = NormalizeUtc(checkpoint.CreatedAt);
        checkpoint.CommittedAt = null;
        checkpoint.FailedAt = null;
        checkpoint.InvalidatedAt = null;
        checkpoint.ResumeClaimRunId = null;
        checkpoint.ResumeClaimTokenSha256 = null;
        checkpoint.ResumeClaimedAt = null;
        checkpoint.ResumeClaimExpiresAt = null;
        checkpoint.ResumeClaimConsumedAt = null;

        // The key lookup, the optional source check and the insert share one transaction.
        await using var transaction = await _ctx.Database.BeginTransactionAsync(ct);

        // Untracked, so an existing row returned to the caller is not attached to the context.
        var existing = await _ctx.WorkflowIterationCheckpoints
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.IdempotencyKey == checkpoint.IdempotencyKey, ct);
        if (existing is not null)
        {
            // Throws if the stored coordinates differ; otherwise the earlier preparation is reused
            // and nothing is inserted.
            EnsureSamePreparation(existing, checkpoint);
            await transaction.CommitAsync(ct);
            return existing;
        }

        // Only continuation checkpoints that name a source are checked against it; the checkpoint
        // is already normalized here, so the comparisons see trimmed and lowercased values.
        if (checkpoint.SourceCheckpointId is { } sourceId)
            await ValidateSourceCheckpointAsync(checkpoint, sourceId, ct);

        // Begins tracking the caller's object itself.
        _ctx.WorkflowIterationCheckpoints.Add(checkpoint);
        try
        {
            await _ctx.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return checkpoint;
        }
        catch (DbUpdateException)
        {
            // A failed save is rolled back first; if it came from another caller inserting the
            // same key after the lookup above, the re-read finds that row.
            await transaction.RollbackAsync(ct);
            // Detaching stops the context from retrying this insert on a later SaveChanges.
            _ctx.Entry(checkpoint).State = EntityState.Detached;
            var racedExisting = await _ctx.WorkflowIterationCheckpoints
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    c => c.IdempotencyKey == checkpoint.IdempotencyKey,
                    ct);
            if (racedExisting is not null)
            {
                // A raced row gets the same coordinate check as the first lookup, so a racing
                // request with different coordinates still throws.
                EnsureSamePreparation(racedExisting, checkpoint);
                return racedExisting;
            }

            // No row with this key exists, so the failure had another cause and is rethrown
            // unchanged.
            throw;
        }
    }

    /// <summary>
    /// Moves a preparing checkpoint to committed and records a deduplicated artifact ID set, the
    /// next-input artifact and a checksum over the artifact rows. Argument problems throw before
    /// any database access.
    /// </summary>
    public async Task<WorkflowIterationCheckpoint> CommitAsync(
        Guid checkpointId,
        IReadOnlyCollection<Guid> requiredOutputArtifactIds,
        Guid nextInputArtifactId,
        DateTime committedAt,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        ArgumentNullException.ThrowIfNull(requiredOutputArtifactIds);
        if (checkpointId == Guid.Empty)
            throw new ArgumentException("Checkpoint ID is required.", nameof(checkpointId));
        if (nextInputArtifactId == Guid.Empty)
            throw new ArgumentException("The next-input artifact is required.", nameof(nextInputArtifactId));
        if (requiredOutputArtifactIds.Contains(Guid.Empty))
            throw new ArgumentException("Required output artifact IDs must not be empty.", nameof(requiredOutputArtifactIds));

        // Duplicates collapse before the checks, so for example [A, A, B] commits as [A, B], and
        // the count check in ValidateReadyArtifactSet then expects two rows.
        var artifactIds = requiredOutputArtifactIds.Distinct().ToArray();
        // An empty input collection reaches this check, because Distinct of nothing is empty.
        if (artifactIds.Length == 0)
            throw new InvalidOperationException("A checkpoint cannot commit an empty output artifact set.");
        // EvaluateResumeEligibilityAsync enforces the same membership rule again when it reads the
        // row back.
        if (!artifactIds.Contains(nextInputArtifactId))
            throw new InvalidOperationException("The next-input artifact must be a member of the committed output set.");
        committedAt = NormalizeUtc(committedAt);

        // Serialized before the transaction opens, from the deduplicated array.
        var canonicalIds = WorkflowCheckpointContracts.SerializeArtifactIds(artifactIds);

        await using var transaction = await _ctx.Database.BeginTransactionAsync(ct);
        var checkpoint = await _ctx.WorkflowIterationCheckpoints.SingleOrDefaultAsync(
            c => c.Id == checkpointId,
            ct) ?? throw new InvalidOperationException("The checkpoint does not exist.");

        // Gives a clear error early; the status filter on the update below is what guards against
        // a concurrent transition between this read and the write.
        if (checkpoint.Status != "preparing")
            throw new InvalidOperationException("Only a preparing checkpoint can be committed.");

        // IDs with no matching row simply produce a shorter list, which the count check in
        // ValidateReadyArtifactSet reports as missing artifacts.
        var artifacts = await _ctx.WorkflowArtifacts
            .AsNoTracking()
            .Where(a => artifactIds.Contains(a.Id))
            .ToListAsync(ct);

        // Throws InvalidOperationException on any mismatch, leaving the transaction uncommitted so
        // disposal rolls it back.
        ValidateReadyArtifactSet(checkpoint, artifactIds, artifacts);
        // Computed from the loaded rows; the resume check recomputes it from freshly loaded rows
        // and compares it with the stored value.
        var setChecksum = WorkflowCheckpointContracts.ComputeArtifactSetSha256(artifacts);

        // Keep the original status predicate so a concurrent transition cannot
        // be overwritten and committed atomically at the end.
        await _ctx.WorkflowIterationCheckpoints
            .Where(c => c.Id == checkpointId && c.Status == "preparing")
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(c => c.Status, "committed")
                .SetProperty(c => c.RequiredOutputArtifactIdsJson, canonicalIds)
                .SetProperty(c => c.NextInputArtifactId, nextInputArtifactId)
                .SetProperty(c => c.ArtifactSetSha256, setChecksum)
                .SetProperty(c => c.ChecksumAlgorithm, WorkflowCheckpointContracts.CanonicalArtifactSetChecksum)
                .SetProperty(c => c.CommittedAt, committedAt)
                .SetProperty(c => c.ErrorCode, (string?)null)
                .SetProperty(c => c.ErrorMessage, (string?)null),
                ct);

        // The status update becomes visible only here, together with the reads it was checked
        // against.
        await transaction.CommitAsync(ct);

        // Read again untracked, because ExecuteUpdateAsync bypasses the change tracker and the
        // entity loaded above would still show the old status.
        return await _ctx.WorkflowIterationCheckpoints
            .AsNoTracking()
            .SingleAsync(c => c.Id == checkpointId, ct);
    }

    /// <summary>
    /// Fails only a preparing row. It returns false when the ID is unknown or the row is in any
    /// other status, so a committed checkpoint cannot be turned into a failure.
    /// </summary>
    public async Task<bool> MarkFailedAsync(
        Guid checkpointId,
        string errorCode,
        string errorMessage,
        DateTime failedAt,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        failedAt = NormalizeUtc(failedAt);
        var affected = await _ctx.WorkflowIterationCheckpoints
            .Where(c => c.Id == checkpointId &&
                        c.Status == "preparing")
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(c => c.Status, "failed")
                .SetProperty(c => c.ErrorCode, errorCode)
                .SetProperty(c => c.ErrorMessage, errorMessage)
                .SetProperty(c => c.FailedAt, failedAt),
                ct);
        // True only when exactly one row matched the ID and status filter and was changed.
        return affected == 1;
    }

    /// <summary>
    /// Only a committed row can be invalidated, and any live resume lease on it is cleared at the
    /// same time. ResumeClaimConsumedAt is left as it is, so a consumed claim stays recorded.
    /// </summary>
    public async Task<bool> InvalidateAsync(
        Guid checkpointId,
        string reason,
        DateTime invalidatedAt,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        // A blank reason throws; the stored reason is trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        invalidatedAt = NormalizeUtc(invalidatedAt);

        var affected = await _ctx.WorkflowIterationCheckpoints
            .Where(c => c.Id == checkpointId &&
                        c.Status == "committed")
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(c => c.Status, "invalidated")
                .SetProperty(c => c.InvalidatedReason, reason.Trim())
                .SetProperty(c => c.InvalidatedAt, invalidatedAt)
                .SetProperty(c => c.ResumeClaimRunId, (Guid?)null)
                .SetProperty(c => c.ResumeClaimTokenSha256, (string?)null)
                .SetProperty(c => c.ResumeClaimedAt, (DateTime?)null)
                .SetProperty(c => c.ResumeClaimExpiresAt, (DateTime?)null),
                ct);
        return affected == 1;
    }

    /// <summary>
    /// Untracked read that yields null when no row has this ID.
    /// </summary>
    public Task<WorkflowIterationCheckpoint?> GetAsync(
        Guid checkpointId,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        return _ctx.WorkflowIterationCheckpoints
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == checkpointId, ct);
    }

    /// <summary>
    /// Picks the highest IterationIndex and breaks ties by AttemptNumber. For example, iteration 3
    /// attempt 1 beats iteration 2 attempt 5, and within iteration 3, attempt 2 beats attempt 1.
    /// </summary>
    public Task<WorkflowIterationCheckpoint?> GetLatestCommittedAsync(
        Guid runId,
        string loopStepId,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        ArgumentException.ThrowIfNullOrWhiteSpace(loopStepId);
        // Trimmed to match the trimmed LoopStepId that PrepareAsync stores.
        loopStepId = loopStepId.Trim();

        return _ctx.WorkflowIterationCheckpoints
            .AsNoTracking()
            .Where(c => c.RunId == runId &&
                        c.LoopStepId == loopStepId &&
                        c.Status == "committed")
            .OrderByDescending(c => c.IterationIndex)
            .ThenByDescending(c => c.AttemptNumber)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Runs read-only checks in a fixed order and returns a Blocked result with a code at the first
    /// failure. Because of that order, a blank requirements.LoopStepId throws only once the earlier
    /// checks have passed.
    /// </summary>
    public async Task<WorkflowCheckpointResumeEligibility> EvaluateResumeEligibilityAsync(
        Guid checkpointId,
        WorkflowCheckpointResumeRequirements requirements,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        ArgumentNullException.ThrowIfNull(requirements);

        var checkpoint = await GetAsync(checkpointId, ct);
        if (checkpoint is null)
            return WorkflowCheckpointResumeEligibility.Blocked(
                "checkpoint_not_found", "The checkpoint was not found.", null);

        // Which statuses count as resumable is decided by WorkflowCheckpointStatuses.IsReusable.
        if (!WorkflowCheckpointStatuses.IsReusable(checkpoint.Status))
            return WorkflowCheckpointResumeEligibility.Blocked(
                "checkpoint_not_committed", "Only a committed checkpoint can be resumed.", checkpoint);
        if (checkpoint.WorkspaceId != requirements.WorkspaceId)
            return WorkflowCheckpointResumeEligibility.Blocked(
                "workspace_mismatch", "The checkpoint belongs to a different workspace.", checkpoint);
        // Only the requested SHA is normalized here, because the stored one was lowercased and
        // trimmed at preparation.
        if (checkpoint.WorkflowDefinitionId != requirements.WorkflowDefinitionId ||
            checkpoint.WorkflowDefinitionRevisionId != requirements.WorkflowDefinitionRevisionId ||
            !string.Equals(
                checkpoint.WorkflowDefinitionRevisionSha256,
                NormalizeSha(requirements.WorkflowDefinitionRevisionSha256),
                StringComparison.Ordinal))
            return WorkflowCheckpointResumeEligibility.Blocked(
                "definition_revision_mismatch", "The workflow definition revision has changed.", checkpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(requirements.LoopStepId);
        if (!string.Equals(
                checkpoint.LoopStepId,
                requirements.LoopStepId.Trim(),
                StringComparison.Ordinal))
            return WorkflowCheckpointResumeEligibility.Blocked(
                "loop_step_mismatch", "The checkpoint belongs to a different loop step.", checkpoint);
        // Lowercased the same way PrepareAsync stores RunKind.
        if (!string.Equals(
                checkpoint.RunKind,
                requirements.RunKind.Trim().ToLowerInvariant(),
                StringComparison.Ordinal) ||
            checkpoint.ScenarioId != requirements.ScenarioId)
            return WorkflowCheckpointResumeEligibility.Blocked(
                "scenario_mismatch", "The run kind or scenario does not match.", checkpoint);
        // A null value skips the iteration variables comparison entirely, whereas the execution
        // fingerprint below is always compared.
        if (requirements.IterationVariablesJson is not null)
        {
            var canonical = WorkflowCheckpointContracts.CanonicalizeVariablesJson(
                requirements.IterationVariablesJson);
            // Both the canonical text and the stored hash must match, so a row whose stored hash
            // disagrees with its own JSON is blocked as well.
            if (!string.Equals(checkpoint.IterationVariablesJson, canonical, StringComparison.Ordinal) ||
                !string.Equals(
                    checkpoint.IterationVariablesSha256,
                    WorkflowCheckpointContracts.Sha256Utf8(canonical),
                    StringComparison.Ordinal))
                return WorkflowCheckpointResumeEligibility.Blocked(
                    "iteration_variables_mismatch",
                    "The canonical iteration variables have changed.",
                    checkpoint);
        }
        var fingerprint = WorkflowCheckpointContracts.CanonicalizeVariablesJson(
            requirements.ExecutionFingerprintJson);
        if (!string.Equals(checkpoint.ExecutionFingerprintJson, fingerprint, StringComparison.Ordinal) ||
            !string.Equals(
                checkpoint.ExecutionFingerprintSha256,
                WorkflowCheckpointContracts.Sha256Utf8(fingerprint),
                StringComparison.Ordinal))
            return WorkflowCheckpointResumeEligibility.Blocked(
                "execution_fingerprint_mismatch",
                "Run inputs, model/script snapshots, or stable schema/key contracts have changed.",
                checkpoint);

        IReadOnlyList<Guid> artifactIds;
        try
        {
            // A malformed stored list becomes a Blocked result instead of an exception.
            artifactIds = WorkflowCheckpointContracts.ParseArtifactIds(
                checkpoint.RequiredOutputArtifactIdsJson);
        }
        catch (FormatException ex)
        {
            return WorkflowCheckpointResumeEligibility.Blocked(
                "artifact_set_invalid", ex.Message, checkpoint);
        }
        // The committed row must still carry a non-empty set that contains the next-input
        // artifact, which is the same rule CommitAsync enforced.
        if (artifactIds.Count == 0 ||
            checkpoint.NextInputArtifactId is not { } nextInputArtifactId ||
            !artifactIds.Contains(nextInputArtifactId))
            return WorkflowCheckpointResumeEligibility.Blocked(
                "artifact_set_incomplete",
                "The checkpoint has no complete next-input artifact set.",
                checkpoint);

        // Reloaded so the check reflects the artifacts' current state, not their state at commit
        // time.
        var artifacts = await _ctx.WorkflowArtifacts
            .AsNoTracking()
            .Where(a => artifactIds.Contains(a.Id))
            .ToListAsync(ct);
        try
        {
            // Uses the same validation as CommitAsync, but here its exception is turned into a
            // Blocked result.
            ValidateReadyArtifactSet(checkpoint, artifactIds, artifacts);
        }
        catch (InvalidOperationException ex)
        {
            return WorkflowCheckpointResumeEligibility.Blocked(
                "artifact_integrity_failed", ex.Message, checkpoint);
        }

        // The checksum is recomputed the same way CommitAsync computed it. The stored algorithm
        // must also equal the current canonical constant, so a row carrying a different algorithm
        // value is blocked even if its checksum matches.
        var setChecksum = WorkflowCheckpointContracts.ComputeArtifactSetSha256(artifacts);
        if (!string.Equals(checkpoint.ChecksumAlgorithm, WorkflowCheckpointContracts.CanonicalArtifactSetChecksum, StringComparison.Ordinal) ||
            !string.Equals(checkpoint.ArtifactSetSha256, setChecksum, StringComparison.Ordinal))
            return WorkflowCheckpointResumeEligibility.Blocked(
                "artifact_set_checksum_mismatch",
                "The checkpoint artifact-set checksum no longer matches.",
                checkpoint);

        // The parsed artifact IDs are handed back so the caller need not parse the stored JSON
        // again.
        return new WorkflowCheckpointResumeEligibility(
            true,
            "eligible_metadata",
            "Checkpoint metadata is eligible; provider payload checks must pass before execution.",
            checkpoint,
            artifactIds);
    }

    /// <summary>
    /// Takes a lease on a committed checkpoint for a destination run. Only the SHA-256 of the token
    /// is stored, so renewing, consuming or releasing the lease needs the same raw token.
    /// </summary>
    public async Task<WorkflowCheckpointResumeClaim> TryClaimResumeAsync(
        Guid checkpointId,
        Guid destinationRunId,
        string claimToken,
        DateTime claimedAt,
        TimeSpan leaseDuration,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        if (destinationRunId == Guid.Empty)
            throw new ArgumentException("Destination run ID is required.", nameof(destinationRunId));
        ValidateClaimToken(claimToken);
        // The lease must be above zero and at most one hour; for example, 90 minutes throws.
        if (leaseDuration <= TimeSpan.Zero || leaseDuration > TimeSpan.FromHours(1))
            throw new ArgumentOutOfRangeException(
                nameof(leaseDuration),
                "Resume leases must be positive and no longer than one hour.");
        claimedAt = NormalizeUtc(claimedAt);
        // For example, a claim at 10:00 UTC with a 15-minute lease expires at 10:15 UTC.
        var expiresAt = claimedAt.Add(leaseDuration);
        var tokenSha = WorkflowCheckpointContracts.Sha256Utf8(claimToken);

        // The first branch takes an unconsumed claim that is free or expired. The second lets the
        // same run and token renew, moving the expiry forward from the new claimedAt. With run A
        // holding the lease until 10:15, run B gets zero rows at 10:10 but succeeds at 10:15,
        // because the expiry is then not after claimedAt.
        var affected = await _ctx.WorkflowIterationCheckpoints
            .Where(c => c.Id == checkpointId &&
                        c.Status == "committed" &&
                        ((c.ResumeClaimConsumedAt == null &&
                          (c.ResumeClaimTokenSha256 == null ||
                           c.ResumeClaimExpiresAt <= claimedAt)) ||
                         (c.ResumeClaimRunId == destinationRunId &&
                          c.ResumeClaimTokenSha256 == tokenSha)))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(c => c.ResumeClaimRunId, destinationRunId)
                .SetProperty(c => c.ResumeClaimTokenSha256, tokenSha)
                .SetProperty(c => c.ResumeClaimedAt, claimedAt)
                .SetProperty(c => c.ResumeClaimExpiresAt, expiresAt),
                ct);

        var claimed = affected == 1;
        // Zero rows covers an unknown ID, a non-committed status and a lease held by someone else,
        // and all of them are reported as already_claimed.
        var reason = affected == 1 ? "claimed" : "already_claimed";
        return new WorkflowCheckpointResumeClaim(
            claimed, reason, checkpointId, destinationRunId,
            affected == 1 ? expiresAt : null);
    }

    /// <summary>
    /// Turns a live lease into a permanent resume-source row inside one transaction. Mismatches
    /// return false instead of throwing, while invalid arguments still throw.
    /// </summary>
    public async Task<bool> ConsumeResumeClaimAsync(
        WorkflowRunResumeSource resumeSource,
        string claimToken,
        DateTime consumedAt,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        ValidateResumeSource(resumeSource);
        ValidateClaimToken(claimToken);
        consumedAt = NormalizeUtc(consumedAt);
        var tokenSha = WorkflowCheckpointContracts.Sha256Utf8(claimToken);

        await using var transaction = await _ctx.Database.BeginTransactionAsync(ct);

        // A missing checkpoint returns false before anything is written, and disposing the
        // transaction discards it.
        var checkpoint = await _ctx.WorkflowIterationCheckpoints.SingleOrDefaultAsync(
            c => c.Id == resumeSource.SourceCheckpointId, ct);
        if (checkpoint is null)
            return false;
        if (checkpoint.Status != "committed" ||
            checkpoint.RunId != resumeSource.SourceRunId ||
            // The continuation's parent is the checkpoint's own run (as WorkflowResumeService records it) or that run's parent.
            (checkpoint.ParentRunId != resumeSource.ParentRunId && checkpoint.RunId != resumeSource.ParentRunId) ||
            checkpoint.WorkspaceId != resumeSource.WorkspaceId ||
            checkpoint.WorkflowDefinitionId != resumeSource.WorkflowDefinitionId ||
            checkpoint.WorkflowDefinitionRevisionId != resumeSource.WorkflowDefinitionRevisionId ||
            !string.Equals(
                checkpoint.ExecutionFingerprintSha256,
                resumeSource.ExecutionFingerprintSha256,
                StringComparison.Ordinal))
            return false;

        // Makes a repeat call idempotent per child run: if a row already exists, the result is
        // whether it matches, and the claim is not touched.
        var existing = await _ctx.WorkflowRunResumeSources
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.ChildRunId == resumeSource.ChildRunId, ct);
        if (existing is not null)
            return SameResumeSource(existing, resumeSource);

        // The lease must belong to this child run with the same token hash, must not be consumed
        // yet, and must expire strictly after consumedAt. A lease expiring at 10:15 and consumed
        // at exactly 10:15 therefore fails.
        var affected = await _ctx.WorkflowIterationCheckpoints
            .Where(c => c.Id == resumeSource.SourceCheckpointId &&
                        c.Status == "committed" &&
                        c.ResumeClaimRunId == resumeSource.ChildRunId &&
                        c.ResumeClaimTokenSha256 == tokenSha &&
                        c.ResumeClaimExpiresAt > consumedAt &&
                        c.ResumeClaimConsumedAt == null)
            .ExecuteUpdateAsync(
                setters => setters.SetProperty(c => c.ResumeClaimConsumedAt, consumedAt),
                ct);
        // Nothing has been written at this point, so returning false lets disposal roll back the
        // empty transaction.
        if (affected != 1)
            return false;

        // The consumed stamp and the new resume-source row commit together, so either both persist
        // or neither does.
        _ctx.WorkflowRunResumeSources.Add(resumeSource);
        await _ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return true;
    }

    /// <summary>
    /// Clears an unconsumed lease held by this run and token, whatever the checkpoint's status. A
    /// consumed claim cannot be released, and a wrong token matches no row and returns false.
    /// </summary>
    public async Task<bool> ReleaseResumeClaimAsync(
        Guid checkpointId,
        Guid destinationRunId,
        string claimToken,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        ValidateClaimToken(claimToken);
        var tokenSha = WorkflowCheckpointContracts.Sha256Utf8(claimToken);

        return await _ctx.WorkflowIterationCheckpoints
            .Where(c => c.Id == checkpointId &&
                        c.ResumeClaimRunId == destinationRunId &&
                        c.ResumeClaimTokenSha256 == tokenSha &&
                        c.ResumeClaimConsumedAt == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(c => c.ResumeClaimRunId, (Guid?)null)
                .SetProperty(c => c.ResumeClaimTokenSha256, (string?)null)
                .SetProperty(c => c.ResumeClaimedAt, (DateTime?)null)
                .SetProperty(c => c.ResumeClaimExpiresAt, (DateTime?)null),
                ct) == 1;
    }

    /// <summary>
    /// Untracked lookup of the resume source recorded for a child run; null when there is none.
    /// </summary>
    public Task<WorkflowRunResumeSource?> GetResumeSourceAsync(
        Guid childRunId,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        return _ctx.WorkflowRunResumeSources
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.ChildRunId == childRunId, ct);
    }

    /// <summary>
    /// A continuation must point at a committed source. Both its SourceRunId and ParentRunId must
    /// equal the source's RunId, and every definition, loop, scenario, run-kind and fingerprint
    /// coordinate must be identical to the source's.
    /// </summary>
    private async Task ValidateSourceCheckpointAsync(
        WorkflowIterationCheckpoint checkpoint,
        Guid sourceId,
        CancellationToken ct)
    {
        var source = await _ctx.WorkflowIterationCheckpoints.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == sourceId, ct)
            ?? throw new InvalidOperationException("The source checkpoint does not exist.");
        if (source.Status != "committed")
            throw new InvalidOperationException("The source checkpoint is not committed.");
        if (checkpoint.SourceRunId != source.RunId ||
            checkpoint.ParentRunId != source.RunId)
        {
            throw new InvalidOperationException(
                "Source and parent run coordinates must reference the source checkpoint run.");
        }
        if (checkpoint.WorkspaceId != source.WorkspaceId ||
            checkpoint.WorkflowDefinitionId != source.WorkflowDefinitionId ||
            checkpoint.WorkflowDefinitionRevisionId != source.WorkflowDefinitionRevisionId ||
            checkpoint.WorkflowDefinitionRevisionSha256 != source.WorkflowDefinitionRevisionSha256 ||
            checkpoint.LoopStepId != source.LoopStepId ||
            checkpoint.ExecutionFingerprintSha256 != source.ExecutionFingerprintSha256 ||
            checkpoint.RunKind != source.RunKind ||
            checkpoint.ScenarioId != source.ScenarioId)
        {
            throw new InvalidOperationException(
                "The source checkpoint coordinates do not match the continuation run.");
        }
    }

    /// <summary>
    /// Throws InvalidOperationException at the first problem. CommitAsync lets it propagate, and
    /// EvaluateResumeEligibilityAsync turns it into a Blocked result.
    /// </summary>
    private static void ValidateReadyArtifactSet(
        WorkflowIterationCheckpoint checkpoint,
        IReadOnlyCollection<Guid> artifactIds,
        IReadOnlyCollection<WorkflowArtifact> artifacts)
    {
        // Counts are compared, so a duplicate ID in artifactIds would read as a missing artifact;
        // CommitAsync passes an array that has already been deduplicated.
        if (artifacts.Count != artifactIds.Count)
            throw new InvalidOperationException("One or more checkpoint artifacts are missing.");
        // Each artifact must share the checkpoint's workspace, run, iteration and scenario.
        foreach (var artifact in artifacts)
        {
            if (artifact.WorkspaceId != checkpoint.WorkspaceId)
                throw new InvalidOperationException("A checkpoint artifact belongs to another workspace.");
            if (artifact.RunId != checkpoint.RunId)
                throw new InvalidOperationException("A checkpoint output belongs to another run.");
            if (artifact.IterationIndex != checkpoint.IterationIndex)
                throw new InvalidOperationException("A checkpoint output belongs to another iteration.");
            if (artifact.ScenarioId != checkpoint.ScenarioId)
                throw new InvalidOperationException("A checkpoint output belongs to another scenario.");
            // The state must be consumable and ReadyAt must be set; either one failing rejects the
            // artifact.
            if (!WorkflowArtifactStates.IsConsumable(artifact.State) ||
                artifact.ReadyAt is null)
                throw new InvalidOperationException(
                    $"Artifact '{artifact.Id:D}' is not ready.");
            // Schema and content hashes must be 64 hex digits in either case, and a checksum
            // algorithm name must be present.
            if (!IsSha256(artifact.SchemaSha256) ||
                !IsSha256(artifact.ContentSha256) ||
                string.IsNullOrWhiteSpace(artifact.ChecksumAlgorithm))
                throw new InvalidOperationException(
                    $"Artifact '{artifact.Id:D}' is missing validated integrity metadata.");
        }
    }

    /// <summary>
    /// Checks the preparation request with argument exceptions, then normalizes the string fields
    /// in place. Only contract version 1 is accepted.
    /// </summary>
    private static void ValidatePreparation(WorkflowIterationCheckpoint checkpoint)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        if (checkpoint.ContractVersion != 1)
            throw new ArgumentException("Unsupported checkpoint contract version.");
        if (checkpoint.WorkspaceId == Guid.Empty ||
            checkpoint.WorkflowDefinitionId == Guid.Empty ||
            checkpoint.WorkflowDefinitionRevisionId == Guid.Empty ||
            checkpoint.RunId == Guid.Empty)
            throw new ArgumentException(
                "Workspace, definition, immutable revision, and run coordinates are required.");
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpoint.LoopStepId);
        // Accepts upper- or lowercase hex, which NormalizeSha lowercases further down.
        if (!IsSha256(checkpoint.WorkflowDefinitionRevisionSha256))
            throw new ArgumentException("A lowercase-compatible revision SHA-256 is required.");
        // Iteration indexes start at 0 and attempt numbers at 1.
        if (checkpoint.IterationIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(checkpoint.IterationIndex));
        if (checkpoint.AttemptNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(checkpoint.AttemptNumber));
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpoint.RunKind);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpoint.IterationVariablesJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpoint.ExecutionFingerprintJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpoint.IdempotencyKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpoint.CreatedByProduct);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpoint.CreatedByVersion);
        // Normalization comes after all checks, so stored values and the idempotency comparison
        // use the trimmed and lowercased forms.
        checkpoint.WorkflowDefinitionRevisionSha256 = NormalizeSha(
            checkpoint.WorkflowDefinitionRevisionSha256);
        checkpoint.LoopStepId = checkpoint.LoopStepId.Trim();
        checkpoint.IdempotencyKey = checkpoint.IdempotencyKey.Trim();
        checkpoint.CreatedByProduct = checkpoint.CreatedByProduct.Trim();
        checkpoint.CreatedByVersion = checkpoint.CreatedByVersion.Trim();
    }

    /// <summary>
    /// Compares coordinates only, not Id, status, timestamps or the CreatedBy fields. The JSON
    /// fields are compared as canonical text, which also covers the hashes derived from them.
    /// </summary>
    private static void EnsureSamePreparation(
        WorkflowIterationCheckpoint existing,
        WorkflowIterationCheckpoint requested)
    {
        if (existing.WorkspaceId != requested.WorkspaceId ||
            existing.WorkflowDefinitionId != requested.WorkflowDefinitionId ||
            existing.WorkflowDefinitionRevisionId != requested.WorkflowDefinitionRevisionId ||
            existing.WorkflowDefinitionRevisionSha256 != requested.WorkflowDefinitionRevisionSha256 ||
            existing.RunId != requested.RunId ||
            existing.LoopStepId != requested.LoopStepId ||
            existing.RunKind != requested.RunKind ||
            existing.ScenarioId != requested.ScenarioId ||
            existing.IterationIndex != requested.IterationIndex ||
            existing.IterationVariablesJson != requested.IterationVariablesJson ||
            existing.AttemptNumber != requested.AttemptNumber ||
            existing.ExecutionFingerprintJson != requested.ExecutionFingerprintJson ||
            existing.ParentRunId != requested.ParentRunId ||
            existing.SourceRunId != requested.SourceRunId ||
            existing.SourceCheckpointId != requested.SourceCheckpointId)
            throw new InvalidOperationException(
                "The checkpoint idempotency key is already used by different coordinates.");
    }

    /// <summary>
    /// Every coordinate GUID must be non-empty and the fingerprint must look like a 64-digit hex
    /// SHA-256.
    /// </summary>
    private static void ValidateResumeSource(WorkflowRunResumeSource source)
    {
        if (source.ChildRunId == Guid.Empty ||
            source.SourceCheckpointId == Guid.Empty ||
            source.SourceRunId == Guid.Empty ||
            source.ParentRunId == Guid.Empty ||
            source.WorkspaceId == Guid.Empty ||
            source.WorkflowDefinitionId == Guid.Empty ||
            source.WorkflowDefinitionRevisionId == Guid.Empty)
            throw new ArgumentException(
                "Complete child/source/parent and definition coordinates are required.",
                nameof(source));
        if (!IsSha256(source.ExecutionFingerprintSha256))
            throw new ArgumentException("Execution fingerprint SHA-256 is required.", nameof(source));
        ArgumentException.ThrowIfNullOrWhiteSpace(source.CreatedByProduct);
        ArgumentException.ThrowIfNullOrWhiteSpace(source.CreatedByVersion);
    }

    /// <summary>
    /// Used when the same child run is consumed again. Only the incoming fingerprint is normalized,
    /// because the stored one is compared as it was saved.
    /// </summary>
    private static bool SameResumeSource(
        WorkflowRunResumeSource left,
        WorkflowRunResumeSource right) =>
        left.ChildRunId == right.ChildRunId &&
        left.SourceCheckpointId == right.SourceCheckpointId &&
        left.SourceRunId == right.SourceRunId &&
        left.ParentRunId == right.ParentRunId &&
        left.WorkspaceId == right.WorkspaceId &&
        left.WorkflowDefinitionId == right.WorkflowDefinitionId &&
        left.WorkflowDefinitionRevisionId == right.WorkflowDefinitionRevisionId &&
        left.ExecutionFingerprintSha256 == NormalizeSha(right.ExecutionFingerprintSha256);

    /// <summary>
    /// Runs the checkpoint schema migration lazily and caches the result on the context. An
    /// unavailable result is cached too, so later calls throw the same error without running the
    /// migration again.
    /// </summary>
    private void EnsureAvailable()
    {
        var migration = _ctx.CheckpointSchemaMigrationResult;
        if (migration is null)
        {
            // Only a SQLite connection is accepted, because the migration runner takes a
            // SqliteConnection.
            if (_ctx.Database.GetDbConnection() is not SqliteConnection connection)
                throw new InvalidOperationException(
                    "Workflow checkpoints require SQLite.");
            // Called with fixed product and version strings.
            migration = WorkflowCheckpointSchemaMigrationRunner.Run(
                connection,
                "emds_arcgis_pro",
                "2026.11.0");
            _ctx.CheckpointSchemaMigrationResult = migration;
        }
        if (!migration.IsAvailable)
            throw new InvalidOperationException(
                "Workflow checkpoints are unavailable (" +
                migration.Code + "): " + migration.Message);
    }

    /// <summary>
    /// A token must be non-blank and at least 32 characters long, so a 31-character token throws.
    /// </summary>
    private static void ValidateClaimToken(string claimToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(claimToken);
        if (claimToken.Length < 32)
            throw new ArgumentException(
                "Resume claim tokens must contain at least 32 characters.",
                nameof(claimToken));
    }

    /// <summary>
    /// Requires exactly 64 characters, all hex digits of either case.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Trims and lowercases, matching how PrepareAsync stores SHA values.
    /// </summary>
    private static string NormalizeSha(string value) =>
        value.Trim().ToLowerInvariant();

    /// <summary>
    /// Local times are converted to UTC, while Unspecified values are only relabeled, so 12:00
    /// Unspecified becomes 12:00 UTC.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
