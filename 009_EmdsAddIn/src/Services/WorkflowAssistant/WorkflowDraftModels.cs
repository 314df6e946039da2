using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.WorkflowAssistant;

/// <summary>
/// Describes one unresolved or automatically repaired part of a proposed workflow draft.
/// </summary>
/// <param name="ResourceKey">Forge resource key used to render the issue.</param>
/// <param name="StepId">Step associated with the issue, when the issue is step-specific.</param>
/// <param name="Arguments">Format arguments supplied to the Forge resource.</param>
/// <param name="BlocksHandoff">Whether this issue prevents opening the draft in Workflow Builder.</param>
internal sealed record WorkflowDraftIssue(
    string ResourceKey,
    string? StepId,
    IReadOnlyList<object?> Arguments,
    bool BlocksHandoff = true)
{
    /// <summary>
    /// Gets a value indicating that the draft is valid but has visible configuration gaps.
    /// </summary>
    public bool IsIncompleteConfiguration { get; init; }
}

/// <summary>
/// Represents a bounded, locally validated proposal returned by eMap Assistant.
/// </summary>
/// <param name="Explanation">User-facing explanation of the proposed workflow.</param>
/// <param name="HelpReferences">Help or reference material cited by the response.</param>
/// <param name="Questions">Clarification questions, when the request is ambiguous.</param>
/// <param name="Payload">Structured workflow definition proposed by the model.</param>
/// <param name="ContextFingerprint">Fingerprint identifying the context used to produce the proposal.</param>
internal sealed record WorkflowDraftProposal(
    string Explanation,
    IReadOnlyList<string> HelpReferences,
    IReadOnlyList<string> Questions,
    WorkflowDefinitionPayload Payload,
    string ContextFingerprint,
    IReadOnlyList<WorkflowAssistantModel>? NamedModels = null);

/// <summary>
/// Combines a workflow proposal with its local validation result.
/// </summary>
/// <param name="Proposal">Validated proposal snapshot.</param>
/// <param name="Issues">Issues discovered while validating or repairing the proposal.</param>
internal sealed record WorkflowDraftValidation(
    WorkflowDraftProposal Proposal,
    IReadOnlyList<WorkflowDraftIssue> Issues)
{
    /// <summary>
    /// Gets a value indicating whether eMap Assistant asked a clarification question without motion steps.
    /// </summary>
    public bool NeedsClarification =>
        Proposal is { Questions.Count: > 0, Payload.Steps.Count: 0 };

    /// <summary>
    /// Gets a value indicating whether the proposal can safely be opened in Workflow Builder.
    /// </summary>
    public bool CanOpenBuilder =>
        Proposal?.Payload?.Steps?.Count > 0 &&
        !Issues.Any(issue => issue.BlocksHandoff);

    /// <summary>
    /// Gets a value indicating whether opening the draft still requires human input.
    /// </summary>
    public bool IsIncomplete =>
        CanOpenBuilder &&
        Issues.Any(issue => issue.IsIncompleteConfiguration);
}
