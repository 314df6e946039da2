/*
 * Maps each contextual action id to a descriptor that holds its label resource key, its
 * description resource key and whether the action is destructive. Get switches on the id and
 * passes one label key to Action. Action builds the description key from that label key, so each
 * action needs only one key here. CancelRun is the only arm marked destructive. Any id without an
 * arm throws ArgumentOutOfRangeException.
 */
namespace Emds.AddIn.Presentation;

/// <summary>
/// IsDestructive is false when omitted. Being a record, two descriptors with the same four values
/// compare equal.
/// </summary>
public sealed record ContextualActionDescriptor(
    ContextualActionId Id,
    string LabelResourceKey,
    string DescriptionResourceKey,
    bool IsDestructive = false);

/// <summary>
/// Has no fields and keeps no cache; each lookup builds a fresh descriptor.
/// </summary>
public static class ContextualActions
{
    /// <summary>
    /// Returns a new descriptor on every call. For example, OpenWorkspace yields label key
    /// "AdaptiveActionOpenWorkspace", description key "AdaptiveActionOpenWorkspaceDescription" and
    /// IsDestructive false. CancelRun yields "AdaptiveActionCancelRun" and
    /// "AdaptiveActionCancelRunDescription" with IsDestructive true. A value that matches no arm,
    /// including an enum member added later without an arm here or a cast integer, reaches the
    /// discard arm and throws ArgumentOutOfRangeException with the offending id. The throw happens
    /// at lookup time rather than at compile time.
    /// </summary>
    public static ContextualActionDescriptor Get(ContextualActionId id) =>
        id switch
        {
            ContextualActionId.CreateWorkspace =>
                Action(id, "AdaptiveActionCreateWorkspace"),
            ContextualActionId.OpenWorkspace =>
                Action(id, "AdaptiveActionOpenWorkspace"),
            ContextualActionId.ReturnToActiveWorkspace =>
                Action(id, "AdaptiveActionReturnToActiveWorkspace"),
            ContextualActionId.ManageWorkspaces =>
                Action(id, "AdaptiveActionManageWorkspaces"),
            ContextualActionId.AddStudyArea =>
                Action(id, "AdaptiveActionAddStudyArea"),
            ContextualActionId.DefineStudyBoundary =>
                Action(id, "AdaptiveActionDefineStudyBoundary"),
            ContextualActionId.ChooseStudyFeatures =>
                Action(id, "AdaptiveActionChooseStudyFeatures"),
            ContextualActionId.GenerateOverlay =>
                Action(id, "AdaptiveActionGenerateOverlay"),
            ContextualActionId.RetryOverlay =>
                Action(id, "AdaptiveActionRetryOverlay"),
            ContextualActionId.CreateAnalysis =>
                Action(id, "AdaptiveActionCreateAnalysis"),
            ContextualActionId.ChooseAnalysisGoal =>
                Action(id, "AdaptiveActionChooseAnalysisGoal"),
            ContextualActionId.AddTask =>
                Action(id, "AdaptiveActionAddTask"),
            ContextualActionId.AddChildTask =>
                Action(id, "AdaptiveActionAddChildTask"),
            ContextualActionId.OpenPipelineBuilder =>
                Action(id, "AdaptiveActionOpenPipelineBuilder"),
            ContextualActionId.AddPipelineStep =>
                Action(id, "AdaptiveActionAddPipelineStep"),
            ContextualActionId.ResolvePipelineIssues =>
                Action(id, "AdaptiveActionResolvePipelineIssues"),
            ContextualActionId.ManageScenarios =>
                Action(id, "AdaptiveActionManageScenarios"),
            ContextualActionId.FinishTaskSetup =>
                Action(id, "AdaptiveActionFinishTaskSetup"),
            ContextualActionId.RunTask =>
                Action(id, "AdaptiveActionRunTask"),
            ContextualActionId.RunPipeline =>
                Action(id, "AdaptiveActionRunPipeline"),
            ContextualActionId.ViewProgress =>
                Action(id, "AdaptiveActionViewProgress"),
            ContextualActionId.PauseAfterCurrentIteration =>
                Action(id, "AdaptiveActionPauseAfterCurrentIteration"),
            ContextualActionId.CancelRun =>
                Action(
                    id,
                    "AdaptiveActionCancelRun",
                    isDestructive: true),
            ContextualActionId.ReviewFailure =>
                Action(id, "AdaptiveActionReviewFailure"),
            ContextualActionId.ResumeFromCheckpoint =>
                Action(id, "AdaptiveActionResumeFromCheckpoint"),
            ContextualActionId.RetryRun =>
                Action(id, "AdaptiveActionRetryRun"),
            ContextualActionId.ViewRunDetails =>
                Action(id, "AdaptiveActionViewRunDetails"),
            ContextualActionId.ViewResultsOnMap =>
                Action(id, "AdaptiveActionViewResultsOnMap"),
            ContextualActionId.ViewResultsTable =>
                Action(id, "AdaptiveActionViewResultsTable"),
            ContextualActionId.ViewResultsChart =>
                Action(id, "AdaptiveActionViewResultsChart"),
            ContextualActionId.OpenHotlinkViewer =>
                Action(id, "AdaptiveActionOpenHotlinkViewer"),
            ContextualActionId.CompareResults =>
                Action(id, "AdaptiveActionCompareResults"),
            ContextualActionId.MoreActions =>
                Action(id, "AdaptiveActionMoreActions"),
            ContextualActionId.ArchiveItem =>
                Action(id, "AdaptiveActionArchiveItem"),
            ContextualActionId.ConfigureTaskWithWizard =>
                Action(id, "AdaptiveActionConfigureTaskWithWizard"),
            ContextualActionId.DescribeToEmds =>
                Action(id, "AdaptiveActionDescribeToEmds"),
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
        };

    /// <summary>
    /// Appends "Description" to the label key to form the description key, so both resource entries
    /// must follow that naming pair. For example, "AdaptiveActionRunTask" becomes
    /// "AdaptiveActionRunTaskDescription". isDestructive is passed through unchanged and defaults
    /// to false.
    /// </summary>
    private static ContextualActionDescriptor Action(
        ContextualActionId id,
        string labelResourceKey,
        bool isDestructive = false) =>
        new(
            id,
            labelResourceKey,
            labelResourceKey + "Description",
            isDestructive);
}
