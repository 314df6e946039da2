/*
 * Builds the hybrid main-pane presentation from the pane state, context facts and per-task
 * snapshots. Build resolves the navigation path to the selected key and derives every section of
 * the pane from that path through the static helpers below: create menu, road-ahead guide, step
 * strip, version switcher, flow cards, help questions, message, footer, subtitle and inline setup.
 * The create menu is built before the road-ahead so its primary option can be reused there, and
 * inline setup is built before the footer so the footer can switch to Run task. All text goes
 * through the localize function, and the tree walks are capped by depth or item count and track
 * visited nodes by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

internal static class MainPaneHybridBuilder
{
    /// <summary>
    /// Cap on strip items, for both workflow pipeline steps and the chain of child tasks; once it
    /// is reached, no more items are collected.
    /// </summary>
    internal const int MaximumStripItems = 8;
    /// <summary>
    /// Cap on help question cards; it is applied before and again after a records question is
    /// inserted, so the insertion pushes the last card out.
    /// </summary>
    internal const int MaximumQuestions = 3;
    /// <summary>
    /// Cap on flow cards counted over the whole card tree (the shared order list), not per level.
    /// </summary>
    internal const int MaximumFlowCards = 200;

    /// <summary>
    /// Only pane and facts are required; null snapshots and callbacks are handled by each helper,
    /// so a caller with no task data still gets a pane.
    /// </summary>
    public static MainPaneHybridPresentation Build(
        MainPanePresentation pane,
        ContextFacts facts,
        IReadOnlyDictionary<Guid, MainPaneTaskSnapshot> snapshots,
        Func<string, string>? localize = null,
        bool hasBlocker = false,
        bool isBusy = false,
        Func<Guid, InputFieldsLookup>? inputFields = null,
        Func<Guid, MainPaneAskQuestion?>? recordsQuestion = null,
        string? describeUnavailableReason = null)
    {
        ArgumentNullException.ThrowIfNull(pane);
        ArgumentNullException.ThrowIfNull(facts);
        // Without a localizer each resource key is shown as its own text, e.g.
        // "MainPaneNewWorkspace".
        var text = localize ?? (static key => key);
        var path = Emds.AddIn.Presentation.MainPaneNavigationPolicy.Path(
            pane.Roots,
            pane.SelectedKey);
        // The selected node is the last node of the path, or null when the path is empty.
        var selected = path.LastOrDefault();
        // Order matters: the create menu feeds RoadAhead below, and inline setup feeds Footer,
        // which decides whether the primary action becomes Run task.
        var createMenu = CreateMenu(pane, facts, path, text, isBusy, describeUnavailableReason);
        var inlineSetup = InlineSetup(selected, snapshots, inputFields, text);
        var footer = Footer(pane, text, snapshots, inlineSetup);

        // The step strip, the runs list and the records question apply only when the selected node
        // is a task; actions already placed in the footer as primary or secondary are left out of
        // MoreActions.
        return new MainPaneHybridPresentation
        {
            Pane = pane,
            CreateMenu = createMenu,
            RoadAhead = RoadAhead(pane, path, createMenu, text),
            StepStrip = selected?.Kind == WorkspaceTreeNodeKind.Task
                ? StepStrip(selected, snapshots, text)
                : MainPaneStepStrip.Hidden,
            Versions = Versions(path, text),
            Flow = Flow(path, snapshots, text),
            Questions = Questions(
                facts,
                selected,
                hasBlocker,
                text,
                selected?.Kind == WorkspaceTreeNodeKind.Task
                    ? recordsQuestion?.Invoke(selected.Id)
                    : null),
            Message = Message(pane, text),
            Footer = footer,
            MoreActions = pane.Actions
                .Where(action => action != footer.Primary && action != footer.Secondary)
                .ToArray(),
            Runs = selected?.Kind == WorkspaceTreeNodeKind.Task
                ? selected.Runs
                : Array.Empty<WorkspaceTreeNode>(),
            Subtitle = Subtitle(pane.SelectedItem, path, text),
            InlineSetup = inlineSetup
        };
    }

    /// <summary>
    /// Inline setup shows only for a selected, non-workflow, non-archived task whose snapshot
    /// exists and whose setup state is neither None nor Ready; every other case returns Hidden.
    /// </summary>
    internal static MainPaneInlineSetup InlineSetup(
        WorkspaceTreeNode? selected,
        IReadOnlyDictionary<Guid, MainPaneTaskSnapshot> snapshots,
        Func<Guid, InputFieldsLookup>? inputFields,
        Func<string, string> text)
    {
        if (selected?.Kind != WorkspaceTreeNodeKind.Task
            || selected.IsWorkflowTask
            || selected.IsArchived
            || snapshots == null
            || !snapshots.TryGetValue(selected.Id, out var task)
            || task.SetupState is MainPaneSetupState.None or MainPaneSetupState.Ready)
        {
            return MainPaneInlineSetup.Hidden;
        }
        var issues = task.OwnIssueResourceKeys;
        var authoredConfig = task.AuthoredStepConfig;
        // With no callback, or a callback that returns null, the fields are treated as still
        // loading.
        var lookup = inputFields?.Invoke(selected.Id) ?? InputFieldsLookup.Loading;
        return MainPaneInlineSetupBuilder.Build(issues, authoredConfig, lookup, text);
    }

    /// <summary>
    /// Returns null while the pane is loading or expired; otherwise one option per create level
    /// plus an optional describe option, with the primary option chosen by the kind of the last
    /// path node.
    /// </summary>
    internal static MainPaneCreateMenu? CreateMenu(
        MainPanePresentation pane,
        ContextFacts facts,
        IReadOnlyList<WorkspaceTreeNode> path,
        Func<string, string> text,
        bool isBusy = false,
        string? describeUnavailableReason = null)
    {
        if (pane.LoadState is MainPaneLoadState.Loading or MainPaneLoadState.Expired)
        {
            return null;
        }

        var last = path.LastOrDefault();
        var hasWorkspace = path.Any(node => node.Kind == WorkspaceTreeNodeKind.Workspace);
        var study = path.LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Study);
        var analysis = path.LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Analysis);
        var task = path.LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Task);
        // A level counts as open only when there is an active workspace and it is the selected
        // one.
        var open = facts.HasActiveWorkspace && facts.SelectedWorkspaceIsActive;
        var studyReady = study != null &&
            Emds.AddIn.ViewModels.StudyPreparationPolicy.For(study) == StudyPreparationState.Ready;

        // The disabled reason is the first that applies, in this order: busy, level not selected,
        // workspace not open, extra condition. Example: a selected study that is not ready, with
        // its workspace open and nothing busy, gives CreateAnalysis the text of
        // MainPaneNewReasonStudyNotReady and disables it.
        var option = (ContextualActionId id, string labelKey, bool selectedLevel, string selectKey, bool extra = true, string extraKey = "") =>
        {
            var reason = isBusy ? text("MainPaneNewReasonBusy") :
                !selectedLevel ? text(selectKey) :
                !open ? text("MainPaneNewReasonOpenWorkspace") :
                !extra ? text(extraKey) : string.Empty;
            return new MainPaneCreateOption(
                ActionId: id,
                Label: text(labelKey),
                IsEnabled: reason.Length == 0,
                Reason: reason);
        };

        // Creating a workspace is gated only by busy. The child task option reads as creating from
        // a result when a result node is selected.
        var options = new[]
        {
            new MainPaneCreateOption(
                ActionId: ContextualActionId.CreateWorkspace,
                Label: text("MainPaneNewWorkspace"),
                IsEnabled: !isBusy,
                Reason: isBusy ? text("MainPaneNewReasonBusy") : string.Empty),
            option(ContextualActionId.AddStudyArea, "MainPaneNewStudyArea", hasWorkspace, "MainPaneNewReasonSelectWorkspace"),
            option(ContextualActionId.CreateAnalysis, "MainPaneNewAnalysis", study != null, "MainPaneNewReasonSelectStudy", studyReady, "MainPaneNewReasonStudyNotReady"),
            option(ContextualActionId.AddTask, "MainPaneNewTask", analysis != null, "MainPaneNewReasonSelectAnalysis"),
            option(ContextualActionId.AddChildTask, last?.Kind == WorkspaceTreeNodeKind.Result ? "MainPaneNewFromResult" : "MainPaneNewChildTask", task != null, "MainPaneNewReasonSelectTask")
        };
        // The describe option exists only when a reason string is given; an empty string enables
        // it, and a non-empty one is shown as the reason as it stands, without passing through the
        // localizer.
        if (describeUnavailableReason is not null)
        {
            options = options.Append(new MainPaneCreateOption(
                ActionId: ContextualActionId.DescribeToEmds,
                Label: text("AdaptiveActionDescribeToEmds"),
                IsEnabled: !isBusy && describeUnavailableReason.Length == 0,
                Reason: isBusy ? text("MainPaneNewReasonBusy") : describeUnavailableReason)).ToArray();
        }
        // Tasks, results, runs and any other kind map to AddChildTask; every id chosen here is
        // among the options above, so First below always finds it.
        var primaryId = last?.Kind switch
        {
            null => ContextualActionId.CreateWorkspace,
            WorkspaceTreeNodeKind.Workspace => ContextualActionId.AddStudyArea,
            WorkspaceTreeNodeKind.Study => ContextualActionId.CreateAnalysis,
            WorkspaceTreeNodeKind.Analysis => ContextualActionId.AddTask,
            _ => ContextualActionId.AddChildTask
        };
        return new MainPaneCreateMenu(options.First(option => option.ActionId == primaryId), options);
    }

    /// <summary>
    /// Shows a four-step getting-started guide (workspace, study, analysis, tasks) only while the
    /// user is still building up the hierarchy; once the selected level already has its next child,
    /// the guide is hidden.
    /// </summary>
    internal static MainPaneRoadAhead RoadAhead(
        MainPanePresentation pane,
        IReadOnlyList<WorkspaceTreeNode> path,
        MainPaneCreateMenu? createMenu,
        Func<string, string> text)
    {
        if (pane.LoadState is MainPaneLoadState.Loading or MainPaneLoadState.Expired)
        {
            return MainPaneRoadAhead.Hidden;
        }

        var last = path.LastOrDefault();
        // Step index: 0 when the pane is empty or has no roots; 1 for a workspace without studies;
        // for a study without analyses, 2 when it is ready and 1 when not; 3 for an analysis
        // without tasks; otherwise -1. A null last node with roots present also gives -1.
        var current = pane.LoadState == MainPaneLoadState.Empty || pane.Roots.Count == 0
            ? 0
            : last?.Kind switch
            {
                WorkspaceTreeNodeKind.Workspace when !last.Children.Any(child => child.Kind == WorkspaceTreeNodeKind.Study) => 1,
                WorkspaceTreeNodeKind.Study when !last.Children.Any(child => child.Kind == WorkspaceTreeNodeKind.Analysis) => Emds.AddIn.ViewModels.StudyPreparationPolicy.For(last) == StudyPreparationState.Ready ? 2 : 1,
                WorkspaceTreeNodeKind.Analysis when !last.Children.Any(child => child.Kind == WorkspaceTreeNodeKind.Task) => 3,
                _ => -1
            };
        if (current < 0)
        {
            return MainPaneRoadAhead.Hidden;
        }
        // Titles are keyed as "MainPaneRoad" + name + "Title". Example: a selected study that is
        // not ready, with no analyses, gives current 1, so Workspace is Done, Study is Current,
        // and Analysis and Tasks are Later.
        var steps = new[]
        {
            ("Workspace", "MainPaneRoadWorkspaceHint"),
            ("Study", "MainPaneRoadStudyHint"),
            ("Analysis", "MainPaneRoadAnalysisHint"),
            ("Tasks", "MainPaneRoadTasksHint")
        }.Select((step, index) => new MainPaneRoadAheadStep(
            text("MainPaneRoad" + step.Item1 + "Title"),
            text(step.Item2),
            index < current ? MainPaneRoadAheadState.Done :
            index == current ? MainPaneRoadAheadState.Current :
            MainPaneRoadAheadState.Later)).ToArray();
        // The road ahead reuses the create menu's primary option as its call to action.
        return new MainPaneRoadAhead(steps, createMenu?.Primary);
    }

    /// <summary>
    /// Workflow tasks show their enabled task steps from the workflow definition as a pipeline;
    /// other tasks show the chain of first child tasks, hidden when the chain has only the task
    /// itself.
    /// </summary>
    internal static MainPaneStepStrip StepStrip(
        WorkspaceTreeNode task,
        IReadOnlyDictionary<Guid, MainPaneTaskSnapshot>? snapshots,
        Func<string, string> text)
    {
        if (task.IsWorkflowTask)
        {
            // A workflow task with no snapshot or no workflow definition shows no strip.
            if (snapshots == null || !snapshots.TryGetValue(task.Id, out var snapshot) || snapshot.Workflow == null)
            {
                return MainPaneStepStrip.Hidden;
            }
            var items = new List<MainPaneStripItem>();
            var loopText = string.Empty;
            // Steps are tracked by reference, together with the depth limit, so shared or cyclic
            // step lists cannot loop forever.
            var seen = new HashSet<Emds.Workflow.Steps.WorkflowDefinitionStep>(ReferenceEqualityComparer.Instance);
            CollectSteps(snapshot.Workflow.Steps, depth: 0);
            return new MainPaneStepStrip(items, loopText, IsPipeline: true);

            // Walks depth first: each step, then its Children, then its ElseChildren. A disabled
            // step is skipped together with everything under it, because the continue comes before
            // the recursion.
            void CollectSteps(IEnumerable<Emds.Workflow.Steps.WorkflowDefinitionStep>? steps, int depth)
            {
                foreach (var step in steps ?? Enumerable.Empty<Emds.Workflow.Steps.WorkflowDefinitionStep>())
                {
                    // Reaching the item cap, a depth over 64 or an already-seen step ends the walk
                    // of this sibling list.
                    if (items.Count >= MaximumStripItems || depth > 64 || !seen.Add(step))
                    {
                        return;
                    }
                    if (!step.Enabled)
                    {
                        continue;
                    }
                    var type = step.StepType?.Trim().ToLowerInvariant();
                    // Only the first for_loop found supplies the loop text; later loops are
                    // ignored.
                    if (type == "for_loop" && loopText.Length == 0)
                    {
                        loopText = LoopText(step, text);
                    }
                    // Only steps of type task become items; the engine text labels the item unless
                    // it is empty or equals the unknown-engine text, in which case the step's name
                    // is used.
                    if (type == "task")
                    {
                        var engine = ConfigString(step, "engine_type");
                        var engineText = MainPaneProjectionBuilder.EngineText(engine, text);
                        items.Add(new MainPaneStripItem(
                            engineText.Length > 0 && engineText != text("MainPaneEngineUnknown")
                                ? engineText : step.Name,
                            Canonical(engine)));
                    }
                    CollectSteps(step.Children, depth + 1);
                    CollectSteps(step.ElseChildren, depth + 1);
                }
            }
        }

        // The chain follows the first Task child at each level, stopping at the item cap or at a
        // node already visited.
        var chainItems = new List<MainPaneStripItem>();
        var chainSeen = new HashSet<WorkspaceTreeNode>(ReferenceEqualityComparer.Instance);
        WorkspaceTreeNode? current = task;
        while (current != null && chainItems.Count < MaximumStripItems && chainSeen.Add(current))
        {
            chainItems.Add(new MainPaneStripItem(
                MainPaneProjectionBuilder.EngineText(current.EngineType, text),
                Canonical(current.EngineType)));
            current = current.Children.FirstOrDefault(child => child.Kind == WorkspaceTreeNodeKind.Task);
        }
        // A single item is the selected task alone, so the strip is hidden. Example: task A with
        // child task B, which has child task C, gives three items that are not marked as a
        // pipeline.
        return chainItems.Count <= 1
            ? MainPaneStepStrip.Hidden
            : new MainPaneStepStrip(chainItems, string.Empty, IsPipeline: false);
    }

    /// <summary>
    /// Builds the card tree of tasks under the analysis nearest the end of the path, with a
    /// breadcrumb naming the study above it when the path has one.
    /// </summary>
    internal static MainPaneFlow Flow(
        IReadOnlyList<WorkspaceTreeNode> path,
        IReadOnlyDictionary<Guid, MainPaneTaskSnapshot>? snapshots,
        Func<string, string> text)
    {
        var containerIndex = -1;
        // Scans backwards so that the deepest analysis in the path is used.
        for (var index = path.Count - 1; index >= 0 && containerIndex < 0; index--)
        {
            if (path[index].Kind == WorkspaceTreeNodeKind.Analysis)
            {
                containerIndex = index;
            }
        }

        if (containerIndex < 0)
        {
            return MainPaneFlow.Hidden;
        }

        var analysis = path[containerIndex];
        var selectedTask = path.LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Task);
        var order = new List<MainPaneNodeKey>();
        var seen = new HashSet<WorkspaceTreeNode>(ReferenceEqualityComparer.Instance);
        // Builds cards for the task children of a node recursively; keys come from the full path,
        // so each card's key identifies the same node the navigation path would.
        IReadOnlyList<MainPaneFlowCard> Cards(WorkspaceTreeNode parent, List<WorkspaceTreeNode> parentPath, int depth)
        {
            var cards = new List<MainPaneFlowCard>();
            if (depth >= 64)
            {
                return cards;
            }
            foreach (var child in parent.Children.Where(child => child.Kind == WorkspaceTreeNodeKind.Task))
            {
                // Once the cap is reached, or a node has already been seen, later children are
                // skipped rather than ending the loop, so nothing more is added but the walk still
                // finishes.
                if (order.Count >= MaximumFlowCards || !seen.Add(child))
                {
                    continue;
                }
                var childPath = new List<WorkspaceTreeNode>(parentPath) { child };
                var key = Emds.AddIn.Presentation.MainPaneNavigationPolicy.KeyForPath(childPath);
                // Keys are added in pre-order, a parent before its descendants, because the key is
                // recorded before the child's own cards are built.
                order.Add(key);
                // Only workflow tasks get a strip, and its items are passed on only when the strip
                // is a pipeline.
                var strip = child.IsWorkflowTask ? StepStrip(child, snapshots, text) : MainPaneStepStrip.Hidden;
                var (statusKind, statusLine) = FlowStatus(child, text);
                cards.Add(new MainPaneFlowCard(
                    key,
                    child,
                    FlowDetail(child, strip, text),
                    strip.IsPipeline ? strip.Items : Array.Empty<MainPaneStripItem>(),
                    ReferenceEquals(child, selectedTask),
                    Cards(child, childPath, depth + 1))
                {
                    BandToken = MainPaneFlowPalette.BandToken(child.EngineType),
                    BandText = MainPaneProjectionBuilder.EngineText(child.EngineType, text),
                    BandRight = strip.LoopText,
                    StatusLine = statusLine,
                    StatusKind = statusKind
                });
            }
            return cards;
        }

        // The starting path holds the analysis and its ancestors, so child keys extend from it.
        var cards = Cards(analysis, new List<WorkspaceTreeNode>(path.Take(containerIndex + 1)), 0);
        // An analysis without task children shows no flow.
        if (cards.Count == 0)
        {
            return MainPaneFlow.Hidden;
        }
        // The study parent is looked for only above the analysis in the path.
        var parent = path.Take(containerIndex).LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Study);
        var overlay = MainPaneProjectionBuilder.FriendlyTitle(analysis);
        return new MainPaneFlow(
            parent == null ? overlay : string.Format(System.Globalization.CultureInfo.CurrentCulture, text("MainPaneFlowBreadcrumbFormat"), MainPaneProjectionBuilder.FriendlyTitle(parent), overlay),
            parent == null ? string.Empty : string.Format(System.Globalization.CultureInfo.CurrentCulture, text("MainPaneFlowOverlayFormat"), MainPaneProjectionBuilder.FriendlyTitle(parent)),
            cards,
            order)
        {
            // BreadcrumbParent uses the breadcrumb format with an empty current part, so it shows
            // the parent piece of the full breadcrumb alone.
            BreadcrumbParent = parent == null ? string.Empty : string.Format(System.Globalization.CultureInfo.CurrentCulture, text("MainPaneFlowBreadcrumbFormat"), MainPaneProjectionBuilder.FriendlyTitle(parent), string.Empty),
            BreadcrumbCurrent = overlay
        };
    }

    /// <summary>
    /// Joins engine text, loop text and status line with " · ", dropping empty parts, so a task
    /// without a loop shows only two parts.
    /// </summary>
    internal static string FlowDetail(WorkspaceTreeNode task, MainPaneStepStrip strip, Func<string, string> text)
    {
        var (_, statusLine) = FlowStatus(task, text);
        return string.Join(" · ", new[]
            {
                MainPaneProjectionBuilder.EngineText(task.EngineType, text),
                strip.LoopText,
                statusLine
            }.Where(part => !string.IsNullOrEmpty(part)));
    }

    /// <summary>
    /// Setup state wins over run state: NeedsSetup gives a warning and Blocked a failure, whatever
    /// the runs say.
    /// </summary>
    internal static (FlowStatusKind Kind, string Text) FlowStatus(
        WorkspaceTreeNode task,
        Func<string, string> text)
    {
        switch (task.PaneSetupState)
        {
            case MainPaneSetupState.NeedsSetup:
                return (FlowStatusKind.Warning, text("MainPaneSetupNeedsSetup"));
            case MainPaneSetupState.Blocked:
                return (FlowStatusKind.Failed, text("MainPaneSetupBlocked"));
        }
        // The first run in the list is taken as the current one; it counts as running only when
        // its status is "running", ignoring case.
        var active = task.Runs.FirstOrDefault();
        if (active != null && string.Equals(active.RunStatus, "running", StringComparison.OrdinalIgnoreCase))
        {
            return (FlowStatusKind.Running, text("MainPaneFlowRunning"));
        }
        // The latest completed run is the first one the task accepts as its own completed run;
        // without one, the task reads as not run.
        var last = task.Runs.FirstOrDefault(task.IsOwnCompletedRun);
        if (last == null)
        {
            return (FlowStatusKind.None, text("MainPaneFlowNotRun"));
        }
        // The date uses the short date pattern in local time; a run with no activity time falls
        // back to the plain completed text.
        var when = last.LastActivityUtc?.ToLocalTime().ToString(
            "d", System.Globalization.CultureInfo.CurrentCulture);
        return (FlowStatusKind.Ready, when == null
            ? text("MainPaneRunCompleted")
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                text("MainPaneFlowRanFormat"), when));
    }

    /// <summary>
    /// For a range loop (or when no loop type is set), shows start and end when both parse as
    /// finite invariant-culture numbers, truncated toward zero by the int cast; e.g. start "1.9"
    /// and end "10" show 1 and 10. Every other case shows the generic repeat text.
    /// </summary>
    private static string LoopText(
        Emds.Workflow.Steps.WorkflowDefinitionStep step,
        Func<string, string> text)
    {
        var loopType = ConfigString(step, "loop_type");
        if (string.IsNullOrEmpty(loopType) || loopType.Equals("range", StringComparison.OrdinalIgnoreCase))
        {
            var start = ConfigString(step, "start");
            var end = ConfigString(step, "end");
            if (!double.TryParse(start, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var startValue)
                || !double.IsFinite(startValue)
                || !double.TryParse(end, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var endValue)
                || !double.IsFinite(endValue))
            {
                return text("MainPaneStripRepeats");
            }
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text("MainPaneStripRepeatRangeFormat"),
                (int)startValue,
                (int)endValue);
        }
        return text("MainPaneStripRepeats");
    }

    /// <summary>
    /// Reads a config value as text: a JSON string gives its content, a JSON number its raw text
    /// (5.0 stays "5.0"), other formattable values are formatted with the invariant culture, and
    /// anything else uses ToString; a missing config, key or null value gives an empty string.
    /// </summary>
    private static string ConfigString(
        Emds.Workflow.Steps.WorkflowDefinitionStep step,
        string key)
    {
        return step.Config is { } config
            && config.TryGetValue(key, out var value)
            && value != null
                ? value switch
                {
                    System.Text.Json.JsonElement element when element.ValueKind == System.Text.Json.JsonValueKind.String =>
                        element.GetString() ?? string.Empty,
                    System.Text.Json.JsonElement element when element.ValueKind == System.Text.Json.JsonValueKind.Number =>
                        element.GetRawText(),
                    System.IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                    _ => value.ToString() ?? string.Empty
                }
                : string.Empty;
    }

    /// <summary>
    /// Normalizes engine names for comparison, e.g. " python_script " becomes "PYTHONSCRIPT"; null
    /// becomes an empty string.
    /// </summary>
    private static string Canonical(string? engine)
    {
        var normalized = (engine ?? string.Empty).Trim().ToUpperInvariant();
        return normalized == "PYTHON_SCRIPT" ? "PYTHONSCRIPT" : normalized;
    }

    /// <summary>
    /// Shown only when the last path node is an analysis. A scenario analysis switches among its
    /// baseline's versions, and a baseline among its own; without scenarios the switcher is hidden.
    /// </summary>
    internal static MainPaneVersionSwitcher Versions(
        IReadOnlyList<WorkspaceTreeNode> path,
        Func<string, string> text)
    {
        var analysis = path.LastOrDefault();
        if (analysis?.Kind != WorkspaceTreeNodeKind.Analysis)
        {
            return MainPaneVersionSwitcher.Hidden;
        }
        var baseline = analysis.IsScenarioAnalysis ? analysis.ScenarioBaseline : analysis;
        if (baseline == null || baseline.ScenarioAnalyses.Count == 0)
        {
            return MainPaneVersionSwitcher.Hidden;
        }
        // The baseline comes first with a formatted label, followed by the scenarios with their
        // plain labels; the current flag marks the selected analysis by reference.
        return new MainPaneVersionSwitcher(
            new[] { baseline }.Concat(baseline.ScenarioAnalyses)
                .Select(node => new MainPaneVersionOption(
                    new MainPaneNodeKey(node.Kind, node.Id),
                    ReferenceEquals(node, baseline)
                        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, text("MainPaneVersionBaselineFormat"), node.Label)
                        : node.Label,
                    ReferenceEquals(node, baseline),
                    ReferenceEquals(node, analysis)))
                .ToArray());
    }

    /// <summary>
    /// Orders the catalog's topics as the blocked topic first, then engine topics, then the rest;
    /// DistinctBy keeps the first occurrence, so each topic appears once in the highest place it
    /// earned.
    /// </summary>
    internal static IReadOnlyList<MainPaneAskQuestion> Questions(
        ContextFacts facts,
        WorkspaceTreeNode? selected,
        bool hasBlocker,
        Func<string, string> text,
        MainPaneAskQuestion? recordsQuestion = null)
    {
        var topics = MainPaneHelpCatalog.GetTopics(facts.Kind, selected?.EngineType, hasBlocker);
        var selectedTopics = topics
            .Where(topic => topic.Id == "blocked")
            .Concat(topics.Where(topic => topic.Id is "netweaver" or "portfolio" or "cdp" or "zallevex" or "smile" or "classic-mcda" or "python"))
            .Concat(topics)
            .DistinctBy(topic => topic.Id)
            .Take(MaximumQuestions);
        var source = text("MainPaneAskSourceOffline");
        // Question keys replace hyphens, e.g. "classic-mcda" reads MainPaneAskQ_classic_mcda;
        // every card is marked with the offline source text.
        var cards = selectedTopics.Select(topic => new MainPaneAskQuestion(
            topic.Id,
            text("MainPaneAskQ_" + topic.Id.Replace('-', '_')),
            text(topic.BodyResourceKey),
            source)).ToList();
        if (recordsQuestion is not null)
        {
            // A records question goes right after a blocked card, or first otherwise; the second
            // Take then drops whichever card falls past three.
            cards.Insert(cards.Count > 0 && cards[0].TopicId == "blocked" ? 1 : 0, recordsQuestion);
        }
        return cards.Take(MaximumQuestions).ToArray();
    }

    /// <summary>
    /// Only a ready pane with a selected item shows a message: a failed run gives an error, and a
    /// study or task needing setup gives a warning, or an error when it is blocked.
    /// </summary>
    internal static MainPaneMessage Message(MainPanePresentation pane, Func<string, string> text)
    {
        var item = pane.SelectedItem;
        if (item == null || pane.LoadState != MainPaneLoadState.Ready)
        {
            return MainPaneMessage.None;
        }
        if (item.Key.Kind == WorkspaceTreeNodeKind.Run &&
            pane.SelectedNode?.RunStatus?.Equals("failed", StringComparison.OrdinalIgnoreCase) == true)
        {
            return new MainPaneMessage(MainPaneMessageKind.Error, text("MainPaneMessageRunFailed"));
        }
        if ((item.Key.Kind is WorkspaceTreeNodeKind.Study or WorkspaceTreeNodeKind.Task) &&
            item.SetupState is MainPaneSetupState.NeedsSetup or MainPaneSetupState.Blocked)
        {
            // Takes the first non-empty line of the status detail, split on Environment.NewLine,
            // and falls back to the status text when that line is blank.
            var detail = item.StatusDetail.Split(System.Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return new MainPaneMessage(item.SetupState == MainPaneSetupState.Blocked
                ? MainPaneMessageKind.Error : MainPaneMessageKind.Warning,
                string.IsNullOrWhiteSpace(detail) ? item.StatusText : detail.Trim());
        }
        return MainPaneMessage.None;
    }

    /// <summary>
    /// The primary action is the pane's first action; the secondary is the hotlink viewer when it
    /// is among the remaining actions, else the second action.
    /// </summary>
    internal static MainPaneFooter Footer(
        MainPanePresentation pane,
        Func<string, string> text,
        IReadOnlyDictionary<Guid, MainPaneTaskSnapshot>? snapshots = null,
        MainPaneInlineSetup? setup = null)
    {
        var primary = pane.Actions.FirstOrDefault();
        var open = pane.Actions.Skip(1).FirstOrDefault(action => action.Id == ContextualActionId.OpenHotlinkViewer)
            ?? pane.Actions.Skip(1).FirstOrDefault();

        // When inline setup completes the task's setup, a disabled Run task becomes the primary,
        // the wizard, or the usual secondary without it, becomes the secondary, and the scope text
        // comes from the setup.
        if (setup is { CompletesSetup: true } &&
            primary?.Id == ContextualActionId.FinishTaskSetup)
        {
            // Inline setup completes the task's setup: the primary becomes
            // Run task and the guided wizard, when offered, the secondary.
            var descriptor = ContextualActions.Get(ContextualActionId.RunTask);
            return new MainPaneFooter(
                new MainPaneActionItem(ContextualActionId.RunTask,
                    primary.TargetKey,
                    text(descriptor.LabelResourceKey),
                    text(descriptor.DescriptionResourceKey),
                    IsEnabled: false),
                pane.Actions.FirstOrDefault(action => action.Id == ContextualActionId.ConfigureTaskWithWizard)
                    ?? open,
                setup.ScopeText);
        }
        // Scope text depends on the primary action; any other action shows its own description, or
        // an empty string when there is none.
        var scope = primary?.Id switch
        {
            ContextualActionId.RunTask => RunTaskScope(pane, snapshots, text),
            ContextualActionId.RunPipeline => text("MainPaneScopePipeline"),
            ContextualActionId.OpenLatestResult or ContextualActionId.OpenRunResult => text("MainPaneScopeRetry"),
            _ => primary?.Description ?? string.Empty
        };
        return new MainPaneFooter(primary, open, scope);
    }

    /// <summary>
    /// Counts the tasks downstream of the selected task from its run payload, minus the task
    /// itself, never below zero; e.g. a payload of four tasks gives 3 and the format text with 3.
    /// Without a task selection, a snapshot or a payload, the count is 0.
    /// </summary>
    internal static string RunTaskScope(
        MainPanePresentation pane,
        IReadOnlyDictionary<Guid, MainPaneTaskSnapshot>? snapshots,
        Func<string, string> text)
    {
        var key = pane.SelectedKey;
        var downstream = key?.Kind == WorkspaceTreeNodeKind.Task &&
            snapshots != null &&
            snapshots.TryGetValue(key.Id, out var selected) &&
            selected.RunPayload != null
                ? Math.Max(0, Emds.AddIn.Services.Provenance.TaskSubtreePayloadBuilder.CountTasks(selected.RunPayload) - 1)
                : 0;
        return downstream switch
        {
            0 => text("MainPaneScopeTaskOnly"),
            1 => text("MainPaneScopeTaskAndOneDownstream"),
            _ => string.Format(System.Globalization.CultureInfo.CurrentCulture, text("MainPaneScopeTaskAndDownstreamFormat"), downstream)
        };
    }

    /// <summary>
    /// Finds the next node, after the selected one in pre-order, whose friendly title contains the
    /// text, ignoring case; the search wraps around, so the selected node itself is checked last.
    /// </summary>
    internal static WorkspaceTreeNode? FindNext(
        IReadOnlyList<WorkspaceTreeNode> roots,
        WorkspaceTreeNode? selected,
        string? text)
    {
        var term = text?.Trim() ?? string.Empty;
        if (term.Length == 0)
        {
            return null;
        }

        var nodes = new List<WorkspaceTreeNode>();
        var seen = new HashSet<WorkspaceTreeNode>(ReferenceEqualityComparer.Instance);
        // Roots and children are pushed in reverse so that the first child pops first, giving
        // document order; the node count is capped at 10000 and the depth at 64.
        var stack = new Stack<(WorkspaceTreeNode Node, int Depth)>(
            roots.Reverse().Select(static root => (root, 0)));
        while (stack.Count > 0 && nodes.Count < 10000)
        {
            var (node, depth) = stack.Pop();
            if (depth > 64 || !seen.Add(node))
            {
                continue;
            }
            nodes.Add(node);
            foreach (var child in node.PaneChildren.Reverse())
            {
                stack.Push((child, depth + 1));
            }
        }
        // A null or unlisted selection gives -1, so the search starts at the first node. Example:
        // with five nodes and the selection at index 3, the order checked is 4, 0, 1, 2, 3.
        var start = selected is null ? -1 : nodes.IndexOf(selected);
        for (var offset = 1; offset <= nodes.Count; offset++)
        {
            // Adding the count keeps the index non-negative before the modulo; an empty list never
            // enters the loop and returns null.
            var node = nodes[(start + offset + nodes.Count) % nodes.Count];
            if (MainPaneProjectionBuilder.FriendlyTitle(node)
                .Contains(term, StringComparison.CurrentCultureIgnoreCase))
            {
                return node;
            }
        }
        return null;
    }

    /// <summary>
    /// A task with engine text is described by the engine-task format and any other item by its
    /// kind text; a task whose parent in the path is also a task is described as a child of that
    /// parent's title.
    /// </summary>
    private static string? Subtitle(
        MainPaneItem? item,
        IReadOnlyList<WorkspaceTreeNode> path,
        Func<string, string> text)
    {
        if (item == null)
        {
            return string.Empty;
        }
        var baseSubtitle = item.Key.Kind == WorkspaceTreeNodeKind.Task && item.EngineText.Length > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, text("MainPaneSubtitleEngineTaskFormat"), item.EngineText)
            : item.KindText;
        var parent = item.Key.Kind == WorkspaceTreeNodeKind.Task && path.Count >= 2 ? path[^2] : null;
        return parent?.Kind == WorkspaceTreeNodeKind.Task
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, text("MainPaneSubtitleChildOfFormat"), baseSubtitle, MainPaneProjectionBuilder.FriendlyTitle(parent))
            : baseSubtitle;
    }
}
