/*
 * Declares the generation seam for the workflow assistant: GenerateAsync takes system rules,
 * canonical context and a response schema as strings, supports cancellation, and yields a
 * generation result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Emds.AddIn.Services.WorkflowAssistant
{
    internal enum AssistantRefresh { None, Refresh, CancelAndRefresh }

    /// <summary>The generation runtime seam.</summary>
    internal interface IWorkflowAssistantRuntime
    {
        Task<WorkflowAssistantGeneration> GenerateAsync(
            string systemRules,
            string canonicalContext,
            string responseSchema,
            CancellationToken cancellationToken);
    }
}
