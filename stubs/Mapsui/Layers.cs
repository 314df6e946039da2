// Stand-in for Mapsui layers (ILayer, BaseLayer, MemoryLayer, RasterizingLayer, LayerCollection): layers keep
// their features and report their extent; nothing is rendered.
using System.Collections;
using Mapsui.Rendering;
using Mapsui.Styles;

namespace Mapsui.Layers;

public interface ILayer
{
    string Name { get; }
    MRect? Extent { get; }
}

public abstract class BaseLayer : ILayer
{
    public string Name { get; set; } = "";
    public IStyle? Style { get; set; }
    public abstract MRect? Extent { get; }
}

public class MemoryLayer : BaseLayer
{
    public IEnumerable<IFeature> Features { get; set; } = [];

    public override MRect? Extent =>
        Features.Select(f => f.Extent).OfType<MRect>().Aggregate((MRect?)null, (a, e) => a is null ? e : a.Join(e));
}

/// <summary>Wraps a layer whose content the real library pre-renders to an image; here it passes through.</summary>
public class RasterizingLayer : BaseLayer
{
    public RasterizingLayer(ILayer layer, int minimalUpdateInterval = 500, IRenderer? mapRenderer = null,
        float pixelDensity = 1, RenderFormat renderFormat = RenderFormat.Png)
    {
        SourceLayer = layer;
        Name = layer.Name;
    }

    public ILayer SourceLayer { get; }
    public override MRect? Extent => SourceLayer.Extent;
}

public class LayerCollection : IEnumerable<ILayer>
{
    private readonly List<ILayer> _layers = new();

    public void Add(params ILayer[] layers) => _layers.AddRange(layers);
    public void Insert(int index, params ILayer[] layers) => _layers.InsertRange(index, layers);
    public void Clear() => _layers.Clear();
    public IEnumerator<ILayer> GetEnumerator() => _layers.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
