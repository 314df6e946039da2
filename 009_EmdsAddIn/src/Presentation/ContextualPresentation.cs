/*
 * Maps a snapshot of the current selection (ContextFacts) to what the contextual pane should show.
 * The result holds a lifecycle phase, resource keys for title, status and guidance text, one
 * primary action and an ordered list of secondary actions. Resolve is the only public entry point.
 * It dispatches on the selection kind, then on that kind's state field, to a private resolver.
 * Each resolver returns a ContextualPresentation whose action ids become descriptors through
 * ContextualActions.Get. Nothing is cached or stored, so every call is computed from the facts
 * alone.
 */
using System.Collections.Immutable;
using System.Linq;

namespace Emds.AddIn.Presentation;

/// <summary>
/// The result of ContextualPresentationResolver.Resolve. The three strings are resource keys rather
/// than display text. SecondaryActions keeps the order in which the resolver passed the action ids.
/// </summary>
public sealed record ContextualPresentation(
    EmdsLifecyclePhase ActivePhase,
    string ContextTitleResourceKey,
    string StatusResourceKey,
    string GuidanceResourceKey,
    ContextualActionDescriptor PrimaryAction,
    ImmutableArray<ContextualActionDescriptor> SecondaryActions)
{
    /// <summary>
    /// Uses IsDefaultOrEmpty rather than IsEmpty, so a record built with a default ImmutableArray
    /// reports false here instead of failing.
    /// </summary>
    public bool HasSecondaryActions => !SecondaryActions.IsDefaultOrEmpty;
}

public static class ContextualPresentationResolver
{
    /// <summary>
    /// Throws ArgumentNullException for null facts. Throws ArgumentOutOfRangeException for an
    /// unlisted Kind or an unlisted per-kind state. Failed and cancelled runs are excepted, because
    /// their resume-eligibility switches end in a catch-all arm.
    /// </summary>
    public static ContextualPresentation Resolve(ContextFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // This check runs before the kind switch. Any selection, even a run or result, inside a
        // workspace other than the active one is therefore shown as browsing that workspace. A
        // None selection skips the check and always goes to ResolveNoSelection.
        if (facts.Kind != ContextKind.None && !facts.SelectedWorkspaceIsActive)
            return ResolveBrowsedInactiveWorkspace(facts);

        // Workspace is the only kind resolved inline. It gets phase SetUp and primary
        // AddStudyArea, followed by ManageWorkspaces, OpenWorkspace and MoreActions.
        return facts.Kind switch
        {
            ContextKind.None => ResolveNoSelection(facts),
            ContextKind.Workspace => Presentation(
                EmdsLifecyclePhase.SetUp,
                "AdaptiveContextWorkspaceTitle",
                "AdaptiveStatusWorkspaceSelected",
                "AdaptiveGuidanceWorkspace",
                ContextualActionId.AddStudyArea,
                ContextualActionId.ManageWorkspaces,
                ContextualActionId.OpenWorkspace,
                ContextualActionId.MoreActions),
            ContextKind.StudyArea => ResolveStudy(facts),
            ContextKind.Analysis => ResolveAnalysis(facts),
            ContextKind.Task => ResolveTask(facts),
            ContextKind.Pipeline => ResolvePipeline(facts),
            ContextKind.Run => ResolveRun(facts),
            ContextKind.Result => ResolveResult(facts),
            _ => throw new ArgumentOutOfRangeException(nameof(facts), facts.Kind, null)
        };
    }

    /// <summary>
    /// Both branches share the title and use OpenWorkspace as primary. With no active workspace
    /// there is nothing to return to, so CreateWorkspace takes the place of
    /// ReturnToActiveWorkspace.
    /// </summary>
    private static ContextualPresentation ResolveBrowsedInactiveWorkspace(ContextFacts facts)
    {
        if (!facts.HasActiveWorkspace)
            return Presentation(
                EmdsLifecyclePhase.SetUp,
                "AdaptiveContextBrowsingWorkspaceTitle",
                "AdaptiveStatusWorkspaceNotOpen",
                "AdaptiveGuidanceWorkspaceNotOpen",
                ContextualActionId.OpenWorkspace,
                ContextualActionId.CreateWorkspace,
                ContextualActionId.ManageWorkspaces);

        return Presentation(
            EmdsLifecyclePhase.SetUp,
            "AdaptiveContextBrowsingWorkspaceTitle",
            "AdaptiveStatusBrowsingOtherWorkspace",
            "AdaptiveGuidanceBrowsingOtherWorkspace",
            ContextualActionId.OpenWorkspace,
            ContextualActionId.ReturnToActiveWorkspace,
            ContextualActionId.ManageWorkspaces);
    }

