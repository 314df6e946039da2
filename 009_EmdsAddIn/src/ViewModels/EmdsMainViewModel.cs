/*
 * Builds the facts that the Ask EMDS chat answers from and exposes the project-association state
 * shown at the top of the main EMDS dock pane. The chat pulls facts through BuildAskFactsAsync.
 * That method walks from the selected tree node up to its workspace and gathers study, analysis,
 * task and recent-run details. It then adds a result summary or, failing that, a summary of the
 * study's input layer. The constructor publishes the instance through Current, subscribes to
 * preference and language changes, and starts loading without waiting.
 * RefreshForCurrentProjectAsync reruns that load on the UI dispatcher. The association properties
 * all derive from the single _projectAssociation value, so they change together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.Services.AskEmds;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.AddIn.Presentation;
using Microsoft.EntityFrameworkCore;
using Emds.Core;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Engines;
using Emds.Core.Insight;

namespace Emds.AddIn.ViewModels
{
    internal partial class EmdsMainViewModel : DockPane
    {
        private AskEmdsChatViewModel _askChat;
        private const int MaximumDescriptionChars = 300;
        private const int MaximumModelSummaryChars = 8000;
        private const string DockPaneId = "Emds_AddIn_MainDockpane";
        private static bool s_abandonedWizardRunRepairDone;

        private readonly SemaphoreSlim _loadGate = new SemaphoreSlim(1, 1);
        // Workspace project file by id.
        private readonly Dictionary<Guid, string> _workspaceProjectFilesById = new Dictionary<Guid, string>();

        private bool _showArchived;
        private bool _selectAssociationAfterLoad = true;
        /// <summary>
        /// Starts as NoProject with no workspace and no candidates, so the heading, detail and
        /// status line use their fallback texts until a load replaces it.
        /// </summary>
        private WorkspaceProjectAssociation _projectAssociation =
            new(WorkspaceProjectAssociationKind.NoProject, null, Array.Empty<WorkspaceProjectCandidate>());

        private bool _isLoading;
        private bool _hasLoaded;
        private bool _hasLoadError;
        private bool _hasWorkspaces;
        private WorkspaceTreeNode _selectedNode;
        private Guid? _selectedWorkspaceId;
        private Guid? _selectedStudyId;
        private Guid? _selectedAnalysisId;
        private Guid? _selectedTaskId;
        private Guid? _selectedResultId;
        private int _overlayProbeGeneration;
        private int _inputFieldsGeneration;
        private MainPaneWorkflowAssistantViewModel _workflowAssistant;
        private LocalAiStatusPresenter _localAiStatus;
        private ArcGisMapSyncService _mapSync;
        private IReadOnlyList<MapLayerSnapshot> _mapSnapshot;
        private OverlayFieldCache _overlayFieldCache;
        private int _recordsGeneration;

        /// <summary>
        /// Created on first access. The chat gets BuildAskFactsAsync as its facts source, a getter
        /// for the grounded local runtime, the resource lookup, and a help-guide search in the
        /// current language code.
        /// </summary>
        public AskEmdsChatViewModel AskChat => _askChat ??= new AskEmdsChatViewModel(
            BuildAskFactsAsync,
            () => MainPaneLocalRuntimeHost.Instance.GetGroundedRuntime(),
            Resources.ResourceString,
            question => EmdsHelpGuide.Find(question, LocalizationManager.Instance.LanguageCode, 3));

        /// <summary>
        /// Overlay fields are primed whenever the runtime is configured, even before the chat
        /// exists. Selection and readiness are pushed only to a chat that has already been created,
        /// and a missing selection is sent as null.
        /// </summary>
        private void RefreshAskChat()
        {
            if (IsAssistantRuntimeConfigured)
                PrimeOverlayFields(SelectedStudyId);
            if (_askChat is null)
                return;
            _askChat.SetSelection(SelectedNode is null ? null : (SelectedNode.Kind, SelectedNode.Id));
            _askChat.IsAvailable = true;
            _askChat.IsAiReady = IsAssistantRuntimeConfigured;
        }
        /// <summary>
        /// Returns null when nothing is selected. The path runs from the workspace root down to the
        /// selection, so LastOrDefault picks the deepest analysis or task above or at the
        /// selection. Tasks are listed only when the selection sits under an analysis.
        /// </summary>
        private async Task<AskEmdsFacts> BuildAskFactsAsync(CancellationToken ct)
        {
            var selected = SelectedNode;
            if (selected is null) return null;
            var path = MainPaneNavigationPolicy.Path(Workspaces, MainPaneNavigationPolicy.KeyFor(Workspaces, selected));
            var analysis = path.LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Analysis);
            var task = path.LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Task);
            var tasks = analysis is null ? Array.Empty<WorkspaceTreeNode>() : EnumerateAnalysisTasksSafe(analysis.Children).ToArray();
            var project = new Dictionary<string, object>
            {
                ["selection"] = new Dictionary<string, object>
                {
                    ["kind"] = selected.Kind.ToString().ToLowerInvariant(),
                    ["name"] = MainPaneProjectionBuilder.FriendlyTitle(selected)
                },
                ["workspace"] = path.FirstOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Workspace)?.Label,
                ["study_area"] = Describe(path.LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Study)),
                ["analysis"] = Describe(analysis),
                ["task_count"] = (long)tasks.Length,
                ["tasks"] = tasks.Select(item => (object)TaskFacts(item)).ToList()
            };
            // A selected task limits the runs to its own; otherwise runs from every task of the
            // analysis are pooled. Runs without an activity time sort as DateTime.MinValue, so
            // they come last, and only the five newest are kept. Times are written in a fixed
            // invariant format with a literal Z.
            var runs = (task is null ? tasks : new[] { task })
                .SelectMany(item => item.Runs.Select(run => (Task: item, Run: run)))
                .OrderByDescending(item => item.Run.LastActivityUtc ?? DateTime.MinValue)
                .Take(5)
                .Select(item => new Dictionary<string, object>
                {
                    ["task"] = MainPaneProjectionBuilder.FriendlyTitle(item.Task),
                    ["status"] = item.Run.RunStatus,
                    ["kind"] = item.Run.RunKind,
                    ["when"] = item.Run.LastActivityUtc?.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                })
                .ToList();
            // ConfigureAwait(true) resumes on the captured context after each await.
            var models = await BuildModelFactsAsync(tasks, ct).ConfigureAwait(true);
            // A hotlinked result summary wins. Only when it is null does the study area's input
            // data get summarized, so the chat still has data before any EMDS result exists.
            var data = await TryBuildHotlinkResultSummaryAsync(selected, task, ct).ConfigureAwait(true)
                       ?? await StudyInputFactsAsync(
                              path.LastOrDefault(node => node.Kind == WorkspaceTreeNodeKind.Study), ct).ConfigureAwait(true);
            return new AskEmdsFacts(project, models, data, runs, null);
        }

        // Without an EMDS result, the study area's input layer is summarized instead.
        private async Task<Dictionary<string, object>> StudyInputFactsAsync(WorkspaceTreeNode study, CancellationToken ct)
        {
            if (study is null) return null;
            try
            {
                // Only a workspace that lists the study as a direct child counts. That workspace
                // also needs a recorded project file, because the geodatabase path is derived from
                // it.
                var workspace = Workspaces.FirstOrDefault(root => root.Children.Any(child => child.Id == study.Id));
                if (workspace is null || !_workspaceProjectFilesById.TryGetValue(workspace.Id, out var projectFile))
                    return null;
                var geodatabase = StudyOverlayProbe.WorkspaceGeodatabasePath(new Workspace { ProjectFile = projectFile });
                Study entity;
                // The context is disposed right after the single read-only query, so nothing stays
                // tracked or open while the layer loads.
                await using (var db = new EmdsDbContext(EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString)))
                    entity = await db.Studies.AsNoTracking().FirstOrDefaultAsync(row => row.StudyId == study.Id, ct).ConfigureAwait(true);
                if (entity is null || string.IsNullOrWhiteSpace(geodatabase)) return null;
                // Returns null if the study row is missing, the geodatabase path is blank, or no
                // overlay dataset name matches the study among the datasets in the geodatabase.
                var overlay = StudyOverlayName.FindIn(entity,
                    await StudyOverlayProbe.ListDatasetNamesAsync(geodatabase).ConfigureAwait(true));
                if (overlay is null) return null;
                var table = await ResultFcLoader.LoadAsync(geodatabase, overlay).ConfigureAwait(true);
                // The loader takes no token, so cancellation is checked once the table has loaded.
                ct.ThrowIfCancellationRequested();
                var summary = InsightDataSummary.FromDataTable(table);
                summary["source"] = "study area input data (no EMDS result yet)";
                summary["dataset"] = overlay;
                return summary;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure other than cancellation means no data facts. Cancellation still
                // propagates to the caller.
                return null;
            }
        }

        /// <summary>
        /// A null node gives null, so missing levels on the path show up as null entries in the
        /// facts.
        /// </summary>
        private static Dictionary<string, object> Describe(WorkspaceTreeNode node)
            => node is null ? null : new Dictionary<string, object>
            {
                ["name"] = MainPaneProjectionBuilder.FriendlyTitle(node),
                ["description"] = Clip(node.CommentsPreview, MaximumDescriptionChars)
            };
        /// <summary>
        /// The main-pane snapshot may be absent for a task. In that case the setup state falls back
        /// to the node's own PaneSetupState and input is null. The reported completed run is the
        /// first one in Runs order that IsOwnCompletedRun accepts.
        /// </summary>
        private Dictionary<string, object> TaskFacts(WorkspaceTreeNode task)
        {
            _mainPaneTasks.TryGetValue(task.Id, out var descriptor);
            var run = task.Runs.FirstOrDefault(task.IsOwnCompletedRun);
            var facts = new Dictionary<string, object>
            {
                ["name"] = MainPaneProjectionBuilder.FriendlyTitle(task),
                ["engine"] = task.EngineType,
                ["setup"] = (descriptor?.SetupState ?? task.PaneSetupState).ToString(),
                ["input"] = descriptor is null ? null : SetupInputTableName(descriptor),
                ["last_completed_run"] = run?.LastActivityUtc?.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["results"] = task.LatestResults.Select(result => (object)result.Label).ToList(),
                ["description"] = Clip(task.CommentsPreview, MaximumDescriptionChars)
            };
            return facts;
        }

        /// <summary>
        /// Blank text yields null. Length is tested before trimming, and longer text keeps maximum
        /// - 1 characters plus an ellipsis. For example, with 300, a 400-character comment becomes
        /// 299 characters plus "…", so it is at most 300 characters. The value passed in must be at
        /// least 1.
        /// </summary>
        private static string Clip(string value, int maximum)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return value.Length <= maximum ? value.Trim() : value[..(maximum - 1)].Trim() + "…";
        }

        public bool ShowArchived
        {
            get => _showArchived;
            // Raises PropertyChanged only on a real change, so setting the same value does
            // nothing.
            set
            {
                if (_showArchived == value)
                    return;
                _showArchived = value;
                NotifyPropertyChanged(nameof(ShowArchived));
            }
        }
        /// <summary>
        /// Set by each constructor call to the newest instance. The static refresh uses it and does
        /// nothing while it is null.
        /// </summary>
        public static EmdsMainViewModel Current { get; private set; }
        public ObservableCollection<WorkspaceTreeNode> Workspaces { get; } = new ObservableCollection<WorkspaceTreeNode>();
        private string _statusMessage = Resources.LoadingWorkspaces;
        public string SelectionBreadcrumb { get; private set; } = string.Empty;
        public ContextualPresentation CurrentPresentation { get; private set; } =
            ContextualPresentationResolver.Resolve(new ContextFacts());
        private readonly Dictionary<Guid, InputFieldsLookup> _inputFields = new Dictionary<Guid, InputFieldsLookup>();
        private readonly HashSet<Guid> _inputFieldReads = new HashSet<Guid>();
        private string _inlineSetupStatus = string.Empty;
        private readonly Dictionary<Guid, MainPaneTaskSnapshot> _mainPaneTasks = new Dictionary<Guid, MainPaneTaskSnapshot>();
        private readonly Dictionary<Guid, string> _mainPaneDefinitionFingerprints = new Dictionary<Guid, string>();
        private IReadOnlyList<(WorkspaceTreeNode Node, PaneMapTarget Target)> _mapTargets = Array.Empty<(WorkspaceTreeNode, PaneMapTarget)>();
        private readonly Dictionary<Guid, MainPaneAskQuestion> _recordsQuestions = new Dictionary<Guid, MainPaneAskQuestion>();
        private readonly HashSet<Guid> _recordsReads = new HashSet<Guid>();
        /// <summary>
        /// Current is assigned before LoadAsync starts, so a refresh requested during the first
        /// load already finds this instance. The load task is discarded, so the constructor returns
        /// before loading finishes.
        /// </summary>
        public EmdsMainViewModel()
        {
            Current = this;
            UiPreferences.Instance.PropertyChanged += OnUiPrefsChanged;
            LocalizationManager.Instance.PropertyChanged += OnLocalizationChanged;
            UpdateRecommendedAction();
            _ = LoadAsync();
        }

        /// <summary>
        /// Resync the main-pane list after the wizard (or similar) persists a workspace.
        /// </summary>
        internal static async Task RefreshForCurrentProjectAsync()
        {
            // Nothing happens until a pane instance exists.
            var current = Current;
            if (current is null)
                return;
            var dispatcher = Application.Current?.Dispatcher;
            // Runs directly when there is no WPF application or when already on its UI thread.
            // Otherwise InvokeAsync yields a task of a task, and Unwrap makes the caller await the
            // reload itself rather than just its dispatch.
            if (dispatcher is null || dispatcher.CheckAccess())
                await current.ReloadForProjectChangeAsync();
            else
                await dispatcher.InvokeAsync(current.ReloadForProjectChangeAsync).Task.Unwrap();
        }

        private async Task ReloadForProjectChangeAsync()
        {
            // Set before loading so the reload selects the workspace matching the new project
            // again.
            _selectAssociationAfterLoad = true;
            await LoadAsync();
        }

        private void OnLocalizationChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the indexer notification "Item[]" triggers an update. On it, the association
            // texts and the contextual presentation text are re-read in the new language.
            if (e.PropertyName != "Item[]")
                return;
            NotifyProjectAssociationPropertiesChanged();
            RefreshContextualPresentationText();
        }

        private void OnUiPrefsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Both the experience setting and a persistence error change what the main pane
                // shows, so both re-notify it.
                case nameof(UiPreferences.MainPaneExperience):
                    NotifyMainPaneChanged();
                    break;
                case nameof(UiPreferences.LastPersistenceError):
                    NotifyMainPaneChanged();
                    break;
                case nameof(UiPreferences.TipBannerDismissed):
                    // Dismissal only removes a hint; never re-shell the tree.
                    break;
                case nameof(UiPreferences.ShowWelcomeHeroOnEmpty):
                    break;
            }

            // This check runs for every preference, including those the switch ignores. None stops
            // here, CancelAndRefresh first cancels any running assistant work, and other kinds
            // only re-notify.
            var refresh = MainPaneAssistantRefresh.ForPreference(e.PropertyName);
            if (refresh is AssistantRefresh.None)
                return;

            if (refresh == AssistantRefresh.CancelAndRefresh)
                _workflowAssistant?.Cancel();

            // Turning insight off releases the local runtime's hold.
            if (e.PropertyName == nameof(UiPreferences.InsightEnabled) && !UiPreferences.Instance.InsightEnabled)
                MainPaneLocalRuntimeHost.ReleaseHold();
            NotifyPropertyChanged(nameof(AssistantAvailability));
            NotifyPropertyChanged(nameof(CanDraftWorkflow));
            NotifyPropertyChanged(nameof(DraftUnavailableReason));
        }
        public string Title => VersionInfo.AboutString;

        public WorkspaceProjectAssociationKind ProjectAssociationKind => _projectAssociation.Kind;

        public Guid? ActiveWorkspaceId => _projectAssociation.ActiveWorkspaceId;

        public string ActiveWorkspaceName => _projectAssociation.ActiveWorkspaceName;

        /// <summary>
        /// A missing project path is exposed as an empty string, which CurrentProjectFileName then
        /// turns into an empty file name.
        /// </summary>
        public string CurrentProjectPath => _projectAssociation.CurrentProjectPath ?? string.Empty;

        public string CurrentProjectFileName
            => string.IsNullOrWhiteSpace(CurrentProjectPath) ? string.Empty : Path.GetFileName(CurrentProjectPath);

        /// <summary>
        /// False when nothing is selected or no workspace is active, because a selected id never
        /// equals a null ActiveWorkspaceId.
        /// </summary>
        public bool IsSelectedWorkspaceActive
            => SelectedWorkspaceId.HasValue && SelectedWorkspaceId == ActiveWorkspaceId;

        /// <summary>
        /// True while the project open in ArcGIS Pro is the recorded project of exactly one
        /// workspace (a connected association).
        /// </summary>
        public bool HasActiveWorkspace => ActiveWorkspaceId.HasValue;

        /// <summary>
        /// Also true when some workspace is selected but none is active. With nothing selected,
        /// both this and IsSelectedWorkspaceActive are false.
        /// </summary>
        public bool IsBrowsingInactiveWorkspace
            => SelectedWorkspaceId.HasValue && SelectedWorkspaceId != ActiveWorkspaceId;

        /// <summary>
        /// Needs a recorded project file for the selected workspace. That file must also differ, by
        /// SamePath, from the project currently open in ArcGIS Pro, read live rather than from the
        /// stored association.
        /// </summary>
        public bool CanOpenSelectedWorkspace =>
            HasWorkspaces && SelectedWorkspaceId.HasValue
            && _workspaceProjectFilesById.TryGetValue(SelectedWorkspaceId.Value, out var projectPath)
            && !WorkspaceProjectAssociationResolver.SamePath(projectPath, ProjectWorkspaceContext.CurrentProjectPath);

        public bool CanOperateOnSelectedWorkspace => IsSelectedWorkspaceActive;

        public Visibility BrowsingInactiveWorkspaceVisibility
            => IsBrowsingInactiveWorkspace ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// NoProject and any other unlisted kind fall to the default text.
        /// </summary>
        public string ProjectAssociationHeading => ProjectAssociationKind switch
        {
            WorkspaceProjectAssociationKind.Connected => Resources.ResourceString("AdaptiveConnectionConnectedTitle"),
            WorkspaceProjectAssociationKind.Independent => Resources.ResourceString("AdaptiveConnectionIndependentTitle"),
            WorkspaceProjectAssociationKind.Ambiguous => Resources.ResourceString("AdaptiveConnectionAmbiguousTitle"),
            _ => Resources.ResourceString("AdaptiveConnectionNoProjectTitle")
        };

        /// <summary>
        /// The ambiguous text reports how many workspaces matched the open project.
        /// </summary>
        public string ProjectAssociationDetail => ProjectAssociationKind switch
        {
            WorkspaceProjectAssociationKind.Connected => Resources.Format(
                "AdaptiveConnectionConnectedFormat", ActiveWorkspaceName, CurrentProjectFileName),
            WorkspaceProjectAssociationKind.Independent => Resources.Format(
                "AdaptiveConnectionIndependentFormat", CurrentProjectFileName),
            WorkspaceProjectAssociationKind.Ambiguous => Resources.Format(
                "AdaptiveConnectionAmbiguousFormat", _projectAssociation.Matches.Count, CurrentProjectFileName),
            _ => Resources.ResourceString("AdaptiveConnectionNoProjectDetail")
        };

        /// <summary>
        /// The ambiguous case reuses the detail text instead of a separate status format.
        /// </summary>
        public string PaneStatusLine => ProjectAssociationKind switch
        {
            WorkspaceProjectAssociationKind.Connected => Resources.Format(
                "MainPaneStatusConnectedFormat", CurrentProjectFileName),
            WorkspaceProjectAssociationKind.Independent => Resources.Format(
                "MainPaneStatusIndependentFormat", CurrentProjectFileName),
            WorkspaceProjectAssociationKind.Ambiguous => ProjectAssociationDetail,
            _ => Resources.ResourceString("MainPaneStatusNoProject")
        };

        public string BrowsingInactiveWorkspaceText
        {
            get
            {
                // Falls back to the generic workspace resource text when the selected id is not
                // among the top-level workspace nodes.
                var name = Workspaces.FirstOrDefault(w => w.Id == SelectedWorkspaceId)?.Label
                           ?? Resources.ResourceString("WorkspaceLayer");
                return HasActiveWorkspace
                    ? Resources.Format("AdaptiveConnectionBrowsingOtherFormat", name, ActiveWorkspaceName)
                    : Resources.Format("AdaptiveConnectionBrowsingUnconnectedFormat", name);
            }
        }

        /// <summary>
        /// False when nothing is selected. Otherwise the answer comes from
        /// WorkspaceMatchesCurrentProjectNow for the selected id.
        /// </summary>
        public bool SelectedWorkspaceMatchesCurrentProjectNow()
        {
            return SelectedWorkspaceId is { } id &&
                   WorkspaceMatchesCurrentProjectNow(id);
        }
    }
}
