/*
 * Records table workflow artifacts in a SQLite database through EF Core and moves each one through
 * a state lifecycle. AllocateAsync inserts a row in the allocated state, or returns the row that
 * already holds the same idempotency key. TryTransitionAsync and the mark methods move the state
 * with conditional bulk updates. FinalizeReadyAsync is the path that publishes an artifact as
 * ready, writing its storage details, step bindings and inbound lineage edges in one transaction.
 * Every public operation first calls EnsureAvailable, which runs the shared schema migration and
 * caches its result on the context. Later calls then reuse that result.
 */
using Emds.Core.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Emds.Data.Repositories;

/// <summary>
/// Owns typed artifact metadata allocation, promotion, query and lineage reads.
/// Artifact availability is determined by the database-local shared artifact
/// schema marker.
/// </summary>
public sealed class WorkflowArtifactRepository : IWorkflowArtifactRepository
{
    /// <summary>
    /// Shared by every call. EnsureAvailable caches the migration result on it, and it must not
    /// keep tracked artifacts, because state changes bypass its change tracker.
    /// </summary>
    private readonly EmdsDbContext _ctx;

    public WorkflowArtifactRepository(EmdsDbContext ctx)
    {
        _ctx = ctx;
    }

    /// <summary>
    /// Validates the artifact and forces its lifecycle fields. Under a transaction it then either
    /// returns the existing row for the idempotency key or checks the required inputs and inserts
    /// the new row. On a duplicate key the caller's object is never inserted, and the input checks
    /// are skipped.
    /// </summary>
    public async Task<WorkflowArtifact> AllocateAsync(
        WorkflowArtifact artifact,
        IReadOnlyCollection<Guid>? requiredInputArtifactIds = null,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        // Runs before any database work, so a malformed artifact never opens a transaction.
        ValidateAllocation(artifact);

        artifact.State = WorkflowArtifactStates.Allocated;
        // ValidateAllocation has already required ContractVersion to be 1, so this only pins the
        // value. SchemaVersion, by contrast, is forced to 1 whatever the caller passed.
        artifact.ContractVersion = 1;
        artifact.SchemaVersion = 1;
        artifact.StorageScheme = WorkflowArtifactStorageSchemes.Normalize(artifact.StorageScheme);
        artifact.CreatedAt = NormalizeUtc(artifact.CreatedAt);

        // The idempotency lookup and the insert share this transaction, so the lookup and the
        // write are made as one unit.
        await using var transaction = await _ctx.Database.BeginTransactionAsync(ct);

        // The key is matched exactly as given, with no trimming, unlike GetByIdempotencyKeyAsync.
        var existing = await _ctx.WorkflowArtifacts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.IdempotencyKey == artifact.IdempotencyKey, ct);

        // The stored row is returned in whatever state it now holds, which may no longer be
        // allocated.
        if (existing != null)
        {
            await transaction.CommitAsync(ct);
            return existing;
        }

        // A null or empty collection skips all input checks.
        if (requiredInputArtifactIds is { Count: > 0 })
        {
            // Duplicates are removed first so the row-count comparison stays exact. For example,
            // [A, A, B] becomes [A, B], and two rows are expected.
            var distinctIds = requiredInputArtifactIds.Distinct().ToArray();
            var referencedArtifacts = await _ctx.WorkflowArtifacts
                .AsNoTracking()
                .Where(a => distinctIds.Contains(a.Id))
                .Select(a => new
                {
                    a.Id,
                    a.WorkspaceId,
                    a.State,
                })
                .ToListAsync(ct);

            // Any requested id without a row is listed in the message in the "D" format.
            if (referencedArtifacts.Count != distinctIds.Length)
            {
                var stale = distinctIds.Except(referencedArtifacts.Select(a => a.Id)).ToArray();
                throw new InvalidOperationException("Input artifact is stale; it no longer exists (" +
                                                    string.Join(",", stale.Select(id => id.ToString("D"))) + ").");
            }

            // Checks run in order: existence, then consumable state, then workspace. Only the
            // first failing check is reported, and for state only the first offending artifact is
            // named.
            if (referencedArtifacts.FirstOrDefault(a => !WorkflowArtifactStates.IsConsumable(a.State)) is { } inactive)
            {
                throw new InvalidOperationException("Input artifact is stale; it is '" + inactive.State + "' (" +
                                                    inactive.Id.ToString("D") + ").");
            }

            var workspaceMismatches = referencedArtifacts
                .Where(a => a.WorkspaceId != artifact.WorkspaceId)
                .Select(a => a.Id)
                .ToArray();
            if (workspaceMismatches.Length > 0)
            {
                throw new InvalidOperationException("Input artifact belongs to a different workspace (" +
                                                    string.Join(",", workspaceMismatches.Select(id => id.ToString("D"))) + ").");
            }
        }

