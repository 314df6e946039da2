/*
 * Prepares and hands off the resumption of a workflow run from a committed loop-iteration
 * checkpoint. PrepareAsync validates the request and loads either the named checkpoint or the
 * latest committed one. It asks the checkpoint repository whether that checkpoint is still
 * eligible against the caller's coordinates, takes a time-limited claim for a new destination run,
 * and materializes every required artifact into a WorkflowResumePlan. The plan's claim token and
 * destination run ID tie the later calls together: ConsumeAsync records the continuation source
 * under that claim, and ReleaseUnconsumedAsync gives the claim back if the plan is abandoned. Any
 * failure after the claim is taken releases it before the error propagates.
 */
using System.Data;
using System.Security.Cryptography;
using Emds.Core.Domain;
using Emds.Data.Repositories;

namespace Emds.AddIn.Services;

/// <summary>
/// Caller-approved inputs for resuming a committed checkpoint.  Runtime
/// execution options are intentionally absent: resumes reuse the persisted
/// execution fingerprint exactly.
/// </summary>
public sealed record WorkflowResumeRequest(
    Guid? CheckpointId,
    Guid SourceRunId,
    Guid WorkspaceId,
    Guid WorkflowDefinitionId,
    Guid WorkflowDefinitionRevisionId,
    string WorkflowDefinitionPayloadSha256,
    string RunKind,
    Guid? ScenarioId,
    string ExecutionFingerprintJson,
    string IterationVariablesJson,
    string LoopStepId,
    Guid? DestinationRunId = null);

/// <summary>
/// Pairs an artifact's metadata with the DataTable the materializer produced for it, so the plan
/// carries both the identity and the loaded rows.
/// </summary>
public sealed record WorkflowResumeArtifact(
    WorkflowArtifact Artifact,
    DataTable MaterializedTable);

/// <summary>
/// Immutable snapshot of everything needed to start a continuation run.
/// All references are resolved and revalidated before the destination run's
/// first step is committed.
/// </summary>
public sealed record WorkflowResumePlan(
    Guid SourceCheckpointId,
    Guid SourceRunId,
    Guid DestinationRunId,
    Guid WorkspaceId,
    Guid WorkflowDefinitionId,
    Guid WorkflowDefinitionRevisionId,
    string WorkflowDefinitionPayloadSha256,
    string ExecutionFingerprintSha256,
    string RunKind,
    Guid? ScenarioId,
    string LoopStepId,
    int NextIterationIndex,
    Guid NextInputArtifactId,
    IReadOnlyList<WorkflowResumeArtifact> Artifacts,
    DateTime ClaimExpiresAt,
    string ClaimToken)
{
    /// <summary>
    /// Single throws if no artifact, or more than one, has NextInputArtifactId. PrepareAsync only
    /// checks that at least one matches.
    /// </summary>
    public DataTable NextInputTable => Artifacts
        .Single(item => item.Artifact.Id == NextInputArtifactId)
        .MaterializedTable;

    /// <summary>
    /// Rebuilt on every access. ToDictionary throws ArgumentException if two artifacts share an ID.
    /// </summary>
    public IReadOnlyDictionary<Guid, DataTable> MaterializedArtifacts
        => Artifacts.ToDictionary(
            item => item.Artifact.Id,
            item => item.MaterializedTable);
}

/// <summary>
/// Carries a short machine-readable Code, such as checkpoint_not_found or resume_already_claimed,
/// for a resume that is refused. Malformed input is reported separately as ArgumentException.
/// </summary>
public sealed class WorkflowResumePreflightException : Exception
{
    public WorkflowResumePreflightException(
        string code,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>
/// Holds no per-resume state. Each plan carries its own claim token, so one instance can prepare
/// several resumes.
/// </summary>
public sealed class WorkflowResumeService
{
    private readonly IWorkflowCheckpointRepository _checkpoints;
    private readonly IWorkflowArtifactRepository _artifacts;
    private readonly IWorkflowArtifactMaterializer _materializer;
    private readonly WorkflowResumeServiceOptions _options;
    /// <summary>
    /// Clock, run-ID and token sources are injectable so tests can fix them; the constructor falls
    /// back to system defaults when they are null.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly Func<Guid> _newRunId;
    private readonly Func<string> _newClaimToken;

    public WorkflowResumeService(
        IWorkflowCheckpointRepository checkpoints,
        IWorkflowArtifactRepository artifacts,
        IWorkflowArtifactMaterializer materializer,
        WorkflowResumeServiceOptions options,
        Func<DateTime>? utcNow = null,
        Func<Guid>? newRunId = null,
        Func<string>? newClaimToken = null)
    {
        _checkpoints = checkpoints ?? throw new ArgumentNullException(nameof(checkpoints));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _materializer = materializer ?? throw new ArgumentNullException(nameof(materializer));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _newRunId = newRunId ?? Guid.NewGuid;
        // By default the token is 32 random bytes rendered as 64 lowercase hex characters, which
        // clears the minimum length of 32 checked in PrepareAsync.
        _newClaimToken = newClaimToken
            ?? (() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32))
                .ToLowerInvariant());
        ValidateOptions(options);
    }

