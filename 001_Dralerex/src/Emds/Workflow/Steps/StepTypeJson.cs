/*
 * Maps the six StepType values to and from snake_case wire strings; the executor calls FromWire on
 * each step's step_type to choose a handler.
 */
using System.Text.Json.Serialization;

namespace Emds.Workflow.Steps;

/// <summary>
/// Converts <see cref="StepType"/> values to and from their snake_case wire strings.
/// </summary>
public static class StepTypeJson
{
    public static string ToWire(this StepType t) => t switch
    {
        StepType.Task => "task",
        StepType.SetVariable => "set_variable",
        StepType.ForLoop => "for_loop",
        StepType.IfElse => "if_else",
        StepType.Log => "log",
        StepType.TryCatch => "try_catch",
        _ => throw new ArgumentOutOfRangeException(nameof(t)),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "TASK" or "for-loop" throws ArgumentException;
    /// ToWire likewise throws outside the six values.
    /// </summary>
    public static StepType FromWire(string s) => s switch
    {
        "task" => StepType.Task,
        "set_variable" => StepType.SetVariable,
        "for_loop" => StepType.ForLoop,
        "if_else" => StepType.IfElse,
        "log" => StepType.Log,
        "try_catch" => StepType.TryCatch,
        _ => throw new ArgumentException($"Unknown step_type: '{s}'"),
    };
}
