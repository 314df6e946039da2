/*
 * Maps a file's original path to its path inside the package, tagged by a role that defaults to
 * "model".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emds.Core.Portability;

public sealed class PortableResource
{
    public string OriginalPath { get; set; } = "";
    public string PackagePath { get; set; } = "";
    public string Role { get; set; } = "model";
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

}
