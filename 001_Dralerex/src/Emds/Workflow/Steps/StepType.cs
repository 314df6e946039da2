using System.Text.Json.Serialization;

namespace Emds.Workflow.Steps;

/// <summary>
/// Step types are written as strings, not numbers, so reordering members leaves stored values
/// unchanged.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StepType
{
    [JsonPropertyName("task")]
    Task,
    [JsonPropertyName("set_variable")]
    SetVariable,
    [JsonPropertyName("for_loop")]
    ForLoop,
    [JsonPropertyName("if_else")]
    IfElse,
    [JsonPropertyName("log")]
    Log,
    [JsonPropertyName("try_catch")]
    TryCatch,
    [JsonPropertyName("raster_algebra")]
    RasterAlgebra
}
