using System.Threading;
using System.Threading.Tasks;
using Emds.Core.Domain;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// modelPath and engineKind are required. Registry, authoring tool and schema details are optional
/// and default to null.
/// </summary>
public interface IModelSnapshotService
{
    /// <summary>
    /// Reads a model file off disk and persists a snapshot of it.
    /// </summary>
    Task<ModelSnapshot> ImportFromFileAsync(
        string modelPath,
        string engineKind,
        string? registryId = null,
        string? registryVersion = null,
        string? authoringTool = null,
        string? authoringToolVersion = null,
        string? schemaVersion = null,
        CancellationToken ct = default);
}
