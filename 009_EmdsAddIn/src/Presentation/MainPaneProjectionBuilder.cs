/*
 * Turns a workspace tree, a selected node key, context facts and a load state into one
 * MainPanePresentation snapshot for the main pane. Build resolves the path from the roots to the
 * selection, lists the selection's visible children, and walks the deepest analysis on that path
 * for its nested tasks. It then picks titles, empty-state texts, actions and help topics from the
 * selected kind and the load state. The local functions Item, ChildCountText and CountMatching
 * turn nodes into MainPaneItem rows, using optional per-task snapshots and a per-call count cache.
 * Each tree walk is capped by visit, depth and item limits, and hitting a cap sets IsTruncated.
 */
using System.Linq;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using Emds.Workflow.Steps;
using StudyPreparationState = global::Emds.AddIn.Presentation.StudyPreparationState;

namespace Emds.AddIn.Presentation;

/// <summary>
/// Builds pure main-pane navigation snapshots from workspace metadata and
/// already-loaded row statistics. No WPF, ArcGIS, persistence, or detail
/// materialization state participates in this projection.
/// </summary>
internal static class MainPaneProjectionBuilder
{
    /// <summary>
    /// Longest trimmed diagnostic detail kept per row. Longer text is cut to this many characters
    /// and an ellipsis is appended, so at most 2001 characters remain.
    /// </summary>
    internal const int MaximumDiagnosticCharacters = 2000;

    /// <summary>
    /// Throws before doing any work if roots or facts is null or maximumItems is not positive.
    /// maximumItems caps the listed children and, separately, the collected analysis tasks. With
    /// the default of 500, a selection with 600 visible children lists 500 and sets IsTruncated.
    /// </summary>
    public static MainPanePresentation Build(
        System.Collections.Generic.IReadOnlyList<WorkspaceTreeNode> roots,
        MainPaneNodeKey selectedKey,
        ContextFacts facts,
        MainPaneLoadState loadState,
        System.Collections.Generic.IReadOnlyDictionary<System.Guid, MainPaneTaskSnapshot>? taskSnapshots = null,
        System.Func<string, string>? localize = null,
        int maximumItems = 500)
    {
        System.ArgumentNullException.ThrowIfNull(roots);
        System.ArgumentNullException.ThrowIfNull(facts);
        if (maximumItems <= 0) throw new System.ArgumentOutOfRangeException(nameof(maximumItems));

        // Without a localizer each resource key is returned as is, so every text field then holds
        // the raw key.
        var text = localize ?? (static key => key);
        // When Path yields no nodes, selected and selectedIdentity are null and the home view,
        // which lists workspaces, is built.
        var path = MainPaneNavigationPolicy.Path(roots, selectedKey);
        var selected = path.LastOrDefault();
        // The selected identity is derived from the resolved path, not copied from selectedKey.
        var selectedIdentity = path.Count == 0 ? null : MainPaneNavigationPolicy.KeyForPath(path);
        // hierarchyRoot is the first workspace on the path and analysis is the deepest analysis.
        // Either is null when the path holds none; for example, there is no analysis while a
        // workspace itself is selected.
        var hierarchyRoot = path.FirstOrDefault(static node => node.Kind == WorkspaceTreeNodeKind.Workspace);
        var analysis = path.LastOrDefault(static node => node.Kind == WorkspaceTreeNodeKind.Analysis);
        // With nothing selected, only whether any root exists and whether a workspace is active
        // reach the resolver. The caller's other facts are ignored for the home view.
        var presentationFacts = selected is null
            ? new ContextFacts { HasAnyWorkspace = roots.Count > 0, HasActiveWorkspace = facts.HasActiveWorkspace }
            : facts;
        var presentation = ContextualPresentationResolver.Resolve(presentationFacts);
        // At home the roots are the candidate children; otherwise they are the selected node's own
        // children.
        var children = selected?.Children ?? (System.Collections.Generic.IEnumerable<WorkspaceTreeNode>)roots;
        var childNodes = new System.Collections.Generic.List<WorkspaceTreeNode>();
        bool truncated = false;
        // childVisits bounds the scan at 10,000 nodes, hidden ones included, independently of
        // maximumItems. Reaching either limit marks the result truncated.
        int childVisits = 0;
        foreach (var child in children)
        {
            if (++childVisits > 10_000) { truncated = true; break; }
            // Hidden children use up the visit budget but never count against maximumItems.
            if (!Visible(child))
                continue;
            // The cap is checked only when a further visible child turns up, so exactly
            // maximumItems visible children do not set truncated.
            if (childNodes.Count >= maximumItems)
            {
                truncated = true;
                break;
            }
            childNodes.Add(child);
        }

        // Reference-keyed cache of formatted counts, shared by every Item call in this Build, so a
        // node's count is computed once per call.
        var countCache = new System.Collections.Generic.Dictionary<WorkspaceTreeNode, string>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);