    /// <summary>
    /// With no workspaces at all, the first-launch set leads with CreateWorkspace and offers only
    /// OpenWorkspace after it. Once any workspace exists, OpenWorkspace becomes primary and
    /// ManageWorkspaces is added.
    /// </summary>
    private static ContextualPresentation ResolveNoSelection(ContextFacts facts)
    {
        if (!facts.HasAnyWorkspace)
            return Presentation(
                EmdsLifecyclePhase.SetUp,
                "AdaptiveContextFirstLaunchTitle",
                "AdaptiveStatusNoWorkspaces",
                "AdaptiveGuidanceFirstWorkspace",
                ContextualActionId.CreateWorkspace,
                ContextualActionId.OpenWorkspace);

        return Presentation(
            EmdsLifecyclePhase.SetUp,
            "AdaptiveContextWorkspaceHomeTitle",
            "AdaptiveStatusWorkspaceAvailable",
            "AdaptiveGuidanceChooseWorkspace",
            ContextualActionId.OpenWorkspace,
            ContextualActionId.CreateWorkspace,
            ContextualActionId.ManageWorkspaces);
    }

    /// <summary>
    /// Every state except Ready goes through StudyPresentation and so reports phase Define. Ready
    /// alone moves to Build, with CreateAnalysis as primary. Unknown uses MainPane keys and has
    /// MoreActions as primary with no secondaries, so HasSecondaryActions is false for it.
    /// NeedsOverlay and OverlayFailed list the same actions and differ only in their text keys.
    /// </summary>
    private static ContextualPresentation ResolveStudy(ContextFacts facts)
    {
        return facts.StudyState switch
        {
            StudyPreparationState.Unknown => StudyPresentation(
                "MainPaneSetupUnknown",
                "MainPaneHelpStudyBody",
                ContextualActionId.MoreActions),
            StudyPreparationState.NeedsBoundary => StudyPresentation(
                "AdaptiveStatusStudyNeedsBoundary",
                "AdaptiveGuidanceStudyBoundary",
                ContextualActionId.DefineStudyBoundary,
                ContextualActionId.MoreActions),
            StudyPreparationState.NeedsIncludedFeatures => StudyPresentation(
                "AdaptiveStatusStudyNeedsFeatures",
                "AdaptiveGuidanceStudyFeatures",
                ContextualActionId.ChooseStudyFeatures,
                ContextualActionId.DefineStudyBoundary,
                ContextualActionId.MoreActions),
            StudyPreparationState.NeedsOverlay => StudyPresentation(
                "AdaptiveStatusStudyOverlayMissing",
                "AdaptiveGuidanceOverlayMissing",
                ContextualActionId.AddStudyArea,
                ContextualActionId.ArchiveItem,
                ContextualActionId.MoreActions),
            StudyPreparationState.GeneratingOverlay => StudyPresentation(
                "AdaptiveStatusStudyOverlayRunning",
                "AdaptiveGuidanceOverlayRunning",
                ContextualActionId.ViewProgress,
                ContextualActionId.CancelRun),
            StudyPreparationState.OverlayFailed => StudyPresentation(
                "AdaptiveStatusStudyOverlayFailed",
                "AdaptiveGuidanceOverlayFailedCreateNew",
                ContextualActionId.AddStudyArea,
                ContextualActionId.ArchiveItem,
                ContextualActionId.MoreActions),
            StudyPreparationState.OverlayStale => StudyPresentation(
                "AdaptiveStatusStudyOverlayStale",
                "AdaptiveGuidanceOverlayStale",
                ContextualActionId.GenerateOverlay,
                ContextualActionId.ChooseStudyFeatures,
                ContextualActionId.MoreActions),
            StudyPreparationState.Ready => Presentation(
                EmdsLifecyclePhase.Build,
                "AdaptiveContextStudyTitle",
                "AdaptiveStatusStudyReady",
                "AdaptiveGuidanceCreateAnalysis",
                ContextualActionId.CreateAnalysis,
                ContextualActionId.MoreActions),
            _ => throw new ArgumentOutOfRangeException(nameof(facts), facts.StudyState, null)
        };
    }

    /// <summary>
    /// Fixes the phase to Define and the title to the study title, so ResolveStudy's arms vary only
    /// the status, guidance and actions.
    /// </summary>
    private static ContextualPresentation StudyPresentation(
        string statusResourceKey,
        string guidanceResourceKey,
        ContextualActionId primary,
        params ContextualActionId[] secondary)
    {
        return Presentation(
            EmdsLifecyclePhase.Define,
            "AdaptiveContextStudyTitle",
            statusResourceKey,
            guidanceResourceKey,
            primary,
            secondary);
    }

