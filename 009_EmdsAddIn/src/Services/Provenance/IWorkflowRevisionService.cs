using System.Threading;
using System.Threading.Tasks;
using Emds.Core.Domain;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Ensures that a <see cref="WorkflowDefinition"/> has a
/// <see cref="WorkflowDefinitionRevision"/> corresponding to its current
/// <c>DefinitionJson</c>.
/// </summary>
public interface IWorkflowRevisionService
{
    /// <param name="definition">The definition whose pipeline content the revision will snapshot.</param>
    /// <param name="changeSummary">Optional human-readable summary of what changed.</param>
    Task<WorkflowDefinitionRevision> EnsureRevisionAsync(
        WorkflowDefinition definition,
        string? changeSummary = null,
        CancellationToken ct = default);
}
