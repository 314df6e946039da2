/*
 * Commits validated workflow table artifacts to a metadata repository and a physical object store,
 * reads them back, and repairs records that were left unfinished. WorkflowArtifactCommitService
 * moves one artifact through allocated, writing and validating to ready, writing a staging object,
 * promoting it to a final object and checking each copy against the source validation before
 * finalizing metadata and lineage. WorkflowArtifactMaterializer returns a ready artifact's table
 * only after its locator, object name, checksum and dimensions match the stored metadata.
 * WorkflowArtifactReconciler finishes or fails stale records, deletes stray staging objects and
 * marks ready records whose payload is gone or changed as missing.
 */
using System.Data;
using Emds.Core.Domain;
using Emds.Data.Repositories;

namespace Emds.AddIn.Services
{
    public sealed class WorkflowArtifactCommitService : IWorkflowArtifactCommitService
    {
        /// <summary>
        /// The repository holds each artifact's state row and lineage, the store holds the staging
        /// and final table objects, and the validator produces the counts and hashes that tie the
        /// two together.
        /// </summary>
        private readonly IWorkflowArtifactRepository _repository;
        private readonly IWorkflowArtifactStore _store;
        private readonly IWorkflowArtifactValidator _validator;

        public WorkflowArtifactCommitService(
            IWorkflowArtifactRepository repository,
            IWorkflowArtifactStore store,
            IWorkflowArtifactValidator validator)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        /// <summary>
        /// Each step is resumable: when allocation hands back a record that another call already
        /// advanced, the state checks below pick up from that record's state instead of starting
        /// over. State changes go through TryTransitionAsync; a false result causes a reload by
        /// idempotency key, so the next check sees whatever state the record now really has.
        /// </summary>
        public async Task<WorkflowArtifactCommitResult> CommitAsync(WorkflowArtifactCommitRequest request, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Artifact);
            ArgumentNullException.ThrowIfNull(request.Payload);