        // Flattens every task under the analysis in depth-first pre-order, nested child tasks
        // included, with depth recording the nesting level.
        var analysisTasks = new System.Collections.Generic.List<MainPaneItem>();
        if (analysis is not null)
        {
            const int limit = 10_000;
            int visits = 0;
            var seen = new System.Collections.Generic.HashSet<WorkspaceTreeNode>(
                System.Collections.Generic.ReferenceEqualityComparer.Instance);
            // Returns false to abort the whole walk once the visit budget or maximumItems is used
            // up; true lets the caller go on with the remaining siblings. Non-task nodes are
            // skipped without descending, so tasks below a run or result are not collected.
            bool collectTasks(System.Collections.Generic.IEnumerable<WorkspaceTreeNode> nodes, int depth)
            {
                foreach (var node in nodes)
                {
                    if (++visits > limit)
                    {
                        truncated = true;
                        return false;
                    }
                    if (node.Kind != WorkspaceTreeNodeKind.Task)
                        continue;
                    // Nodes at depth 64 or more, and nodes already seen through another route, are
                    // skipped without aborting the walk but still mark the result truncated.
                    if (depth >= 64 || !seen.Add(node)) { truncated = true; continue; }
                    if (analysisTasks.Count >= maximumItems) { truncated = true; return false; }
                    // A task is added before its subtasks, so a depth-0 row is directly followed
                    // by its depth-1 and deeper rows. These rows carry no owner.
                    analysisTasks.Add(Item(node, depth, null));
                    if (!collectTasks(node.Children, depth + 1)) return false;
                }
                return true;
            }
            collectTasks(analysis.Children, 0);
        }

        // Task and run children get the deepest task on the path as owner, tying their keys to the
        // containing task; other kinds get no owner.
        var childItems = childNodes
            .Select(node => Item(
                node,
                0,
                node.Kind is WorkspaceTreeNodeKind.Task or WorkspaceTreeNodeKind.Run
                    ? path.LastOrDefault(parent => parent.Kind == WorkspaceTreeNodeKind.Task)?.Id
                    : null))
            .ToArray();

