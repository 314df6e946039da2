/*
 * Asks the provenance repository to ensure a revision for a workflow definition, passing its id,
 * payload and optional change summary, and returns the repository's task unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Emds.Data.Repositories;

namespace Emds.AddIn.Services.Provenance;

public sealed class WorkflowRevisionService : IWorkflowRevisionService
{
    private readonly IProvenanceRepository _provenance;

    public WorkflowRevisionService(IProvenanceRepository provenance)
    {
        _provenance = provenance;
    }

    public Task<WorkflowDefinitionRevision> EnsureRevisionAsync(
        WorkflowDefinition definition,
        string? changeSummary = null,
        CancellationToken ct = default)
    {
        // A null definition throws here, before the repository is called.
        ArgumentNullException.ThrowIfNull(definition);
        return _provenance.EnsureWorkflowRevisionAsync(
            definition.WorkflowDefinitionId,
            definition.Payload,
            changeSummary,
            ct);
    }
}
