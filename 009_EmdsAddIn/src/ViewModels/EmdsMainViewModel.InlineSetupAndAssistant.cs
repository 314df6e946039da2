/*
 * Manages study-area layer visibility, inline task setup, pane preferences and the workflow
 * assistant for the dock pane's workspace tree. Layer commands walk the active workspace's tree
 * for study names and pass them to the layer visibility service. Inline setup validates an edit,
 * saves it through InlineTaskSetupService on a fresh database context, then reloads the tree and
 * reselects the task. The assistant context is built from the selected analysis's task step
 * configs, gathered into de-duplicated sets and merged model entries. Shared state includes the
 * input-field cache with its generation counter, the lazily created assistant and AI status
 * objects, and the UiPreferences singleton.
 */
using ArcGIS.Desktop.Framework;
using Emds.AddIn.Commands;
using Emds.AddIn.Presentation;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.Data;
using System.Text.Json;
using System.Windows;

namespace Emds.AddIn.ViewModels;

internal partial class EmdsMainViewModel : ArcGIS.Desktop.Framework.Contracts.DockPane
{
    /// <summary>
    /// Raises change notifications for the properties derived from the workspace-to-project
    /// association, so bindings re-read them together after the active workspace or project path
    /// changes.
    /// </summary>
    private void NotifyProjectAssociationPropertiesChanged()
    {
        NotifyPropertyChanged(nameof(ProjectAssociationKind));
        NotifyPropertyChanged(nameof(PaneStatusLine));
        NotifyPropertyChanged(nameof(ActiveWorkspaceId));
        NotifyPropertyChanged(nameof(ActiveWorkspaceName));
        NotifyPropertyChanged(nameof(CurrentProjectPath));
        NotifyPropertyChanged(nameof(CurrentProjectFileName));
        NotifyPropertyChanged(nameof(HasActiveWorkspace));
        NotifyPropertyChanged(nameof(IsSelectedWorkspaceActive));
        NotifyPropertyChanged(nameof(IsBrowsingInactiveWorkspace));
        NotifyPropertyChanged(nameof(CanOpenSelectedWorkspace));
        NotifyPropertyChanged(nameof(CanOperateOnSelectedWorkspace));
        NotifyPropertyChanged(nameof(BrowsingInactiveWorkspaceVisibility));
        NotifyPropertyChanged(nameof(ProjectAssociationHeading));
        NotifyPropertyChanged(nameof(ProjectAssociationDetail));
        NotifyPropertyChanged(nameof(BrowsingInactiveWorkspaceText));
    }

    /// <summary>Shows the study-area layers of the workspace bound to the open project.</summary>
    public async Task ShowAllLayersAsync()
    {
        // Returns without acting when the active workspace is not bound to the open project, so
        // layers are toggled only for that workspace.
        if (!ActiveWorkspaceMatchesCurrentProjectNow())
        {
            return;
        }
        try
        {
            // Names are read from the tree at call time, so they reflect the last loaded tree.
            var studyNames = CollectStudyAreaNames();
            var layerManager = new ArcGisLayerVisibilityService();
            await layerManager.ShowAllAsync(studyNames, CancellationToken.None);
        }
        catch (Exception)
        {
            // Best-effort; never propagates to the pane.
        }
    }

    /// <summary>Hides the study-area layers of the workspace bound to the open project.</summary>
    public async Task HideAllLayersAsync()
    {
        // Same guard as ShowAllLayersAsync.
        if (!ActiveWorkspaceMatchesCurrentProjectNow())
        {
            return;
        }
        try
        {
            var studyNames = CollectStudyAreaNames();
            var layerManager = new ArcGisLayerVisibilityService();
            await layerManager.HideAllAsync(studyNames, CancellationToken.None);
        }
        catch (Exception)
        {
            // Best-effort; never propagates to the pane.
        }
    }

