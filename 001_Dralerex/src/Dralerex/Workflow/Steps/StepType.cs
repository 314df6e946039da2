/*
 * Step kinds a workflow can contain, read and written in JSON as snake_case strings.
 */
using System.Text.Json.Serialization;

namespace Dralerex.Workflow.Steps;

/// <summary>
/// The converter on the enum makes JSON use member names instead of numbers, and each
/// JsonStringEnumMemberName sets the exact text used.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StepType
{
    [JsonStringEnumMemberName("task")]
    Task,

    [JsonStringEnumMemberName("set_variable")]
    SetVariable,

    [JsonStringEnumMemberName("for_loop")]
    ForLoop,

    [JsonStringEnumMemberName("if_else")]
    IfElse,

    [JsonStringEnumMemberName("log")]
    Log,

    [JsonStringEnumMemberName("try_catch")]
    TryCatch
}