        // SaveChanges inserts the row, and the commit then makes it visible to others.
        _ctx.WorkflowArtifacts.Add(artifact);
        await _ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        // State moves by bulk updates from here on; a tracked copy would write its stale state back
        // with the next SaveChanges of this context (FinalizeReadyAsync's lineage insert).
        _ctx.Entry(artifact).State = EntityState.Detached;
        return artifact;
    }

    /// <summary>
    /// Performs a compare-and-set on the state column. It returns false when the row is missing or
    /// its state is no longer the expected one. For example, if two workers both try allocated to
    /// writing, only one sees a single affected row.
    /// </summary>
    public async Task<bool> TryTransitionAsync(
        Guid artifactId,
        string expectedState,
        string nextState,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        // Both states are normalized before comparison, because IsAllowedTransition matches them
        // against constant values.
        expectedState = WorkflowArtifactStates.Normalize(expectedState);
        nextState = WorkflowArtifactStates.Normalize(nextState);

        if (!IsAllowedTransition(expectedState, nextState))
            throw new ArgumentException($"Artifact transition '{expectedState}' -> '{nextState}' is not allowed.");

        // Ready publication must go through FinalizeReadyAsync so no consumer
        // can observe a ready row without its locator/schema/checksum.
        if (nextState == WorkflowArtifactStates.Ready)
            throw new ArgumentException("Use FinalizeReadyAsync to make an artifact ready.");

        var rowsAffected = await _ctx.WorkflowArtifacts
            .Where(a => a.Id == artifactId && a.State == expectedState)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(a => a.State, nextState), ct);

        // True only when exactly one row matched both the id and the expected state.
        return rowsAffected == 1;
    }

    /// <summary>
    /// Publishes a validating artifact as ready, inside one transaction. The steps are: in-memory
    /// checks, then a reference check, then a guarded update of the row, then inserts of bindings
    /// and edges, then an optional step-run summary update, then a commit. The committed row is
    /// returned.
    /// </summary>
    public async Task<WorkflowArtifact> FinalizeReadyAsync(
        Guid artifactId,
        WorkflowArtifactFinalization finalization,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        ValidateFinalization(finalization);

        // If any later step throws, the transaction is disposed without a commit, so the state
        // update and the inserts are not kept.
        await using var transaction = await _ctx.Database.BeginTransactionAsync(ct);

        var artifact = await _ctx.WorkflowArtifacts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == artifactId, ct)
            ?? throw new KeyNotFoundException($"Artifact '{artifactId:D}' was not found.");

        // A repeat call on an already ready artifact returns the stored row unchanged. The new
        // finalization data is ignored.
        if (artifact.State == WorkflowArtifactStates.Ready)
        {
            await transaction.CommitAsync(ct);
            return artifact;
        }
        if (artifact.State != WorkflowArtifactStates.Validating)
            throw new InvalidOperationException($"Artifact '{artifactId:D}' is '{artifact.State}', not 'validating'.");

        // Record checks run before the reference check, so malformed bindings or edges fail
        // without a query.
        ValidateFinalizationRecords(artifact, finalization);
        await VerifyReferencesAsync(artifact, finalization, ct);

        var readyAt = NormalizeUtc(finalization.ReadyAt);

        // Guarded on the validating state. If another caller moves the row in the meantime, zero
        // rows match and the exception below rolls everything back. Error fields are cleared
        // because the artifact is now ready.
        var rowsAffected = await _ctx.WorkflowArtifacts
            .Where(a => a.Id == artifactId && a.State == WorkflowArtifactStates.Validating)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(a => a.State, WorkflowArtifactStates.Ready)
                .SetProperty(a => a.LocatorJson, finalization.LocatorJson)
                .SetProperty(a => a.RowCount, finalization.RowCount)
                .SetProperty(a => a.ColumnCount, finalization.ColumnCount)
                .SetProperty(a => a.ByteSize, finalization.ByteSize)
                .SetProperty(a => a.ContentSha256, finalization.ContentSha256)
                .SetProperty(a => a.ChecksumAlgorithm, finalization.ChecksumAlgorithm)
                .SetProperty(a => a.ReadyAt, readyAt)
                .SetProperty(a => a.ResultId, finalization.ResultId)
                .SetProperty(a => a.MetadataJson, finalization.MetadataJson)
                .SetProperty(a => a.ErrorCode, (string?)null)
                .SetProperty(a => a.ErrorMessage, (string?)null),
                ct);

        if (rowsAffected != 1)
            throw new InvalidOperationException($"Artifact '{artifactId:D}' changed state while it was being finalized.");

        // Fills in ids that were left empty, normalizes kinds and times to UTC, and only then
        // attaches the records for insertion.
        foreach (var binding in finalization.Bindings)
        {
            binding.Id = binding.Id == Guid.Empty ? Guid.NewGuid() : binding.Id;
            binding.Direction = WorkflowArtifactDirections.Normalize(binding.Direction);
            binding.CreatedAt = NormalizeUtc(binding.CreatedAt);
        }
        foreach (var edge in finalization.Edges)
        {
            edge.Id = edge.Id == Guid.Empty ? Guid.NewGuid() : edge.Id;
            edge.EdgeKind = WorkflowArtifactEdgeKinds.Normalize(edge.EdgeKind);
            edge.CreatedAt = NormalizeUtc(edge.CreatedAt);
        }

        // These are only tracked here; they are inserted by the SaveChanges call below, inside the
        // same transaction.
        _ctx.WorkflowArtifactBindings.AddRange(finalization.Bindings);
        _ctx.WorkflowArtifactEdges.AddRange(finalization.Edges);

        // Runs only when a summary was supplied and the artifact has a producer step run.
        // Otherwise the step run is left untouched.
        if (finalization.CompatibilityOutputSummaryJson != null && artifact.ProducerStepRunId is { } stepRunId)
        {
            await _ctx.WorkflowStepRuns
                .Where(s => s.Id == stepRunId)
                .ExecuteUpdateAsync(s => s.SetProperty(
                        x => x.OutputSummaryJson,
                        finalization.CompatibilityOutputSummaryJson),
                    ct);
        }

        await _ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // Re-read after the commit so the caller sees the values the bulk update wrote, which the
        // earlier no-tracking copy lacks.
        return await _ctx.WorkflowArtifacts
            .AsNoTracking()
            .FirstAsync(a => a.Id == artifactId, ct);
    }

    public Task<bool> MarkFailedAsync(Guid artifactId, string? errorCode, string? errorMessage, CancellationToken ct = default)
        => MarkTerminalAsync(artifactId, WorkflowArtifactStates.Failed, errorCode, errorMessage, ct);

    public Task<bool> MarkCancelledAsync(Guid artifactId, string? errorCode, string? errorMessage, CancellationToken ct = default)
        => MarkTerminalAsync(artifactId, WorkflowArtifactStates.Cancelled, errorCode, errorMessage, ct);

    /// <summary>
    /// Returns null unless the artifact is ready and is a table. When a workspace id is given, the
    /// artifact must also belong to that workspace.
    /// </summary>
    public Task<WorkflowArtifact?> GetReadyAsync(
        Guid artifactId,
        Guid? owningWorkspaceId = null,
        CancellationToken ct = default)
    {
        EnsureAvailable();
        return _ctx.WorkflowArtifacts
            .AsNoTracking()
            .Where(a =>
                a.Id == artifactId
                && a.State == WorkflowArtifactStates.Ready
                && a.ArtifactKind == WorkflowArtifactKinds.Table
                && (!owningWorkspaceId.HasValue || a.WorkspaceId == owningWorkspaceId.Value))
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// The key is trimmed before the lookup, so a key padded with spaces still matches a stored key
    /// that has none.
    /// </summary>
    public Task<WorkflowArtifact?> GetByIdempotencyKeyAsync(string idempotencyKey, CancellationToken ct = default)
    {
        EnsureAvailable();
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        return _ctx.WorkflowArtifacts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.IdempotencyKey == idempotencyKey.Trim(), ct);
    }

    /// <summary>
    /// Ordered by binding name, then by creation time, so repeated attempts for the same binding
    /// appear oldest first.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowArtifact>> ListByRunAndIterationAsync(Guid runId, int iterationIndex, CancellationToken ct = default)
    {
        EnsureAvailable();
        return await _ctx.WorkflowArtifacts
            .AsNoTracking()
            .Where(a => a.RunId == runId && a.IterationIndex == iterationIndex)
            .OrderBy(a => a.BindingName)
            .ThenBy(a => a.CreatedAt)
            .ToListAsync(ct);
    }

    public Task<IReadOnlyList<WorkflowArtifactBinding>> GetInputsForStepAsync(Guid stepRunId, CancellationToken ct = default)
        => GetBindingsAsync(stepRunId, WorkflowArtifactDirections.Input, ct);

    public Task<IReadOnlyList<WorkflowArtifactBinding>> GetOutputsForStepAsync(Guid stepRunId, CancellationToken ct = default)
        => GetBindingsAsync(stepRunId, WorkflowArtifactDirections.Output, ct);

    /// <summary>
    /// Upstream means artifacts on the "from" side of edges that end at this artifact.
    /// </summary>
    public Task<IReadOnlyList<WorkflowArtifact>> GetUpstreamAsync(Guid artifactId, CancellationToken ct = default)
        => GetConnectedAsync(artifactId, upstream: true, ct);

    public Task<IReadOnlyList<WorkflowArtifact>> GetDownstreamAsync(Guid artifactId, CancellationToken ct = default)
        => GetConnectedAsync(artifactId, upstream: false, ct);

    /// <summary>
    /// Lists artifacts still in allocated, writing or validating that were created before the
    /// cutoff, oldest first. The cutoff is normalized the same way as the stored CreatedAt values.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowArtifact>> FindIncompleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default)
    {
        EnsureAvailable();
        cutoffUtc = NormalizeUtc(cutoffUtc);
        return await _ctx.WorkflowArtifacts
            .AsNoTracking()
            .Where(a => (a.State == WorkflowArtifactStates.Allocated
                         || a.State == WorkflowArtifactStates.Writing
                         || a.State == WorkflowArtifactStates.Validating)
                        && a.CreatedAt < cutoffUtc)
            .OrderBy(a => a.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Only in-flight states can become terminal. A row that is already ready, failed or cancelled
    /// is left as it is, and the method returns false.
    /// </summary>
    private async Task<bool> MarkTerminalAsync(
        Guid artifactId,
        string terminalState,
        string? errorCode,
        string? errorMessage,
        CancellationToken ct)
    {
        EnsureAvailable();
        var rowsAffected = await _ctx.WorkflowArtifacts
            .Where(a => a.Id == artifactId
                        && (a.State == WorkflowArtifactStates.Allocated
                            || a.State == WorkflowArtifactStates.Writing
                            || a.State == WorkflowArtifactStates.Validating))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(a => a.State, terminalState)
                .SetProperty(a => a.ErrorCode, errorCode)
                .SetProperty(a => a.ErrorMessage, errorMessage), ct);
        return rowsAffected == 1;
    }

    /// <summary>
    /// Bindings are ordered by ordinal, then by name, giving a stable port order for a step.
    /// </summary>
    private async Task<IReadOnlyList<WorkflowArtifactBinding>> GetBindingsAsync(
        Guid stepRunId,
        string direction,
        CancellationToken ct)
    {
        EnsureAvailable();
        return await _ctx.WorkflowArtifactBindings
            .AsNoTracking()
            .Where(b => b.StepRunId == stepRunId && b.Direction == direction)
            .OrderBy(b => b.Ordinal)
            .ThenBy(b => b.BindingName)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Uses two queries: first the distinct neighbor ids from the edges, then those artifacts in
    /// any state. An edge whose artifact row is gone simply contributes nothing.
    /// </summary>
    private async Task<IReadOnlyList<WorkflowArtifact>> GetConnectedAsync(
        Guid artifactId,
        bool upstream,
        CancellationToken ct)
    {
        EnsureAvailable();
        var ids = upstream
            ? await _ctx.WorkflowArtifactEdges.AsNoTracking()
                .Where(e => e.ToArtifactId == artifactId)
                .Select(e => e.FromArtifactId)
                .Distinct()
                .ToListAsync(ct)
            : await _ctx.WorkflowArtifactEdges.AsNoTracking()
                .Where(e => e.FromArtifactId == artifactId)
                .Select(e => e.ToArtifactId)
                .Distinct()
                .ToListAsync(ct);

        return await _ctx.WorkflowArtifacts
            .AsNoTracking()
            .Where(a => ids.Contains(a.Id))
            .OrderBy(a => a.IterationIndex)
            .ThenBy(a => a.BindingName)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Collects every artifact id named by bindings and edges, except the artifact itself. Each
    /// must exist and share its workspace. For example, a binding to A and an edge B to self give
    /// [A, B], and two rows are expected. The state of the referenced artifacts is not checked
    /// here.
    /// </summary>
    private async Task VerifyReferencesAsync(
        WorkflowArtifact artifact,
        WorkflowArtifactFinalization finalization,
        CancellationToken ct)
    {
        var referencedIds = finalization.Bindings.Select(b => b.ArtifactId)
            .Concat(finalization.Edges.SelectMany(e => new[] { e.FromArtifactId, e.ToArtifactId }))
            .Where(id => id != artifact.Id)
            .Distinct()
            .ToArray();

        if (referencedIds.Length > 0)
        {
            var referenced = await _ctx.WorkflowArtifacts.AsNoTracking()
                .Where(a => referencedIds.Contains(a.Id))
                .ToListAsync(ct);
            if (referenced.Count != referencedIds.Length)
                throw new InvalidOperationException("Artifact finalization graph contains an unknown artifact.");
            if (referenced.Any(a => a.WorkspaceId != artifact.WorkspaceId))
                throw new InvalidOperationException("Artifact graph references must stay inside one workspace.");
        }
    }

    /// <summary>
    /// Every failure throws an argument exception before any state is changed.
    /// </summary>
    private static void ValidateAllocation(WorkflowArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        if (artifact.WorkspaceId == Guid.Empty) throw new ArgumentException("WorkspaceId is required.");
        if (artifact.RunId == Guid.Empty) throw new ArgumentException("RunId is required.");
        if (artifact.IterationIndex < 0) throw new ArgumentOutOfRangeException(nameof(artifact.IterationIndex));
        if (artifact.AttemptNumber < 1) throw new ArgumentOutOfRangeException(nameof(artifact.AttemptNumber));
        if (!WorkflowArtifactKinds.IsSupported(artifact.ArtifactKind))
            throw new ArgumentException("Only table artifacts are supported in contract v1.");
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.Role);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.BindingName);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.LogicalName);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.SchemaJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.SchemaSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.LocatorJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.IdempotencyKey);
        if (artifact.ContractVersion != 1)
            throw new ArgumentException($"Unsupported artifact contract version {artifact.ContractVersion}.");
    }

    /// <summary>
    /// Checks only the finalization's own values; records and references are checked later, once
    /// the artifact row is loaded.
    /// </summary>
    private static void ValidateFinalization(WorkflowArtifactFinalization finalization)
    {
        ArgumentNullException.ThrowIfNull(finalization);
        ArgumentException.ThrowIfNullOrWhiteSpace(finalization.LocatorJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(finalization.ContentSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(finalization.ChecksumAlgorithm);
        if (finalization.RowCount < 0) throw new ArgumentOutOfRangeException(nameof(finalization.RowCount));
        if (finalization.ColumnCount < 0) throw new ArgumentOutOfRangeException(nameof(finalization.ColumnCount));
        // ByteSize is nullable. The pattern is false for null, so only a negative value is
        // rejected.
        if (finalization.ByteSize is < 0) throw new ArgumentOutOfRangeException(nameof(finalization.ByteSize));
    }

    /// <summary>
    /// Checks that every binding and edge belongs to the artifact's run and names a step run.
    /// Output bindings must point at this artifact, and every edge must end at it, so finalization
    /// writes only inbound lineage.
    /// </summary>
    private static void ValidateFinalizationRecords(
        WorkflowArtifact artifact,
        WorkflowArtifactFinalization finalization)
    {
        foreach (var binding in finalization.Bindings)
        {
            if (binding.RunId != artifact.RunId)
                throw new InvalidOperationException("Binding run_id does not match the artifact run.");
            if (binding.StepRunId == Guid.Empty)
                throw new InvalidOperationException("Binding step_run_id is required.");
            if (!WorkflowArtifactDirections.IsKnown(binding.Direction))
                throw new InvalidOperationException("Binding direction is unsupported.");
            if (string.IsNullOrWhiteSpace(binding.BindingName))
                throw new InvalidOperationException("Binding name is required.");
            if (binding.Ordinal < 0)
                throw new InvalidOperationException("Binding ordinal cannot be negative.");
            if (WorkflowArtifactDirections.Normalize(binding.Direction) == WorkflowArtifactDirections.Output
                && binding.ArtifactId != artifact.Id)
                throw new InvalidOperationException("An output binding must reference the artifact being finalized.");
        }

        foreach (var edge in finalization.Edges)
        {
            if (edge.RunId != artifact.RunId)
                throw new InvalidOperationException("Edge run_id does not match the artifact run.");
            if (edge.StepRunId == Guid.Empty)
                throw new InvalidOperationException("Edge step_run_id is required.");
            if (!WorkflowArtifactEdgeKinds.IsKnown(edge.EdgeKind))
                throw new InvalidOperationException("Edge kind is unsupported.");
            if (edge.ToArtifactId != artifact.Id)
                throw new InvalidOperationException("Finalization edges must terminate at the artifact being finalized.");
            if (string.IsNullOrWhiteSpace(edge.InputBinding) || string.IsNullOrWhiteSpace(edge.OutputBinding))
                throw new InvalidOperationException("Edge input and output bindings are required.");
        }

        // Two bindings count as duplicates when they match on step run, normalized direction, name
        // and ordinal. The first such group causes a rejection.
        var duplicates = finalization.Bindings
            .GroupBy(b => (b.StepRunId, Direction: WorkflowArtifactDirections.Normalize(b.Direction), b.BindingName, b.Ordinal))
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicates != null)
            throw new InvalidOperationException("Duplicate artifact binding port in finalization.");
    }

    /// <summary>
    /// Every public operation relies on this check. The migration runs only while no result is
    /// cached on the context. An unavailable result is cached too, so later calls on the same
    /// context fail without rerunning it.
    /// </summary>
    private void EnsureAvailable()
    {
        var migration = _ctx.ArtifactSchemaMigrationResult;
        if (migration is null)
        {
            // The migration runner needs a raw SqliteConnection, so any other provider fails here.
            if (_ctx.Database.GetDbConnection() is not SqliteConnection connection)
                throw new InvalidOperationException("Typed artifact metadata requires SQLite.");

            migration = SharedSchemaMigrationRunner.Run(connection, addinId: "emds_arcgis_pro", addinVersion: "2026.11.0");
            _ctx.ArtifactSchemaMigrationResult = migration;
        }

        // The code and message come from the migration result, so callers can tell why artifact
        // metadata is unavailable.
        if (!migration.IsAvailable)
            throw new InvalidOperationException(
                "Typed artifact metadata is unavailable (" + migration.Code + "): " + migration.Message);
    }

    /// <summary>
    /// Ready is never a target here, which leaves FinalizeReadyAsync as the route to it. Ready may
    /// only become missing or deleted. Failed, cancelled and any unknown state have no outgoing
    /// transitions.
    /// </summary>
    private static bool IsAllowedTransition(string expected, string next) => expected switch
    {
        WorkflowArtifactStates.Allocated => next is WorkflowArtifactStates.Writing
            or WorkflowArtifactStates.Failed or WorkflowArtifactStates.Cancelled,
        WorkflowArtifactStates.Writing => next is WorkflowArtifactStates.Validating
            or WorkflowArtifactStates.Failed or WorkflowArtifactStates.Cancelled,
        WorkflowArtifactStates.Validating => next is WorkflowArtifactStates.Failed
            or WorkflowArtifactStates.Cancelled or WorkflowArtifactStates.Orphaned,
        WorkflowArtifactStates.Ready => next is WorkflowArtifactStates.Missing or WorkflowArtifactStates.Deleted,
        _ => false,
    };

    /// <summary>
    /// Local times are converted using the machine's offset. Unspecified times are relabelled as
    /// UTC without any shift, so an unspecified 10:00 is stored as 10:00 UTC.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