        // The overview follows the selection's level: home lists workspaces, a workspace its study
        // areas, a study its analyses, and any deeper selection the analysis tasks.
        var overviewKind = selected?.Kind switch
        {
            null => MainPaneOverviewKind.Workspaces,
            WorkspaceTreeNodeKind.Workspace => MainPaneOverviewKind.StudyAreas,
            WorkspaceTreeNodeKind.Study => MainPaneOverviewKind.Analyses,
            _ => MainPaneOverviewKind.AnalysisTasks
        };
        var deskTitleKey = overviewKind switch
        {
            MainPaneOverviewKind.StudyAreas => "MainPaneDeskStudies",
            MainPaneOverviewKind.Analyses => "MainPaneDeskAnalyses",
            MainPaneOverviewKind.AnalysisTasks => "MainPaneDeskTasks",
            _ => "MainPaneWorkspaceListTitle"
        };
        // The empty key is later suffixed with Title and Description; for example,
        // MainPaneEmptyStudy becomes MainPaneEmptyStudyTitle.
        var emptyKey = overviewKind switch
        {
            MainPaneOverviewKind.StudyAreas => "MainPaneEmptyWorkspace",
            MainPaneOverviewKind.Analyses => "MainPaneEmptyStudy",
            MainPaneOverviewKind.AnalysisTasks => "MainPaneEmptyAnalysis",
            _ => "MainPaneEmptyHome"
        };
        // Each breadcrumb key is built from the path prefix ending at that node. For a workspace,
        // study, analysis path, the second crumb's key covers only the workspace and the study.
        var breadcrumbs = path.Select((node, index) =>
            new MainPaneBreadcrumbItem(
                MainPaneNavigationPolicy.KeyForPath(path.Take(index + 1).ToArray()),
                FriendlyTitle(node))).ToArray();
        // No actions are offered while loading or after a failure. Otherwise the primary action
        // comes first, unsupported ids are dropped, and duplicates keep their first occurrence.
        // The last argument is availability. RetryRun needs a Ready snapshot for the deepest task
        // on the path, and CreateAnalysis a Ready study. OpenWorkspace needs a selection whose
        // workspace is not active, ReturnToActiveWorkspace an active workspace other than the
        // selected one, and ManageWorkspaces at least one root. A RetryRun or CreateAnalysis that
        // passes its own check, and every other action, is enabled only if it needs no active
        // workspace or the selection lies in the active one.
        var actions = loadState is MainPaneLoadState.Loading or MainPaneLoadState.Failed
            ? System.Array.Empty<MainPaneActionItem>()
            : new[] { presentation.PrimaryAction }
                .Concat(presentation.SecondaryActions)
                .Where(action => IsSupportedAction(action.Id))
                .DistinctBy(action => action.Id)
                .Select(action => new MainPaneActionItem(
                    action.Id,
                    selectedIdentity,
                    text(action.LabelResourceKey),
                    text(action.DescriptionResourceKey),
                    action.Id == ContextualActionId.RetryRun &&
                    (path.LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Task) is not { } failedTask ||
                     taskSnapshots is null ||
                     !taskSnapshots.TryGetValue(failedTask.Id, out var snapshot) ||
                     snapshot.SetupState != MainPaneSetupState.Ready)
                        ? false
                        : action.Id == ContextualActionId.CreateAnalysis && facts.StudyState != StudyPreparationState.Ready
                            ? false
                    : action.Id == ContextualActionId.OpenWorkspace
                        ? selectedIdentity is not null && !facts.SelectedWorkspaceIsActive
                        : action.Id == ContextualActionId.ReturnToActiveWorkspace
                            ? facts.HasActiveWorkspace && !facts.SelectedWorkspaceIsActive
                            : action.Id == ContextualActionId.ManageWorkspaces
                                ? roots.Count > 0
                                : !ContextualActionAvailability.RequiresActiveWorkspace(action.Id)
                                    || (selectedIdentity is not null && facts.HasActiveWorkspace && facts.SelectedWorkspaceIsActive)))
                .ToArray();

        // Unlike emptyKey, which follows the overview level, this key names the selected node's
        // own kind, so a selected task, run or result gets its own empty text.
        var emptyKeyForState = selected?.Kind switch
        {
            WorkspaceTreeNodeKind.Workspace => "MainPaneEmptyWorkspace",
            WorkspaceTreeNodeKind.Study => "MainPaneEmptyStudy",
            WorkspaceTreeNodeKind.Analysis => "MainPaneEmptyAnalysis",
            WorkspaceTreeNodeKind.Task => "MainPaneEmptyTask",
            WorkspaceTreeNodeKind.Run => "MainPaneEmptyRun",
            WorkspaceTreeNodeKind.Result => "MainPaneEmptyResult",
            _ => "MainPaneEmptyHome"
        };
        // Loading and failure override both empty keys, so the load message shows whatever is
        // selected.
        if (loadState == MainPaneLoadState.Loading) emptyKeyForState = "MainPaneLoading";
        if (loadState == MainPaneLoadState.Failed) emptyKeyForState = "MainPaneLoadFailed";
        if (loadState == MainPaneLoadState.Loading) emptyKey = "MainPaneLoading";
        if (loadState == MainPaneLoadState.Failed) emptyKey = "MainPaneLoadFailed";

        // ParentKey is the second-to-last breadcrumb's key, so it is null at home and for a
        // selected root node. OverviewItems reuses the flattened tasks for the task-level overview
        // and the child rows otherwise. LoadState turns Ready into Empty only when there are no
        // roots. Workflow tasks take the pipeline help topic before their kind is considered.
        return new MainPanePresentation
        {
            Roots = roots,
            HierarchyRoots = hierarchyRoot is null ? System.Array.Empty<WorkspaceTreeNode>() : new[] { hierarchyRoot },
            SelectedNode = selected,
            SelectedKey = selectedIdentity,
            ParentKey = breadcrumbs.Length > 1 ? breadcrumbs[^2].Key : null,
            AnalysisKey = analysis is null ? null : new MainPaneNodeKey(analysis.Kind, analysis.Id, null),
            Breadcrumbs = breadcrumbs,
            Children = childItems,
            ChildrenTitle = text(
                selected is null || selected.Kind is WorkspaceTreeNodeKind.Workspace or WorkspaceTreeNodeKind.Study or WorkspaceTreeNodeKind.Analysis
                    ? deskTitleKey
                    : "MainPaneNavigatorItems"),
            AnalysisTasks = analysisTasks,
            OverviewKind = overviewKind,
            OverviewTitle = text(deskTitleKey),
            OverviewNameColumn = text(overviewKind switch
            {
                MainPaneOverviewKind.StudyAreas => "MainPaneDeskStudyColumn",
                MainPaneOverviewKind.Analyses => "MainPaneDeskAnalysisColumn",
                MainPaneOverviewKind.AnalysisTasks => "MainPaneDeskTaskColumn",
                _ => "MainPaneDeskWorkspaceColumn",
            }),
            OverviewCountColumn = overviewKind switch
            {
                MainPaneOverviewKind.Workspaces => text("MainPaneDeskStudies"),
                MainPaneOverviewKind.StudyAreas => text("MainPaneDeskAnalyses"),
                MainPaneOverviewKind.Analyses => text("MainPaneDeskTaskCountColumn"),
                _ => string.Empty,
            },
            OverviewItems = overviewKind == MainPaneOverviewKind.AnalysisTasks ? analysisTasks : childItems,
            OverviewEmptyTitle = text(emptyKey + "Title"),
            OverviewEmptyDescription = text(emptyKey + "Description"),
            SelectedItem = selected is null
                ? null
                : Item(selected, 0, selectedIdentity?.OwningTaskId),
            Actions = actions,
            LoadState = loadState == MainPaneLoadState.Ready && roots.Count == 0
                ? MainPaneLoadState.Empty
                : loadState,
            PageTitle = selected is null ? text("MainPaneHomeTitle") : FriendlyTitle(selected),
            PageDescription = text(presentation.GuidanceResourceKey),
            EmptyTitle = text($"{emptyKeyForState}Title"),
            EmptyDescription = text($"{emptyKeyForState}Description"),
            HelpTopicKey = selected?.IsWorkflowTask == true
                ? "pipeline"
                : selected?.Kind switch
                {
                    WorkspaceTreeNodeKind.Study => "study",
                    WorkspaceTreeNodeKind.Analysis => "analysis",
                    WorkspaceTreeNodeKind.Task => "task",
                    WorkspaceTreeNodeKind.Run => "run",
                    WorkspaceTreeNodeKind.Result => "result",
                    _ => "workspace"
                },
            IsTruncated = truncated
        };

        // Keeps only the next level down: workspaces at home, studies under a workspace, analyses
        // under a study and tasks under an analysis. Below an analysis every child is shown.
        bool Visible(WorkspaceTreeNode node) => selected?.Kind switch
        {
            null => node.Kind == WorkspaceTreeNodeKind.Workspace,
            WorkspaceTreeNodeKind.Workspace => node.Kind == WorkspaceTreeNodeKind.Study,
            WorkspaceTreeNodeKind.Study => node.Kind == WorkspaceTreeNodeKind.Analysis,
            WorkspaceTreeNodeKind.Analysis => node.Kind == WorkspaceTreeNodeKind.Task,
            _ => true
        };

        // Counts nodes of state.Kind among the given nodes and descends only through tasks,
        // because tasks nest in tasks while studies and analyses are counted one level down. The
        // visit, depth and seen rules match collectTasks, and any hit clears Complete. The state
        // is passed by ref so the recursion shares one budget, one seen set and one counter.
        static bool CountMatching(System.Collections.Generic.IEnumerable<WorkspaceTreeNode> nodes, int depth, ref (int Visits, bool Complete,
            WorkspaceTreeNodeKind Kind, System.Collections.Generic.HashSet<WorkspaceTreeNode> Seen,
            int Count) state)
        {
            foreach (var child in nodes)
            {
                if (++state.Visits > 10_000) { state.Complete = false; return false; }
                if (child.Kind != state.Kind)
                    continue;
                if (depth >= 64 || !state.Seen.Add(child)) { state.Complete = false; continue; }
                state.Count++;
                if (state.Kind == WorkspaceTreeNodeKind.Task &&
                    !CountMatching(child.Children, depth + 1, ref state))
                    return false;
            }
            return true;
        }

        // Builds one row. The snapshot is looked up by node id whatever the kind, but setup state
        // reads it only for tasks.
        MainPaneItem Item(WorkspaceTreeNode node, int depth, System.Guid? owner)
        {
            var snapshot = taskSnapshots is not null && taskSnapshots.TryGetValue(node.Id, out var taskSnapshot)
                ? taskSnapshot
                : null;
            // Studies map their overlay state: Ready stays Ready, Missing becomes NeedsSetup and
            // Failed becomes Blocked. All other cases are Unknown.
            var setupState = node.Kind == WorkspaceTreeNodeKind.Task
                ? snapshot?.SetupState ?? MainPaneSetupState.Unknown
                : node.Kind == WorkspaceTreeNodeKind.Study
                    ? node.OverlayState switch
                    {
                        Emds.AddIn.Services.StudyOverlayState.Ready => MainPaneSetupState.Ready,
                        Emds.AddIn.Services.StudyOverlayState.Missing => MainPaneSetupState.NeedsSetup,
                        Emds.AddIn.Services.StudyOverlayState.Failed => MainPaneSetupState.Blocked,
                        _ => MainPaneSetupState.Unknown,
                    }
                    : MainPaneSetupState.Unknown;
            // Runs describe their status. Studies and tasks show the localized setup state, so
            // NeedsSetup looks up MainPaneSetupNeedsSetup. Other kinds show nothing.
            var setupText = node.Kind == WorkspaceTreeNodeKind.Run
                ? RunText(node.RunStatus, text)
                : node.Kind is WorkspaceTreeNodeKind.Study or WorkspaceTreeNodeKind.Task
                    ? text($"MainPaneSetup{setupState}")
                    : string.Empty;
            // Trimming happens before the length cap, so surrounding whitespace does not count
            // toward the limit.
            var rawDiagnostic = snapshot?.DiagnosticDetail.Trim() ?? string.Empty;
            // A snapshot can outlive many workflow/task edits before the tree
            // rebuilds. Never append an unbounded executable payload to a WPF
            // UI-automation AutomationProperties.Name.
            if (rawDiagnostic.Length > MaximumDiagnosticCharacters)
                rawDiagnostic = rawDiagnostic[..MaximumDiagnosticCharacters] + "…";
            // Joins the localized issue texts and the capped raw detail on separate lines,
            // dropping blank parts and exact duplicates. A raw detail equal to an issue text
            // therefore appears once.
            var diagnostics = snapshot is null ? string.Empty : string.Join(
                System.Environment.NewLine,
                snapshot.IssueResourceKeys.Select(text)
                    .Append(rawDiagnostic)
                    .Where(static part => !string.IsNullOrWhiteSpace(part))
                    .Distinct(System.StringComparer.Ordinal));
            // Workflow tasks use the Pipeline key, MainPaneKindPipeline, instead of
            // MainPaneKindTask.
            var kindText = node.IsWorkflowTask ? "Pipeline" : node.Kind.ToString();
            // Only the first run among the children, in child order, is summarized in the row.
            var firstRun = node.Children.FirstOrDefault(
                static child => child.Kind == WorkspaceTreeNodeKind.Run);
            // Availability prefers the snapshot's resource key, then its free text. Tasks with
            // neither show the unknown text, and other kinds show an empty string. Tasks without
            // runs show MainPaneNoRun.
            return new MainPaneItem(
                new MainPaneNodeKey(node.Kind, node.Id, owner),
                FriendlyTitle(node),
                text($"MainPaneKind{kindText}"),
                EngineText(node.EngineType, text),
                node.IsWorkflowTask && snapshot?.Workflow is { } workflow ? WorkflowSummary(workflow, text) : node.Detail,
                setupState,
                setupText,
                diagnostics,
                InputText(snapshot, node.IsWorkflowTask, text),
                snapshot?.AvailabilityResourceKey is { Length: > 0 } availabilityKey
                    ? text(availabilityKey)
                    : snapshot is null || string.IsNullOrWhiteSpace(snapshot.AvailabilityText)
                        ? node.Kind == WorkspaceTreeNodeKind.Task ? text("MainPaneAvailabilityUnknown") : string.Empty
                        : snapshot.AvailabilityText,
                firstRun is null
                    ? node.Kind == WorkspaceTreeNodeKind.Task ? text("MainPaneNoRun") : string.Empty
                    : RunText(firstRun.RunStatus, text),
                depth)
            {
                ChildCountText = ChildCountText(node),
                ScenarioText = node.PaneScenarioDetail,
                MapText = node.PaneMapText
            };
        }

        // Formats the number of next-level descendants: studies for a workspace, analyses for a
        // study, and tasks, nested ones included, for an analysis. Other kinds get an empty
        // string. An incomplete count is prefixed with ≥; for example, a walk stopped after 10,000
        // visits with 37 tasks found gives "≥37".
        string ChildCountText(WorkspaceTreeNode node)
        {
            if (node.Kind is not (WorkspaceTreeNodeKind.Workspace or WorkspaceTreeNodeKind.Study or WorkspaceTreeNodeKind.Analysis))
                return string.Empty;
            // A cached result is reused for the rest of this Build.
            if (countCache.TryGetValue(node, out var cached))
                return cached;
            var kind = node.Kind switch
            {
                WorkspaceTreeNodeKind.Workspace => WorkspaceTreeNodeKind.Study,
                WorkspaceTreeNodeKind.Study => WorkspaceTreeNodeKind.Analysis,
                _ => WorkspaceTreeNodeKind.Task,
            };
            var state = (
                Visits: 0,
                Complete: true,
                Kind: kind,
                Seen: new System.Collections.Generic.HashSet<WorkspaceTreeNode>(
                    System.Collections.Generic.ReferenceEqualityComparer.Instance),
                Count: 0);
            CountMatching(node.Children, 0, ref state);
            var result = (state.Complete ? string.Empty : "≥") + state.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
            countCache.Add(node, result);
            // IsTruncated is assigned last in the initializer, so a count cut short while building
            // SelectedItem still reaches it.
            if (!state.Complete) truncated = true;
            return result;
        }
    }

    /// <summary>
    /// The action ids the main pane can show; any other id from the resolver is left out of
    /// Actions.
    /// </summary>
    public static bool IsSupportedAction(ContextualActionId action) => action
        is ContextualActionId.CreateWorkspace or ContextualActionId.OpenWorkspace
        or ContextualActionId.ReturnToActiveWorkspace or ContextualActionId.ManageWorkspaces
        or ContextualActionId.AddStudyArea
        or ContextualActionId.CreateAnalysis or ContextualActionId.ChooseAnalysisGoal
        or ContextualActionId.AddTask or ContextualActionId.AddChildTask
        or ContextualActionId.OpenPipelineBuilder or ContextualActionId.AddPipelineStep
        or ContextualActionId.ResolvePipelineIssues
        or ContextualActionId.ManageScenarios
        or ContextualActionId.FinishTaskSetup
        or ContextualActionId.RunTask or ContextualActionId.RunPipeline
        or ContextualActionId.ViewProgress or ContextualActionId.ReviewFailure
        or ContextualActionId.ResumeFromCheckpoint or ContextualActionId.RetryRun
        or ContextualActionId.ViewRunDetails
        or ContextualActionId.ViewResultsOnMap
        or ContextualActionId.ViewResultsTable
        or ContextualActionId.ViewResultsChart
        or ContextualActionId.OpenHotlinkViewer
        or ContextualActionId.CompareResults
        or ContextualActionId.ArchiveItem
        or ContextualActionId.ConfigureTaskWithWizard;

    /// <summary>
    /// Studies lose their kind prefix, and tasks with a non-blank engine lose a trailing "
    /// [engine]" tag. All other labels are returned unchanged.
    /// </summary>
    internal static string FriendlyTitle(WorkspaceTreeNode node)
        => node.Kind == WorkspaceTreeNodeKind.Study
            ? WorkspaceTreeNode.StripStudyKindPrefix(node.Label)
            : StripEngineDecorationForSource(
                node.Label,
                node.EngineType,
                node.Kind == WorkspaceTreeNodeKind.Task &&
                !string.IsNullOrWhiteSpace(node.EngineType));

    /// <summary>
    /// Example: label "Flood risk [ZALLEVEX]" with engine "ZALLEVEX" ends with " [ZALLEVEX]", which is engine
    /// length + 3 = 6 characters, giving "Flood risk". The suffix match ignores case but uses the
    /// engine untrimmed.
    /// </summary>
    private static string StripEngineDecorationForSource(
        string label,
        string? engine,
        bool engineLabelPresent)
        => engineLabelPresent && label.EndsWith($" [{engine}]", System.StringComparison.OrdinalIgnoreCase)
            ? label[..^(engine!.Length + 3)]
            : label;

    /// <summary>
    /// Engine names are matched after trimming and upper-casing, so " python_script " maps to
    /// MainPaneEnginePython. Unrecognized names give MainPaneEngineUnknown, and blank ones an empty
    /// string.
    /// </summary>
    internal static string EngineText(
        string? engine,
        System.Func<string, string> text) => string.IsNullOrWhiteSpace(engine)
        ? string.Empty
        : text(engine.Trim().ToUpperInvariant() switch
        {
            "NETWEAVER" => "MainPaneEngineNetWeaver",
            "CDP" => "MainPaneEngineCdp",
            "ZALLEVEX" => "MainPaneEngineZallevex",
            "PORTFOLIO" => "MainPaneEnginePortfolio",
            "SMILE" => "MainPaneEngineSmile",
            "PYTHONSCRIPT" or "PYTHON_SCRIPT" => "MainPaneEnginePython",
            "CLASSIC_MCDA" => "MainPaneEngineClassicMcda",
            "WORKFLOW" => "MainPaneEngineWorkflow",
            _ => "MainPaneEngineUnknown"
        });

    /// <summary>
    /// Workflow tasks report custom workflow input before the snapshot is checked. Otherwise the
    /// normalized input source picks a key and an optional detail. An assessment source with table
    /// "Sites" gives the localized assessment text followed by ": Sites", while a blank detail
    /// leaves the key text alone.
    /// </summary>
    private static string InputText(MainPaneTaskSnapshot? snapshot, bool workflow, System.Func<string, string> text)
    {
        if (workflow) return text("MainPaneInputCustomWorkflow");
        if (snapshot is null) return string.Empty;
        var (key, value) = snapshot.InputSource.Trim().ToLowerInvariant() switch
        {
            "assessment" => ("MainPaneInputAssessment", snapshot.InputTableName),
            "previous_result" => ("MainPaneInputPreviousResult", string.Empty),
            "named_result" => ("MainPaneInputNamedResult", snapshot.NamedResultVariable),
            _ => ("MainPaneInputUnknown", string.Empty),
        };
        return string.IsNullOrWhiteSpace(value) ? text(key) : $"{text(key)}: {value}";
    }

    /// <summary>
    /// Status is trimmed and lower-cased. Both spellings of cancelled share one key, completed and
    /// succeeded share another, and queued runs read as running.
    /// </summary>
    private static string RunText(string status, System.Func<string, string> text)
        => text(status.Trim().ToLowerInvariant() switch
        {
            "completed" or "succeeded" => "MainPaneRunCompleted",
            "failed" => "MainPaneRunFailed",
            "cancelled" or "canceled" => "MainPaneRunCancelled",
            "queued" or "running" => "MainPaneRunRunning",
            _ => "MainPaneRunUnknown"
        });

    /// <summary>
    /// Walks the step tree depth-first with an explicit stack, following both Children and
    /// ElseChildren, and collects one key per loop, branch or try/catch feature found. A
    /// reference-equality visited set skips steps reached twice, and the walk stops after 500
    /// distinct steps.
    /// </summary>
    private static string WorkflowSummary(
        WorkflowDefinitionPayload workflow,
        System.Func<string,string> text)
    {
        var parts = new System.Collections.Generic.HashSet<string>();
        var visited = new System.Collections.Generic.HashSet<WorkflowDefinitionStep>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        var stack = new System.Collections.Generic.Stack<WorkflowDefinitionStep>(
            workflow.Steps ?? new System.Collections.ObjectModel.ObservableCollection<WorkflowDefinitionStep>());
        while (stack.Count > 0 && visited.Count < 500)
        {
            var step = stack.Pop();
            if (!visited.Add(step)) continue;
            // A step with a null type adds no key, but its children are still pushed.
            if (step.StepType?.Trim().ToLowerInvariant() is { } kind)
            {
                var part = kind switch
                {
                    "for_loop" => "MainPaneWorkflowHasLoops",
                    "if_else" => "MainPaneWorkflowHasBranches",
                    "try_catch" => "MainPaneWorkflowHasErrorHandling",
                    _ => null
                };
                if (part is not null) parts.Add(part);
            }
            foreach (var child in step.Children ?? new System.Collections.ObjectModel.ObservableCollection<WorkflowDefinitionStep>()) stack.Push(child);
            foreach (var child in step.ElseChildren ?? new System.Collections.ObjectModel.ObservableCollection<WorkflowDefinitionStep>()) stack.Push(child);
        }
        // Any step left on the stack after the loop adds the truncation key.
        if (stack.Count > 0) parts.Add("MainPaneWorkflowSummaryTruncated");
        // Keys are sorted ordinally before localization, so the order does not depend on the walk.
        // With the identity localizer, loops plus branches give "MainPaneWorkflowHasBranches ·
        // MainPaneWorkflowHasLoops".
        return parts.Count == 0
            ? text("MainPaneWorkflowSimple")
            : string.Join(" · ", parts.Order(System.StringComparer.Ordinal).Select(text));
    }
}
