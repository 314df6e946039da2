using System.Threading;
using System.Threading.Tasks;

namespace Emds.EmbeddedMap;

/// <summary>
/// Abstraction over a raster renderer.
/// </summary>
public interface IRasterImageRenderer
{
    /// <summary>
    /// The token defaults to None, so callers that omit it cannot cancel rendering.
    /// </summary>
    Task<RasterImage> RenderAsync(
        RasterSource source, int maxWidth, CancellationToken ct = default);
}