    /// <summary>
    /// Splits only on whether the analysis has tasks. An empty analysis leads with
    /// ChooseAnalysisGoal and keeps AddTask as its first secondary. An analysis with tasks promotes
    /// AddTask to primary and appends MoreActions. Both cases stay in phase Build.
    /// </summary>
    private static ContextualPresentation ResolveAnalysis(ContextFacts facts)
    {
        if (!facts.AnalysisHasTasks)
            return Presentation(
                EmdsLifecyclePhase.Build,
                "AdaptiveContextAnalysisTitle",
                "AdaptiveStatusAnalysisEmpty",
                "AdaptiveGuidanceChooseAnalysisGoal",
                ContextualActionId.ChooseAnalysisGoal,
                ContextualActionId.AddTask,
                ContextualActionId.OpenPipelineBuilder,
                ContextualActionId.ManageScenarios);

        return Presentation(
            EmdsLifecyclePhase.Build,
            "AdaptiveContextAnalysisTitle",
            "AdaptiveStatusAnalysisHasTasks",
            "AdaptiveGuidanceExtendAnalysis",
            ContextualActionId.AddTask,
            ContextualActionId.OpenPipelineBuilder,
            ContextualActionId.ManageScenarios,
            ContextualActionId.MoreActions);
    }

    private static ContextualPresentation ResolveTask(ContextFacts facts)
    {
        // Any readiness value other than Ready counts as incomplete, including values not named
        // here. No arm throws for an unknown task state.
        var ready = facts.TaskState == TaskReadinessState.Ready;
        // One list feeds both outcomes below, so each condition only inserts or skips an entry.
        // ManageScenarios and MoreActions are always present, and MoreActions is always last.
        var secondary = new List<ContextualActionId>();

        if (facts.TaskHasHotlinkResults)
            secondary.Add(ContextualActionId.OpenHotlinkViewer);

        // The wizard comes early while the task is incomplete; once complete it
        // remains available, but run takes the primary position.
        if (facts.SupportsTaskWizard && !ready)
            secondary.Add(ContextualActionId.ConfigureTaskWithWizard);

        if (facts.SupportsChildTasks)
            secondary.Add(ContextualActionId.AddChildTask);

        secondary.Add(ContextualActionId.ManageScenarios);

        // Example: a ready task with hotlink results, wizard support and child tasks gives
        // OpenHotlinkViewer, AddChildTask, ManageScenarios, ConfigureTaskWithWizard, MoreActions.
        // The same task when not ready gives OpenHotlinkViewer, ConfigureTaskWithWizard,
        // AddChildTask, ManageScenarios, MoreActions.
        if (facts.SupportsTaskWizard && ready)
            secondary.Add(ContextualActionId.ConfigureTaskWithWizard);

        secondary.Add(ContextualActionId.MoreActions);

        // Readiness also picks the phase and primary: Build with FinishTaskSetup while incomplete,
        // Run with RunTask once ready.
        if (!ready)
            return Presentation(
                EmdsLifecyclePhase.Build,
                "AdaptiveContextTaskTitle",
                "AdaptiveStatusTaskIncomplete",
                "AdaptiveGuidanceFinishTaskSetup",
                ContextualActionId.FinishTaskSetup,
                secondary.ToArray());

        return Presentation(
            EmdsLifecyclePhase.Run,
            "AdaptiveContextTaskTitle",
            "AdaptiveStatusTaskReady",
            "AdaptiveGuidanceRunTask",
            ContextualActionId.RunTask,
            secondary.ToArray());
    }