            WorkflowArtifact? artifact = null;
            bool promoted = false;
            try
            {
                // This validation of the caller's payload is the reference that the staged and
                // final copies must match later; its canonical schema and hash are stamped onto
                // the artifact before allocation.
                var sourceValidation = _validator.Validate(request.Artifact, request.Payload);
                request.Artifact.SchemaJson = sourceValidation.CanonicalSchemaJson;
                request.Artifact.SchemaSha256 = sourceValidation.SchemaSha256;
                request.Artifact.LocatorJson = _store.CreateFinalLocatorJson(request.Artifact, request.Location);
                // The allocation result may not be this object: a record with the same idempotency
                // key may come back in any later state.
                request.Artifact.State = "allocated";

                artifact = await _repository.AllocateAsync(request.Artifact, request.RequiredInputArtifactIds, ct).ConfigureAwait(false);
                // An already ready record is returned as it is, with true as the second result
                // value; the fresh path at the end passes false.
                if (string.Equals(artifact.State, "ready", StringComparison.Ordinal))
                    return new WorkflowArtifactCommitResult(artifact, true);

                if (string.Equals(artifact.State, "allocated", StringComparison.Ordinal))
                {
                    if (!await _repository.TryTransitionAsync(
                            artifact.Id,
                            "allocated",
                            "writing",
                            ct).ConfigureAwait(false))
                    {
                        // A lost transition means the record changed underneath this call, so the
                        // reloaded state decides which block below runs, if any.
                        artifact = await ReloadByIdempotencyKeyAsync(artifact.IdempotencyKey, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        artifact.State = "writing";
                    }
                }

                if (string.Equals(artifact.State, "writing", StringComparison.Ordinal))
                {
                    // The final object is checked only when no staging object exists; if staging
                    // is present, it is taken as the current copy.
                    var hasStaging = await _store.StagingExistsAsync(artifact, request.Location, ct).ConfigureAwait(false);
                    var hasFinal = hasStaging ? false : await _store.FinalExistsAsync(artifact, request.Location, ct).ConfigureAwait(false);
                    // The payload is written only when neither copy exists, so a retry after a
                    // partial run keeps the object that is already there instead of overwriting
                    // it.
                    if (!hasStaging && !hasFinal)
                    {
                        await _store.WriteStagingAsync(artifact, request.Location, request.Payload, ct).ConfigureAwait(false);
                    }

                    // Staging is checked again because the write above may have created it; when
                    // only a final object exists this check is skipped and the final copy is
                    // validated after promotion instead.
                    if (await _store.StagingExistsAsync(artifact, request.Location, ct).ConfigureAwait(false))
                    {
                        var staged = await _store.ReadStagingAsync(artifact, request.Location, ct).ConfigureAwait(false);
                        // The staged table is validated against the record as stored and must
                        // match the source on row count, column count, schema hash and content
                        // hash.
                        EnsureEquivalent(sourceValidation, _validator.Validate(artifact, staged));
                    }

                    if (!await _repository.TryTransitionAsync(
                            artifact.Id,
                            "writing",
                            "validating",
                            ct).ConfigureAwait(false))
                    {
                        artifact = await ReloadByIdempotencyKeyAsync(artifact.IdempotencyKey, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        artifact.State = "validating";
                    }
                }

                // Reaching here in any state other than validating, for example after a reload
                // that shows ready, failed or cancelled, stops the commit with a state conflict
                // error.
                if (!string.Equals(artifact.State, "validating", StringComparison.Ordinal))
                    throw Error("ARTIFACT_STATE_CONFLICT", $"Cannot continue artifact commit from state '{artifact.State}'.");

                // Promotion is skipped when the final object already exists, so a repeated call
                // does not promote twice.
                if (!await _store.FinalExistsAsync(artifact, request.Location, ct).ConfigureAwait(false))
                    await _store.PromoteAsync(artifact, request.Location, ct).ConfigureAwait(false);
                // From here on the final object exists, so the failure handlers below no longer
                // mark the record cancelled or failed.
                promoted = true;

                var final = await _store.ReadFinalAsync(artifact, request.Location, ct).ConfigureAwait(false);
                var finalValidation = _validator.Validate(artifact, final);
                EnsureEquivalent(sourceValidation, finalValidation);
                // Lineage is rebuilt around this artifact's id and run before it is stored with
                // the ready metadata.
                var lineage = NormalizeLineage(artifact, request.Bindings, request.Edges);
                var ready = await _repository.FinalizeReadyAsync(
                    artifact.Id,
                    new WorkflowArtifactFinalization(
                        _store.CreateFinalLocatorJson(artifact, request.Location),
                        finalValidation.RowCount,
                        finalValidation.ColumnCount,
                        ByteSize: null,
                        finalValidation.ContentSha256,
                        "sha256-emds-canonical-table-v1",
                        DateTime.UtcNow,
                        lineage.Bindings,
                        lineage.Edges,
                        request.ResultId,
                        request.MetadataJson,
                        request.CompatibilityOutputSummaryJson),
                    ct).ConfigureAwait(false);
                return new WorkflowArtifactCommitResult(ready, false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded only for a record that exists and was not yet promoted,
                // and the original exception is then rethrown.
                if (artifact is not null && !promoted)
                    await TryMarkCancelledAsync(artifact.Id).ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                // Persistence exceptions keep their own code; any other exception is wrapped under
                // ARTIFACT_PERSISTENCE_FAILED with the original as its inner exception.
                if (artifact is not null && !promoted)
                    await TryMarkFailedAsync(artifact.Id, ex).ConfigureAwait(false);
                var mapped = ex as WorkflowArtifactPersistenceException
                    ?? Error("ARTIFACT_PERSISTENCE_FAILED", ex.Message, ex);
                // When persistence is optional the failure comes back as a result whose message
                // has the form "CODE: message", and the request's artifact stands in if allocation
                // never returned a record.
                if (request.PersistenceRequired)
                    throw mapped;
                return new WorkflowArtifactCommitResult(artifact ?? request.Artifact, false, $"{mapped.Code}: {mapped.Message}");
            }
        }

        /// <summary>
        /// A missing record after a failed transition is treated as a state conflict, not as a null
        /// result.
        /// </summary>
        private async Task<WorkflowArtifact> ReloadByIdempotencyKeyAsync(string key, CancellationToken ct)
            => await _repository.GetByIdempotencyKeyAsync(key, ct).ConfigureAwait(false)
               ?? throw Error("ARTIFACT_STATE_CONFLICT", "Artifact disappeared during a compare-and-swap transition.");

        /// <summary>
        /// Uses CancellationToken.None so the failure mark is still attempted when the caller's
        /// token is the reason for stopping; any error from the mark is discarded so it cannot
        /// replace the original exception.
        /// </summary>
        private async Task TryMarkFailedAsync(Guid id, Exception ex)
        {
            try
            {
                await _repository.MarkFailedAsync(id, "ARTIFACT_PERSISTENCE_FAILED", ex.Message, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as TryMarkFailedAsync: the cancellation mark ignores the caller's token,
        /// and its own errors are discarded before the caller rethrows.
        /// </summary>
        private async Task TryMarkCancelledAsync(Guid id)
        {
            try
            {
                await _repository.MarkCancelledAsync(
                    id,
                    "ARTIFACT_CANCELLED",
                    "Artifact persistence was cancelled.",
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Hash strings are compared without regard to case, so the same digest written in upper or
        /// lower case counts as equal; counts must match exactly.
        /// </summary>
        private static void EnsureEquivalent(WorkflowArtifactTableValidation expected, WorkflowArtifactTableValidation actual)
        {
            if (expected.RowCount != actual.RowCount
                || expected.ColumnCount != actual.ColumnCount
                || !string.Equals(expected.SchemaSha256, actual.SchemaSha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(expected.ContentSha256, actual.ContentSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw Error("ARTIFACT_DURABILITY_VALIDATION_FAILED", "Staged or promoted artifact differs from the validated engine output.");
            }
        }

        /// <summary>
        /// Copies the caller's bindings and edges so they all belong to this artifact's run, giving
        /// an Id to each one that lacks it. Every output binding is pointed at this artifact and
        /// every edge ends at it, whatever ids the caller supplied. For example, one input binding
        /// and no output binding with producer step S yield that input plus a new required output
        /// binding for S.
        /// </summary>
        internal static (IReadOnlyList<WorkflowArtifactBinding> Bindings, IReadOnlyList<WorkflowArtifactEdge> Edges) NormalizeLineage(
            WorkflowArtifact artifact,
            IReadOnlyList<WorkflowArtifactBinding> bindings,
            IReadOnlyList<WorkflowArtifactEdge> edges)
        {
            var normalizedBindings = bindings.Select(binding => new WorkflowArtifactBinding
            {
                Id = binding.Id == Guid.Empty ? Guid.NewGuid() : binding.Id,
                RunId = artifact.RunId,
                StepRunId = binding.StepRunId,
                ArtifactId = WorkflowArtifactDirections.Normalize(binding.Direction) == "output"
                    ? artifact.Id
                    : binding.ArtifactId,
                Direction = WorkflowArtifactDirections.Normalize(binding.Direction),
                BindingName = binding.BindingName,
                Ordinal = binding.Ordinal,
                IsRequired = binding.IsRequired,
                CreatedAt = binding.CreatedAt
            }).ToList();
            // Without any output binding, the producer step run is the only way left to attach the
            // artifact to the step that made it, so a null or empty producer is rejected.
            if (!normalizedBindings.Any(binding => WorkflowArtifactDirections.Normalize(binding.Direction) == "output"))
            {
                var producer = artifact.ProducerStepRunId;
                if (producer is null || producer == Guid.Empty)
                    throw Error("ARTIFACT_LINEAGE_INVALID", "An output binding or producer step run is required.");
                normalizedBindings.Add(new WorkflowArtifactBinding
                {
                    RunId = artifact.RunId,
                    StepRunId = producer.Value,
                    ArtifactId = artifact.Id,
                    Direction = "output",
                    BindingName = artifact.BindingName,
                    IsRequired = true
                });
            }
            // Edge kinds are normalized and sources kept, but each target is overwritten with this
            // artifact's id.
            var normalizedEdges = edges.Select(edge => new WorkflowArtifactEdge
            {
                Id = edge.Id == Guid.Empty ? Guid.NewGuid() : edge.Id,
                RunId = artifact.RunId,
                FromArtifactId = edge.FromArtifactId,
                ToArtifactId = artifact.Id,
                EdgeKind = WorkflowArtifactEdgeKinds.Normalize(edge.EdgeKind),
                StepRunId = edge.StepRunId,
                InputBinding = edge.InputBinding,
                OutputBinding = edge.OutputBinding,
                CreatedAt = edge.CreatedAt
            }).ToArray();
            return (normalizedBindings, normalizedEdges);
        }

        private static WorkflowArtifactPersistenceException Error(string code, string message, Exception? inner = null)
            => new(code, message, inner);
    }

    public sealed class WorkflowArtifactMaterializer : IWorkflowArtifactMaterializer
    {
        private readonly IWorkflowArtifactStore _store;
        private readonly IWorkflowArtifactValidator _validator;

        public WorkflowArtifactMaterializer(IWorkflowArtifactStore store, IWorkflowArtifactValidator validator)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        /// <summary>
        /// Reads a ready artifact's final table and checks it against the durable metadata before
        /// returning it; each failed check throws a persistence exception with its own code.
        /// </summary>
        public async Task<DataTable> MaterializeReadyAsync(WorkflowArtifact artifact, WorkflowArtifactStoreLocation location, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(artifact);
            if (!string.Equals(WorkflowArtifactStates.Normalize(artifact.State), "ready", StringComparison.Ordinal))
                throw new WorkflowArtifactPersistenceException("ARTIFACT_NOT_READY", $"Artifact '{artifact.Id:D}' is not ready.");

            // The locator must parse for this location and name the exact final object derived
            // from the artifact, so a record cannot be pointed at some other table.
            var locator = _store.ParseAndValidateLocator(artifact.LocatorJson, location);
            var expectedName = _store.GetFinalObjectName(artifact);
            if (!string.Equals(locator.ObjectName, expectedName, StringComparison.Ordinal))
                throw new WorkflowArtifactPersistenceException("ARTIFACT_LOCATOR_MISMATCH", "Artifact locator does not match its immutable physical name.");
            if (!await _store.FinalExistsAsync(artifact, location, ct).ConfigureAwait(false))
                throw new WorkflowArtifactPersistenceException("ARTIFACT_PAYLOAD_MISSING", $"Artifact table '{expectedName}' is missing.");

            var table = await _store.ReadFinalAsync(artifact, location, ct).ConfigureAwait(false);
            var validation = _validator.Validate(artifact, table);
            // The stored checksum label must be the one the commit service writes, as well as the
            // hash matching.
            if (!string.Equals(validation.ContentSha256, artifact.ContentSha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(artifact.ChecksumAlgorithm, "sha256-emds-canonical-table-v1", StringComparison.Ordinal))
            {
                throw new WorkflowArtifactPersistenceException("ARTIFACT_CHECKSUM_MISMATCH", "Artifact payload checksum does not match durable metadata.");
            }
            if (artifact.RowCount != validation.RowCount || artifact.ColumnCount != validation.ColumnCount)
                throw new WorkflowArtifactPersistenceException("ARTIFACT_COUNT_MISMATCH", "Artifact payload dimensions do not match durable metadata.");
            return table;
        }
    }

    public sealed class WorkflowArtifactReconciler : IWorkflowArtifactReconciler
    {
        private readonly IWorkflowArtifactRepository _repository;
        private readonly IWorkflowArtifactStore _store;
        private readonly IWorkflowArtifactValidator _validator;

        public WorkflowArtifactReconciler(
            IWorkflowArtifactRepository repository,
            IWorkflowArtifactStore store,
            IWorkflowArtifactValidator validator)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        /// <summary>
        /// Each stale record is pushed forward from its current state as far as its objects allow:
        /// allocated or writing without any payload becomes failed, while payloads found are
        /// validated, promoted and finalized as ready. Counters rise only when the repository
        /// reports that its mark or transition took effect. Staging objects older than the cutoff
        /// that belong to none of these records are then deleted.
        /// </summary>
        public async Task<WorkflowArtifactReconciliationResult> ReconcileStaleAsync(
            WorkflowArtifactStoreLocation location,
            DateTime cutoffUtc,
            CancellationToken ct = default)
        {
            int ready = 0, failed = 0, orphaned = 0, deleted = 0;
            var diagnostics = new List<string>();
            // Only incomplete records older than the cutoff that pass IsSupportedRecord are
            // reconciled.
            var stale = (await _repository.FindIncompleteOlderThanAsync(cutoffUtc, ct).ConfigureAwait(false))
                .Where(IsSupportedRecord).ToArray();
            // The staging names of the stale records are collected first so the cleanup pass at
            // the end does not delete their objects.
            var expectedStaging = new HashSet<string>(stale.Select(_store.GetStagingObjectName), StringComparer.Ordinal);

            foreach (var artifact in stale)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var state = WorkflowArtifactStates.Normalize(artifact.State);
                    // Both existence flags are read once per record and are not read again after
                    // the transitions below, except through promotion.
                    var hasStaging = await _store.StagingExistsAsync(artifact, location, ct).ConfigureAwait(false);
                    var hasFinal = await _store.FinalExistsAsync(artifact, location, ct).ConfigureAwait(false);
                    // An allocated record with either object present moves to writing; if that
                    // transition fails, the state stays allocated and the record is skipped at the
                    // validating check.
                    if (state == "allocated")
                    {
                        if (!hasStaging && !hasFinal)
                        {
                            if (await _repository.MarkFailedAsync(artifact.Id,
                                    "ARTIFACT_STALE_ALLOCATION",
                                    "No Phase 7 payload was written before the reconciliation cutoff.",
                                    ct).ConfigureAwait(false))
                            {
                                failed++;
                            }
                            continue;
                        }
                        if (await _repository.TryTransitionAsync(artifact.Id,
                                "allocated",
                                "writing",
                                ct).ConfigureAwait(false))
                        {
                            state = "writing";
                            artifact.State = state;
                        }
                    }
                    if (state == "writing")
                    {
                        if (!hasStaging && !hasFinal)
                        {
                            if (await _repository.MarkFailedAsync(artifact.Id,
                                    "ARTIFACT_STALE_WRITE",
                                    "Phase 7 write has no staging or final payload.",
                                    ct).ConfigureAwait(false))
                            {
                                failed++;
                            }
                            continue;
                        }
                        if (hasStaging)
                            _validator.Validate(artifact, await _store.ReadStagingAsync(artifact, location, ct).ConfigureAwait(false));
                        if (await _repository.TryTransitionAsync(artifact.Id,
                                "writing",
                                "validating",
                                ct).ConfigureAwait(false))
                        {
                            state = "validating";
                            artifact.State = state;
                        }
                    }
                    // Records in any other state, including ones whose transition was lost above,
                    // are left for a later pass.
                    if (state != "validating")
                        continue;
                    if (!hasFinal)
                    {
                        // Final metadata is committed after local promotion. Therefore
                        // validating + final exists proves completion; validating +
                        // staging only can safely finish promotion. Missing both would
                        // finalize a ready metadata row with no payload.
                        if (!hasStaging)
                        {
                            if (await _repository.TryTransitionAsync(artifact.Id,
                                    "validating",
                                    "orphaned",
                                    ct).ConfigureAwait(false))
                            {
                                orphaned++;
                            }
                            continue;
                        }
                        // Promotion runs only with staging present and no final object, which the
                        // comment above shows is safe to finish.
                        await _store.PromoteAsync(artifact, location, ct).ConfigureAwait(false);
                    }
                    var final = await _store.ReadFinalAsync(artifact, location, ct).ConfigureAwait(false);
                    var validation = _validator.Validate(artifact, final);
                    // The final table must carry the schema recorded when the artifact was
                    // allocated; otherwise the record is not finalized.
                    if (!string.Equals(validation.SchemaSha256, artifact.SchemaSha256, StringComparison.OrdinalIgnoreCase))
                        throw new WorkflowArtifactPersistenceException("ARTIFACT_DURABILITY_VALIDATION_FAILED", "Promoted artifact schema differs from the recorded schema.");
                    // Lineage comes from the producer step's stored inputs, not from the original
                    // request, which is not available here.
                    var lineage = await RebuildLineageAsync(artifact, ct).ConfigureAwait(false);
                    await _repository.FinalizeReadyAsync(artifact.Id, new WorkflowArtifactFinalization(
                        _store.CreateFinalLocatorJson(artifact, location), validation.RowCount,
                        validation.ColumnCount, null, validation.ContentSha256,
                        "sha256-emds-canonical-table-v1", DateTime.UtcNow,
                        lineage.Bindings, lineage.Edges, artifact.ResultId,
                        artifact.MetadataJson, null), ct).ConfigureAwait(false);
                    ready++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Each failure message is kept with its artifact id, so one bad record does
                    // not stop the loop.
                    diagnostics.Add($"{artifact.Id:D}: {ex.Message}");
                    // Records that reached validating are moved to orphaned; all others are marked
                    // failed. Each counter rises only if the repository reports the change.
                    if (string.Equals(WorkflowArtifactStates.Normalize(artifact.State), "validating", StringComparison.Ordinal)
                        && await _repository.TryTransitionAsync(artifact.Id,
                            "validating",
                            "orphaned",
                            ct).ConfigureAwait(false))
                    {
                        orphaned++;
                    }
                    else if (await _repository.MarkFailedAsync(artifact.Id,
                        "ARTIFACT_RECONCILIATION_FAILED",
                        ex.Message,
                        ct).ConfigureAwait(false))
                    {
                        failed++;
                    }
                }
            }

            var objects = await _store.ListStagingAsync(location, ct).ConfigureAwait(false);
            foreach (var obj in objects)
            {
                // Objects without a creation time are never deleted, and neither are those created
                // at or after the cutoff.
                if (!expectedStaging.Contains(obj.Name)
                    && obj.CreatedAtUtc is { } createdAt
                    && createdAt < cutoffUtc)
                {
                    await _store.DeleteObjectAsync(obj.Name, location, ct).ConfigureAwait(false);
                    deleted++;
                }
            }
            // The fourth count is always zero here; VerifyReadyAsync fills that slot with its
            // missing count.
            return new WorkflowArtifactReconciliationResult(ready, failed, orphaned, 0, deleted, diagnostics);
        }

        /// <summary>
        /// Checks only "ready" records that pass IsSupportedRecord; any other entries in the list are
        /// ignored.
        /// </summary>
        public async Task<WorkflowArtifactReconciliationResult> VerifyReadyAsync(
            WorkflowArtifactStoreLocation location,
            IReadOnlyCollection<WorkflowArtifact> artifacts,
            CancellationToken ct = default)
        {
            int missing = 0;
            var diagnostics = new List<string>();
            var ready = artifacts.Where(artifact => IsSupportedRecord(artifact) &&
                string.Equals(WorkflowArtifactStates.Normalize(artifact.State), "ready", StringComparison.Ordinal));
            foreach (var artifact in ready)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // A locator that fails to parse, a wrong object name and a missing final
                    // object all end in the catch below.
                    var locator = _store.ParseAndValidateLocator(artifact.LocatorJson, location);
                    if (!string.Equals(locator.ObjectName, _store.GetFinalObjectName(artifact), StringComparison.Ordinal)
                        || !await _store.FinalExistsAsync(artifact, location, ct).ConfigureAwait(false))
                    {
                        throw new WorkflowArtifactPersistenceException("ARTIFACT_PAYLOAD_MISSING", "Ready artifact payload is missing.");
                    }
                    var validation = _validator.Validate(artifact, await _store.ReadFinalAsync(artifact, location, ct).ConfigureAwait(false));
                    // Unlike the materializer, this check leaves out the checksum label and
                    // compares only the hash and the two counts.
                    if (!string.Equals(validation.ContentSha256, artifact.ContentSha256, StringComparison.OrdinalIgnoreCase)
                        || validation.RowCount != artifact.RowCount
                        || validation.ColumnCount != artifact.ColumnCount)
                    {
                        throw new WorkflowArtifactPersistenceException("ARTIFACT_TAMPERED", "Ready artifact payload no longer matches its metadata.");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    diagnostics.Add($"{artifact.Id:D}: {ex.Message}");
                    // Every failure, whatever its cause, tries to move the record from ready to
                    // missing, and only a successful transition is counted.
                    if (await _repository.TryTransitionAsync(artifact.Id,
                        "ready",
                        "missing",
                        ct).ConfigureAwait(false))
                    {
                        missing++;
                    }
                }
            }
            return new WorkflowArtifactReconciliationResult(0, 0, 0, missing, 0, diagnostics);
        }

        /// <summary>
        /// Rebuilds lineage from the producer step's recorded inputs: one input binding and one
        /// derived edge per input, plus one output binding for this artifact. For example, inputs A
        /// and B give three bindings and two edges, A to the artifact and B to the artifact. Unlike
        /// NormalizeLineage, no binding or edge Ids are assigned here.
        /// </summary>
        private async Task<(IReadOnlyList<WorkflowArtifactBinding> Bindings, IReadOnlyList<WorkflowArtifactEdge> Edges)> RebuildLineageAsync(
            WorkflowArtifact artifact,
            CancellationToken ct)
        {
            var step = artifact.ProducerStepRunId ?? Guid.Empty;
            if (step == Guid.Empty)
                throw new WorkflowArtifactPersistenceException(
                    "ARTIFACT_LINEAGE_INVALID",
                    "Cannot reconcile an artifact without producer_step_run_id.");
            var inputs = await _repository.GetInputsForStepAsync(step, ct).ConfigureAwait(false);
            var bindings = inputs.Select(binding => new WorkflowArtifactBinding
            {
                RunId = artifact.RunId,
                StepRunId = step,
                ArtifactId = binding.ArtifactId,
                Direction = "input",
                BindingName = binding.BindingName,
                Ordinal = binding.Ordinal,
                IsRequired = binding.IsRequired
            }).ToList();
            bindings.Add(new WorkflowArtifactBinding
            {
                RunId = artifact.RunId,
                StepRunId = step,
                ArtifactId = artifact.Id,
                Direction = "output",
                BindingName = artifact.BindingName,
                IsRequired = true
            });
            var edges = inputs.Select(binding => new WorkflowArtifactEdge
            {
                RunId = artifact.RunId,
                FromArtifactId = binding.ArtifactId,
                ToArtifactId = artifact.Id,
                EdgeKind = "derived",
                StepRunId = step,
                InputBinding = binding.BindingName,
                OutputBinding = artifact.BindingName
            }).ToArray();
            return (bindings, edges);
        }

        /// <summary>
        /// Records are handled only with contract version 1, a supported kind, the table media type
        /// and a non-blank idempotency key; all others are left untouched by both reconciliation
        /// passes.
        /// </summary>
        private static bool IsSupportedRecord(WorkflowArtifact artifact)
            => artifact.ContractVersion == 1
               && WorkflowArtifactKinds.IsSupported(artifact.ArtifactKind)
               && string.Equals(artifact.MediaType, "application/vnd.emds.table", StringComparison.Ordinal)
               && !string.IsNullOrWhiteSpace(artifact.IdempotencyKey);
    }
}
