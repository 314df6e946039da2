/*
 * Drives the main pane of the tree view model. The tree is turned into presentation records, every
 * pane action is routed to workspace opening, wizards or a selection change, and node map states
 * are kept in step with a map sync service. NavigateMainPane is the one path that moves the
 * selection. It ends in NotifyMainPaneChanged, which raises notifications for the derived
 * properties, because those are recomputed on every read. Actions that change stored data call
 * LoadAsync and then select the new node by kind and id. The busy flag, set only around the draft
 * hand-off and cleared in a finally block, disables the projected actions and browsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ArcGIS.Desktop.Framework.Contracts;
using Emds.AddIn.Services;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.AddIn.Views;
using Emds.Core.Domain;

namespace Emds.AddIn.ViewModels
{
    /// <summary>
    /// Pane 2 view model: hierarchical Workspaces → Studies → Tasks tree,
    /// its selection and navigation, map visibility and the workflow draft hand-off.
    /// </summary>
    internal partial class EmdsMainViewModel : DockPane
    {
        /// <summary>
        /// Changed only through SetMainPaneActionBusy so the notifications fire. While true,
        /// MainPane disables every action, the menu and browsing are unavailable, and
        /// IsCreateActionEnabled returns false.
        /// </summary>
        public bool IsMainPaneActionBusy { get; private set; }

        /// <summary>
        /// The menu needs a selection and a settled, successful load.
        /// </summary>
        public bool CanOpenMainPaneMenu => HasSelectedNode && !IsMainPaneActionBusy && !IsLoading && !HasLoadError;

        /// <summary>
        /// Browsing needs at least one loaded workspace and no action in progress, so the workspace
        /// picker cannot move the selection mid-load or mid-hand-off.
        /// </summary>
        public bool CanBrowseWorkspaces => HasLoaded && !IsLoading && !HasLoadError && !IsMainPaneActionBusy && HasWorkspaces;

        // The workspace root of the current selection; setting it navigates there.
        public WorkspaceTreeNode BrowsedWorkspace
        {
            // Resolves the selected node to a key, takes its path from the root and returns the
            // first element; an empty path gives null.
            get => Presentation.MainPaneNavigationPolicy.Path(Workspaces,
                Presentation.MainPaneNavigationPolicy.KeyFor(Workspaces, SelectedNode)).FirstOrDefault();
            set
            {
                // Assignments arriving while browsing is disabled, for example from a binding
                // during a load, are dropped without a change.
                if (!CanBrowseWorkspaces) return;
                // The policy picks the key to land on for the chosen workspace; a null result
                // leaves the selection as it is.
                var target = Presentation.MainPaneWorkspaceSelectionPolicy.Target(MainPane, value);
                if (target is not null) NavigateMainPane(target);
            }
        }

        // Assistant context walks every task under the roots in display order and
        // refuses to silently truncate an over-deep or over-large graph.
        private static IEnumerable<WorkspaceTreeNode> EnumerateAnalysisTasks(IEnumerable<WorkspaceTreeNode> roots)
        {
            // Roots are pushed reversed so the first root pops first; children are reversed the
            // same way, which makes the walk depth-first in display order.
            var pending = new Stack<(WorkspaceTreeNode Node, int Depth)>(roots.Select(node => (node, 0)).Reverse());
            // Identity comparison means a node reachable twice, through a cycle or a shared child,
            // is yielded only once, whatever its Equals does.
            var visited = new HashSet<WorkspaceTreeNode>(ReferenceEqualityComparer.Instance);
            // At most 10,000 distinct nodes are visited; reaching the cap ends the loop, and any
            // leftover work is reported by the check after it.
            while (pending.Count > 0 && visited.Count < 10_000)
            {
                var (node, depth) = pending.Pop();
                // Roots are depth 0, so task levels 0 to 63 pass; in a chain of 65 nested tasks
                // the last one pops at depth 64 and throws. The check runs before the visited
                // test, so even a repeat at that depth throws.
                if (depth >= 64)
                    throw new InvalidOperationException(Properties.Resources.ResourceString("MainPaneAssistantLimitExceeded"));
                // Non-task nodes are skipped with their children, so a workspace or study passed
                // as a root yields nothing.
                if (!visited.Add(node) || node.Kind != WorkspaceTreeNodeKind.Task) continue;
                yield return node;
                // Only task children are followed; other kinds under a task are never visited.
                foreach (var child in node.Children.Where(child => child.Kind == WorkspaceTreeNodeKind.Task).Reverse())
                    pending.Push((child, depth + 1));
            }
            // Any entry still on the stack counts as truncation, even one that would have been
            // skipped as a repeat. Because this is an iterator, the exception surfaces during
            // enumeration, after earlier tasks were already yielded.
            if (pending.Count > 0)
                throw new InvalidOperationException(Properties.Resources.ResourceString("MainPaneAssistantLimitExceeded"));
        }

        // Hands a reviewed draft to the wizards, after reloading and checking
        // that the context the draft was made from is still the current one.
        private async Task HandoffWorkflowDraftAsync(WorkflowDraftValidation validation, WorkflowAssistantContext captured, bool replaceExisting)
        {
            // A second hand-off while one is running is refused with the same message as a stale
            // context.
            if (IsMainPaneActionBusy)
                throw new InvalidOperationException(Properties.Resources.ResourceString("MainPaneAssistantContextChanged"));
            // Only a replace asks for confirmation; Cancel throws before the busy flag is set, so
            // nothing has changed yet.
            if (replaceExisting && ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(
                    Properties.Resources.ResourceString("MainPaneAssistantConfirmReplace"),
                    Properties.Resources.ResourceString("MainPaneAssistantConfirmTitle"),
                    MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                throw new OperationCanceledException();
            // Busy is set before the reload so pane actions stay disabled through the reload and
            // the wizard.
            SetMainPaneActionBusy(true);
            try
            {
                // Reloads so the fingerprint below is computed from current data rather than from
                // the tree the draft was made on.
                await LoadAsync(CancellationToken.None);
                await EnsureOverlayFieldsAsync();
                var context = BuildWorkflowAssistantContext(true);
                // Any difference from the captured fingerprint, or no buildable context, aborts
                // the hand-off before a wizard opens.
                if (context is null || context.Fingerprint != captured.Fingerprint)
                    throw new InvalidOperationException(Properties.Resources.ResourceString("MainPaneAssistantContextChanged"));
                if (replaceExisting)
                {
                    // Replace opens the draft on the selected task; a false result from the wizard
                    // is reported as a cancellation.
                    if (!await WizardLauncher.OpenWorkflowDraftForTaskAsync(context.Scope.SelectedId, validation, context,
                            RecaptureWorkflowContextAsync, CancellationToken.None))
                        throw new OperationCanceledException();
                }
                else
                {
                    // Create returns the new task id, or null when the user backs out, which
                    // becomes a cancellation.
                    var taskId = await WizardLauncher.ShowCreateComplexTaskFromDraftAsync(validation, context,
                            RecaptureWorkflowContextAsync, SelectionBreadcrumb)
                        ?? throw new OperationCanceledException();
                    await LoadAsync(CancellationToken.None);
                    // Reloads first so the new task is in the tree; otherwise the navigation would
                    // find no path and keep the old selection.
                    NavigateMainPane(new Presentation.MainPaneNodeKey(WorkspaceTreeNodeKind.Task, taskId, null));
                }
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the pane never stays locked.
                SetMainPaneActionBusy(false);
            }
        }

        /// <summary>
        /// Raises both the flag's own notification and the full pane refresh, since many derived
        /// properties test the flag.
        /// </summary>
        public void SetMainPaneActionBusy(bool value)
        {
            IsMainPaneActionBusy = value;
            NotifyPropertyChanged(nameof(IsMainPaneActionBusy));
            NotifyMainPaneChanged();
        }

        /// <summary>
        /// Read from the preferences singleton on each get and empty when no error is recorded; it
        /// is re-notified only from NotifyMainPaneChanged.
        /// </summary>
        public string PreferenceDiagnostic => !string.IsNullOrWhiteSpace(UiPreferences.Instance.LastPersistenceError)
            ? Properties.Resources.Format("MainPanePreferenceErrorFormat", UiPreferences.Instance.LastPersistenceError)
            : string.Empty;

        public bool HasPreferenceDiagnostic => !string.IsNullOrWhiteSpace(PreferenceDiagnostic);

        public Presentation.MainPanePresentation MainPane
        {
            get
            {
                // A new presentation is built on every get. For the load state, loading or not yet
                // loaded wins over failure, and failure wins over empty: IsLoading true with
                // HasLoadError true still reports Loading.
                var presentation = Presentation.MainPaneProjectionBuilder.Build(
                    Workspaces.ToArray(),
                    Presentation.MainPaneNavigationPolicy.KeyFor(Workspaces, SelectedNode),
                    BuildContextFacts(),
                    IsLoading || !HasLoaded ? Presentation.MainPaneLoadState.Loading
                        : HasLoadError ? Presentation.MainPaneLoadState.Failed
                        : HasWorkspaces ? Presentation.MainPaneLoadState.Loaded
                        : Presentation.MainPaneLoadState.Empty,
                    _mainPaneTasks,
                    Properties.Resources.ResourceString,
                    500);
                // When busy, a copy of the record is returned with every action disabled and all
                // other members unchanged.
                if (!IsMainPaneActionBusy) return presentation;
                return presentation with
                {
                    Actions = presentation.Actions.Select(action => action with { IsEnabled = false }).ToArray()
                };
            }
        }

        /// <summary>
        /// Topics depend on the context kind, the selected node's engine type and whether the
        /// selection is blocked.
        /// </summary>
        public IReadOnlyList<Presentation.MainPaneHelpTopic> HelpTopics => Presentation.MainPaneHelpCatalog.GetTopics(
            BuildContextFacts().Kind, SelectedNode?.EngineType, SelectionHasBlocker);

        /// <summary>
        /// Blocked means browsing an inactive workspace, or a selected task that is missing from
        /// the task snapshot or whose setup state is not Ready.
        /// </summary>
        private bool SelectionHasBlocker => IsBrowsingInactiveWorkspace
            || (SelectedNode?.Kind == WorkspaceTreeNodeKind.Task
                && (!_mainPaneTasks.TryGetValue(SelectedNode.Id, out var taskState)
                    || taskState.SetupState != Presentation.MainPaneSetupState.Ready));

        /// <summary>
        /// The draft reason is passed only when the assistant preference is on; otherwise null
        /// reaches the builder.
        /// </summary>
        public Presentation.MainPaneHybridPresentation Hybrid => Presentation.MainPaneHybridBuilder.Build(
            MainPane, BuildContextFacts(),
            _mainPaneTasks, Properties.Resources.ResourceString, SelectionHasBlocker, IsMainPaneActionBusy,
            InputFieldsFor, RecordsQuestionFor,
            UiPreferences.Instance.InsightEnabled ? DraftUnavailableReason : null);

        /// <summary>
        /// Both conditions are needed: the preference switched on and a settings object the host
        /// classifies as managed.
        /// </summary>
        private bool IsAssistantRuntimeConfigured =>
            UiPreferences.Instance.InsightEnabled
            && MainPaneLocalRuntimeHost.IsManagedConfiguration(UiPreferences.Instance.ToInsightRuntimeSettings());

        // Optional drafting aid: turns English into a draft the user reviews
        // before creating anything. Requires a ready managed runtime and an
        // unarchived analysis or workflow task selection.
        public bool CanDraftWorkflow => IsAssistantRuntimeConfigured
            && SelectedNode is { IsArchived: false } && (SelectedNode.Kind == WorkspaceTreeNodeKind.Analysis
                || SelectedNode.IsWorkflowTask);

        // Why Draft is disabled: the runtime's own status, the assistant's
        // availability, or which selection Draft accepts.
        public string DraftUnavailableReason =>
            !IsAssistantRuntimeConfigured
                ? UiPreferences.Instance.InsightEnabled ? LocalAiStatus.Text is { Length: > 0 } status ? status : AssistantAvailability : AssistantAvailability
                : CanDraftWorkflow
                    ? string.Empty
                    : Properties.Resources.ResourceString("MainPaneDraftNeedsSelection");
        /// <summary>
        /// The local status text is passed only when the preference is on; the analysis id matters
        /// only as present or absent.
        /// </summary>
        internal string DescribeItReasonFor(Guid? analysisId) =>
            Presentation.MainPaneDescribeIt.Reason(UiPreferences.Instance.InsightEnabled,
                IsAssistantRuntimeConfigured, UiPreferences.Instance.InsightEnabled ? LocalAiStatus.Text : null, AssistantAvailability, analysisId.HasValue,
                Properties.Resources.ResourceString);

        /// <summary>
        /// Raised by RequestDescribeIt; with no subscriber the request does nothing.
        /// </summary>
        internal event EventHandler DescribeItRequested;

        /// <summary>The dispatcher's entry for DescribeToEmds: the view opens Describe it.</summary>
        internal void RequestDescribeIt() => DescribeItRequested?.Invoke(this, EventArgs.Empty);

        // Durable aid to virtualized keyboard navigation: only a visible target
        // ever receives selection; absence is reported without mutating it.
        internal bool FindNext(string text)
        {
            // Searches the current presentation's hierarchy, starting from the selection; no match
            // leaves the selection untouched.
            var target = Presentation.MainPaneHybridBuilder.FindNext(MainPane.HierarchyRoots, SelectedNode, text);
            if (target is null) return false;
            // Goes through NavigateMainPane, so selection, expansion and notifications follow the
            // same rules as a click.
            NavigateMainPane(Presentation.MainPaneNavigationPolicy.KeyFor(Workspaces, target));
            return true;
        }

        // The pane's one action dispatcher: the view's action, create and setup intents land
        // here. False means the action is not wired yet (or has no target) and nothing was done.
        internal async Task<bool> RunPaneActionAsync(Presentation.ContextualActionId action,
            Presentation.MainPaneNodeKey? key, Presentation.InlineTaskSetupEdit? edit = null)
        {
            // The first switch handles actions that need at most the key. A case whose guard
            // fails, or an action it lacks, continues to the path-based switch below, whose
            // default returns false.
            switch (action)
            {
                // The workspace is the root of the target's path, whatever level was clicked.
                case Presentation.ContextualActionId.OpenWorkspace
                        when Presentation.MainPaneNavigationPolicy.Path(Workspaces, key).FirstOrDefault() is { } workspace:
                    await WorkspaceOpener.OpenWorkspaceAsync(workspace.Id).ConfigureAwait(true);
                    return true;
                // Without a known active workspace the case is skipped and the call ends in the
                // default, returning false.
                case Presentation.ContextualActionId.ReturnToActiveWorkspace when ActiveWorkspaceId is { } activeId:
                    await WorkspaceOpener.OpenWorkspaceAsync(activeId).ConfigureAwait(true);
                    return true;
                // Setup is finished through the inline rows: each edit the user makes is saved.
                case Presentation.ContextualActionId.FinishTaskSetup
                        when edit is not null && key is { Kind: WorkspaceTreeNodeKind.Task }:
                    await SaveInlineSetupAsync(key.Id, edit).ConfigureAwait(true);
                    return true;
                // Returns true even when no view is subscribed to the event.
                case Presentation.ContextualActionId.MoreActions:
                    MoreActionsRequested?.Invoke(this, EventArgs.Empty);
                    return true;
                // The result viewers, comparisons, run details and scenarios open on the target node.
                case Presentation.ContextualActionId.ViewResultsOnMap when key is not null:
                    // The result, comparison and run-detail viewers receive the raw key and need
                    // only a non-null target.
                    await WizardLauncher.ViewResultsOnMapAsync(key).ConfigureAwait(true);
                    return true;
                case Presentation.ContextualActionId.ViewResultsTable when key is not null:
                    await WizardLauncher.ViewResultsTableAsync(key).ConfigureAwait(true);
                    return true;
                case Presentation.ContextualActionId.ViewResultsChart when key is not null:
                    await WizardLauncher.ViewResultsChartAsync(key).ConfigureAwait(true);
                    return true;
                case Presentation.ContextualActionId.OpenHotlinkViewer when key is not null:
                    await WizardLauncher.OpenHotlinkViewerAsync(key).ConfigureAwait(true);
                    return true;
                case Presentation.ContextualActionId.CompareResults when key is not null:
                    await WizardLauncher.CompareResultsAsync(key).ConfigureAwait(true);
                    return true;
                case Presentation.ContextualActionId.ViewRunDetails when key is not null:
                    await WizardLauncher.ViewRunDetailsAsync(key).ConfigureAwait(true);
                    return true;
                // Raised synchronously; the view decides what opening means.
                case Presentation.ContextualActionId.DescribeToEmds:
                    RequestDescribeIt();
                    return true;
                case Presentation.ContextualActionId.ManageWorkspaces:
                    // Reloads and selects only when the wizard returns the copy's id; a dismissed
                    // wizard changes nothing.
                    if (await WizardLauncher.ManageWorkspacesAsync().ConfigureAwait(true) is { } copyId)
                    {
                        await LoadAsync().ConfigureAwait(true);
                        SelectNode(WorkspaceTreeNodeKind.Workspace, copyId);
                    }
                    return true;
                // The returned scenario is selected as an Analysis node after the reload.
                case Presentation.ContextualActionId.ManageScenarios when key is not null:
                    if (await WizardLauncher.ManageScenariosAsync(key).ConfigureAwait(true) is { } scenarioId)
                    {
                        await LoadAsync().ConfigureAwait(true);
                        SelectNode(WorkspaceTreeNodeKind.Analysis, scenarioId);
                    }
                    return true;
            }
            // The create, task and item actions work on the ids along the target's path.
            var path = Presentation.MainPaneNavigationPolicy.Path(Workspaces, key);
            // Returns the id of the last node of that kind on the path, the nearest
            // ancestor-or-self of that kind, or null when the path has none.
            Guid? IdOf(WorkspaceTreeNodeKind kind) => path.LastOrDefault(node => node.Kind == kind)?.Id;
            // FinishTaskSetup without an edit reaches this switch and is treated like
            // ResolvePipelineIssues.
            switch (action)
            {
                // Creating a workspace needs no target, so it works with a null key.
                case Presentation.ContextualActionId.CreateWorkspace:
                    if (await WizardLauncher.ShowCreateWorkspaceAsync().ConfigureAwait(true) is { } workspaceId)
                    {
                        await LoadAsync().ConfigureAwait(true);
                        SelectNode(WorkspaceTreeNodeKind.Workspace, workspaceId);
                    }
                    return true;
                // Every study-area and overlay action opens the same wizard on the path's
                // workspace. The tree is reloaded whatever the wizard's outcome.
                case Presentation.ContextualActionId.AddStudyArea or Presentation.ContextualActionId.DefineStudyBoundary
                        or Presentation.ContextualActionId.ChooseStudyFeatures or Presentation.ContextualActionId.GenerateOverlay
                        or Presentation.ContextualActionId.RetryOverlay when IdOf(WorkspaceTreeNodeKind.Workspace) is { } workspace:
                    await WizardLauncher.ShowCreateStudyAreaAsync(workspace).ConfigureAwait(true);
                    await LoadAsync().ConfigureAwait(true);
                    return true;
                // Needs a study on the path; the new analysis is selected only when the wizard
                // returns its id.
                case Presentation.ContextualActionId.CreateAnalysis when IdOf(WorkspaceTreeNodeKind.Study) is { } study:
                    if (await WizardLauncher.ShowCreateAnalysisAsync(study).ConfigureAwait(true) is { } analysisId)
                    {
                        await LoadAsync().ConfigureAwait(true);
                        SelectNode(WorkspaceTreeNodeKind.Analysis, analysisId);
                    }
                    return true;
                // The parent is set only for AddChildTask: the nearest task on the path, else the
                // key's owning task. The tree is reloaded even when creation is abandoned, and the
                // created task is selected only when one comes back.
                case Presentation.ContextualActionId.ChooseAnalysisGoal or Presentation.ContextualActionId.AddTask
                        or Presentation.ContextualActionId.AddChildTask when IdOf(WorkspaceTreeNodeKind.Workspace) is { } workspace:
                    var parentTask = action == Presentation.ContextualActionId.AddChildTask
                        ? IdOf(WorkspaceTreeNodeKind.Task) ?? key?.OwningTaskId : null;
                    var created = await WizardLauncher.ShowTaskCreationFlowAsync(workspace, IdOf(WorkspaceTreeNodeKind.Study),
                        IdOf(WorkspaceTreeNodeKind.Analysis), parentTask).ConfigureAwait(true);
                    await LoadAsync().ConfigureAwait(true);
                    if (created is not null)
                        SelectCreatedTask(created);
                    return true;
                // Opens the builder on the nearest task; an analysis-only path does not match.
                case Presentation.ContextualActionId.ConfigureTaskWithWizard when IdOf(WorkspaceTreeNodeKind.Task) is { } task:
                    await WizardLauncher.OpenPipelineBuilderForTaskAsync(task).ConfigureAwait(true);
                    return true;
                // The pipeline builder and the runs: task actions on the task of the path, run actions on its run.
                case Presentation.ContextualActionId.OpenPipelineBuilder when path.LastOrDefault(node => node.Kind is WorkspaceTreeNodeKind.Task
                        or WorkspaceTreeNodeKind.Analysis) is { } node:
                    await WizardLauncher.OpenPipelineBuilderForNodeAsync(node.Kind, node.Id).ConfigureAwait(true);
                    return true;
                case Presentation.ContextualActionId.AddPipelineStep when IdOf(WorkspaceTreeNodeKind.Task) is { } task:
                    await WizardLauncher.AddPipelineStepAsync(task).ConfigureAwait(true);
                    return true;
                // Finish task setup without an edit (the task's primary button) opens the builder where the issues are fixed.
                case Presentation.ContextualActionId.ResolvePipelineIssues or Presentation.ContextualActionId.FinishTaskSetup
                        when IdOf(WorkspaceTreeNodeKind.Task) is { } task:
                    await WizardLauncher.ResolvePipelineIssuesAsync(task).ConfigureAwait(true);
                    return true;
                // Runs the nearest task on the path; with no task on it the call ends in the
                // default.
                case Presentation.ContextualActionId.RunTask when IdOf(WorkspaceTreeNodeKind.Task) is { } task:
                    await WizardLauncher.RunTaskAsync(task).ConfigureAwait(true);
                    return true;
                // Runs the pipeline of the nearest task or analysis on the path, passing its kind
                // so the launcher knows which owner it gets.
                case Presentation.ContextualActionId.RunPipeline when path.LastOrDefault(node => node.Kind is WorkspaceTreeNodeKind.Task
                        or WorkspaceTreeNodeKind.Analysis) is { } owner:
                    await WizardLauncher.RunPipelineAsync(owner.Kind, owner.Id).ConfigureAwait(true);
                    return true;
                // The run's task id, when the path has one, goes along with the run id.
                case Presentation.ContextualActionId.RetryRun when IdOf(WorkspaceTreeNodeKind.Run) is { } run:
                    await WizardLauncher.RetryRunAsync(run, IdOf(WorkspaceTreeNodeKind.Task)).ConfigureAwait(true);
                    return true;
                case Presentation.ContextualActionId.ViewProgress when IdOf(WorkspaceTreeNodeKind.Run) is { } run:
                    WizardLauncher.ViewProgress(run);
                    return true;
                // Pause and cancel return the launcher's result, so a false means the request was
                // not carried out.
                case Presentation.ContextualActionId.PauseAfterCurrentIteration when IdOf(WorkspaceTreeNodeKind.Run) is { } run:
                    return WizardLauncher.PauseAfterCurrentIteration(run);
                case Presentation.ContextualActionId.CancelRun when IdOf(WorkspaceTreeNodeKind.Run) is { } run:
                    return WizardLauncher.CancelRun(run);
                case Presentation.ContextualActionId.ReviewFailure when IdOf(WorkspaceTreeNodeKind.Run) is { } run:
                    await WizardLauncher.ReviewFailureAsync(run).ConfigureAwait(true);
                    return true;
                case Presentation.ContextualActionId.ResumeFromCheckpoint when IdOf(WorkspaceTreeNodeKind.Run) is { } run:
                    await WizardLauncher.ResumeFromCheckpointAsync(run).ConfigureAwait(true);
                    return true;
                // Acts on the last node of the path, passing its current archived flag to toggle;
                // the tree is reloaded only when the launcher reports a change.
                case Presentation.ContextualActionId.ArchiveItem when path.LastOrDefault() is { } item:
                    if (await WizardLauncher.ToggleArchivedAsync(item.Kind, item.Id, item.IsArchived).ConfigureAwait(true))
                        await LoadAsync().ConfigureAwait(true);
                    return true;
                // Unknown actions, and guarded cases whose target was not found, return false with
                // nothing done.
                default:
                    return false;
            }
        }

        // The pane's delete and rename requests on the selected item; the tree is reloaded after a change.
        internal async Task DeleteOrRenameSelectedAsync(bool delete)
        {
            // The selection is read back through the built presentation's key; with nothing
            // selected the call returns quietly.
            if (Presentation.MainPaneNavigationPolicy.Path(Workspaces, MainPane.SelectedKey).LastOrDefault() is not { } item)
                return;
            // Only a reported change triggers a reload, so a cancelled delete or rename leaves the
            // tree as it is.
            if (delete ? await WizardLauncher.DeleteItemAsync(item.Kind, item.Id).ConfigureAwait(true)
                       : await WizardLauncher.RenameItemAsync(item.Kind, item.Id).ConfigureAwait(true))
                await LoadAsync().ConfigureAwait(true);
        }

        // Replaceable so the dispatcher can be driven without ArcGIS Pro.
        internal IWorkspaceOpenService WorkspaceOpener { get; set; } = new ArcGisWorkspaceOpenService();

        // The view opens its context menu of more actions.
        internal event EventHandler MoreActionsRequested;

        // Tree/card-created actions reach the same command scope as commands.
        internal bool IsCreateActionEnabled(Presentation.ContextualActionId actionId)
        {
            // The option must be listed in the current create menu and enabled there; a null menu
            // means disabled.
            if (IsMainPaneActionBusy) return false;
            var menu = Hybrid.CreateMenu;
            return menu is not null && menu.Options.Any(option => option.ActionId == actionId && option.IsEnabled);
        }

        // Pane 2 status reads the task snapshot only; tasks missing from it
        // show no setup state. Each analysis rolls up the tasks needing setup.
        private void ApplyPaneStatus()
        {
            // Only analyses exactly two levels under a workspace, workspace to study to analysis,
            // get status and a rollup.
            foreach (var folder in Workspaces.SelectMany(w => w.Children).SelectMany(s => s.Children).Where(n => n.Kind == WorkspaceTreeNodeKind.Analysis))
            {
                int blocked = 0;
                foreach (var node in EnumerateAnalysisTasksSafe(folder.Children))
                {
                    // A task missing from the snapshot gets None, not a stale state from an
                    // earlier snapshot.
                    node.PaneSetupState = _mainPaneTasks.TryGetValue(node.Id, out var taskState)
                        ? taskState.SetupState
                        : Presentation.MainPaneSetupState.None;
                    // NoSetup and Unpaired count as needing setup: tasks in states Ready, NoSetup
                    // and Unpaired give 2, and the rollup is formatted with 2.
                    if (node.PaneSetupState is Presentation.MainPaneSetupState.NoSetup
                        or Presentation.MainPaneSetupState.Unpaired) blocked++;
                }
                // The text is cleared when nothing is blocked, so a fixed analysis loses its
                // rollup.
                folder.PaneRollupText = blocked == 0 ? string.Empty
                    : Properties.Resources.Format("MainPaneRollupNeedsSetupFormat", blocked);
                Presentation.MainPaneScenarioBadges.Apply(folder, _mainPaneTasks, Properties.Resources.ResourceString);
            }
        }

        // Hostile graphs cannot consume the same work budget as displayed rows.
        private static IEnumerable<WorkspaceTreeNode> EnumerateAnalysisTasksSafe(IEnumerable<WorkspaceTreeNode> roots)
        {
            // Unlike EnumerateAnalysisTasks, roots are not reversed and limits never throw. Depths
            // 0 to 64 are walked and deeper entries are dropped, and past 10,000 nodes the rest is
            // silently left out.
            var pending = new Stack<(WorkspaceTreeNode Node, int Depth)>(roots.Select(node => (node, 0)));
            var seen = new HashSet<WorkspaceTreeNode>(ReferenceEqualityComparer.Instance);
            while (pending.Count > 0 && seen.Count < 10_000)
            {
                var (node, depth) = pending.Pop();
                if (depth > 64) continue;
                // Nodes of other kinds are dropped when popped, together with their subtrees,
                // although every child is pushed.
                if (node.Kind != WorkspaceTreeNodeKind.Task || !seen.Add(node)) continue;
                yield return node;
                foreach (var child in node.Children) pending.Push((child, depth + 1));
            }
        }

        // One coordinator for card/tree/breadcrumb/history so parents with
        // the same numeric ID in different workspaces cannot collide.
        public void NavigateMainPane(Presentation.MainPaneNodeKey? target)
        {
            // A null target continues, so whatever path it resolves to decides the selection; an
            // empty path clears it.
            var path = Presentation.MainPaneNavigationPolicy.Path(Workspaces, target);
            // A latched selection may survive archive/delete/reload; a valid
            // key not in the current model is not authority to clear.
            if (target is not null && path.Count == 0) return;
            // The old node is cleared before the new one is set, so at most one node carries
            // IsSelected.
            if (SelectedNode is not null) SelectedNode.IsSelected = false;
            // Every node on the path is expanded, so the selected row is inside an open branch of
            // the tree.
            foreach (var node in path) node.IsExpanded = true;
            var selected = path.LastOrDefault();
            if (selected is not null) selected.IsSelected = true;
            SelectedNode = selected;
            NotifyMainPaneChanged();
        }

        /// <summary>
        /// The derived getters are recomputed on each read, so each one that depends on selection,
        /// loading or busy state needs a notification here; a new such property must be added to
        /// this list.
        /// </summary>
        private void NotifyMainPaneChanged()
        {
            RefreshAskChat();
            NotifyPropertyChanged(nameof(MainPane));
            NotifyPropertyChanged(nameof(BrowsedWorkspace));
            NotifyPropertyChanged(nameof(CanBrowseWorkspaces));
            NotifyPropertyChanged(nameof(HelpTopics));
            NotifyPropertyChanged(nameof(Hybrid));
            NotifyPropertyChanged(nameof(PreferenceDiagnostic));
            NotifyPropertyChanged(nameof(HasPreferenceDiagnostic));
            NotifyPropertyChanged(nameof(CanOpenMainPaneMenu));
            NotifyPropertyChanged(nameof(AssistantAvailability));
            NotifyPropertyChanged(nameof(CanDraftWorkflow));
            NotifyPropertyChanged(nameof(DraftUnavailableReason));
            _workflowAssistant?.NotifyContextChanged();
        }

        private void RebuildMapTargets()
        {
            // Targets come only from the active workspace's root; no active id, or an id not in
            // the tree, gives an empty target list.
            var root = ActiveWorkspaceId is { } activeId
                ? Workspaces.FirstOrDefault(node => node.Id == activeId) : null;
            // The geodatabase path is derived from the cached project file; without one, null is
            // passed.
            _mapTargets = root is null
                ? Array.Empty<(WorkspaceTreeNode, Presentation.PaneMapTarget)>()
                : Presentation.PaneMapTargets.Collect(root,
                    _workspaceProjectFilesById.TryGetValue(root.Id, out var path)
                        ? StudyOverlayProbe.WorkspaceGeodatabasePath(
                            new Workspace { ProjectFile = path })
                        : null);
            // The returned task is not awaited, so the catch sees only exceptions thrown before
            // RefreshNowAsync returns, including those from creating the service.
            try
            {
                // One map sync service, created on first use; each rebuild
                // refreshes its snapshot.
                (_mapSync ??= CreateMapSync()).RefreshNowAsync();
            }
            catch (Exception) { } // an empty tree must not fail refresh
        }

        // Kept out of RebuildMapTargets so that a host without WPF fails inside its guard above
        // rather than when the method is compiled.
        private ArcGisMapSyncService CreateMapSync() =>
            new ArcGisMapSyncService(ApplyMapSnapshot, System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher);

        /// <summary>
        /// The snapshot is stored for ToggleMapVisibilityAsync; a null snapshot marks every target
        /// Unknown.
        /// </summary>
        internal void ApplyMapSnapshot(IReadOnlyList<MapLayerSnapshot> snapshot)
        {
            _mapSnapshot = snapshot;
            // The selected node's text is captured first so the full pane refresh runs only when
            // that text changes.
            var selectedText = SelectedNode?.PaneMapText;
            foreach (var (node, target) in _mapTargets)
            {
                node.PaneMapState = snapshot is null
                    ? Presentation.PaneMapState.Unknown
                    : Presentation.MapVisibilityProjector.Project(snapshot, target);
                node.PaneMapText = node.PaneMapState.Text(Properties.Resources.ResourceString);
            }
            if (SelectedNode is { } selected && !string.Equals(selectedText, selected.PaneMapText, StringComparison.Ordinal))
                NotifyMainPaneChanged();
        }

        /// <summary>
        /// Does nothing without a checkbox, a snapshot or a sync service.
        /// </summary>
        internal async Task ToggleMapVisibilityAsync(WorkspaceTreeNode node)
        {
            if (!node.HasMapCheckBox || _mapSnapshot is null) return;
            // A null check state counts as unchecked, so the toggle shows.
            var show = node.PaneMapChecked != true;
            if (_mapSync is null) return;
            try
            {
                // A layer not in the map is added only for a result being shown; other cases just
                // refresh.
                if (node.PaneMapState.Status == Presentation.PaneMapStatus.NotInMap)
                {
                    if (node.Kind == WorkspaceTreeNodeKind.Result && show) await ResultActionService.EnsureOnMapAsync(node.Id).ConfigureAwait(true);
                }
                else
                {
                    var intents = Presentation.MapVisibilityPlanner.PlanToggle(_mapSnapshot, node.PaneMapState.LayerUris, show);
                    // The state is set to the intended status before the intents are applied, so
                    // the checkbox follows the click; the refresh below reconciles it with the
                    // map.
                    node.PaneMapState = node.PaneMapState with { Status = show ? Presentation.PaneMapStatus.Shown : Presentation.PaneMapStatus.Hidden };
                    await _mapSync.ApplyAsync(intents).ConfigureAwait(true);
                }
                // Exceptions from adding, applying or refreshing are swallowed, leaving the node
                // as last set.
                await _mapSync.RefreshNowAsync().ConfigureAwait(true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A node belongs to the active workspace when it is one of the current map targets,
        /// compared by reference.
        /// </summary>
        internal bool IsActiveWorkspaceNode(WorkspaceTreeNode node) =>
            _mapTargets.Any(target => ReferenceEquals(target.Node, node));

        /// <summary>
        /// Clearing the field lets the next rebuild create a fresh service through the
        /// null-coalescing assignment.
        /// </summary>
        private void DisposeMapSync()
        {
            _mapSync?.Dispose();
            _mapSync = null;
        }

        // Field cache for overlay chip catalogs, created on first use.
        private OverlayFieldCache OverlayFields => _overlayFieldCache
            ??= new OverlayFieldCache((studyId, overlay) => ReadOverlayFieldsAsync(studyId, overlay));

        /// <summary>
        /// Reading OverlayFields creates the cache if needed before the load begins.
        /// </summary>
        private void ResetOverlayFields() => OverlayFields.BeginLoad();

        // Remember the resolved overlay name per existing Study so its fields
        // can be looked up without selecting the study first.
        private void RememberOverlayNames(Workspace workspace)
        {
            // Studies whose resolved name is null or empty are not remembered; others pass id,
            // name and update time.
            foreach (var study in workspace.Studies)
            {
                var name = StudyOverlayName.Resolve(study);
                if (name is { Length: > 0 })
                    OverlayFields.Remember(study.StudyId, name, study.UpdatedAt);
            }
        }

        internal IReadOnlyList<string> OverlayFieldsFor(Guid studyId) => OverlayFields.Known(studyId);

        private void PrimeOverlayFields(Guid? studyId) { if (studyId is not null) OverlayFields.Known(studyId.Value); }

        // The draft hand-off reads the selected study's fields before it
        // re-checks the context, so draft and Create see the same schema.
        private async Task EnsureOverlayFieldsAsync() { if (SelectedStudyId is { } studyId) await OverlayFields.GetAsync(studyId).ConfigureAwait(true); }

        // Reads an overlay's schema from the workspace geodatabase.
        // Best-effort: a locked or unreadable overlay yields null.
        private async Task<IReadOnlyList<string>> ReadOverlayFieldsAsync(Guid studyId, string overlay)
        {
            // Any exception, and a null schema, give null instead of a field list.
            try
            {
                // The workspace is the root with the study as a direct child; when none matches,
                // the reader gets a null path.
                var workspace = Workspaces.FirstOrDefault(root => root.Children.Any(child => child.Id == studyId));
                var path = workspace is not null && _workspaceProjectFilesById.TryGetValue(workspace.Id, out var projectFile)
                    ? StudyOverlayProbe.WorkspaceGeodatabasePath(new Workspace { ProjectFile = projectFile }) : null;
                var schema = await InputFieldSchemaReader.ReadAsync(overlay, path).ConfigureAwait(true);
                // Hidden fields are dropped and at most 512 names are kept.
                return schema?.Where(field => field.Kind != Presentation.InputFieldKind.Hidden).Select(field => field.Name).Take(512).ToArray();
            }
            catch (Exception) { return null; }
        }

        // Settings-changed questions are generation-guarded and cached per task.
        private void ResetRecordsQuestions()
        {
            // The new generation goes to each background read started afterwards, so a read can be
            // matched to the generation it began in.
            _recordsGeneration++;
            _recordsQuestions.Clear();
            _recordsReads.Clear();
        }

        // Only the selected task with a completed run gets a question; its
        // answer is read once in the background.
        internal Presentation.MainPaneAskQuestion RecordsQuestionFor(Guid taskId)
        {
            // A cached question is returned for any task id, selected or not.
            if (_recordsQuestions.TryGetValue(taskId, out var question)) return question;
            var task = SelectedNode;
            // Uncached questions are made only for the currently selected task.
            if (task is null || task.Kind != WorkspaceTreeNodeKind.Task || task.Id != taskId) return null;
            // Takes the first run in Runs order that the node counts as its own completed run.
            var latest = task.Runs.FirstOrDefault(task.IsOwnCompletedRun);
            if (latest is null) return null;
            // The set makes sure each task starts one background read per generation; the task is
            // not awaited.
            if (_recordsReads.Add(taskId)) _ = LoadRecordsQuestionAsync(taskId, _recordsGeneration);
            // Returns a placeholder with the computing text, which is not cached here.
            return Question(latest.LastActivityUtc, Properties.Resources.ResourceString("MainPaneSettingsComputing"));
        }

        /// <summary>
        /// The date is shown as a short date in local time and the current culture, or an ellipsis
        /// when there is none.
        /// </summary>
        private static Presentation.MainPaneAskQuestion Question(DateTime? sinceUtc, string answer) =>
            new("settings-changed", Properties.Resources.Format("MainPaneAskSettingsChangedFormat",
                sinceUtc?.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "…"),
                answer, Properties.Resources.ResourceString("MainPaneAskSourceRecords"));
    }
}
