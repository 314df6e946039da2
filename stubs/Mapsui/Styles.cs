// Stand-in for Mapsui.Styles: style descriptions (colours, pens, brushes, vector/symbol/raster styles).
namespace Mapsui.Styles;

public interface IStyle { }

public abstract class Style : IStyle { }

public readonly record struct Color(int R, int G, int B, int A = 255);

public class Brush(Color color)
{
    public Color Color { get; } = color;
}

public class Pen(Color color, double width = 1)
{
    public Color Color { get; } = color;
    public double Width { get; } = width;
}

/// <summary>
/// Fill, Outline and Line start null here; Mapsui's VectorStyle gives them defaults.
/// </summary>
public class VectorStyle : Style
{
    public Brush? Fill { get; set; }
    public Pen? Outline { get; set; }
    public Pen? Line { get; set; }
}

public enum SymbolType { Ellipse }

public class SymbolStyle : VectorStyle
{
    public SymbolType SymbolType { get; set; }
    public double SymbolScale { get; set; } = 1;
}

public class RasterStyle : Style { }