    /// <summary>
    /// Empty, Incomplete and Invalid keep phase Build and each lead with a different action. Only
    /// Ready moves to Run, with RunPipeline as primary. Unlisted states throw.
    /// </summary>
    private static ContextualPresentation ResolvePipeline(ContextFacts facts)
    {
        return facts.PipelineState switch
        {
            PipelineReadinessState.Empty => Presentation(
                EmdsLifecyclePhase.Build,
                "AdaptiveContextPipelineTitle",
                "AdaptiveStatusPipelineEmpty",
                "AdaptiveGuidanceAddPipelineStep",
                ContextualActionId.AddPipelineStep,
                ContextualActionId.OpenPipelineBuilder,
                ContextualActionId.ManageScenarios,
                ContextualActionId.MoreActions),
            PipelineReadinessState.Incomplete => Presentation(
                EmdsLifecyclePhase.Build,
                "AdaptiveContextPipelineTitle",
                "AdaptiveStatusPipelineIncomplete",
                "AdaptiveGuidanceContinuePipeline",
                ContextualActionId.OpenPipelineBuilder,
                ContextualActionId.AddChildTask,
                ContextualActionId.ManageScenarios,
                ContextualActionId.MoreActions),
            PipelineReadinessState.Invalid => Presentation(
                EmdsLifecyclePhase.Build,
                "AdaptiveContextPipelineTitle",
                "AdaptiveStatusPipelineInvalid",
                "AdaptiveGuidanceResolvePipelineIssues",
                ContextualActionId.ResolvePipelineIssues,
                ContextualActionId.OpenPipelineBuilder,
                ContextualActionId.MoreActions),
            PipelineReadinessState.Ready => Presentation(
                EmdsLifecyclePhase.Run,
                "AdaptiveContextPipelineTitle",
                "AdaptiveStatusPipelineReady",
                "AdaptiveGuidanceRunPipeline",
                ContextualActionId.RunPipeline,
                ContextualActionId.OpenPipelineBuilder,
                ContextualActionId.AddChildTask,
                ContextualActionId.ManageScenarios,
                ContextualActionId.MoreActions),
            _ => throw new ArgumentOutOfRangeException(nameof(facts), facts.PipelineState, null)
        };
    }

    /// <summary>
    /// A running run offers only ViewProgress and ViewRunDetails, and the multi-iteration flag
    /// changes only the status key. A completed run moves to Review. There, RunHasResults chooses
    /// between the result viewers, led by ViewResultsOnMap, and just ViewRunDetails plus
    /// MoreActions. Unknown stays in Run with the same two actions.
    /// </summary>
    private static ContextualPresentation ResolveRun(ContextFacts facts)
    {
        return facts.RunState switch
        {
            RunExecutionState.Running => Presentation(
                EmdsLifecyclePhase.Run,
                "AdaptiveContextRunTitle",
                facts.IsMultiIterationRun
                    ? "AdaptiveStatusMultiIterationRunRunning"
                    : "AdaptiveStatusRunRunning",
                "AdaptiveGuidanceRunRunning",
                ContextualActionId.ViewProgress,
                ContextualActionId.ViewRunDetails),
            RunExecutionState.Failed => ResolveFailedRun(facts),
            RunExecutionState.Cancelled => ResolveCancelledRun(facts),
            RunExecutionState.Completed => facts.RunHasResults
                ? Presentation(
                    EmdsLifecyclePhase.Review,
                    "AdaptiveContextRunTitle",
                    "AdaptiveStatusRunCompletedWithResults",
                    "AdaptiveGuidanceReviewRunResults",
                    ContextualActionId.ViewResultsOnMap,
                    ContextualActionId.ViewResultsTable,
                    ContextualActionId.ViewResultsChart,
                    ContextualActionId.CompareResults,
                    ContextualActionId.MoreActions)
                : Presentation(
                    EmdsLifecyclePhase.Review,
                    "AdaptiveContextRunTitle",
                    "AdaptiveStatusRunCompleted",
                    "AdaptiveGuidanceReviewRun",
                    ContextualActionId.ViewRunDetails,
                    ContextualActionId.MoreActions),
            RunExecutionState.Unknown => Presentation(
                EmdsLifecyclePhase.Run,
                "AdaptiveContextRunTitle",
                "AdaptiveStatusRunUnavailable",
                "AdaptiveGuidanceRunUnavailable",
                ContextualActionId.ViewRunDetails,
                ContextualActionId.MoreActions),
            _ => throw new ArgumentOutOfRangeException(nameof(facts), facts.RunState, null)
        };
    }

    /// <summary>
    /// Eligible goes to the shared resumable set. Blocked and every other eligibility value list
    /// the same actions, led by ReviewFailure, and differ only in the guidance key.
    /// </summary>
    private static ContextualPresentation ResolveFailedRun(ContextFacts facts)
    {
        return facts.ResumeEligibility switch
        {
            RunResumeEligibilityState.Eligible => ResumableRunPresentation(
                "AdaptiveStatusRunFailedCheckpointAvailable"),
            RunResumeEligibilityState.Blocked => Presentation(
                EmdsLifecyclePhase.Run,
                "AdaptiveContextRunTitle",
                "AdaptiveStatusRunFailed",
                "AdaptiveGuidanceRunResumeBlocked",
                ContextualActionId.ReviewFailure,
                ContextualActionId.ViewRunDetails,
                ContextualActionId.RetryRun,
                ContextualActionId.MoreActions),
            _ => Presentation(
                EmdsLifecyclePhase.Run,
                "AdaptiveContextRunTitle",
                "AdaptiveStatusRunFailed",
                "AdaptiveGuidanceRunResumeUnavailable",
                ContextualActionId.ReviewFailure,
                ContextualActionId.ViewRunDetails,
                ContextualActionId.RetryRun,
                ContextualActionId.MoreActions)
        };
    }

