/*
 * Refusal outcomes for a task subtree; None is the zero default.
 */
namespace Emds.AddIn.Services.Provenance
{
    internal enum TaskSubtreeRefusal
    {
        None,
        TaskNotInPipeline,
        InsideControlFlow,
        ParentHasNoResult,
        DownstreamInsideControlFlow,
    }
}
