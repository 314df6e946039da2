using System.Threading;
using System.Threading.Tasks;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Per-engine parser that turns a model file into the JSON summary stored in
/// <c>ModelSnapshot.SummaryJson</c>. The caller passes a precomputed sha that matches
/// the bytes at <paramref name="modelPath"/>.
/// </summary>
public interface IModelSummaryBuilder
{
    /// <summary>
    /// Ask CanBuild first so that each model kind reaches its own parser.
    /// </summary>
    bool CanBuild(string modelKind);
    /// <summary>
    /// The result may be null instead of a JSON string.
    /// </summary>
    Task<string?> BuildSummaryJsonAsync(
        string modelPath,
        string contentSha256,
        CancellationToken ct = default);
}
