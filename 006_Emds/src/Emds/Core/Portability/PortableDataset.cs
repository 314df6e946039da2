/*
 * Mutable JSON shape for one dataset entry; property defaults fill in whatever a document omits.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emds.Core.Portability;

public sealed class PortableDataset
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";
    public string Kind { get; set; } = "vector";
    public string Path { get; set; } = "data/workspace.gpkg";

    public string? TableName { get; set; }
    public List<string> KeyFields { get; set; } = [];
    public string? SourcePath { get; set; }
    /// <summary>
    /// Unrecognised JSON properties are collected here on read and written back on write, so they
    /// survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

}
