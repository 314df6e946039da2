using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

/// <summary>The workspace's default design workflow and its head revision.</summary>
public sealed record DesignWorkflowReference(
    Guid WorkflowDefinitionId,
    Guid WorkspaceId,
    Guid? WorkflowDefinitionRevisionId);

/// <summary>
/// The personal-assessment design workflow: one per workspace, the definition that generated
/// scenario paths are recorded under.
/// </summary>
public static class PersonalAssessmentWorkflowService
{
    public const string DefaultDesignWorkflowName = "Personal assessment";

    /// <summary>
    /// Finds the workspace's definition by name, or creates it with no steps, and ensures its head
    /// revision.
    /// </summary>
    public static async Task<DesignWorkflowReference> EnsureDefaultDesignWorkflowAsync(
        EmdsDbContext ctx,
        Guid workspaceId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var definition = await ctx.WorkflowDefinitions
            .FirstOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.Name == DefaultDesignWorkflowName, ct)
            .ConfigureAwait(false);
        if (definition is null)
        {
            var payload = new WorkflowDefinitionPayload
            {
                Id = Guid.NewGuid().ToString("D"),
                Name = DefaultDesignWorkflowName,
                Description = "Default design workflow of the workspace.",
            };
            definition = new WorkflowDefinition
            {
                WorkflowDefinitionId = Guid.NewGuid(),
                WorkspaceId = workspaceId,
                Name = DefaultDesignWorkflowName,
                Description = payload.Description,
                Payload = WorkflowDefinitionJson.Serialize(payload),
                FailureMode = "stop_partial",
            };
            ctx.WorkflowDefinitions.Add(definition);
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        var revision = await new WorkflowRevisionService(new ProvenanceRepository(ctx))
            .EnsureRevisionAsync(definition, "default design workflow", ct)
            .ConfigureAwait(false);
        return new DesignWorkflowReference(definition.WorkflowDefinitionId, definition.WorkspaceId, revision.Id);
    }
}