    /// <summary>
    /// Starts from the root whose Id equals ActiveWorkspaceId and returns an empty list when no
    /// root matches.
    /// </summary>
    private IReadOnlyCollection<string> CollectStudyAreaNames()
    {
        var names = new List<string>();
        var workspaceNode = Workspaces.FirstOrDefault(ws => ws.Id == ActiveWorkspaceId);
        if (workspaceNode is not null)
        {
            CollectStudyAreaNames(workspaceNode, names);
        }
        return names;
    }

    /// <summary>
    /// Pre-order depth-first walk: each Study node adds its label with the kind prefix stripped,
    /// blank labels are skipped, and duplicate names are kept.
    /// </summary>
    private static void CollectStudyAreaNames(WorkspaceTreeNode node, List<string> names)
    {
        if (node.Kind == WorkspaceTreeNodeKind.Study)
        {
            var label = WorkspaceTreeNode.StripStudyKindPrefix(node.Label);
            if (!string.IsNullOrWhiteSpace(label))
            {
                names.Add(label);
            }
        }
        foreach (var child in node.Children)
        {
            CollectStudyAreaNames(child, names);
        }
    }

    /// <summary>
    /// Maps known kinds to fixed names; any other value falls back to the enum's ToString.
    /// </summary>
    private static string KindName(WorkspaceTreeNodeKind kind) =>
        kind switch
        {
            WorkspaceTreeNodeKind.Workspace => "Workspace",
            WorkspaceTreeNodeKind.Study => "Study",
            WorkspaceTreeNodeKind.Analysis => "Analysis",
            WorkspaceTreeNodeKind.Task => "Task",
            WorkspaceTreeNodeKind.Result => "Result",
            _ => kind.ToString(),
        };

    /// <summary>
    /// Depth-first search by reference that returns the chain from current down to target
    /// inclusive; for workspace W, study S and analysis A under S, searching A from W yields [W, S,
    /// A]. Each level builds its own list and prepends itself to the child's path.
    /// </summary>
    private static bool TryLocate(
        WorkspaceTreeNode current,
        WorkspaceTreeNode target,
        out List<WorkspaceTreeNode> path)
    {
        path = [current];
        if (ReferenceEquals(current, target))
        {
            return true;
        }
        foreach (var child in current.Children)
        {
            if (TryLocate(child, target, out var childPath))
            {
                path.AddRange(childPath);
                return true;
            }
        }
        // Cleared so a failed search reports an empty path rather than just [current].
        path.Clear();
        return false;
    }

    /// <summary>
    /// Like TryLocate but matches on both kind and Id, so a node of another kind with the same Guid
    /// is not a hit; the first match in pre-order wins.
    /// </summary>
    private static bool TryLocateById(
        WorkspaceTreeNode current,
        WorkspaceTreeNodeKind kind,
        Guid id,
        out List<WorkspaceTreeNode> path)
    {
        path = [current];
        if (current.Kind == kind && current.Id == id)
        {
            return true;
        }
        foreach (var child in current.Children)
        {
            if (TryLocateById(child, kind, id, out var childPath))
            {
                path.AddRange(childPath);
                return true;
            }
        }
        path.Clear();
        return false;
    }

    private void NotifySelectedNodePropertiesChanged()
    {
        // UpdateRecommendedAction runs after these notifications.
        NotifyPropertyChanged(nameof(HasSelectedNode));
        NotifyPropertyChanged(nameof(SelectedNodeKind));
        NotifyPropertyChanged(nameof(WorkspaceActionVisibility));
        NotifyPropertyChanged(nameof(CanCreateStudy));
        NotifyPropertyChanged(nameof(CanCreateTask));
        NotifyPropertyChanged(nameof(CanCreateComplexTask));
        NotifyPropertyChanged(nameof(CanRunExistingPipeline));
        UpdateRecommendedAction();
    }

    internal static void Show()
    {
        // Find returns null when the pane has not been created, in which case nothing is
        // activated.
        var pane = FrameworkApplication.DockPaneManager.Find(DockPaneId);
        pane?.Activate();
    }

