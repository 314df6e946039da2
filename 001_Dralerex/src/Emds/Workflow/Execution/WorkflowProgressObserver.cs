/*
 * Declares the status values for step events, the reserved variable names that mark a loop
 * iteration, and the observer contract, where Observes selects loop step ids and four callbacks
 * cover an iteration's start and its completion, failure or cancellation.
 */
namespace Emds.Workflow.Execution;

public enum StepEventStatus
{
    Started,
    Succeeded,
    Failed,
    Warning,
    Skipped
}

public static class WorkflowIterationVariables
{
    /// <summary>
    /// Both constants are variable names rather than values: one names the loop step's id, the
    /// other the iteration index.
    /// </summary>
    public const string LoopStepId = "__emds_iteration_loop_step_id";
    public const string IterationIndex = "__emds_iteration_index";
}

public interface IWorkflowIterationObserver
{
    bool Observes(string loopStepId);
    Task OnIterationStartingAsync(WorkflowIterationContext context, CancellationToken ct);
    Task OnIterationCompletedAsync(WorkflowIterationContext context, CancellationToken ct);
    Task OnIterationFailedAsync(WorkflowIterationContext context, Exception error, CancellationToken ct);
    Task OnIterationCancelledAsync(WorkflowIterationContext context, CancellationToken ct);
}

