/*
 * JSON shape for one map layer, linked to its dataset through DatasetId.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emds.Core.Portability;

public sealed class PortableLayer
{
    public Guid Id { get; set; }
    public Guid DatasetId { get; set; }
    public string Name { get; set; } = "";
    public List<string> GroupPath { get; set; } = [];
    public bool Visible { get; set; } = true;
    public double Opacity { get; set; } = 1;

    /// <summary>
    /// Kept as raw JSON rather than a typed model.
    /// </summary>
    public JsonElement? Renderer { get; set; }
    /// <summary>
    /// Unrecognised properties are captured here and re-emitted when serialized.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

}
