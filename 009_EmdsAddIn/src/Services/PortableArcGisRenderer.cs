/*
 * Converts ArcGIS Pro layer renderers to a small portable JSON form and back. Export accepts
 * simple, class-breaks and single-field unique-value renderers, reducing each symbol to a hex
 * colour plus sizes in millimetres. Other renderers, or symbols without an RGB colour, produce
 * null and a warning so the native definition stays in use. Import reads that JSON, rebuilds the
 * matching CIM renderer, and picks a point, line or polygon symbol from the layer's geometry type.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Mapping;
using Emds.Core.Portability;

namespace Emds.AddIn.Services;

internal static class PortableArcGisRenderer
{
    public static JsonElement? Export(CIMRenderer renderer, List<PortableWarning> warnings, string layerName)
    {
        // ExportSymbol throws NotSupportedException when it finds no RGB colour; catching it here
        // turns that into a warning and a null result instead of failing the caller.
        try { return ExportSupported(renderer, warnings, layerName); }
        catch (NotSupportedException ex)
        {
            warnings.Add(new PortableWarning { Code = "ARCGIS_RENDERER_UNSUPPORTED", Message = $"Layer '{layerName}' retains its native symbol: {ex.Message}" });
            return null;
        }
    }

    private static JsonElement? ExportSupported(CIMRenderer renderer, List<PortableWarning> warnings, string layerName)
    {
        object? value = renderer switch
        {
            CIMSimpleRenderer simple => new { type = "single", symbol = ExportSymbol(simple.Symbol) },
            CIMClassBreaksRenderer graduated => ExportGraduated(graduated),
            CIMUniqueValueRenderer unique when unique.Fields.Length == 1 &&
                    unique.Groups.SelectMany(g => g.Classes).All(c => c.Values.Length == 1 && c.Values[0].FieldValues.Length == 1) =>
                new { type = "categorized", field = unique.Fields[0], categories = unique.Groups.SelectMany(g => g.Classes).Select(c => new { value = c.Values[0].FieldValues[0], label = c.Label, symbol = ExportSymbol(c.Symbol) }).ToArray() },
            _ => null
        };

        if (value is null) warnings.Add(new PortableWarning { Code = "ARCGIS_RENDERER_UNSUPPORTED", Message = $"Layer '{layerName}' uses a renderer outside the portable subset; its native definition is retained." });
        return value is null ? null : JsonSerializer.SerializeToElement(value);
    }

    private static object ExportGraduated(CIMClassBreaksRenderer renderer)
    {
        // Each range's lower bound is the previous break's upper bound, starting from
        // MinimumBreak: a minimum of 0 with breaks 10 and 20 gives ranges 0–10 and 10–20. This
        // relies on ToArray running the Select in break order.
        double lower = renderer.MinimumBreak;
        var ranges = renderer.Breaks.Select(b => { var item = new { lower, upper = b.UpperBound, label = b.Label, symbol = ExportSymbol(b.Symbol) }; lower = b.UpperBound; return item; }).ToArray();
        return new { type = "graduated", field = renderer.Field, ranges };
    }

    private static object ExportSymbol(CIMSymbolReference symbol)
    {
        // A symbol that is not multi-layer yields no layers, so no colour is found and the throw
        // below fires.
        var layers = (symbol.Symbol as CIMMultiLayerSymbol)?.SymbolLayers ?? [];
        // The colour search order is the first solid fill, then the first solid stroke, then the
        // solid fill inside the first vector marker's polygon graphic.
        var color = layers.OfType<CIMSolidFill>().FirstOrDefault()?.Color ?? layers.OfType<CIMSolidStroke>().FirstOrDefault()?.Color ??
            (layers.OfType<CIMVectorMarker>().FirstOrDefault()?.MarkerGraphics?.FirstOrDefault()?.Symbol is CIMPolygonSymbol interiorSymbol
                ? interiorSymbol.SymbolLayers?.OfType<CIMSolidFill>().FirstOrDefault()?.Color : null);
        // Only CIMRGBColor values are accepted; other colour types throw, and the catch in Export
        // turns that into a warning.
        if ((color as CIMRGBColor)?.Values is not { Length: >= 3 } rgb) throw new NotSupportedException("A basic portable symbol requires an RGB fill or stroke.");
        // CIM point and stroke sizes are stored in typographic points; the portable format is millimetres.
        double size = (layers.OfType<CIMVectorMarker>().FirstOrDefault()?.Size ?? 3) * 25.4 / 72;
        // Missing layers fall back to 3 pt for size and 0.5 pt for width, which become about 1.06
        // mm and 0.18 mm.
        double width = (layers.OfType<CIMSolidStroke>().FirstOrDefault()?.Width ?? .5) * 25.4 / 72;
        // Channels are truncated to int and written as two uppercase hex digits, so 255, 128, 0
        // becomes #FF8000.
        return new { color = $"#{(int)rgb[0]:X2}{(int)rgb[1]:X2}{(int)rgb[2]:X2}", size, width };
    }

    public static void Import(FeatureLayer layer, JsonElement renderer)
    {
        string type = renderer.GetProperty("type").GetString()!;
        switch (type)
        {
            case "single":
                layer.SetRenderer(new CIMSimpleRenderer { Symbol = ImportSymbol(layer, renderer.GetProperty("symbol")) });
                break;
            case "graduated":
                var ranges = renderer.GetProperty("ranges").EnumerateArray().ToArray();
                // An empty array is rejected because MinimumBreak comes from the first range.
                if (ranges.Length == 0) throw new InvalidDataException("Graduated renderer has no ranges.");
                // Only the first range's lower value is read; later lower values are implied by
                // the preceding upper bounds.
                layer.SetRenderer(new CIMClassBreaksRenderer
                {
                    Field = renderer.GetProperty("field").GetString()!,
                    MinimumBreak = ranges[0].GetProperty("lower").GetDouble(),
                    ClassBreakType = ClassBreakType.GraduatedColor,
                    Breaks = ranges.Select(r => new CIMClassBreak { UpperBound = r.GetProperty("upper").GetDouble(), Label = r.GetProperty("label").GetString()!, Symbol = ImportSymbol(layer, r.GetProperty("symbol")) }).ToArray()
                });
                break;
            case "categorized":
                // All categories go into one group. String values are kept as text and other JSON
                // values as their raw text, so 42 becomes "42".
                layer.SetRenderer(new CIMUniqueValueRenderer
                {
                    Fields = [renderer.GetProperty("field").GetString()!],
                    Groups = [new CIMUniqueValueGroup { Classes = renderer.GetProperty("categories").EnumerateArray().Select(c => new CIMUniqueValueClass { Label = c.GetProperty("label").GetString()!, Visible = true, Values = [new CIMUniqueValue { FieldValues = [c.GetProperty("value").ValueKind == JsonValueKind.String ? c.GetProperty("value").GetString()! : c.GetProperty("value").GetRawText()] }], Symbol = ImportSymbol(layer, c.GetProperty("symbol")) }).ToArray() }]
                });
                break;
            default: throw new NotSupportedException("Unsupported portable renderer: " + type);
        }
    }

    private static CIMSymbolReference ImportSymbol(FeatureLayer layer, JsonElement value)
    {
        // A JSON null colour makes GetString return null, which is reported here as missing.
        string hex = value.GetProperty("color").GetString() ?? throw new InvalidDataException("Missing symbol color.");
        if (hex.Length != 7 || hex[0] != '#') throw new InvalidDataException("Portable symbols require #RRGGBB colors.");
        // Each pair of hex digits is parsed separately, so #FF8000 gives 255, 128, 0.
        var color = ColorFactory.Instance.CreateRGBColor(int.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber), int.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber), int.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber));
        // The feature class is disposed as soon as its shape type has been read.
        using var featureClass = layer.GetFeatureClass();
        // Sizes are converted from millimetres back to points, so 1.06 mm is about 3 pt. Geometry
        // types other than point, multipoint and polyline get a polygon symbol that uses only the
        // colour.
        return featureClass.GetDefinition().GetShapeType() switch
        {
            ArcGIS.Core.Geometry.GeometryType.Point or ArcGIS.Core.Geometry.GeometryType.Multipoint =>
                SymbolFactory.Instance.ConstructPointSymbol(color, value.TryGetProperty("size", out var size) ? size.GetDouble() * 72 / 25.4 : 3).MakeSymbolReference(),
            ArcGIS.Core.Geometry.GeometryType.Polyline =>
                SymbolFactory.Instance.ConstructLineSymbol(color, value.TryGetProperty("width", out var width) ? width.GetDouble() * 72 / 25.4 : .5).MakeSymbolReference(),
            _ => SymbolFactory.Instance.ConstructPolygonSymbol(color).MakeSymbolReference()
        };
    }
}