    /// <summary>
    /// Leads with RetryRun instead of ReviewFailure. ReviewFailure is kept for Blocked and dropped
    /// in the catch-all case, which has only ViewRunDetails and MoreActions after the primary.
    /// </summary>
    private static ContextualPresentation ResolveCancelledRun(ContextFacts facts)
    {
        return facts.ResumeEligibility switch
        {
            RunResumeEligibilityState.Eligible => ResumableRunPresentation(
                "AdaptiveStatusRunCancelledCheckpointAvailable"),
            RunResumeEligibilityState.Blocked => Presentation(
                EmdsLifecyclePhase.Run,
                "AdaptiveContextRunTitle",
                "AdaptiveStatusRunCancelled",
                "AdaptiveGuidanceRunResumeBlocked",
                ContextualActionId.RetryRun,
                ContextualActionId.ViewRunDetails,
                ContextualActionId.ReviewFailure,
                ContextualActionId.MoreActions),
            _ => Presentation(
                EmdsLifecyclePhase.Run,
                "AdaptiveContextRunTitle",
                "AdaptiveStatusRunCancelled",
                "AdaptiveGuidanceRunResumeUnavailable",
                ContextualActionId.RetryRun,
                ContextualActionId.ViewRunDetails,
                ContextualActionId.MoreActions)
        };
    }

    /// <summary>
    /// Shared by failed and cancelled runs with a resumable checkpoint, which differ only in the
    /// status key. ResumeFromCheckpoint is primary, and RetryRun is still offered.
    /// </summary>
    private static ContextualPresentation ResumableRunPresentation(string statusResourceKey)
    {
        return Presentation(
            EmdsLifecyclePhase.Run,
            "AdaptiveContextRunTitle",
            statusResourceKey,
            "AdaptiveGuidanceRunResumeAvailable",
            ContextualActionId.ResumeFromCheckpoint,
            ContextualActionId.ReviewFailure,
            ContextualActionId.ViewRunDetails,
            ContextualActionId.RetryRun,
            ContextualActionId.MoreActions);
    }

    /// <summary>
    /// Builds descriptors with an ImmutableArray builder instead of calling Presentation. The
    /// primary is always ViewResultsOnMap. Secondaries are Table and Chart, then HotlinkViewer and
    /// CompareResults when their flags are set, then MoreActions. That gives three entries with
    /// both flags false and five with both true. This method reads SupportsHotlinkViewer, not the
    /// TaskHasHotlinkResults flag that ResolveTask uses.
    /// </summary>
    private static ContextualPresentation ResolveResult(ContextFacts facts)
    {
        var secondary = ImmutableArray.CreateBuilder<ContextualActionDescriptor>();
        secondary.Add(ContextualActions.Get(ContextualActionId.ViewResultsTable));
        secondary.Add(ContextualActions.Get(ContextualActionId.ViewResultsChart));

        if (facts.SupportsHotlinkViewer)
            secondary.Add(ContextualActions.Get(ContextualActionId.OpenHotlinkViewer));

        if (facts.HasComparableResults)
            secondary.Add(ContextualActions.Get(ContextualActionId.CompareResults));

        secondary.Add(ContextualActions.Get(ContextualActionId.MoreActions));

        return new ContextualPresentation(
            EmdsLifecyclePhase.Review,
            "AdaptiveContextResultTitle",
            "AdaptiveStatusResultReady",
            "AdaptiveGuidanceReviewResult",
            ContextualActions.Get(ContextualActionId.ViewResultsOnMap),
            secondary.ToImmutable());
    }

    /// <summary>
    /// Resolves the primary and each secondary id through ContextualActions.Get, keeping the
    /// argument order. It always yields an initialised ImmutableArray, which is empty when no
    /// secondaries are passed.
    /// </summary>
    private static ContextualPresentation Presentation(
        EmdsLifecyclePhase phase,
        string titleResourceKey,
        string statusResourceKey,
        string guidanceResourceKey,
        ContextualActionId primary,
        params ContextualActionId[] secondary)
    {
        return new ContextualPresentation(
            phase,
            titleResourceKey,
            statusResourceKey,
            guidanceResourceKey,
            ContextualActions.Get(primary),
            secondary.Select(ContextualActions.Get).ToImmutableArray());
    }
}
