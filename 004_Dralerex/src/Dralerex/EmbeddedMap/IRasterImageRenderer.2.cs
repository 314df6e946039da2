/*
 * Contract for rendering a raster source to an image asynchronously, with width limit and
 * cancellation.
 */
namespace Dralerex.EmbeddedMap;

public interface IRasterImageRenderer
{
    Task<RasterImage> RenderAsync(RasterSource source, int maxWidth, CancellationToken ct = default);
}
