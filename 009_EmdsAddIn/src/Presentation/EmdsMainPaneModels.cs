/*
 * Enumerations shared by the main pane's presentation code. They cover lifecycle phases, setup
 * state, the kind of item in context, contextual action ids, and readiness states of studies,
 * pipelines, tasks, runs and run resumption. A workspace's association with a project is also
 * here. None of them sets explicit values, so each member's number follows declaration order and
 * the first member is the default.
 */
using Emds.AddIn.Services;
using Emds.Core.Domain;

namespace Emds.AddIn.Presentation;

/// <summary>
/// Values rise from SetUp to Review, so numeric comparisons follow the phase order.
/// </summary>
public enum EmdsLifecyclePhase
{
    SetUp,
    Define,
    Build,
    Run,
    Review
}

public enum MainPaneSetupState
{
    Unknown,
    NeedsSetup,
    Blocked,
    Ready,
    None,
    NoSetup,
    Unpaired
}

public enum ContextKind
{
    None,
    Workspace,
    StudyArea,
    Analysis,
    Task,
    Pipeline,
    Run,
    Result
}

/// <summary>
/// Inserting a member anywhere but the end renumbers every member after it, which matters wherever
/// these ids are compared or stored as integers.
/// </summary>
public enum ContextualActionId
{
    CreateWorkspace,
    OpenWorkspace,
    ReturnToActiveWorkspace,
    ManageWorkspaces,
    AddStudyArea,
    DefineStudyBoundary,
    ChooseStudyFeatures,
    GenerateOverlay,
    RetryOverlay,
    CreateAnalysis,
    ChooseAnalysisGoal,
    AddTask,
    AddChildTask,
    OpenPipelineBuilder,
    AddPipelineStep,
    ResolvePipelineIssues,
    ManageScenarios,
    FinishTaskSetup,
    RunTask,
    RunPipeline,
    ViewProgress,
    PauseAfterCurrentIteration,
    CancelRun,
    ReviewFailure,
    ResumeFromCheckpoint,
    RetryRun,
    ViewRunDetails,
    ViewResultsOnMap,
    ViewResultsTable,
    ViewResultsChart,
    OpenHotlinkViewer,
    CompareResults,
    MoreActions,
    ArchiveItem,
    ConfigureTaskWithWizard,
    DescribeToEmds,
    OpenRunResult,
    OpenLatestResult
}

public enum StudyPreparationState
{
    NeedsBoundary,
    NeedsIncludedFeatures,
    NeedsOverlay,
    GeneratingOverlay,
    OverlayFailed,
    Ready,
    OverlayStale,
    Unknown
}

public enum PipelineReadinessState
{
    Empty,
    Incomplete,
    Invalid,
    Ready
}

public enum TaskReadinessState
{
    Incomplete,
    Ready
}

public enum RunExecutionState
{
    Unknown,
    Running,
    Failed,
    Completed,
    Cancelled
}

public enum RunResumeEligibilityState
{
    NotAvailable,
    Eligible,
    Blocked
}

public enum WorkspaceProjectAssociationKind
{
    NoProject,
    Independent,
    Connected,
    Ambiguous
}
