/*
 * JSON shape for a map: its CRS as WKT, an optional extent and its layers in list order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emds.Core.Portability;

public sealed class PortableMap
{
    public string CrsWkt { get; set; } = "";
    public double[]? Extent { get; set; }
    public List<PortableLayer> Layers { get; set; } = [];
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
