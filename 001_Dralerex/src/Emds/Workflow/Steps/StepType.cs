/*
 * Lists the workflow step kinds, which System.Text.Json reads and writes as the snake_case names
 * given below rather than as numbers.
 */
using System.Text.Json.Serialization;

namespace Emds.Workflow.Steps;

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
    TryCatch,
    [JsonStringEnumMemberName("raster_algebra")]
    RasterAlgebra
}
