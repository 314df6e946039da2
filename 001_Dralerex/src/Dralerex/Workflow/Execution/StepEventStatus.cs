/*
 * Statuses a step event can report: started, succeeded, failed, warning, skipped.
 */
namespace Dralerex.Workflow.Execution;

public enum StepEventStatus
{
    Started,
    Succeeded,
    Failed,
    Warning,
    Skipped
}
