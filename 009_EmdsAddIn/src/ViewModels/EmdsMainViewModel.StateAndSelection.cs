/*
 * Keeps the dock pane's load flags and tree selection, and turns them into the enablement flags
 * and contextual presentation the pane binds to. Setting SelectedNode walks the tree to fill the
 * per-kind selected ids and the breadcrumb. Those setters then re-announce derived flags and
 * re-resolve the recommended action from BuildContextFacts. Failed or cancelled workflow runs are
 * reduced to per-run resume state from their latest checkpoint. An asynchronous overlay probe
 * updates study nodes only while no newer probe has started. Selection helpers expand ancestor
 * paths and clear IsSelected flags across the tree so that one node is left selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using ArcGIS.Desktop.Framework.Contracts;
using Emds.Core.Domain;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.Workflow;

namespace Emds.AddIn.ViewModels
{
    internal partial class EmdsMainViewModel : DockPane
    {
        // Active identity is never a project-ownership fact. This method proves
        // that the given workspace is the active one and that its recorded
        // project file is the project open right now.
        internal bool WorkspaceMatchesCurrentProjectNow(Guid workspaceId) =>
            workspaceId.Equals(ActiveWorkspaceId) &&
            _workspaceProjectFilesById.TryGetValue(workspaceId, out string? projectFile) &&
            WorkspaceProjectAssociationResolver.SamePath(
                projectFile,
                ProjectWorkspaceContext.CurrentProjectPath);

        // Compares only the active workspace's recorded project path to the
        // project currently open in ArcGIS.
        public bool ActiveWorkspaceMatchesCurrentProjectNow() =>
            ActiveWorkspaceId is Guid activeId &&
            _workspaceProjectFilesById.TryGetValue(activeId, out string? projectFile) &&
            WorkspaceProjectAssociationResolver.SamePath(
                projectFile,
                ProjectWorkspaceContext.CurrentProjectPath);

        /// <summary>
        /// Assigning the same text again raises no notification; the comparison is by string value,
        /// so a different but equal string instance is ignored too.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage == value)
                {
                    return;
                }

                _statusMessage = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Besides its own name, a change refreshes the main pane; CanCreateStudy, CanCreateTask
        /// and CanRunExistingPipeline also read this flag.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value)
                {
                    return;
                }

                _isLoading = value;
                NotifyPropertyChanged();
                NotifyMainPaneChanged();
            }
        }

        /// <summary>
        /// Read by IsEmpty together with HasWorkspaces; a change announces its own name and
        /// refreshes the main pane.
        /// </summary>
        public bool HasLoaded
        {
            get => _hasLoaded;
            set
            {
                if (_hasLoaded == value)
                {
                    return;
                }

                _hasLoaded = value;
                NotifyPropertyChanged();
                NotifyMainPaneChanged();
            }
        }

        /// <summary>
        /// Only this class can set it; it feeds LoadErrorVisibility and the three Can* operation
        /// flags.
        /// </summary>
        public bool HasLoadError
        {
            get => _hasLoadError;
            private set
            {
                if (_hasLoadError == value)
                {
                    return;
                }

                _hasLoadError = value;
                NotifyPropertyChanged();
                // LoadErrorVisibility is computed from this flag, so it has to be announced here
                // for the bound visibility to follow.
                NotifyPropertyChanged(nameof(LoadErrorVisibility));
                NotifyMainPaneChanged();
            }
        }

        public Visibility LoadErrorVisibility => HasLoadError ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// ContextFacts.HasAnyWorkspace and ContextualActionAvailability both read this flag, so a
        /// change re-announces IsEmpty and CanOpenSelectedWorkspace and re-resolves the recommended
        /// action.
        /// </summary>
        public bool HasWorkspaces
        {
            get => _hasWorkspaces;
            set
            {
                if (_hasWorkspaces == value)
                {
                    return;
                }

                _hasWorkspaces = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(IsEmpty));
                NotifyPropertyChanged(nameof(CanOpenSelectedWorkspace));
                UpdateRecommendedAction();
            }
        }

        // True only once the project has loaded and carries no workspace.
        public bool IsEmpty => HasLoaded && !HasWorkspaces;

        /// <summary>
        /// Compared by reference: assigning the same instance does nothing, while a different
        /// instance with the same id still counts as a change and rebuilds the selection context.
        /// </summary>
        public WorkspaceTreeNode? SelectedNode
        {
            get => _selectedNode;
            set
            {
                if (ReferenceEquals(_selectedNode, value))
                {
                    return;
                }

                _selectedNode = value;
                NotifyPropertyChanged();
                // The ids and breadcrumb are rebuilt from the new node before the node-dependent
                // properties are announced, so bindings that re-read on that notification already
                // see the new ids.
                UpdateSelectionContext();
                NotifySelectedNodePropertiesChanged();
            }
        }

        public bool HasSelectedNode => SelectedNode is not null;

        public WorkspaceTreeNodeKind? SelectedNodeKind => SelectedNode?.Kind;

        /// <summary>
        /// Visible only when the selected node is a workspace root; with no selection the
        /// comparison is false and the actions collapse.
        /// </summary>
        public Visibility WorkspaceActionVisibility =>
            SelectedNode?.Kind == WorkspaceTreeNodeKind.Workspace
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// Rebuilds the facts from the current selection and load state, resolves a fresh
        /// presentation, announces it and refreshes the main pane text. It runs after HasWorkspaces
        /// or SelectedWorkspaceId change and after an overlay probe finishes.
        /// </summary>
        private void UpdateRecommendedAction()
        {
            CurrentPresentation = ContextualPresentationResolver.Resolve(BuildContextFacts());
            NotifyPropertyChanged(nameof(CurrentPresentation));
            RefreshContextualPresentationText();
        }

        /// <summary>
        /// Presentation text is held by the main pane, so a plain main pane refresh is enough here.
        /// </summary>
        private void RefreshContextualPresentationText() => NotifyMainPaneChanged();

        /// <summary>
        /// Many derived flags depend on this id. UpdateSelectionContext first resets it to null and
        /// then sets it again from the path. Moving the selection inside one workspace therefore
        /// raises these notifications and re-resolves the presentation twice.
        /// </summary>
        public Guid? SelectedWorkspaceId
        {
            get => _selectedWorkspaceId;
            set
            {
                if (_selectedWorkspaceId == value)
                {
                    return;
                }

                _selectedWorkspaceId = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(IsSelectedWorkspaceActive));
                NotifyPropertyChanged(nameof(IsBrowsingInactiveWorkspace));
                NotifyPropertyChanged(nameof(CanOpenSelectedWorkspace));
                NotifyPropertyChanged(nameof(CanOperateOnSelectedWorkspace));
                NotifyPropertyChanged(nameof(BrowsingInactiveWorkspaceVisibility));
                NotifyPropertyChanged(nameof(BrowsingInactiveWorkspaceText));
                NotifyWorkspaceOperationAvailability();
                UpdateRecommendedAction();
            }
        }

        /// <summary>
        /// OpenWorkspace is decided by CanOpenSelectedWorkspace. Every other action is decided from
        /// whether any workspace exists and from the selected and active workspace ids.
        /// </summary>
        private bool IsContextualActionEnabled(ContextualActionId actionId) =>
            actionId == ContextualActionId.OpenWorkspace
                ? CanOpenSelectedWorkspace
                : ContextualActionAvailability.IsEnabled(
                    actionId, HasWorkspaces, SelectedWorkspaceId, ActiveWorkspaceId);

        /// <summary>
        /// Action enablement is read by the main pane, so refreshing the pane re-evaluates it.
        /// </summary>
        private void RefreshContextualActionAvailability() => NotifyMainPaneChanged();

        /// <summary>
        /// Announces the four operation flags together. It is called when the selected workspace or
        /// study changes and when the project association is applied.
        /// </summary>
        private void NotifyWorkspaceOperationAvailability()
        {
            NotifyPropertyChanged(nameof(CanCreateStudy));
            NotifyPropertyChanged(nameof(CanCreateTask));
            NotifyPropertyChanged(nameof(CanCreateComplexTask));
                NotifyPropertyChanged(nameof(CanRunExistingPipeline));
        }

        /// <summary>
        /// A study area can be added while the selected workspace is the one open in ArcGIS Pro
        /// and the pane is neither loading nor running an action.
        /// </summary>
        public bool CanCreateStudy =>
            !IsLoading && !HasLoadError && !IsMainPaneActionBusy
            && IsContextualActionEnabled(ContextualActionId.AddStudyArea);

        /// <summary>
        /// A task needs a selected study area of the open workspace whose overlay is not known to
        /// be missing or failed; the analysis may still be created by the task flow.
        /// </summary>
        public bool CanCreateTask =>
            !IsLoading && !HasLoadError && !IsMainPaneActionBusy
            && IsContextualActionEnabled(ContextualActionId.AddTask)
            && SelectedStudyNode() is { IsArchived: false } study
            && StudyPreparationPolicy.For(study) is not (StudyPreparationState.NeedsOverlay or StudyPreparationState.OverlayFailed);

        /// <summary>A complex (workflow) task is drafted inside a selected analysis.</summary>
        public bool CanCreateComplexTask => CanCreateTask && SelectedAnalysisId.HasValue;

        /// <summary>
        /// The selected workflow task of the open workspace can run when its pipeline evaluated
        /// as ready at the last load.
        /// </summary>
        public bool CanRunExistingPipeline =>
            !IsLoading && !HasLoadError && !IsMainPaneActionBusy
            && IsContextualActionEnabled(ContextualActionId.RunPipeline)
            && SelectedNode is { IsWorkflowTask: true, IsArchived: false } task
            && _mainPaneTasks.TryGetValue(task.Id, out var snapshot)
            && snapshot.SetupState == MainPaneSetupState.Ready;

        /// <summary>
        /// Builds the path from a root to the selected node and takes the deepest study on it whose
        /// id equals SelectedStudyId. With a task selected inside study S, S is on the path and is
        /// returned. It returns null when no study id is set.
        /// </summary>
        private WorkspaceTreeNode? SelectedStudyNode() =>
            SelectedStudyId is Guid studyId
                ? MainPaneNavigationPolicy.Path(Workspaces, MainPaneNavigationPolicy.KeyFor(Workspaces, SelectedNode))
                    .LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Study && node.Id == studyId)
                : null;

        /// <summary>
        /// The facts the contextual presentation is resolved from: the kind of the selection and
        /// the state the loaded tree and task snapshots record for it.
        /// </summary>
        private ContextFacts BuildContextFacts()
        {
            var node = SelectedNode;
            // These base facts are shared by every kind; each case below returns a copy made with
            // `with` that adds only the fields its kind uses.
            var facts = new ContextFacts
            {
                Kind = ContextKindOf(node),
                HasAnyWorkspace = HasWorkspaces,
                HasActiveWorkspace = HasActiveWorkspace,
                // With no selection there is no workspace to browse, so the default (true) stays.
                SelectedWorkspaceIsActive = node is null || IsSelectedWorkspaceActive,
            };
            // With nothing selected the kind is None and only the base facts are returned.
            if (node is null)
                return facts;

            // Snapshots are keyed by task id, so one is looked up only for task nodes. A Pipeline
            // context that comes from a Pipeline or Workflow node keeps a null snapshot and
            // resolves to Empty below.
            MainPaneTaskSnapshot? snapshot = null;
            if (node.Kind == WorkspaceTreeNodeKind.Task)
                _mainPaneTasks.TryGetValue(node.Id, out snapshot);

            switch (facts.Kind)
            {
                // The study state is computed from the node's fields, including the OverlayState
                // that the overlay probe writes.
                case ContextKind.StudyArea:
                    return facts with { StudyState = StudyPreparationPolicy.For(node) };
                case ContextKind.Analysis:
                    // True when at least one task is found under the analysis's children.
                    return facts with { AnalysisHasTasks = EnumerateAnalysisTasksSafe(node.Children).Any() };
                // Ready requires a snapshot whose setup state is Ready; a task with no snapshot
                // counts as Incomplete.
                case ContextKind.Task:
                    return facts with
                    {
                        TaskState = snapshot?.SetupState == MainPaneSetupState.Ready
                            ? TaskReadinessState.Ready
                            : TaskReadinessState.Incomplete,
                        TaskHasHotlinkResults = node.LatestResults.Any(result => result.IsResultWithHotlink),
                        SupportsTaskWizard = SupportsTaskWizard(node.EngineType),
                    };
                // Empty when there is no snapshot, no workflow or no steps. Otherwise Ready maps
                // to Ready, Blocked maps to Invalid and any other setup state maps to Incomplete.
                // A three-step workflow in Blocked state gives Invalid.
                case ContextKind.Pipeline:
                    return facts with
                    {
                        PipelineState = snapshot is null || snapshot.Workflow is null || snapshot.Workflow.Steps.Count == 0
                            ? PipelineReadinessState.Empty
                            : snapshot.SetupState switch
                            {
                                MainPaneSetupState.Ready => PipelineReadinessState.Ready,
                                MainPaneSetupState.Blocked => PipelineReadinessState.Invalid,
                                _ => PipelineReadinessState.Incomplete,
                            },
                    };
                // The status text goes through RunStateOf, so unrecognised status values become
                // Unknown. A missing blocked reason becomes an empty string.
                case ContextKind.Run:
                    return facts with
                    {
                        RunState = RunStateOf(node.RunStatus),
                        RunHasResults = node.Children.Any(child => child.Kind == WorkspaceTreeNodeKind.Result),
                        IsMultiIterationRun = node.TotalIterationCount > 1,
                        ResumeEligibility = node.ResumeEligibility,
                        LastCommittedIterationIndex = node.LastCommittedIterationIndex,
                        NextIterationIndex = node.NextIterationIndex,
                        TotalIterationCount = node.TotalIterationCount,
                        ResumeBlockedReason = node.ResumeBlockedReason ?? string.Empty,
                    };
                case ContextKind.Result:
                    // The owning task is the deepest task on the result's ancestor path; it is
                    // null when the result has no task ancestor.
                    var owner = MainPaneNavigationPolicy.Path(Workspaces, MainPaneNavigationPolicy.KeyFor(Workspaces, node))
                        .LastOrDefault(item => item.Kind == WorkspaceTreeNodeKind.Task);
                    // Direct result children count as themselves, and every other child
                    // contributes its own result children. A task with two runs of one result each
                    // counts 2, which is more than one, so the flag is true.
                    return facts with
                    {
                        SupportsHotlinkViewer = node.IsResultWithHotlink,
                        // Another result of the same task, from any of its runs, can be compared.
                        HasComparableResults = owner is not null && owner.Children
                            .SelectMany(child => child.Kind == WorkspaceTreeNodeKind.Result ? new[] { child } : child.Children.ToArray())
                            .Count(child => child.Kind == WorkspaceTreeNodeKind.Result) > 1,
                    };
                default:
                    return facts;
            }
        }

        /// <summary>
        /// A task flagged as a workflow task maps to Pipeline instead of Task. Any kind not listed
        /// maps to None.
        /// </summary>
        private static ContextKind ContextKindOf(WorkspaceTreeNode? node) => node?.Kind switch
        {
            null => ContextKind.None,
            WorkspaceTreeNodeKind.Workspace => ContextKind.Workspace,
            WorkspaceTreeNodeKind.Study => ContextKind.StudyArea,
            WorkspaceTreeNodeKind.Analysis => ContextKind.Analysis,
            WorkspaceTreeNodeKind.Task => node.IsWorkflowTask ? ContextKind.Pipeline : ContextKind.Task,
            WorkspaceTreeNodeKind.Pipeline or WorkspaceTreeNodeKind.Workflow => ContextKind.Pipeline,
            WorkspaceTreeNodeKind.Run => ContextKind.Run,
            WorkspaceTreeNodeKind.Result => ContextKind.Result,
            _ => ContextKind.None,
        };

        /// <summary>The engines whose tasks have a configuration wizard (CDP, NetWeaver, Zallevex).</summary>
        private static bool SupportsTaskWizard(string? engineType) =>
            (engineType ?? string.Empty).Trim().ToUpperInvariant() is "CDP" or "NETWEAVER" or "ZALLEVEX";

        /// <summary>Run status text as the run recorder writes it; anything else is Unknown.</summary>
        private static RunExecutionState RunStateOf(string? status) =>
            (status ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "queued" or "running" or "preparing" => RunExecutionState.Running,
                "completed" or "succeeded" => RunExecutionState.Completed,
                "failed" => RunExecutionState.Failed,
                "cancelled" or "canceled" => RunExecutionState.Cancelled,
                _ => RunExecutionState.Unknown,
            };

        /// <summary>
        /// CanCreateTask finds its study through this id, so a change re-announces the operation
        /// flags.
        /// </summary>
        public Guid? SelectedStudyId
        {
            get => _selectedStudyId;
            set
            {
                if (_selectedStudyId == value)
                {
                    return;
                }

                _selectedStudyId = value;
                NotifyPropertyChanged();
                NotifyWorkspaceOperationAvailability();
            }
        }

        /// <summary>
        /// Read by CanCreateComplexTask; UpdateSelectionContext sets it from the analysis on the
        /// selected node's path.
        /// </summary>
        public Guid? SelectedAnalysisId
        {
            get => _selectedAnalysisId;
            set
            {
                if (_selectedAnalysisId == value)
                {
                    return;
                }

                _selectedAnalysisId = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Set by UpdateSelectionContext from the task on the selected path; null when the path has
        /// no task.
        /// </summary>
        public Guid? SelectedTaskId
        {
            get => _selectedTaskId;
            set
            {
                if (_selectedTaskId == value)
                {
                    return;
                }

                _selectedTaskId = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Set by UpdateSelectionContext from the result on the selected path; null when the path
        /// has no result.
        /// </summary>
        public Guid? SelectedResultId
        {
            get => _selectedResultId;
            set
            {
                if (_selectedResultId == value)
                {
                    return;
                }

                _selectedResultId = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Starts a load and discards its task, so callers cannot await it and any exception from
        /// the load is not observed here.
        /// </summary>
        public void Refresh() => _ = LoadAsync();

        // Async overlay probe of the active workspace's geodatabase; a newer
        // probe supersedes an older one by generation.

        private void StartStudyOverlayProbe(IReadOnlyList<Workspace> workspaces) {
            // The generation is bumped before the active workspace is checked. Even with no active
            // workspace, any probe still pending becomes stale.
            var generation = ++_overlayProbeGeneration;
            var activeId = ActiveWorkspaceId;
            // With no active id, or an id not among the given workspaces, no probe starts.
            var active = activeId is Guid id
                ? workspaces.FirstOrDefault(w => w.WorkspaceId == id)
                : null;
            if (active is not null) {
                _ = ProbeStudyOverlaysAsync(generation, active);
            }
        }

        private async Task ProbeStudyOverlaysAsync(int generation, Workspace workspace) {
            try {
                // ConfigureAwait(true) resumes on the captured context, so the tree nodes and the
                // notifications below are updated there.
                var names = await StudyOverlayProbe
                    .ListDatasetNamesAsync(StudyOverlayProbe.WorkspaceGeodatabasePath(workspace))
                    .ConfigureAwait(true);
                // A probe started after this one has bumped the counter, so this result is dropped
                // and only the newest probe writes states.
                if (generation != _overlayProbeGeneration) {
                    return;
                }
                // The workspace may no longer be in the tree by the time the probe returns.
                var workspaceNode = Workspaces.FirstOrDefault(n => n.Id == workspace.WorkspaceId);
                if (workspaceNode is null) {
                    return;
                }
                // Each study of the domain workspace is matched by id to a study child of the tree
                // node; studies without a node are skipped.
                foreach (var study in workspace.Studies) {
                    var studyNode = workspaceNode.Children.FirstOrDefault(
                        c => c.Kind == WorkspaceTreeNodeKind.Study && c.Id == study.StudyId);
                    if (studyNode is not null) {
                        studyNode.OverlayState = StudyOverlayReadiness.Evaluate(study, names);
                    }
                }
                // Overlay states feed the study facts, so the recommended action is re-resolved
                // once all studies are updated.
                UpdateRecommendedAction();
            } catch (Exception) {
                // A geodatabase that cannot be read leaves the overlay states unchanged.
            }
        }

        // Builds the tree's resume state for failed or cancelled runs from each
        // run's latest checkpoint: whether it may continue, and its iteration progress.
        private static IReadOnlyDictionary<Guid, WorkflowRunCheckpointTreeState>
            BuildCheckpointTreeStates(
                IReadOnlyCollection<WorkflowRun> runs,
                IReadOnlyCollection<WorkflowIterationCheckpoint> checkpoints,
                IReadOnlyDictionary<Guid, WorkflowArtifact> artifacts,
                IReadOnlyDictionary<Guid, WorkflowDefinitionRevision> revisions,
                DateTime nowUtc)
        {
            // Runs without a checkpoint get no entry, so callers have to treat a missing key as
            // having no resume state.
            var states = new Dictionary<Guid, WorkflowRunCheckpointTreeState>();
            // Status is compared without regard to case, and both spellings of cancelled are
            // accepted.
            foreach (var run in runs.Where(run =>
                string.Equals(run.Status, "failed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(run.Status, "cancelled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(run.Status, "canceled", StringComparison.OrdinalIgnoreCase)))
            {
                // Takes the latest checkpoint by highest iteration, then highest attempt, then
                // latest commit time. Of (iteration 2, attempt 1) and (iteration 2, attempt 3),
                // the second wins.
                var checkpoint = checkpoints
                    .Where(item => item.RunId == run.Id)
                    .OrderByDescending(item => item.IterationIndex)
                    .ThenByDescending(item => item.AttemptNumber)
                    .ThenByDescending(item => item.CommittedAt)
                    .FirstOrDefault();
                if (checkpoint is null)
                {
                    continue;
                }

                // Starts as Eligible; each check below can only move it to Blocked.
                var eligibility = RunResumeEligibilityState.Eligible;
                var message = string.Empty;
                IReadOnlyList<Guid> requiredIds;
                // Only JSON, format and argument errors are caught here; any other exception from
                // parsing leaves the method.
                try
                {
                    requiredIds = WorkflowCheckpointContracts.ParseArtifactIds(
                        checkpoint.RequiredOutputArtifactIdsJson);
                }
                catch (Exception exception) when (
                    exception is System.Text.Json.JsonException or
                    FormatException or ArgumentException)
                {
                    requiredIds = [];
                    eligibility = RunResumeEligibilityState.Blocked;
                    message = "The checkpoint artifact list is invalid.";
                }

                // The checks run in order and the first match wins. A consumed claim overrides
                // everything, including the parse-error message.
                if (checkpoint.ResumeClaimConsumedAt is not null)
                {
                    eligibility = RunResumeEligibilityState.Blocked;
                    message = "This checkpoint has already started a continuation run.";
                }
                else if (checkpoint.ResumeClaimRunId is not null &&
                         checkpoint.ResumeClaimExpiresAt is { } claimExpiresAt &&
                         claimExpiresAt > nowUtc)
                {
                    eligibility = RunResumeEligibilityState.Blocked;
                    message = "Another continuation currently owns this checkpoint.";
                }
                else if (eligibility == RunResumeEligibilityState.Eligible)
                {
                    var requiredArtifacts = requiredIds
                        .Select(id => artifacts.GetValueOrDefault(id))
                        .ToArray();
                    // Blocked when the list is empty, when the next input id is missing or not in
                    // the list, or when any required artifact is unknown or not consumable.
                    if (requiredIds.Count == 0 ||
                        checkpoint.NextInputArtifactId is not { } nextInputId ||
                        !requiredIds.Contains(nextInputId) ||
                        requiredArtifacts.Any(artifact =>
                            artifact is null || !WorkflowArtifactStates.IsConsumable(artifact.State)))
                    {
                        eligibility = RunResumeEligibilityState.Blocked;
                        message = "One or more required checkpoint artifacts are unavailable.";
                    }
                    else if (!string.Equals(WorkflowCheckpointContracts.ComputeArtifactSetSha256(
                        requiredArtifacts.Cast<WorkflowArtifact>()),
                        checkpoint.ArtifactSetSha256, StringComparison.Ordinal))
                    {
                        eligibility = RunResumeEligibilityState.Blocked;
                        message = "Checkpoint artifact metadata no longer matches its committed checksum.";
                    }
                }

                // The total comes from the loop step of the checkpoint's definition revision; it
                // is null when the revision is not in the map.
                int? totalCount = revisions.TryGetValue(
                    checkpoint.WorkflowDefinitionRevisionId,
                    out var revision)
                    ? TryReadIterationCount(revision.Payload, checkpoint.LoopStepId)
                    : null;
                // The next iteration is the committed one plus one: a checkpoint at iteration 4
                // reports last committed 4 and next 5.
                states[run.Id] = new WorkflowRunCheckpointTreeState(
                    eligibility, checkpoint.IterationIndex,
                    checkpoint.IterationIndex + 1, totalCount, message);
            }

            return states;
        }

        /// <summary>
        /// Unlike the filtered catch in BuildCheckpointTreeStates, this catches every exception
        /// type.
        /// </summary>
        private static IReadOnlyList<Guid> SafeArtifactIds(string json)
        {
            try
            {
                return WorkflowCheckpointContracts.ParseArtifactIds(json);
            }
            catch
            {
                // Malformed artifact lists yield no ids rather than false progress.
                return [];
            }
        }

        /// <summary>
        /// Returns null for anything it cannot read. That covers a missing steps property, step or
        /// config, a non-array list, an invalid range, and any exception thrown while parsing.
        /// </summary>
        private static int? TryReadIterationCount(string payloadJson, string loopStepId)
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(payloadJson);
                if (!document.RootElement.TryGetProperty("steps", out var steps))
                {
                    return null;
                }

                System.Text.Json.JsonElement? step = FindDocumentNodeById(steps, loopStepId);
                if (step is null ||
                    !step.Value.TryGetProperty("config", out var config))
                {
                    return null;
                }

                // A missing loop_type is treated as a range loop. A JSON null also falls through
                // to the range branch, and a non-string value makes GetString throw into the
                // catch.
                var loopType = config.TryGetProperty("loop_type", out var loopTypeElement)
                    ? loopTypeElement.GetString()
                    : "range";
                // An each loop runs once per list element, so the count is the array length.
                if (string.Equals(loopType, "each", StringComparison.OrdinalIgnoreCase))
                {
                    return config.TryGetProperty("list_value", out var list) &&
                           list.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? list.GetArrayLength()
                        : null;
                }

                // A range needs integer start, end and step, a non-zero step, and a step that
                // moves from start toward end. Start 5, end 1 and step 1 returns null.
                if (!TryReadInteger(config, "start", out var start) ||
                    !TryReadInteger(config, "end", out var end) ||
                    !TryReadInteger(config, "step", out var increment) ||
                    increment == 0 ||
                    (increment > 0 && end < start) ||
                    (increment < 0 && end > start))
                {
                    return null;
                }

                // Integer division counts the whole steps that fit. Start 0, end 10, step 3 gives
                // 10/3 = 3, so 4 iterations (0, 3, 6, 9). Start 5, end 1, step -2 gives 2, so 3
                // iterations.
                return Math.Abs((end - start) / increment) + 1;
            }
            catch
            {
                return null;
            }
        }

        // Focuses the tree on a workspace and, optionally, one of its studies:
        // expands the path and selects the target node.

        public void SelectAndExpand(Guid workspaceId, Guid? studyId = null)
        {
            WorkspaceTreeNode? workspace = null;
            // Only the other roots are deselected in this loop; their descendants are left for
            // ClearSelectionExcept on the chosen workspace.
            foreach (WorkspaceTreeNode node in Workspaces)
            {
                if (node.Id == workspaceId)
                {
                    workspace = node;
                    continue;
                }

                node.IsSelected = false;
            }

            // An unknown workspace id leaves the other roots already deselected and SelectedNode
            // unchanged.
            if (workspace == null)
            {
                return;
            }

            workspace.IsExpanded = true;

            WorkspaceTreeNode target = workspace;
            if (studyId is Guid focusedStudyId)
            {
                // The study lookup searches only the workspace's direct children. When no study
                // matches, the workspace itself stays the target.
                WorkspaceTreeNode? pipeline = workspace.Children
                    .FirstOrDefault(s =>
                        s.Kind == WorkspaceTreeNodeKind.Study
                        && s.Id == focusedStudyId);
                if (pipeline is not null)
                {
                    pipeline.IsExpanded = true;
                    target = pipeline;
                }
            }

            // Exactly one selected node (a TreeView is single-select): after
            // forcing the focus, deselect the workspace root and any stray
            // selected leaf found in a single pass over this subtree.
            ClearSelectionExcept(workspace, target);
            // IsSelected is set on the node before SelectedNode, and assigning SelectedNode
            // rebuilds the ids and breadcrumb from it.
            target.IsSelected = true;
            SelectedNode = target;
        }

        // Selects the node of the given kind and id, expanding its ancestors;
        // clears the selection when no such node is in the tree.

        public void SelectNode(WorkspaceTreeNodeKind kind, Guid id)
        {
            // Expand the complete ancestor path, but select only the located node.
            foreach (WorkspaceTreeNode root in Workspaces)
            {
                // Roots are searched in order and the first match is used; the last element of the
                // path is the located node.
                if (TryLocateById(root, kind, id, out List<WorkspaceTreeNode>? path) &&
                    path is not null)
                {
                    // Selection is cleared in every root's subtree, not only the one that holds
                    // the node, so one node stays selected across workspaces.
                    foreach (WorkspaceTreeNode other in Workspaces)
                    {
                        ClearSelectionExcept(other, path[^1]);
                    }

                    // Every node on the path is expanded, the located node included.
                    foreach (WorkspaceTreeNode ancestor in path)
                    {
                        ancestor.IsExpanded = true;
                    }

                    var selected = path[^1];
                    selected.IsSelected = true;
                    SelectedNode = selected;
                    return;
                }
            }

            // No match clears SelectedNode, which resets all selected ids and the breadcrumb.
            SelectedNode = null;
        }

        // Selects a just-created task from its creation outcome: the analysis to
        // describe when there is one, else the result when it is in the tree,
        // else the task itself.

        public void SelectCreatedTask(TaskCreationOutcome outcome)
        {
            // Throws ArgumentNullException for a null outcome before any selection changes.
            ArgumentNullException.ThrowIfNull(outcome);

            if (outcome.DescribeAnalysisId is Guid analysisId)
            {
                SelectNode(WorkspaceTreeNodeKind.Analysis, analysisId);
                // The event is raised after the analysis is selected, so handlers see it as the
                // current selection.
                DescribeItRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // A result id is selected only when a result node with that id is
            // present in the tree; otherwise the task is selected.
            if (outcome.ResultId is Guid resultId &&
                Workspaces.Any(root => TryLocateById(
                    root, WorkspaceTreeNodeKind.Result, resultId, out _)))
            {
                // The presence check keeps SelectNode from being called for a missing result,
                // which would clear the selection.
                SelectNode(WorkspaceTreeNodeKind.Result, resultId);
            }
            else
            {
                // If the task is not in the tree either, SelectNode clears the selection.
                SelectNode(WorkspaceTreeNodeKind.Task, outcome.TaskId);
            }
        }

        /// <summary>
        /// Walks the subtree depth first and clears every node except the kept one, matched by
        /// reference; the kept node's own flag is left unchanged.
        /// </summary>
        private static void ClearSelectionExcept(WorkspaceTreeNode root, WorkspaceTreeNode keep)
        {
            if (!ReferenceEquals(root, keep))
            {
                root.IsSelected = false;
            }

            foreach (WorkspaceTreeNode child in root.Children)
            {
                ClearSelectionExcept(child, keep);
            }
        }

        // Resolves the selected node's ancestor path and publishes ids to the
        // create use cases.
        private void UpdateSelectionContext()
        {
            // Every id is reset first, so kinds absent from the new path stay null; each reset
            // raises that setter's own notifications.
            SelectedWorkspaceId = null;
            SelectedStudyId = null;
            SelectedAnalysisId = null;
            SelectedTaskId = null;
            SelectedResultId = null;
            SelectionBreadcrumb = string.Empty;

            if (SelectedNode == null)
            {
                NotifyPropertyChanged(nameof(SelectionBreadcrumb));
                return;
            }

            // The selected instance is located by reference in each root until one path is found.
            foreach (WorkspaceTreeNode root in Workspaces)
            {
                List<WorkspaceTreeNode>? path;
                if (TryLocate(root, SelectedNode, out path) && path != null)
                {
                    foreach (WorkspaceTreeNode node in path)
                    {
                        // Kinds not listed here, such as runs or pipelines, set no id; with
                        // several nodes of one kind on the path, the deepest one wins.
                        switch (node.Kind)
                        {
                            case WorkspaceTreeNodeKind.Workspace:
                                SelectedWorkspaceId = node.Id;
                                break;
                            case WorkspaceTreeNodeKind.Study:
                                SelectedStudyId = node.Id;
                                break;
                            case WorkspaceTreeNodeKind.Analysis:
                                SelectedAnalysisId = node.Id;
                                break;
                            case WorkspaceTreeNodeKind.Task:
                                SelectedTaskId = node.Id;
                                break;
                            case WorkspaceTreeNodeKind.Result:
                                SelectedResultId = node.Id;
                                break;
                        }
                    }

                    // Labels are joined from the root down with " > ", so a path through W, S and
                    // T reads "W > S > T".
                    SelectionBreadcrumb = string.Join(" > ", path.Select(p => p.Label));
                    NotifyPropertyChanged(nameof(SelectionBreadcrumb));
                    return;
                }
            }

            // A selected node that is in no root leaves every id null and the breadcrumb empty.
            NotifyPropertyChanged(nameof(SelectionBreadcrumb));
        }

        // Shows only the map layers in the selected node's scope. Skips quietly
        // when no workspace operation is possible or no scope is found.
        public async Task FocusMapOnSelectionAsync()
        {
            // All failures, including those from the layer service, are swallowed so the call
            // never throws to its caller.
            try
            {
                var node = SelectedNode;
                if (node is null || !CanOperateOnSelectedWorkspace)
                {
                    return;
                }

                IReadOnlyList<ArcGisGroupSegment> scope = [];
                // The first root that yields a non-empty scope for the node is used.
                foreach (var root in Workspaces)
                {
                    var found = WorkspaceTreeNode.ResolveScopeGroupSegments(root, node);
                    if (found.Count > 0)
                    {
                        scope = found;
                        break;
                    }
                }

                if (scope.Count == 0)
                {
                    return;
                }

                // The study area names are passed with the scope to the layer service, which
                // decides from both which layers stay visible.
                var assigned = CollectStudyAreaNames();
                await new ArcGisLayerVisibilityService().ShowOnlyScopedAsync(scope, assigned);
            }
            catch (Exception)
            {
                // ArcGIS project queries can fail during project transitions.
            }
        }

        // Returns whether its association fact changed.
        private bool ApplyProjectAssociation(WorkspaceProjectAssociation association)
        {
            // Computed before the field is replaced. Matches are compared only by count, so two
            // lists of equal length with different entries do not count as a change.
            bool changed =
                _projectAssociation.Kind != association.Kind ||
                !Nullable.Equals(_projectAssociation.ActiveWorkspaceId, association.ActiveWorkspaceId) ||
                !WorkspaceProjectAssociationResolver.SamePath(
                    _projectAssociation.CurrentProjectPath, association.CurrentProjectPath) ||
                _projectAssociation.Matches.Count != association.Matches.Count;
            _projectAssociation = association;
            // Notifications and availability refreshes run on every call, whether or not the
            // association changed.
            NotifyProjectAssociationPropertiesChanged();
            NotifyWorkspaceOperationAvailability();
            RefreshContextualActionAvailability();
            return changed;
        }
    }
}
