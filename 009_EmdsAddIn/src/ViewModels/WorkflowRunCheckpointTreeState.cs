using Emds.AddIn.Presentation;

namespace Emds.AddIn.ViewModels;

/// <summary>A failed or cancelled run's latest checkpoint as the tree shows it: whether it can be resumed,
/// the last committed iteration, the next one, the loop's total (when known) and the reason text.</summary>
public sealed record WorkflowRunCheckpointTreeState(
    RunResumeEligibilityState Eligibility,
    int? LastCommittedIterationIndex,
    int? NextIterationIndex,
    int? TotalIterationCount,
    string? BlockedReason);
