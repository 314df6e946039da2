using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// A buildable payload, or the reason there isn't one — never both.
/// </summary>
internal sealed record TaskSubtreePlan(
    WorkflowDefinitionPayload? Payload,
    TaskSubtreeRefusal Refusal);
