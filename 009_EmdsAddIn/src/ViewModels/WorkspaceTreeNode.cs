/*
 * Builds and holds a view-model tree of workspace, study, analysis, task, run and result nodes for
 * a tree view and a pane. FromWorkspace walks a Workspace downward and leaves out hidden entities.
 * It sorts each level newest first and gives each task its run and result nodes through
 * BuildTaskNode, using run lineage to decide which results belong to which run. LinkScenarios runs
 * once per study after all its analyses are added, setting ScenarioBaseline and ScenarioAnalyses.
 * PaneChildren, LatestResults and SegmentsForPath rely on that. Pane and map state is set on nodes
 * afterwards and raises change notifications for the values derived from it. Static path helpers
 * search Children by reference to find a node's study, workspace or ArcGIS group segments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;

namespace Emds.AddIn.ViewModels
{
    /// <summary>
    /// Represents one node in the workspace tree hierarchy.
    /// Supports unlimited nesting via the Children collection.
    /// </summary>
    public sealed partial class WorkspaceTreeNode : ViewModelBase
    {
        /// <summary>
        /// Key under which task metadata JSON holds the plain-text comment; ReadTaskComments reads
        /// it for the task's comments preview.
        /// </summary>
        private const string CommentPlainTextMetadataKey = Emds.Core.Comments.CommentFormats.PlainKey;
        /// <summary>
        /// Backing fields for state set after construction; each setter goes through SetField,
        /// whose bool result lets some setters also announce their derived properties.
        /// </summary>
        private StudyOverlayState _overlayState;
        private MainPaneSetupState _paneSetupState;
        private ScenarioTaskBadge _paneScenarioBadge;
        private bool _isExpanded;
        private bool _isSelected;

        /// <summary>
        /// Scenario analyses linked to this analysis as their baseline, in tree order.
        /// </summary>
        internal List<WorkspaceTreeNode> ScenarioAnalyses { get; } = new();

        /// <summary>
        /// These start empty, so PaneScenarioCaptionSuffix can read Length before any caption is
        /// assigned.
        /// </summary>
        private string _paneScenarioCaption = string.Empty;
        private string _paneScenarioDetail = string.Empty;
        private string _paneRollupText = string.Empty;
        /// <summary>
        /// Map state starts Unknown until something sets it from the actual layer.
        /// </summary>
        private PaneMapState _paneMapState = PaneMapState.Unknown;
        private string _paneMapText = string.Empty;

        /// <summary>
        /// The hierarchy as built. A task's list holds its run nodes first, then results no run
        /// claimed, then child tasks. PaneChildren reshapes this list for the pane.
        /// </summary>
        public ObservableCollection<WorkspaceTreeNode> Children { get; } = new();

        /// <summary>
        /// Optional text arguments become empty strings, so Contains and IsNullOrWhiteSpace checks
        /// on them need no null handling; Label is stored as given.
        /// </summary>
        public WorkspaceTreeNode(
            WorkspaceTreeNodeKind kind,
            System.Guid id,
            string label,
            string detail = null,
            string commentsPreview = null,
            System.DateTime? lastActivityUtc = null,
            string engineType = null,
            string dataKind = null,
            string runStatus = null,
            string runKind = null,
            RunResumeEligibilityState resumeEligibility = RunResumeEligibilityState.NotAvailable,
            int? lastCommittedIterationIndex = null,
            int? nextIterationIndex = null,
            int? totalIterationCount = null,
            string resumeBlockedReason = null)
        {
            Kind = kind;
            Id = id;
            Label = label;
            Detail = detail ?? string.Empty;
            CommentsPreview = commentsPreview ?? string.Empty;
            LastActivityUtc = lastActivityUtc;
            EngineType = engineType ?? string.Empty;
            DataKind = dataKind ?? string.Empty;
            RunStatus = runStatus ?? string.Empty;
            RunKind = runKind ?? string.Empty;
            ResumeEligibility = resumeEligibility;
            LastCommittedIterationIndex = lastCommittedIterationIndex;
            NextIterationIndex = nextIterationIndex;
            TotalIterationCount = totalIterationCount;
            ResumeBlockedReason = resumeBlockedReason ?? string.Empty;
        }

        public WorkspaceTreeNodeKind Kind { get; }
        public System.Guid Id { get; }
        public string Detail { get; }
        public string CommentsPreview { get; }
        public System.DateTime? LastActivityUtc { get; }
        public string RunStatus { get; }
        public string RunKind { get; }
        public RunResumeEligibilityState ResumeEligibility { get; }
        public int? LastCommittedIterationIndex { get; }
        public int? NextIterationIndex { get; }
        public int? TotalIterationCount { get; }
        public string ResumeBlockedReason { get; }
        /// <summary>
        /// Only the Eligible state allows resuming; NotAvailable, the default when no checkpoint
        /// state was supplied, does not.
        /// </summary>
        public bool CanResumeFromCheckpoint => ResumeEligibility == RunResumeEligibilityState.Eligible;

        public string EngineType { get; }
        /// <summary>
        /// Engine type is compared ignoring case, so "workflow" and "WORKFLOW" both mark a workflow
        /// task.
        /// </summary>
        public bool IsWorkflowTask => Kind == WorkspaceTreeNodeKind.Task &&
                                      string.Equals(EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Converted to local time and shown with the short "g" date-time pattern of the current
        /// culture.
        /// </summary>
        public string LastActivityText => LastActivityUtc.HasValue
            ? $"Last activity: {LastActivityUtc.Value.ToLocalTime():g}"
            : "Last activity: unknown";

        public bool IsScenarioRun => Kind == WorkspaceTreeNodeKind.Run &&
                                     string.Equals(RunKind, "scenario", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A scenario run counts as a preview when its label contains "Preview" or its notes
        /// contain "preview", both ignoring case. For example, a scenario run labelled "Preview A
        /// (Scenario)" is a preview run.
        /// </summary>
        public bool IsPreviewScenarioRun => IsScenarioRun &&
                                            (Label.Contains("Preview", StringComparison.OrdinalIgnoreCase) ||
                                             CommentsPreview.Contains("preview", StringComparison.OrdinalIgnoreCase));

        public string KindLabel
        {
            get
            {
                // For runs, the preview test is checked before the plain scenario test, so a
                // preview scenario run gets "Preview Scenario" rather than "Scenario". Any kind
                // not listed falls back to the enum name.
                return Kind switch
                {
                    WorkspaceTreeNodeKind.Workspace => "Workspace",
                    WorkspaceTreeNodeKind.Study => "Study",
                    WorkspaceTreeNodeKind.Analysis => "Analysis",
                    WorkspaceTreeNodeKind.Task => "Task",
                    WorkspaceTreeNodeKind.Result => "Result",
                    WorkspaceTreeNodeKind.Run => IsPreviewScenarioRun
                        ? "Preview Scenario"
                        : IsScenarioRun
                            ? "Scenario"
                            : "Run",
                    _ => Kind.ToString()
                };
            }
        }

        public string DataKind { get; }
        public string DataKindLabel => DataKind;
        /// <summary>
        /// The badge shows only on studies whose metadata gave a data kind; ReadStudyDataKind
        /// yields "Raster", "Vector" or an empty string.
        /// </summary>
        public bool ShowDataKindBadge => Kind == WorkspaceTreeNodeKind.Study
                                         && !string.IsNullOrWhiteSpace(DataKind);

        /// <summary>
        /// True when the study names an output layer.
        /// </summary>
        public bool HasOverlayName { get; init; }

        /// <summary>
        /// True when this entity's metadata marks it archived.
        /// </summary>
        public bool IsArchived { get; init; }

        /// <summary>
        /// The analysis an analysis was created from as a scenario; null for ordinary
        /// analyses.
        /// </summary>
        public System.Guid? ScenarioOfAnalysisId { get; init; }

        /// <summary>
        /// The task a scenario task was created from; null for ordinary tasks.
        /// </summary>
        public System.Guid? ScenarioBaselineTaskId { get; init; }

        /// <summary>
        /// Finds the baseline task id from task metadata in two steps. It first tries a top-level
        /// "scenario_baseline_task_id" string. It then tries "scenario"."source_task_id", which is
        /// skipped when "scenario"."is_replacement_source" is true. An id equal to the task's own
        /// id is ignored at either step, so a task never becomes its own baseline. Blank,
        /// non-object or malformed metadata gives null.
        /// </summary>
        internal static System.Guid? ReadScenarioBaselineTaskId(System.Guid taskId, string metadata)
        {
            if (string.IsNullOrWhiteSpace(metadata))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(metadata);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                // If the explicit id is missing, not a GUID or equals taskId, control falls
                // through to the "scenario" object instead of returning null.
                if (root.TryGetProperty("scenario_baseline_task_id", out var explicitBaseline) &&
                    explicitBaseline.ValueKind == JsonValueKind.String &&
                    System.Guid.TryParse(explicitBaseline.GetString(), out var explicitBaselineId) &&
                    explicitBaselineId != taskId)
                {
                    return explicitBaselineId;
                }

                if (!root.TryGetProperty("scenario", out var scenario) ||
                    scenario.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                // The replacement flag only blocks the source_task_id fallback; an explicit
                // baseline id above has already been returned.
                if (scenario.TryGetProperty("is_replacement_source", out var isReplacementSource) &&
                    isReplacementSource.ValueKind == JsonValueKind.True)
                {
                    return null;
                }

                if (scenario.TryGetProperty("source_task_id", out var sourceTask) &&
                    sourceTask.ValueKind == JsonValueKind.String &&
                    System.Guid.TryParse(sourceTask.GetString(), out var sourceTaskId) &&
                    sourceTaskId != taskId)
                {
                    return sourceTaskId;
                }

                return null;
            }
            catch (JsonException)
            {
                // Malformed JSON means no baseline instead of an exception reaching tree building.
                return null;
            }
        }

        /// <summary>
        /// The analysis this analysis was cloned from as a scenario, resolved when the tree
        /// links siblings; null for a baseline or an unresolved scenario.
        /// </summary>
        internal WorkspaceTreeNode ScenarioBaseline { get; private set; }

        /// <summary>
        /// Whether this analysis is a scenario whose baseline sibling is present in the tree.
        /// </summary>
        internal bool IsLinkedScenario => ScenarioBaseline != null;

        /// <summary>
        /// The rows shown under this node in the pane, in tree order.
        /// </summary>
        public IReadOnlyList<WorkspaceTreeNode> PaneChildren
        {
            get
            {
                switch (Kind)
                {
                    case WorkspaceTreeNodeKind.Study:
                        // A linked scenario analysis is folded under its baseline, not
                        // listed beside it.
                        return Children.Where(child => !child.IsLinkedScenario).ToArray();
                    case WorkspaceTreeNodeKind.Analysis:
                        // Scenario analyses created from this one follow its tasks.
                        return Children.Concat(ScenarioAnalyses).ToArray();
                    // Run nodes themselves are not listed for a task. The pane shows the results
                    // of the latest qualifying run, or the task's unclaimed results, followed by
                    // nested tasks. Unclaimed results are left out when a run qualifies.
                    case WorkspaceTreeNodeKind.Task:
                        return LatestResults
                            .Concat(Children.Where(child => child.Kind == WorkspaceTreeNodeKind.Task))
                            .ToArray();
                    // These are leaves in the pane even though a run node holds result children.
                    case WorkspaceTreeNodeKind.Result:
                    case WorkspaceTreeNodeKind.Run:
                        return Array.Empty<WorkspaceTreeNode>();
                    default:
                        // The workspace and any other kind list their children unchanged, copied
                        // into a new array on each read.
                        return Children.ToArray();
                }
            }
        }

        /// <summary>
        /// Picks results for a task. The first child run that this task owns as completed and that
        /// has at least one result child is used. Run children are added newest first by end time,
        /// or start time when there is no end time, so this is the newest such run. When no run
        /// qualifies, the task's directly held results are returned instead. For example, if the
        /// newest completed run has no results but an older one does, the older run's results are
        /// shown.
        /// </summary>
        public IReadOnlyList<WorkspaceTreeNode> LatestResults
        {
            get
            {
                if (Kind != WorkspaceTreeNodeKind.Task)
                {
                    return Array.Empty<WorkspaceTreeNode>();
                }

                var latestRun = Children.FirstOrDefault(child =>
                    IsOwnCompletedRun(child)
                    && child.Children.Any(result => result.Kind == WorkspaceTreeNodeKind.Result));
                if (latestRun == null)
                {
                    return Children
                        .Where(child => child.Kind == WorkspaceTreeNodeKind.Result)
                        .ToArray();
                }

                return latestRun.Children
                    .Where(result => result.Kind == WorkspaceTreeNodeKind.Result)
                    .ToArray();
            }
        }

        /// <summary>
        /// Whether <paramref name="run"/> is a completed run this task owns. Scenario runs
        /// count only for a scenario task.
        /// </summary>
        public bool IsOwnCompletedRun(WorkspaceTreeNode run)
        {
            // The node-level check requires this node to be a task and the argument to be a run,
            // then applies the shared status and kind rule using this task's scenario status.
            return Kind == WorkspaceTreeNodeKind.Task
                   && run.Kind == WorkspaceTreeNodeKind.Run
                   && IsOwnCompletedRun(IsScenarioTask, run.RunKind, run.RunStatus);
        }

        /// <summary>
        /// A run counts when its status is "completed", ignoring case. A run whose kind is
        /// "scenario" counts only for a scenario task. For example, a non-scenario task with a run
        /// of kind "Scenario" and status "Completed" gives false; the same run for a scenario task
        /// gives true.
        /// </summary>
        internal static bool IsOwnCompletedRun(bool scenarioTask, string runKind, string runStatus)
        {
            return string.Equals(runStatus, "completed", StringComparison.OrdinalIgnoreCase)
                   && (scenarioTask || !string.Equals(runKind, "scenario", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only tasks have runs; any other kind returns an empty array rather than null.
        /// </summary>
        public IReadOnlyList<WorkspaceTreeNode> Runs
        {
            get
            {
                if (Kind != WorkspaceTreeNodeKind.Task)
                {
                    return Array.Empty<WorkspaceTreeNode>();
                }

                return Children
                    .Where(child => child.Kind == WorkspaceTreeNodeKind.Run)
                    .ToArray();
            }
        }

        public StudyOverlayState OverlayState
        {
            get => _overlayState;
            set => SetField(ref _overlayState, value);
        }

        public MainPaneSetupState PaneSetupState
        {
            get => _paneSetupState;
            set => SetField(ref _paneSetupState, value);
        }

        public ScenarioTaskBadge PaneScenarioBadge
        {
            get => _paneScenarioBadge;
            set
            {
                // IsPaneScenarioEdited is derived from the badge, so its change is raised only
                // when the badge actually changed.
                if (SetField(ref _paneScenarioBadge, value))
                {
                    OnPropertyChanged(nameof(IsPaneScenarioEdited));
                }
            }
        }

        public bool IsPaneScenarioEdited => PaneScenarioBadge == ScenarioTaskBadge.Edited;

        /// <summary>
        /// The scenario caption shown on the row.
        /// </summary>
        public string PaneScenarioCaption
        {
            get => _paneScenarioCaption;
            set
            {
                // The suffix is derived from the caption, so bindings to it are refreshed with it.
                if (SetField(ref _paneScenarioCaption, value))
                {
                    OnPropertyChanged(nameof(PaneScenarioCaptionSuffix));
                }
            }
        }

        /// <summary>
        /// A caption of "Edited copy" yields " · Edited copy"; an empty caption yields no suffix at
        /// all.
        /// </summary>
        public string PaneScenarioCaptionSuffix => _paneScenarioCaption.Length != 0
            ? " · " + _paneScenarioCaption
            : string.Empty;

        public string PaneScenarioDetail
        {
            get => _paneScenarioDetail;
            set => SetField(ref _paneScenarioDetail, value);
        }

        public string PaneRollupText
        {
            get => _paneRollupText;
            set => SetField(ref _paneRollupText, value);
        }

        /// <summary>
        /// DataKind is already normalized to "Raster" or "Vector" by ReadStudyDataKind, so the
        /// case-insensitive match is against that value.
        /// </summary>
        public bool IsRasterStudy => Kind == WorkspaceTreeNodeKind.Study
                                     && string.Equals(DataKind, "Raster", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Result nodes receive their table name as Detail in BuildTaskNode, so this is true when a
        /// result has a non-blank table name.
        /// </summary>
        public bool IsResultWithHotlink => Kind == WorkspaceTreeNodeKind.Result &&
                                            !string.IsNullOrWhiteSpace(Detail);

        /// <summary>Result wraps a raster layer.</summary>
        public bool IsRasterResult { get; init; }

        /// <summary>
        /// Visibility state of this row's map layer. <see cref="PaneMapChecked"/>,
        /// <see cref="HasMapCheckBox"/> and <see cref="IsPaneMapDimmed"/> project from it.
        /// </summary>
        internal PaneMapState PaneMapState
        {
            get => _paneMapState;
            set
            {
                // The three map projections read this state, so all three are raised together, and
                // only when the state actually changed.
                if (SetField(ref _paneMapState, value))
                {
                    OnPropertyChanged(nameof(PaneMapChecked));
                    OnPropertyChanged(nameof(HasMapCheckBox));
                    OnPropertyChanged(nameof(IsPaneMapDimmed));
                }
            }
        }

        /// <summary>The map CheckBox state.</summary>
        public bool? PaneMapChecked => PaneMapState.IsChecked;

        /// <summary>
        /// Whether a map CheckBox is shown at all.
        /// </summary>
        public bool HasMapCheckBox => PaneMapState.HasCheckBox;

        /// <summary>
        /// On while the layer is hidden by a parent group, so the row is dimmed.
        /// </summary>
        public bool IsPaneMapDimmed => PaneMapState.Status == PaneMapStatus.HiddenByParent;

        /// <summary>Plain-text mirror of <see cref="PaneMapState"/>.</summary>
        public string PaneMapText
        {
            get => _paneMapText;
            set => SetField(ref _paneMapText, value);
        }

        public bool HasComments => !string.IsNullOrWhiteSpace(CommentsPreview);

        /// <summary>
        /// Only workspaces, studies and tasks allow comment editing; analyses, runs and results do
        /// not.
        /// </summary>
        public bool CanEditComments => Kind is WorkspaceTreeNodeKind.Workspace
            or WorkspaceTreeNodeKind.Study
            or WorkspaceTreeNodeKind.Task;

        private string _label = string.Empty;
        /// <summary>
        /// Label is the only construction value that can change later, so it raises change
        /// notifications like the pane state.
        /// </summary>
        public string Label
        {
            get => _label;
            set => SetField(ref _label, value);
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetField(ref _isExpanded, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }

        /// <summary>
        /// Recurses through Children depth-first. Every node shown through PaneChildren or
        /// ScenarioAnalyses is also in some Children list, so all nodes are reached.
        /// </summary>
        public void ExpandRecursively()
        {
            IsExpanded = true;
            foreach (var child in Children)
                child.ExpandRecursively();
        }

        /// <summary>
        /// Mirror of ExpandRecursively, clearing IsExpanded on every node beneath as well.
        /// </summary>
        public void CollapseRecursively()
        {
            IsExpanded = false;
            foreach (var child in Children)
                child.CollapseRecursively();
        }

        /// <summary>
        /// Builds the full tree from a Workspace and its related runs.
        /// </summary>
        public static WorkspaceTreeNode FromWorkspace(
            Workspace ws,
            List<WorkflowRun> allRuns,
            List<ResultLineage> allLineages,
            IReadOnlyDictionary<System.Guid, WorkflowRunCheckpointTreeState> checkpointStates = null,
            bool includeArchived = false)
        {
            // The name falls back first to the project file name without its extension, for
            // example "C:\maps\Forest.aprx" gives "Forest", and then to a fixed placeholder.
            var workspaceName = !string.IsNullOrWhiteSpace(ws.Name)
                ? ws.Name
                : !string.IsNullOrWhiteSpace(ws.ProjectFile)
                    ? System.IO.Path.GetFileNameWithoutExtension(ws.ProjectFile)
                    : "(unnamed workspace)";

            // The description becomes the root's comments preview. Last activity is computed over
            // the whole hierarchy, including hidden entities that the tree leaves out.
            var root = new WorkspaceTreeNode(
                WorkspaceTreeNodeKind.Workspace,
                ws.WorkspaceId,
                workspaceName,
                BuildWorkspaceDetail(ws),
                ws.Description,
                ComputeLastActivityUtc(ws));

            // Studies are listed newest CreatedAt first, with ties broken by name ignoring case;
            // hidden studies are dropped unless archived and archived content is requested.
            var studies = ws.Studies
                .Where(s => IsVisible(s.Metadata, includeArchived))
                .OrderByDescending(s => s.CreatedAt)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var study in studies)
            {
                var studyDataKind = ReadStudyDataKind(study.Metadata);
                var studyNode = new WorkspaceTreeNode(
                    WorkspaceTreeNodeKind.Study,
                    study.StudyId,
                    FormatStudyLabel(study.Name, studyDataKind),
                    BuildStudyDetail(study),
                    study.Comments,
                    dataKind: studyDataKind)
                {
                    HasOverlayName = !string.IsNullOrWhiteSpace(study.OutputLayerName),
                    IsArchived = EntityMetadataFlags.IsArchived(study.Metadata)
                };

                var analyses = study.Analyses
                    .Where(a => IsVisible(a.Metadata, includeArchived))
                    .OrderByDescending(a => a.CreatedAt)
                    .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase);
                foreach (var analysis in analyses)
                {
                    // The analysis description becomes its detail text, and scenario-of metadata
                    // is read now so LinkScenarios can use it after all siblings exist.
                    var analysisNode = new WorkspaceTreeNode(
                        WorkspaceTreeNodeKind.Analysis,
                        analysis.AnalysisId,
                        analysis.Name,
                        analysis.Description)
                    {
                        IsArchived = EntityMetadataFlags.IsArchived(analysis.Metadata),
                        ScenarioOfAnalysisId = ReadScenarioOf(analysis.Metadata)
                    };

                    // Only tasks without a parent start here; BuildTaskNode adds nested tasks
                    // beneath their parents itself.
                    var topLevelTasks = analysis.Tasks
                        .Where(task => !task.ParentTaskId.HasValue &&
                                       IsVisible(task.Metadata, includeArchived))
                        .OrderByDescending(task => task.CreatedAt)
                        .ThenBy(task => task.Name, StringComparer.OrdinalIgnoreCase);
                    foreach (var task in topLevelTasks)
                    {
                        // The full task list of the analysis is passed on, so child tasks and
                        // results stored under sibling tasks can be found.
                        analysisNode.Children.Add(
                            BuildTaskNode(task, analysis.Tasks, allRuns, allLineages, checkpointStates, includeArchived));
                    }

                    studyNode.Children.Add(analysisNode);
                }

                // Linking must wait until every analysis of the study is added, because baselines
                // are looked up among the study's children by id. It also has to happen before
                // anything reads ScenarioBaseline.
                LinkScenarios(studyNode);
                root.Children.Add(studyNode);
            }

            return root;
        }

        /// <summary>
        /// Study nodes carry the kind prefix on their display label ("[V] Name").
        /// </summary>
        private static string FormatStudyLabel(string name, string dataKind)
        {
            // Any kind other than "Raster", including an empty or unknown kind, gets the vector
            // prefix.
            var prefix = string.Equals(dataKind, "Raster", StringComparison.OrdinalIgnoreCase) ? "[R]" : "[V]";
            return prefix + " " + name;
        }

        /// <summary>
        /// Removes exactly four characters when the label starts with "[V] " or "[R] ", ignoring
        /// case. For example, "[R] Elk habitat" gives "Elk habitat". Null or empty input gives an
        /// empty string, and other labels are returned unchanged.
        /// </summary>
        public static string StripStudyKindPrefix(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return string.Empty;
            }

            if (label.StartsWith("[V] ", StringComparison.OrdinalIgnoreCase) ||
                label.StartsWith("[R] ", StringComparison.OrdinalIgnoreCase))
            {
                return label.Substring(4);
            }

            return label;
        }

        /// <summary>
        /// Resolves the EMDS Study name (without the [V]/[R] kind prefix used in the
        /// tree view) that governs <paramref name="target"/>, or null when the node is
        /// not nested inside a Study.
        /// </summary>
        public static string FindAncestorStudyName(WorkspaceTreeNode root, WorkspaceTreeNode target)
        {
            // The path runs from root to target, so the last study on it is the nearest enclosing
            // study.
            var ancestors = new List<WorkspaceTreeNode>();
            if (!TryBuildPath(root, target, ancestors))
            {
                return null;
            }

            var study = ancestors.LastOrDefault(n => n.Kind == WorkspaceTreeNodeKind.Study);
            return study == null ? null : StripStudyKindPrefix(study.Label);
        }

        /// <summary>
        /// The names of <see cref="ResolveScopeGroupSegments(WorkspaceTreeNode, WorkspaceTreeNode)"/>
        /// as a plain list.
        /// </summary>
        public static IReadOnlyList<string> ResolveScopeGroupPath(WorkspaceTreeNode root, WorkspaceTreeNode target)
        {
            // Returns an empty list when the target is not under root or has no study above it.
            return ResolveScopeGroupSegments(root, target)
                .Select(segment => segment.Name)
                .ToArray();
        }

        /// <summary>
        /// The study → analysis → task path the scope group should be stored under, as
        /// identified segments: each step names the nearest matching ancestor node.
        /// </summary>
        public static IReadOnlyList<ArcGisGroupSegment> ResolveScopeGroupSegments(
            WorkspaceTreeNode root,
            WorkspaceTreeNode target)
        {
            var path = new List<WorkspaceTreeNode>();
            if (!TryBuildPath(root, target, path))
            {
                return Array.Empty<ArcGisGroupSegment>();
            }

            return SegmentsForPath(path);
        }

        /// <summary>
        /// The identified segments for a tree path from root to a node: study → analysis →
        /// task. A scenario analysis's group is named with its baseline's label.
        /// </summary>
        internal static IReadOnlyList<ArcGisGroupSegment> SegmentsForPath(IReadOnlyList<WorkspaceTreeNode> path)
        {
            // The last path element is the target. No study on the path means no segments. The
            // study segment is always first. The analysis segment is added when the target is an
            // analysis or anything below one, and the task segment only for targets below an
            // analysis. Each segment carries a name, a kind, a metadata key and the node id in "D"
            // format. For example, a result under study "[V] Elk", analysis "A1" and task "Fire
            // [Logic]" gives segments for "Elk", the A1 group name and "Fire".
            if (path.Count == 0)
            {
                return Array.Empty<ArcGisGroupSegment>();
            }

            var qualified = path[path.Count - 1];
            var study = path.LastOrDefault(n => n.Kind == WorkspaceTreeNodeKind.Study);
            if (study == null)
            {
                return Array.Empty<ArcGisGroupSegment>();
            }

            var segments = new List<ArcGisGroupSegment>
            {
                new ArcGisGroupSegment(
                    StripStudyKindPrefix(study.Label),
                    "study",
                    "emds/assessment_id",
                    study.Id.ToString("D"))
            };

            if (qualified.Kind is WorkspaceTreeNodeKind.Analysis or WorkspaceTreeNodeKind.Task
                or WorkspaceTreeNodeKind.Result or WorkspaceTreeNodeKind.Run)
            {
                // LastOrDefault takes the nearest analysis; likewise the task lookup below takes
                // the deepest task, so a result under a nested task is grouped under that nested
                // task.
                var analysis = path.LastOrDefault(n => n.Kind == WorkspaceTreeNodeKind.Analysis);
                if (analysis != null)
                {
                    // The group name comes from the analysis label together with its baseline's
                    // label, which is set only once LinkScenarios linked it. The analysis's own
                    // label is also passed as an extra name.
                    segments.Add(new ArcGisGroupSegment(
                        ArcGisLayerOrganization.AnalysisGroupName(analysis.Label, analysis.ScenarioBaseline?.Label),
                        "analysis",
                        "emds/analysis_id",
                        analysis.Id.ToString("D"),
                        new[] { analysis.Label }));
                    if (qualified.Kind != WorkspaceTreeNodeKind.Analysis)
                    {
                        var task = path.LastOrDefault(n => n.Kind == WorkspaceTreeNodeKind.Task);
                        if (task != null)
                        {
                            // Tasks carry an engine suffix on their tree label; the group
                            // name should match the result layer names, which do not.
                            var taskLabel = StripTaskEngineSuffix(task.Label);
                            segments.Add(new ArcGisGroupSegment(
                                taskLabel,
                                "task",
                                "emds/workflow_step_id",
                                task.Id.ToString("D")));
                        }
                    }
                }
            }

            return segments;
        }

        /// <summary>
        /// Tree task labels carry " [Engine]"; ArcGIS group folder names should match the
        /// result layer names, which do not.
        /// </summary>
        private static string StripTaskEngineSuffix(string label)
        {
            // Cuts at the last " [" when the label ends with "]" and the cut point is past the
            // first character. For example, "Fire [Logic]" gives "Fire", while "[Logic]" and "
            // [X]" are returned unchanged.
            if (string.IsNullOrEmpty(label))
            {
                return string.Empty;
            }

            var idx = label.LastIndexOf(" [", StringComparison.Ordinal);
            if (idx > 0 && label.EndsWith("]", StringComparison.Ordinal))
            {
                return label.Substring(0, idx);
            }

            return label;
        }

        /// <summary>
        /// Finds the <see cref="WorkspaceTreeNodeKind.Workspace"/> ancestor of
        /// <paramref name="target"/> among the tree's roots.
        /// </summary>
        public static bool TryResolveWorkspaceId(
            IEnumerable<WorkspaceTreeNode> roots,
            WorkspaceTreeNode target,
            out System.Guid workspaceId)
        {
            // The out value is Guid.Empty whenever false is returned.
            workspaceId = System.Guid.Empty;
            foreach (var root in roots)
            {
                var ancestors = new List<WorkspaceTreeNode>();
                if (TryBuildPath(root, target, ancestors))
                {
                    // FirstOrDefault takes the outermost workspace on the path, which is the root
                    // itself when the root is a workspace.
                    var workspaceNode = ancestors.FirstOrDefault(n => n.Kind == WorkspaceTreeNodeKind.Workspace);
                    if (workspaceNode != null)
                    {
                        workspaceId = workspaceNode.Id;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Depth-first search through Children by reference equality, with recursion as deep as the
        /// tree. On success, path holds every node from current to target. On failure, each level
        /// removes its own entry, so the caller's list returns to its prior contents.
        /// </summary>
        private static bool TryBuildPath(
            WorkspaceTreeNode current,
            WorkspaceTreeNode target,
            List<WorkspaceTreeNode> path)
        {
            path.Add(current);
            if (ReferenceEquals(current, target))
            {
                return true;
            }

            foreach (var child in current.Children)
            {
                if (TryBuildPath(child, target, path))
                {
                    return true;
                }
            }

            path.RemoveAt(path.Count - 1);
            return false;
        }

        /// <summary>
        /// A non-blank "data_kind" maps to "Raster" when it matches ignoring case, and to "Vector"
        /// otherwise; a missing or blank value gives an empty string. The bare catch also covers a
        /// non-object root or a non-string value, which throw from TryGetProperty or GetString.
        /// </summary>
        private static string ReadStudyDataKind(string metadataJson)
        {
            if (string.IsNullOrWhiteSpace(metadataJson))
            {
                return string.Empty;
            }

            try
            {
                using var document = JsonDocument.Parse(metadataJson);
                if (document.RootElement.TryGetProperty("data_kind", out var node))
                {
                    var value = node.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return string.Equals(value, "Raster", StringComparison.OrdinalIgnoreCase)
                            ? "Raster"
                            : "Vector";
                    }
                }
            }
            catch
            {
                // Ignore malformed metadata and show unknown kind.
            }

            return string.Empty;
        }

        /// <summary>
        /// Hidden entities are left out of the tree, unless archived content is included
        /// and the entity is archived.
        /// </summary>
        private static bool IsVisible(string metadata, bool includeArchived) =>
            !EntityMetadataFlags.IsHidden(metadata)
            || (includeArchived && EntityMetadataFlags.IsArchived(metadata));

        /// <summary>
        /// Builds one task node in stages: its runs, each holding its lineage results, then results
        /// no run claimed, then nested tasks built recursively with the same inputs. The active run
        /// is the newest completed run this task owns.
        /// </summary>
        private static WorkspaceTreeNode BuildTaskNode(
            EmdsTask task,
            IEnumerable<EmdsTask> allAnalysisTasks,
            List<WorkflowRun> allRuns,
            List<ResultLineage> allLineages,
            IReadOnlyDictionary<System.Guid, WorkflowRunCheckpointTreeState> checkpointStates,
            bool includeArchived)
        {
            // Workflow tasks find their runs through the workflow definition id; other tasks find
            // runs through step runs that name their task id.
            var isWorkflow = string.Equals(task.EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase);

            // The engine suffix added here is what StripTaskEngineSuffix later removes for ArcGIS
            // group names.
            var displayName = isWorkflow || string.IsNullOrEmpty(task.EngineType)
                ? task.Name
                : task.Name + " [" + task.EngineType + "]";

            var taskNode = new WorkspaceTreeNode(
                WorkspaceTreeNodeKind.Task,
                task.TaskId,
                displayName,
                BuildTaskDetail(task),
                ReadTaskComments(task.Metadata),
                engineType: task.EngineType)
            {
                IsArchived = EntityMetadataFlags.IsArchived(task.Metadata),
                ScenarioBaselineTaskId = ReadScenarioBaselineTaskId(task.TaskId, task.Metadata)
            };

            // All results of the analysis's tasks, one per id.
            var analysisResults = allAnalysisTasks
                .SelectMany(analysisTask => analysisTask.Results)
                .GroupBy(result => result.ResultId)
                .Select(group => group.First())
                .ToList();

            // Runs of this task, newest first; the newest completed one it owns is active.
            var associatedRuns = allRuns
                .Where(r =>
                {
                    // A non-workflow task matches any run that has at least one step run for this
                    // task.
                    if (!isWorkflow)
                    {
                        return r.StepRuns.Any(sr => sr.TaskId == task.TaskId);
                    }
                    // Every workflow task with the same definition id lists the same runs.
                    return r.WorkflowDefinitionId == task.WorkflowDefinitionId;
                })
                .OrderByDescending(r => r.EndTime ?? r.StartTime)
                .ToList();
            // The newest run passing the ownership rule becomes active, even when it has no
            // results, unlike LatestResults. It asks taskNode.IsScenarioTask, so the node must be
            // built before this query. For example, with a completed scenario run newer than a
            // completed normal run, a non-scenario task marks the normal run active.
            var allAssociatedRuns = associatedRuns
                .OrderByDescending(r => r.EndTime ?? r.StartTime)
                .FirstOrDefault(r => IsOwnCompletedRun(taskNode.IsScenarioTask, r.RunKind, r.Status));
            // Result ids claimed by any listed run; they are excluded from the task-level results
            // later so no result appears twice.
            var associatedResultIds = new HashSet<System.Guid>();

            foreach (var run in associatedRuns)
            {
                // The match is ordinal and case-sensitive, so "Scenario" or a null kind shows as
                // "Run".
                var kindText = run.RunKind switch
                {
                    "scenario" => "Scenario",
                    "baseline" => "Baseline Run",
                    _ => "Run"
                };
                var isActive = allAssociatedRuns != null && allAssociatedRuns.Id == run.Id;
                // For example, label "Nightly", kind "baseline", active, gives "Nightly (Baseline
                // Run) [Active]", followed by " - " and the local end time when the run has ended.
                // A null label becomes "Run".
                var runLabel = (run.Label ?? "Run") + " (" + kindText + ")";
                if (isActive)
                {
                    runLabel += " [Active]";
                }

                if (run.EndTime.HasValue)
                {
                    runLabel += " - " + run.EndTime.Value.ToLocalTime().ToString("g");
                }

                // Checkpoint data is optional. Without an entry for this run, the node gets
                // NotAvailable and null iteration values.
                WorkflowRunCheckpointTreeState checkpointState = null;
                if (checkpointStates != null)
                {
                    checkpointStates.TryGetValue(run.Id, out checkpointState);
                }

                var runNode = new WorkspaceTreeNode(
                    WorkspaceTreeNodeKind.Run,
                    run.Id,
                    runLabel,
                    $"Status: {run.Status}",
                    run.Notes,
                    run.EndTime ?? run.StartTime,
                    runStatus: run.Status,
                    runKind: run.RunKind,
                    resumeEligibility: checkpointState?.Eligibility ?? RunResumeEligibilityState.NotAvailable,
                    lastCommittedIterationIndex: checkpointState?.LastCommittedIterationIndex,
                    nextIterationIndex: checkpointState?.NextIterationIndex,
                    totalIterationCount: checkpointState?.TotalIterationCount,
                    resumeBlockedReason: checkpointState?.BlockedReason);

                // Lineage rows link this run to its result ids; a result listed in several rows is
                // counted once.
                var runResultIds = allLineages
                    .Where(l => l.RunId == run.Id)
                    .Select(l => l.ResultId)
                    .ToHashSet();
                foreach (var rid in runResultIds)
                {
                    associatedResultIds.Add(rid);
                }

                // Results are taken from the whole analysis, so a run can show results stored
                // under another task of the same analysis. They are ordered newest first, with
                // ties broken by layer or table name ignoring case.
                var runScopedResults = analysisResults
                    .Where(res => runResultIds.Contains(res.ResultId))
                    .OrderByDescending(res => res.CreatedAt)
                    .ThenBy(res => res.LayerName ?? res.TableName ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                foreach (var result in runScopedResults)
                {
                    // The label is the layer name, else the table name, else "Result " followed by
                    // the id as 32 hex digits without hyphens.
                    var label = string.IsNullOrWhiteSpace(result.LayerName)
                        ? result.TableName ?? $"Result {result.ResultId:N}"
                        : result.LayerName;
                    runNode.Children.Add(new WorkspaceTreeNode(
                        WorkspaceTreeNodeKind.Result,
                        result.ResultId,
                        label,
                        result.TableName)
                    {
                        IsRasterResult = ResultMetadataDto.TryDeserialize(result.Metadata)?.IsRaster ?? false
                    });
                }

                taskNode.Children.Add(runNode);
            }

            // Results of this task that no run has claimed.
            var taskScopedResults = task.Results
                .Where(res => !associatedResultIds.Contains(res.ResultId))
                .OrderByDescending(res => res.CreatedAt)
                .ThenBy(res => res.LayerName ?? res.TableName ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            foreach (var result in taskScopedResults)
            {
                var label = string.IsNullOrWhiteSpace(result.LayerName)
                    ? result.TableName ?? $"Result {result.ResultId:N}"
                    : result.LayerName;
                // The table name becomes Detail, which is what IsResultWithHotlink tests.
                taskNode.Children.Add(new WorkspaceTreeNode(
                    WorkspaceTreeNodeKind.Result,
                    result.ResultId,
                    label,
                    result.TableName)
                {
                    IsRasterResult = ResultMetadataDto.TryDeserialize(result.Metadata)?.IsRaster ?? false
                });
            }

            // Nested tasks are built only under non-workflow tasks, so any child tasks of a
            // workflow task are not shown.
            if (!isWorkflow)
            {
                // Children are found by ParentTaskId among all tasks of the analysis, with the
                // same visibility filter, ordering and recursive inputs as the top level.
                var childTasks = allAnalysisTasks
                    .Where(t => t.ParentTaskId == task.TaskId
                                && IsVisible(t.Metadata, includeArchived))
                    .OrderByDescending(t => t.CreatedAt)
                    .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase);
                foreach (var child in childTasks)
                {
                    taskNode.Children.Add(BuildTaskNode(child, allAnalysisTasks, allRuns, allLineages, checkpointStates, includeArchived));
                }
            }

            return taskNode;
        }

        /// <summary>
        /// Links each scenario analysis to its baseline sibling: the scenario-of chain is
        /// followed through other scenarios to the first analysis in
        /// <paramref name="studyNode"/> that is not a scenario.
        /// </summary>
        internal static void LinkScenarios(WorkspaceTreeNode studyNode)
        {
            // Analyses of the study by id; if an id repeats, the first node in child order is
            // kept.
            var byId = studyNode.Children
                .Where(child => child.Kind == WorkspaceTreeNodeKind.Analysis)
                .GroupBy(child => child.Id)
                .ToDictionary(group => group.Key, group => group.First());

            // For each scenario analysis, the scenario-of chain is followed until it reaches an
            // analysis that is not a scenario. The walk stops unlinked when an id is missing from
            // this study or repeats. For example, if C is a scenario of B and B of A, with A
            // ordinary, then C and B are both linked to A. A.ScenarioAnalyses keeps the study's
            // child order.
            foreach (var scenario in studyNode.Children.Where(child => child.IsScenarioAnalysis).ToArray())
            {
                // Seeding with the scenario's own id stops a chain that loops back to where it
                // started.
                var visited = new HashSet<System.Guid> { scenario.Id };
                var cursor = scenario;
                while (cursor.ScenarioOfAnalysisId is System.Guid scenarioOf)
                {
                    if (!visited.Add(scenarioOf) ||
                        !byId.TryGetValue(scenarioOf, out var baseline))
                    {
                        break;
                    }

                    if (!baseline.IsScenarioAnalysis)
                    {
                        baseline.ScenarioAnalyses.Add(scenario);
                        scenario.ScenarioBaseline = baseline;
                        break;
                    }

                    cursor = baseline;
                }
            }
        }

        /// <summary>
        /// The analysis id a scenario analysis was created from, or null for ordinary
        /// analyses.
        /// </summary>
        internal static System.Guid? ReadScenarioOf(string metadata)
        {
            // Returns an id only when the metadata is an object with "is_scenario" set to JSON
            // true and "scenario_of" holding a string that parses as a GUID. Everything else,
            // including malformed JSON, gives null.
            if (string.IsNullOrWhiteSpace(metadata))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(metadata);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("is_scenario", out var isScenario) ||
                    isScenario.ValueKind != JsonValueKind.True ||
                    !root.TryGetProperty("scenario_of", out var scenarioOf) ||
                    scenarioOf.ValueKind != JsonValueKind.String)
                {
                    return null;
                }

                return System.Guid.TryParse(scenarioOf.GetString(), out var parsed) ? parsed : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Workspace, study and task details join their non-blank parts with " | " and are empty
        /// when no part is present.
        /// </summary>
        private static string BuildWorkspaceDetail(Workspace ws)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(ws.Name))
                parts.Add(ws.Name);
            if (!string.IsNullOrWhiteSpace(ws.ProjectFile))
                parts.Add(ws.ProjectFile);
            return string.Join(" | ", parts);
        }

        private static string BuildStudyDetail(Study study)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(study.ReferenceLayerName))
                parts.Add("Reference: " + study.ReferenceLayerName);
            if (!string.IsNullOrWhiteSpace(study.OutputLayerName))
                parts.Add("Output: " + study.OutputLayerName);
            return string.Join(" | ", parts);
        }

        private static string BuildTaskDetail(EmdsTask task)
        {
            var parts = new List<string>();
            // Only the file name of the model path is shown, without its directory.
            if (!string.IsNullOrWhiteSpace(task.ModelPath))
                parts.Add(System.IO.Path.GetFileName(task.ModelPath));
            if (!string.IsNullOrWhiteSpace(task.OutputLayerName))
                parts.Add("Output: " + task.OutputLayerName);
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Returns the string stored under the plain-text comment key, or empty when the key is
        /// absent or not a string. Metadata that is not valid JSON is returned whole as the comment
        /// text.
        /// </summary>
        private static string ReadTaskComments(string metadata)
        {
            if (string.IsNullOrWhiteSpace(metadata))
            {
                return string.Empty;
            }

            try
            {
                using var document = JsonDocument.Parse(metadata);
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty(CommentPlainTextMetadataKey, out var value) &&
                    value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString() ?? string.Empty;
                }

                return string.Empty;
            }
            catch (JsonException)
            {
                return metadata;
            }
        }

        /// <summary>
        /// Takes the latest created or updated time over the workspace and every study, analysis,
        /// task and result beneath it, hidden or not. Results contribute only their creation time.
        /// </summary>
        public static DateTime ComputeLastActivityUtc(Workspace ws)
        {
            var latest = MaxUtc(ws.CreatedAt, ws.UpdatedAt);

            foreach (var study in ws.Studies)
            {
                latest = MaxUtc(latest, study.CreatedAt, study.UpdatedAt);

                foreach (var analysis in study.Analyses)
                {
                    latest = MaxUtc(latest, analysis.CreatedAt, analysis.UpdatedAt);

                    foreach (var task in analysis.Tasks)
                    {
                        latest = MaxUtc(latest, task.CreatedAt, task.UpdatedAt);

                        foreach (var result in task.Results)
                        {
                            latest = MaxUtc(latest, result.CreatedAt);
                        }
                    }
                }
            }

            return latest;
        }

        /// <summary>
        /// Local times are converted to UTC before comparing, while Utc and Unspecified values are
        /// compared as they are. An empty argument list gives DateTime.MinValue instead of
        /// throwing.
        /// </summary>
        private static DateTime MaxUtc(params DateTime[] values)
        {
            return values
                .Select(v => v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : v)
                .DefaultIfEmpty(DateTime.MinValue)
                .Max();
        }
    }
}
