using Emds.Workflow.Steps;

namespace Emds.Workflow.Execution;

/// <summary>
/// Executes a single TASK leaf step.
/// </summary>
/// <remarks>
/// Returning <c>null</c> is allowed for tasks with no useful output.
/// </remarks>
public interface IWorkflowTaskRunner
{
    /// <summary>
    /// Receives the live variable dictionary of the run; an exception thrown here fails the step
    /// unless continue_on_error is set.
    /// </summary>
    Task<object?> RunTaskAsync(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables,
        CancellationToken ct = default);
}

/// <summary>Test/default runner. Returns null for every request.</summary>
public sealed class NullTaskRunner : IWorkflowTaskRunner
{
    /// <summary>
    /// Always completes synchronously with null, so last_task_result becomes null and the
    /// previous-step output variable is left unchanged.
    /// </summary>
    public Task<object?> RunTaskAsync(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables,
        CancellationToken ct)
        => Task.FromResult<object?>(null);
}
