/*
 * Decides whether a contextual action is enabled from whether any workspace exists, which
 * workspace is selected and which is active. Actions that are bound to a workspace are enabled
 * only while the selected workspace is the active one, while opening a workspace and returning to
 * the active one are offered only when the two differ.
 */
using Emds.AddIn.Presentation;

namespace Emds.AddIn.ViewModels;

public static class ContextualActionAvailability
{
    public static bool IsEnabled(
        ContextualActionId actionId,
        bool hasAnyWorkspace,
        Guid? selectedWorkspaceId,
        Guid? activeWorkspaceId = null)
    {
        // Nullable ids compare by value, and two nulls count as equal: with nothing selected and
        // nothing active, OpenWorkspace is off because no id is selected, and a workspace-bound
        // action is off because no workspace is active.
        return actionId switch
        {
            ContextualActionId.OpenWorkspace
                => hasAnyWorkspace &&
                   selectedWorkspaceId.HasValue &&
                   selectedWorkspaceId != activeWorkspaceId,
            ContextualActionId.ReturnToActiveWorkspace
                => activeWorkspaceId.HasValue &&
                   selectedWorkspaceId != activeWorkspaceId,
            ContextualActionId.ManageWorkspaces => hasAnyWorkspace,
            _ => !RequiresActiveWorkspace(actionId) ||
                 (activeWorkspaceId.HasValue && selectedWorkspaceId == activeWorkspaceId),
        };
    }

    /// <summary>
    /// Lists the actions that the default arm checks against the active workspace; any other id not
    /// matched above is always enabled.
    /// </summary>
    public static bool RequiresActiveWorkspace(ContextualActionId actionId) =>
        actionId is ContextualActionId.AddStudyArea or
            ContextualActionId.DefineStudyBoundary or
            ContextualActionId.ChooseStudyFeatures or
            ContextualActionId.GenerateOverlay or
            ContextualActionId.RetryOverlay or
            ContextualActionId.CreateAnalysis or
            ContextualActionId.ChooseAnalysisGoal or
            ContextualActionId.AddTask or
            ContextualActionId.AddChildTask or
            ContextualActionId.OpenPipelineBuilder or
            ContextualActionId.AddPipelineStep or
            ContextualActionId.ResolvePipelineIssues or
            ContextualActionId.ManageScenarios or
            ContextualActionId.FinishTaskSetup or
            ContextualActionId.RunTask or
            ContextualActionId.RunPipeline or
            ContextualActionId.ResumeFromCheckpoint or
            ContextualActionId.RetryRun or
            ContextualActionId.ViewResultsOnMap or
            ContextualActionId.ArchiveItem or
            ContextualActionId.ConfigureTaskWithWizard;
}
