/*
 * Interface with two passes over an artifact store location. One reconciles stale entries given a
 * UTC cutoff; the other verifies a collection of artifacts that are passed in. Both return a
 * reconciliation result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;

namespace Emds.AddIn.Services
{
    public interface IWorkflowArtifactReconciler
    {
        Task<WorkflowArtifactReconciliationResult> ReconcileStaleAsync(
            WorkflowArtifactStoreLocation location, DateTime cutoffUtc, CancellationToken ct = default);

        Task<WorkflowArtifactReconciliationResult> VerifyReadyAsync(
            WorkflowArtifactStoreLocation location, IReadOnlyCollection<Emds.Core.Domain.WorkflowArtifact> artifacts,
            CancellationToken ct = default);
    }
}
