/*
 * Holds an immutable snapshot of facts about the current workspace, study, task, pipeline and run,
 * set once through init-only properties. Three read-only properties are computed from the stored
 * values rather than stored.
 */
namespace Emds.AddIn.Presentation;

public sealed record ContextFacts
{
    public ContextKind Kind { get; init; }
    public bool HasAnyWorkspace { get; init; }
    public bool HasActiveWorkspace { get; init; }
    /// <summary>
    /// Defaults to true, so a snapshot that never sets it treats the selected workspace as the
    /// active one.
    /// </summary>
    public bool SelectedWorkspaceIsActive { get; init; } = true;
    public StudyPreparationState StudyState { get; init; }
    public bool AnalysisHasTasks { get; init; }
    public TaskReadinessState TaskState { get; init; }
    public PipelineReadinessState PipelineState { get; init; }
    /// <summary>
    /// Defaults to Running rather than the enum's zero value.
    /// </summary>
    public RunExecutionState RunState { get; init; } = RunExecutionState.Running;
    public bool RunHasResults { get; init; }
    public bool SupportsChildTasks { get; init; } = true;
    public bool SupportsTaskWizard { get; init; }
    public bool TaskHasHotlinkResults { get; init; }
    public bool SupportsHotlinkViewer { get; init; }
    public bool HasComparableResults { get; init; }
    public bool IsMultiIterationRun { get; init; }
    public RunResumeEligibilityState ResumeEligibility { get; init; }
    public int? LastCommittedIterationIndex { get; init; }
    public int? NextIterationIndex { get; init; }
    public int? TotalIterationCount { get; init; }
    public string ResumeBlockedReason { get; init; } = string.Empty;

    /// <summary>
    /// True only for Eligible; every other eligibility state means no resume.
    /// </summary>
    public bool CanResumeFromCheckpoint =>
        ResumeEligibility == RunResumeEligibilityState.Eligible;

    /// <summary>
    /// Turns the stored index into a count that starts at one, so index 0 gives 1 and index 4 gives
    /// 5; null stays null.
    /// </summary>
    public int? LastCommittedIterationNumber =>
        LastCommittedIterationIndex is { } index ? index + 1 : null;

    public int? NextIterationNumber =>
        NextIterationIndex is { } index ? index + 1 : null;
}
