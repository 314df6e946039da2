using System;
using System.Threading;
using System.Threading.Tasks;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Resolves a <see cref="Guid"/> ModelSnapshot key to a local file that an engine driver can
/// open. See <see cref="ModelSnapshotTempFile"/> for cleanup semantics.
/// </summary>
public interface IModelSnapshotMaterializer
{
    /// <summary>
    /// The caller holds the returned file while the engine driver reads it.
    /// </summary>
    Task<ModelSnapshotTempFile> MaterializeAsync(Guid modelSnapshotId, CancellationToken ct = default);
}
