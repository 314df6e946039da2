/*
 * Interfaces for keeping workflow artifacts as tables. IWorkflowArtifactStore gives each artifact
 * a staging and a final object name. It writes and reads staging, reads final, checks both for
 * existence, promotes, deletes, lists staging objects, and creates and parses a JSON locator of
 * the final object. IWorkflowArtifactCommitService turns a commit request into a commit result.
 * IArcGisArtifactTableProvider works one level lower, on tables addressed by geodatabase path and
 * table name.
 */
using System.Threading;

namespace Emds.AddIn.Services
{
    public interface IWorkflowArtifactStore
    {
        string Provider { get; }

        /// <summary>
        /// Separate staging and final names let an artifact be written under one name and moved to
        /// the other by PromoteAsync.
        /// </summary>
        string GetStagingObjectName(Emds.Core.Domain.WorkflowArtifact artifact);
        string GetFinalObjectName(Emds.Core.Domain.WorkflowArtifact artifact);

        Task WriteStagingAsync(Emds.Core.Domain.WorkflowArtifact artifact, WorkflowArtifactStoreLocation location,
            DataTable table, CancellationToken ct = default);
        Task<DataTable> ReadStagingAsync(Emds.Core.Domain.WorkflowArtifact artifact, WorkflowArtifactStoreLocation location,
            CancellationToken ct = default);
        Task<DataTable> ReadFinalAsync(Emds.Core.Domain.WorkflowArtifact artifact, WorkflowArtifactStoreLocation location,
            CancellationToken ct = default);
        Task<bool> StagingExistsAsync(Emds.Core.Domain.WorkflowArtifact artifact, WorkflowArtifactStoreLocation location,
            CancellationToken ct = default);
        Task<bool> FinalExistsAsync(Emds.Core.Domain.WorkflowArtifact artifact, WorkflowArtifactStoreLocation location,
            CancellationToken ct = default);
        Task PromoteAsync(Emds.Core.Domain.WorkflowArtifact artifact, WorkflowArtifactStoreLocation location,
            CancellationToken ct = default);
        Task DeleteStagingAsync(Emds.Core.Domain.WorkflowArtifact artifact, WorkflowArtifactStoreLocation location,
            CancellationToken ct = default);
        /// <summary>
        /// Unlike DeleteStagingAsync, this takes a plain object name rather than an artifact.
        /// </summary>
        Task DeleteObjectAsync(string objectName, WorkflowArtifactStoreLocation location,
            CancellationToken ct = default);
        Task<IReadOnlyList<WorkflowArtifactStoreObject>> ListStagingAsync(WorkflowArtifactStoreLocation location,
            CancellationToken ct = default);

        /// <summary>
        /// The locator is produced as JSON text, and ParseAndValidateLocator reads it back against
        /// a location.
        /// </summary>
        string CreateFinalLocatorJson(Emds.Core.Domain.WorkflowArtifact artifact, WorkflowArtifactStoreLocation location);
        WorkflowArtifactStoreLocator ParseAndValidateLocator(string locatorJson, WorkflowArtifactStoreLocation location);
    }

    public interface IWorkflowArtifactCommitService
    {
        Task<WorkflowArtifactCommitResult> CommitAsync(WorkflowArtifactCommitRequest request,
            CancellationToken ct = default);
    }

    public interface IArcGisArtifactTableProvider
    {
        /// <summary>
        /// WriteAsync takes the physical table to write, while ReadAsync takes a physical schema
        /// table alongside the name.
        /// </summary>
        Task WriteAsync(string geodatabasePath, string tableName, DataTable physicalTable,
            CancellationToken ct = default);
        Task<DataTable> ReadAsync(string geodatabasePath, string tableName, DataTable physicalSchema,
            CancellationToken ct = default);
        Task<bool> ExistsAsync(string geodatabasePath, string tableName, CancellationToken ct = default);
        /// <summary>
        /// Renames within the single geodatabase given by path.
        /// </summary>
        Task RenameAsync(string geodatabasePath, string oldName, string newName, CancellationToken ct = default);
        Task DeleteAsync(string geodatabasePath, string tableName, CancellationToken ct = default);
        Task<IReadOnlyList<WorkflowArtifactStoreObject>> ListAsync(string geodatabasePath,
            CancellationToken ct = default);
    }
}
