/*
 * JSON shape for one warning: a code, a message, and an execution flag that defaults to false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emds.Core.Portability;

public sealed class PortableWarning
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public bool AffectsExecution { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

}