    /// <summary>Last inline-setup feedback line (failure reason or success).</summary>
    public string? InlineSetupStatus
    {
        get => _inlineSetupStatus;
        private set
        {
            // Notifies only on an actual change.
            if (_inlineSetupStatus != value)
            {
                _inlineSetupStatus = value;
                NotifyPropertyChanged(nameof(InlineSetupStatus));
            }
        }
    }

    /// <summary>
    /// Bumps the generation passed to loads started afterwards and clears both the cache and the
    /// set of task ids whose load has begun, so the next InputFieldsFor call for any task starts a
    /// new load.
    /// </summary>
    private void ResetInputFields()
    {
        _inputFieldsGeneration++;
        _inputFields.Clear();
        _inputFieldReads.Clear();
    }

    /// <summary>
    /// Returns the cached lookup if present; otherwise starts one background load per task id per
    /// generation, since HashSet.Add returns false for a repeat, and returns the Loading
    /// placeholder. The load task is discarded, not awaited.
    /// </summary>
    internal InputFieldsLookup InputFieldsFor(Guid taskId)
    {
        if (_inputFields.TryGetValue(taskId, out var lookup))
        {
            return lookup;
        }
        if (_inputFieldReads.Add(taskId))
        {
            _ = LoadInputFieldsAsync(taskId, _inputFieldsGeneration);
        }
        return InputFieldsLookup.Loading;
    }

