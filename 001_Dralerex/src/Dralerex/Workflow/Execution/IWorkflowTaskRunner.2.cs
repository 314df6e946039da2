/*
 * Contract for running a task step asynchronously: it gets the step, read-only variables and a
 * cancellation token, and returns an optional result.
 */
using Dralerex.Workflow.Steps;

namespace Dralerex.Workflow.Execution;

public interface IWorkflowTaskRunner
{
    Task<object?> RunTaskAsync(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables,
        CancellationToken ct);
}
