/*
 * Single-method interface that turns a ready workflow artifact at a store location into a
 * DataTable.
 */
using System.Data;
using System.Threading;
using Emds.Core.Domain;

namespace Emds.AddIn.Services
{
    public interface IWorkflowArtifactMaterializer
    {
        Task<DataTable> MaterializeReadyAsync(WorkflowArtifact artifact, WorkflowArtifactStoreLocation location,
            CancellationToken ct = default);
    }
}