    /// <summary>
    /// Prefers the first step's input_table_name config value: a JsonElement string is unwrapped
    /// with GetString, other values use ToString; for a value of "  Parcels " the result is
    /// "Parcels". Blank or missing values fall back to the snapshot's trimmed InputTableName.
    /// </summary>
    internal static string SetupInputTableName(MainPaneTaskSnapshot snapshot)
    {
        var step = snapshot.RunPayload?.Steps.FirstOrDefault();
        if (step is not null
            && step.Config.TryGetValue("input_table_name", out var value)
            && value is not null)
        {
            var name = value is JsonElement { ValueKind: JsonValueKind.String } element
                ? element.GetString()
                : value.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }
        }
        return snapshot.InputTableName.Trim();
    }

    /// <summary>
    /// Finds the root workspace whose subtree holds a Task node with this id, then its recorded
    /// project file; returns null if either is missing. The geodatabase path is derived from a
    /// Workspace carrying only ProjectFile.
    /// </summary>
    private string? WorkspaceGeodatabaseFor(Guid taskId)
    {
        var workspaceNode = Workspaces.FirstOrDefault(root =>
            MainPaneNavigationPolicy.Find(
                new[] { root },
                new MainPaneNodeKey(WorkspaceTreeNodeKind.Task, taskId, null)) is not null);
        if (workspaceNode is null || !_workspaceProjectFilesById.TryGetValue(workspaceNode.Id, out var projectFile))
        {
            return null;
        }
        return StudyOverlayProbe.WorkspaceGeodatabasePath(new Emds.Core.Domain.Workspace { ProjectFile = projectFile });
    }

    internal async Task SaveInlineSetupAsync(Guid taskId, InlineTaskSetupEdit edit)
    {
        // Ignored while another main-pane action is busy.
        if (IsMainPaneActionBusy)
        {
            return;
        }
        try
        {
            // An ArgumentException from Validate is shown as the invalid-budget message and
            // nothing is saved.
            edit.Validate();
        }
        catch (ArgumentException)
        {
            InlineSetupStatus = Resources.ResourceString("MainPaneSetupBudgetInvalid");
            return;
        }
        try
        {
            // The factory gives the service a new context per call from the wizard connection
            // string, and the predicate tells it whether a pipeline builder is open for a task id.
            // ConfigureAwait(true) keeps the continuation on the captured context for the reload
            // and property updates.
            var result = await InlineTaskSetupService.SaveAsync(
                () => new EmdsDbContext(EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString)),
                taskId,
                edit,
                id => ShowPipelineBuilderButton.GetOpenBuilderFor(id) is not null,
                CancellationToken.None).ConfigureAwait(true);
            if (result == InlineSetupSaveResult.Saved)
            {
                // After a save the tree is reloaded and the saved task reselected before the
                // success message is set.
                await LoadAsync(CancellationToken.None).ConfigureAwait(true);
                SelectNode(WorkspaceTreeNodeKind.Task, taskId);
                InlineSetupStatus = Resources.Format("MainPaneSetupSavedFormat", edit.DisplayValue);
                return;
            }
            if (result == InlineSetupSaveResult.OpenInBuilder)
            {
                InlineSetupStatus = Resources.ResourceString("MainPaneSetupBuilderOpen");
                return;
            }
            // Any other result is reported by its enum name.
            InlineSetupStatus = Resources.Format("MainPaneSetupSaveFailedFormat", result.ToString());
        }
        catch (Exception ex)
        {
            // Exceptions become a status message instead of propagating to the caller.
            InlineSetupStatus = Resources.Format("MainPaneSetupSaveFailedFormat", ex.Message);
        }
    }

    public bool IsMainPaneHelpExpanded
    {
        // Backed by the UiPreferences singleton rather than a field, so the value is shared with
        // anything else reading that preference.
        get => UiPreferences.Instance.MainPaneAskExpanded;
        set
        {
            if (UiPreferences.Instance.MainPaneAskExpanded == value)
            {
                return;
            }
            UiPreferences.Instance.MainPaneAskExpanded = value;
            NotifyPropertyChanged(nameof(IsMainPaneHelpExpanded));
        }
    }

    /// <summary>
    /// Help requests expand the help section through the property setter, which raises the change
    /// notification.
    /// </summary>
    protected override void OnHelpRequested()
    {
        IsMainPaneHelpExpanded = true;
    }

    public bool IsMainPaneFlowPreferred
    {
        get => UiPreferences.Instance.MainPaneFlowView;
        set
        {
            if (UiPreferences.Instance.MainPaneFlowView == value)
            {
                return;
            }
            UiPreferences.Instance.MainPaneFlowView = value;
            NotifyPropertyChanged(nameof(IsMainPaneFlowPreferred));
        }
    }

    /// <summary>
    /// Created on first access with the non-busy context builder, a runtime getter and the draft
    /// handoff callback.
    /// </summary>
    public MainPaneWorkflowAssistantViewModel WorkflowAssistant =>
        _workflowAssistant ??= new MainPaneWorkflowAssistantViewModel(
            BuildWorkflowAssistantContext,
            () => MainPaneLocalRuntimeHost.Instance.GetRuntime(),
            HandoffWorkflowDraftAsync,
            null);

    /// <summary>
    /// Cancels any running assistant work before releasing the local runtime for geoprocessing; if
    /// the assistant was never created only the release happens.
    /// </summary>
    internal void ReleaseAssistantForGeoprocessing()
    {
        _workflowAssistant?.Cancel();
        MainPaneLocalRuntimeHost.ReleaseForGeoprocessing();
    }

    /// <summary>
    /// Created lazily and subscribed once; only changes to Text re-notify CanDraftWorkflow and
    /// DraftUnavailableReason.
    /// </summary>
    public LocalAiStatusPresenter LocalAiStatus
    {
        get
        {
            if (_localAiStatus is not null)
            {
                return _localAiStatus;
            }
            _localAiStatus = LocalAiStatusPresenter.CreateForPane();
            _localAiStatus.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != "Text")
                {
                    return;
                }
                NotifyPropertyChanged(nameof(CanDraftWorkflow));
                NotifyPropertyChanged(nameof(DraftUnavailableReason));
            };
            return _localAiStatus;
        }
    }

    protected override void OnShow(bool isVisible)
    {
        base.OnShow(isVisible);
        // Showing rebuilds map targets; hiding cancels assistant work, releases the runtime hold
        // and disposes map sync.
        if (isVisible)
        {
            RebuildMapTargets();
            return;
        }
        _workflowAssistant?.Cancel();
        MainPaneLocalRuntimeHost.ReleaseHold();
        DisposeMapSync();
    }

    public string AssistantAvailability
    {
        get
        {
            // Disabled when the insight preference is off; otherwise configured or unavailable
            // depending on whether the runtime settings form a managed configuration.
            var key = !UiPreferences.Instance.InsightEnabled
                ? "MainPaneAssistantDisabled"
                : MainPaneLocalRuntimeHost.IsManagedConfiguration(UiPreferences.Instance.ToInsightRuntimeSettings())
                    ? "MainPaneAssistantConfigured"
                    : "MainPaneAssistantUnavailable";
            return Resources.ResourceString(key);
        }
    }

    /// <summary>
    /// The assistant's entry point, which refuses to build while a main-pane action is busy.
    /// </summary>
    private WorkflowAssistantContext? BuildWorkflowAssistantContext() =>
        BuildWorkflowAssistantContext(false);

    private WorkflowAssistantContext? BuildWorkflowAssistantContext(bool allowBusy)
    {
        // Yields null unless the tree is loaded without error, the selected workspace is usable
        // and matches the open project, workspace, study and analysis ids are all set, and the
        // selection is an analysis or a workflow task.
        if (IsLoading
            || (IsMainPaneActionBusy && !allowBusy)
            || !HasLoaded
            || HasLoadError
            || !CanOperateOnSelectedWorkspace
            || !SelectedWorkspaceMatchesCurrentProjectNow()
            || SelectedWorkspaceId is not Guid workspaceId
            || SelectedStudyId is not Guid studyId
            || SelectedAnalysisId is not Guid analysisId
            || SelectedNode is not { } node
            || (node.Kind != WorkspaceTreeNodeKind.Analysis && !node.IsWorkflowTask))
        {
            return null;
        }

        // The enclosing analysis is the last Analysis node on the root-to-selection path; an
        // archived node anywhere on that path blocks the assistant.
        var path = MainPaneNavigationPolicy.Path(Workspaces, MainPaneNavigationPolicy.KeyFor(Workspaces, node));
        var analysis = path.LastOrDefault(item => item.Kind == WorkspaceTreeNodeKind.Analysis);
        if (analysis is null || path.Any(item => item.IsArchived))
        {
            return null;
        }

        // The snapshot supplies the tasks to read and the revision fingerprint used in the scope.
        var snapshot = WorkflowAssistantSnapshotPolicy.Capture(
            EnumerateAnalysisTasks(analysis.Children),
            node.IsWorkflowTask ? node : null,
            _mainPaneDefinitionFingerprints,
            500);

        var models = new List<WorkflowAssistantModel>();
        // Field and script names compare case-insensitively; mapping lines, portfolio parameters
        // and definition keys compare ordinally.
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mappingLines = new HashSet<string>(StringComparer.Ordinal);
        var portfolioParameters = new HashSet<string>(StringComparer.Ordinal);
        var seenDefinitions = new HashSet<string>(StringComparer.Ordinal);

        foreach (var task in snapshot.MetadataTasks)
        {
            // Tasks without a cached snapshot or workflow contribute nothing.
            if (!_mainPaneTasks.TryGetValue(task.Id, out var taskSnapshot) || taskSnapshot.Workflow is null)
            {
                continue;
            }
            // Keyed by definition fingerprint, or the task id when none is known, so two tasks
            // sharing a fingerprint are read once.
            var definition = _mainPaneDefinitionFingerprints.GetValueOrDefault(task.Id) ?? task.Id.ToString("D");
            if (!seenDefinitions.Add(definition))
            {
                continue;
            }
            // Nested steps are flattened and only the first 500 are read.
            foreach (var step in PipelineValidationService.Flatten(taskSnapshot.Workflow.Steps).Take(500))
            {
                if (step.Config is null)
                {
                    continue;
                }
                var config = step.Config;
                // Non-empty primary_key and display_field values count as known fields.
                foreach (var key in new[] { "primary_key", "display_field" })
                {
                    if (ReadConfigString(config, key) is { Length: > 0 } keyField)
                    {
                        fields.Add(keyField);
                    }
                }

                // For a field_mappings object such as {"Slope":"SLOPE_DEG"}, Slope joins this
                // model's fields and SLOPE_DEG the known fields; non-string entries are skipped.
                var modelFields = new List<string>();
                var mappings = ReadConfigElement(config, "field_mappings");
                if (mappings.ValueKind == JsonValueKind.Object)
                {
                    foreach (var mapping in mappings.EnumerateObject())
                    {
                        if (mapping.Value.ValueKind == JsonValueKind.String)
                        {
                            modelFields.Add(mapping.Name);
                            if (mapping.Value.GetString() is { Length: > 0 } sourceField)
                            {
                                fields.Add(sourceField);
                            }
                        }
                    }
                }

                // Only string entries of a selected_topics array are kept; anything else gives no
                // topics.
                var topicsElement = ReadConfigElement(config, "selected_topics");
                var topics = topicsElement.ValueKind == JsonValueKind.Array
                    ? topicsElement.EnumerateArray()
                        .Where(v => v.ValueKind == JsonValueKind.String)
                        .Select(v => v.GetString()!)
                        .ToArray()
                    : Array.Empty<string>();

                var engineType = ReadConfigString(config, "engine_type").ToUpperInvariant();
                var modelPath = ReadConfigString(config, "model_path");
                var snapshotId = ReadConfigString(config, "model_snapshot_id");
                // A model is recorded only when it has a path or snapshot id; an empty snapshot id
                // becomes null.
                if (!string.IsNullOrEmpty(modelPath) || !string.IsNullOrEmpty(snapshotId))
                {
                    models.Add(new WorkflowAssistantModel(
                        engineType,
                        modelPath,
                        modelFields,
                        topics,
                        string.IsNullOrEmpty(snapshotId) ? null : snapshotId));
                }

                if (ReadConfigString(config, "script_path") is { Length: > 0 } scriptPath)
                {
                    scripts.Add(scriptPath);
                }

                // String entries of a mapping_lines array are collected.
                var lines = ReadConfigElement(config, "mapping_lines");
                if (lines.ValueKind == JsonValueKind.Array)
                {
                    foreach (var line in lines.EnumerateArray())
                    {
                        if (line.ValueKind == JsonValueKind.String)
                        {
                            mappingLines.Add(line.GetString()!);
                        }
                    }
                }

                if (ReadConfigString(config, "portfolio_parameters") is { Length: > 0 } parameters)
                {
                    portfolioParameters.Add(parameters);
                }
            }
        }

        // The selected study's overlay fields join the known fields.
        foreach (var overlayField in OverlayFieldsFor(studyId))
        {
            fields.Add(overlayField);
        }

        // Each help topic's title and body keys are resolved to localized text.
        var help = HelpTopics.Select(topic => new WorkflowAssistantHelp(
            topic.Id,
            Resources.ResourceString(topic.TitleResourceKey),
            Resources.ResourceString(topic.BodyResourceKey)));

        // The scope kind is "Pipeline" for a selected workflow task, otherwise "Analysis". Models
        // are merged by engine type, path and snapshot id, with their fields and topics unioned:
        // two steps with the same key and fields [A] and [A, B] give one model with [A, B].
        return WorkflowAssistantContextBuilder.Build(
            new WorkflowAssistantScope(
                workspaceId,
                studyId,
                analysisId,
                node.IsWorkflowTask ? "Pipeline" : "Analysis",
                node.Id,
                snapshot.RevisionFingerprint),
            models
                .GroupBy(model => (model.EngineType, model.ModelPath, model.SnapshotId))
                .Select(group => new WorkflowAssistantModel(
                    group.Key.EngineType,
                    group.Key.ModelPath,
                    group.SelectMany(model => model.ModelFields).Distinct().ToArray(),
                    group.SelectMany(model => model.Topics ?? Array.Empty<string>()).Distinct().ToArray(),
                    group.Key.SnapshotId)),
            fields,
            scripts.Select(script => new WorkflowAssistantScript(script)),
            help,
            mappingLines,
            portfolioParameters);
    }
}