    public async Task<WorkflowResumePlan> PrepareAsync(
        WorkflowResumeRequest request,
        CancellationToken ct = default)
    {
        ValidateRequest(request);

        // An explicit CheckpointId wins. Otherwise the repository picks the latest committed
        // checkpoint for the source run and loop step.
        WorkflowIterationCheckpoint? checkpoint = request.CheckpointId is { } id
            ? await _checkpoints.GetAsync(id, ct).ConfigureAwait(false)
            : await _checkpoints.GetLatestCommittedAsync(
                request.SourceRunId,
                request.LoopStepId,
                ct).ConfigureAwait(false);
        if (checkpoint == null)
            throw Blocked(
                "checkpoint_not_found",
                "No committed checkpoint was found for the source run.");
        // A checkpoint fetched by explicit ID may belong to any run, so ownership is confirmed
        // before eligibility is asked.
        if (checkpoint.RunId != request.SourceRunId)
            throw Blocked(
                "source_run_mismatch",
                "The selected checkpoint belongs to a different source run.");

        var eligibility = await _checkpoints
            .EvaluateResumeEligibilityAsync(
                checkpoint.Id,
                new WorkflowCheckpointResumeRequirements(
                    request.WorkspaceId,
                    request.WorkflowDefinitionId,
                    request.WorkflowDefinitionRevisionId,
                    request.WorkflowDefinitionPayloadSha256,
                    request.LoopStepId,
                    request.RunKind,
                    request.ScenarioId,
                    request.ExecutionFingerprintJson,
                    request.IterationVariablesJson),
                ct)
            .ConfigureAwait(false);
        // Both a negative verdict and a missing checkpoint block. The repository's own code and
        // message are passed through unchanged.
        if (!eligibility.IsEligible || eligibility.Checkpoint == null)
            throw Blocked(eligibility.Code, eligibility.Message);
        // From here on the checkpoint returned by the eligibility check is used, not the one
        // loaded first.
        checkpoint = eligibility.Checkpoint;

        Guid destinationRunId = request.DestinationRunId ?? _newRunId();
        // A generated or supplied destination must differ from the source run. Reusing the source
        // ID would make the continuation overwrite its own parent.
        if (destinationRunId == Guid.Empty || destinationRunId == request.SourceRunId)
            throw new ArgumentException(
                "The destination run must be a new, non-empty run ID.",
                nameof(request));

        string claimToken = _newClaimToken();
        if (string.IsNullOrWhiteSpace(claimToken) || claimToken.Length < 32)
            throw new InvalidOperationException(
                "The resume claim-token source returned an invalid token.");

        DateTime now = NormalizeUtc(_utcNow());
        TimeSpan lease = _options.ClaimLease ?? TimeSpan.FromMinutes(10);
        // The lease starts at the normalized now, so a ten-minute default claimed at 12:00 UTC
        // would expire at 12:10 as computed by the repository.
        var claim = await _checkpoints.TryClaimResumeAsync(
            checkpoint.Id,
            destinationRunId,
            claimToken,
            now,
            lease,
            ct).ConfigureAwait(false);
        // No claim is held on this path, so nothing needs releasing before the throw.
        if (!claim.Acquired || claim.ExpiresAt == null)
            throw Blocked(
                "resume_already_claimed",
                "Another continuation already owns this checkpoint.");

        // The claim is held from here, and every exception path below releases it before leaving.
        try
        {
            List<WorkflowResumeArtifact> materialized = new(
                eligibility.RequiredArtifactIds.Count);
            foreach (Guid artifactId in eligibility.RequiredArtifactIds)
            {
                // Lookup is scoped to the request's workspace. Null means the artifact is not
                // ready there, and the whole resume is blocked rather than partly materialized.
                WorkflowArtifact? artifact = await _artifacts
                    .GetReadyAsync(artifactId, request.WorkspaceId, ct)
                    .ConfigureAwait(false);
                if (artifact == null)
                    throw Blocked(
                        "artifact_metadata_missing",
                        $"Required checkpoint artifact '{artifactId:D}' is no longer ready in this workspace.");

                DataTable table = await _materializer
                    .MaterializeReadyAsync(
                        artifact,
                        _options.ArtifactLocation,
                        ct)
                    .ConfigureAwait(false);
                materialized.Add(new WorkflowResumeArtifact(artifact, table));
            }

            // The next input must be one of the required artifacts just materialized; a null
            // NextInputArtifactId also blocks. This guarantees NextInputTable finds at least one
            // match.
            if (checkpoint.NextInputArtifactId is not { } nextInputId ||
                materialized.All(item => item.Artifact.Id != nextInputId))
                throw Blocked(
                    "next_input_missing",
                    "The committed checkpoint has no materialized next-input artifact.");
            // The plan stores IterationIndex + 1, so index 4 resumes at 5. At int.MaxValue the
            // addition would overflow, so the resume is refused instead.
            if (checkpoint.IterationIndex == int.MaxValue)
                throw Blocked(
                    "iteration_cursor_overflow",
                    "The checkpoint iteration cannot be advanced.");

            // Identity fields come from the checkpoint, not the request. LoopStepId is the
            // exception, taken from the request.
            return new WorkflowResumePlan(
                checkpoint.Id,
                checkpoint.RunId,
                destinationRunId,
                checkpoint.WorkspaceId,
                checkpoint.WorkflowDefinitionId,
                checkpoint.WorkflowDefinitionRevisionId,
                checkpoint.WorkflowDefinitionRevisionSha256,
                checkpoint.ExecutionFingerprintSha256,
                checkpoint.RunKind,
                checkpoint.ScenarioId,
                request.LoopStepId,
                checkpoint.IterationIndex + 1,
                nextInputId,
                materialized,
                claim.ExpiresAt.Value,
                claimToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged after the release so callers still see an
            // OperationCanceledException.
            await ReleaseAfterFailedPreflightAsync(
                checkpoint.Id,
                destinationRunId,
                claimToken).ConfigureAwait(false);
            throw;
        }
        catch (WorkflowResumePreflightException)
        {
            // Blocked results from inside the try keep their own code; they are not rewrapped
            // below.
            await ReleaseAfterFailedPreflightAsync(
                checkpoint.Id,
                destinationRunId,
                claimToken).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including errors from artifact lookup as well as materialization,
            // becomes artifact_materialization_failed with the original error kept as the inner
            // exception.
            await ReleaseAfterFailedPreflightAsync(
                checkpoint.Id,
                destinationRunId,
                claimToken).ConfigureAwait(false);
            throw Blocked(
                "artifact_materialization_failed",
                "A required checkpoint payload failed provider validation and cannot be resumed.",
                ex);
        }
    }

    /// <summary>
    /// Records the destination's exact checkpoint/run pair atomically after
    /// its context row exists.  Call only after successful preflight and
    /// before submitting the new run to an execution lane.
    /// </summary>
    public async Task ConsumeAsync(
        WorkflowResumePlan plan,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // ParentRunId and SourceRunId are both set to the source run, and ChildRunId is the plan's
        // destination.
        WorkflowRunResumeSource source = new()
        {
            ChildRunId = plan.DestinationRunId,
            SourceCheckpointId = plan.SourceCheckpointId,
            SourceRunId = plan.SourceRunId,
            ParentRunId = plan.SourceRunId,
            WorkspaceId = plan.WorkspaceId,
            WorkflowDefinitionId = plan.WorkflowDefinitionId,
            WorkflowDefinitionRevisionId = plan.WorkflowDefinitionRevisionId,
            ExecutionFingerprintSha256 = plan.ExecutionFingerprintSha256,
            CreatedAt = NormalizeUtc(_utcNow()),
            CreatedBy = _options.CreatedBy,
            CreatedByProduct = _options.CreatedByProduct,
            CreatedByVersion = _options.CreatedByVersion ?? "2026.11.0"
        };
        // The record's CreatedAt is also passed as the consumption time, so both carry one
        // timestamp.
        bool consumed = await _checkpoints.ConsumeResumeClaimAsync(
            source,
            plan.ClaimToken,
            source.CreatedAt,
            ct).ConfigureAwait(false);
        // False from the repository means the token no longer matches a live claim, typically
        // because the lease lapsed after PrepareAsync.
        if (!consumed)
            throw Blocked(
                "resume_claim_consumption_failed",
                "The resume claim expired or changed before its continuation source could be recorded.");
    }

    /// <summary>
    /// Idempotently releases a prepared claim that was not handed off to a
    /// destination run.  Any successor run remains blocked by its authority row.
    /// </summary>
    public Task<bool> ReleaseUnconsumedAsync(
        WorkflowResumePlan plan,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Returns the repository's result directly. The same checkpoint, destination and token
        // triple taken in PrepareAsync identifies the claim.
        return _checkpoints.ReleaseResumeClaimAsync(
            plan.SourceCheckpointId,
            plan.DestinationRunId,
            plan.ClaimToken,
            ct);
    }

    private async Task ReleaseAfterFailedPreflightAsync(
        Guid checkpointId,
        Guid runId,
        string token)
    {
        // Preserve the original preflight failure even if cleanup is concurrent
        // or the repository rejects a stale token.  Consume/release themselves
        // remain strict and authoritative.
        try
        {
            // CancellationToken.None keeps a cancelled caller from also skipping the release.
            await _checkpoints
                .ReleaseResumeClaimAsync(
                    checkpointId,
                    runId,
                    token,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            // Deliberately suppressed: a claim may already be consumed or gone.
        }
    }

    private static void ValidateOptions(WorkflowResumeServiceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options.ArtifactLocation);
        ArgumentException.ThrowIfNullOrWhiteSpace(
            options.ArtifactLocation.WorkspaceDirectory,
            nameof(options.ArtifactLocation.WorkspaceDirectory));
        ArgumentException.ThrowIfNullOrWhiteSpace(
            options.CreatedByProduct,
            nameof(options.CreatedByProduct));
        // The same ten-minute default as in PrepareAsync, so the bound is checked against the
        // lease actually used.
        TimeSpan lease = options.ClaimLease ?? TimeSpan.FromMinutes(10);
        // The repository, not this service, owns time. This local upper
        // bound keeps an accidentally huge request from creating an
        // effectively permanent stale claim.
        if (lease <= TimeSpan.Zero || lease > TimeSpan.FromHours(1))
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Claim leases must be positive and no longer than one hour.");
    }

    private static void ValidateRequest(WorkflowResumeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Empty GUIDs are rejected here. The optional CheckpointId and ScenarioId are not checked.
        if (request.SourceRunId == Guid.Empty ||
            request.WorkspaceId == Guid.Empty ||
            request.WorkflowDefinitionId == Guid.Empty ||
            request.WorkflowDefinitionRevisionId == Guid.Empty)
            throw new ArgumentException(
                "Complete source-run, workspace, definition, and revision coordinates are required.",
                nameof(request));
        ArgumentException.ThrowIfNullOrWhiteSpace(
            request.WorkflowDefinitionPayloadSha256,
            nameof(request.WorkflowDefinitionPayloadSha256));
        ArgumentException.ThrowIfNullOrWhiteSpace(
            request.RunKind,
            nameof(request.RunKind));
        ArgumentException.ThrowIfNullOrWhiteSpace(
            request.ExecutionFingerprintJson,
            nameof(request.ExecutionFingerprintJson));
        ArgumentException.ThrowIfNullOrWhiteSpace(
            request.LoopStepId,
            nameof(request.LoopStepId));
    }

    private static WorkflowResumePreflightException Blocked(
        string code,
        string message,
        Exception? inner = null)
        => new(code, message, inner);

    /// <summary>
    /// Local times are converted to UTC, but Unspecified values are relabelled as UTC without
    /// shifting. A 09:00 Unspecified value therefore stays 09:00.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
}
