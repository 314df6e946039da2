/*
 * Mutable outcome of a workflow run: a success flag that starts true, error text, variables and
 * step events.
 */
namespace Dralerex.Workflow.Execution;

public sealed class WorkflowExecutionResult
{
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public Dictionary<string, object?> Variables { get; } = [];
    public List<StepEvent> Events { get; } = [];
}
