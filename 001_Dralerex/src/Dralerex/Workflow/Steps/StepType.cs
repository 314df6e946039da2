using System.Text.Json.Serialization;

namespace Dralerex.Workflow.Steps;

/// <summary>
/// Step kinds a process definition can contain, read through a string-based enum converter.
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
    TryCatch
}
