/*
 * Drives EmdsMainViewModel's pane dispatcher and navigation against a real master database at
 * WizardLauncher.ConnectionString. PaneAsync seeds one workspace, study and analysis with two CDP
 * tasks, links the first task to a one-step workflow definition, can mark the workspace's project
 * file as the current project, and returns a loaded pane. KeyOf and Find turn a node kind and id
 * into the pane's node key. Tests that add rows after seeding call LoadAsync again to see them.
 * Dispose clears the current project, empties the Sqlite connection pools and deletes the temp
 * folder holding the project file path.
 */
using System.Text.Json;
using Emds.AddIn;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>The main pane's dispatcher on a real EmdsMainViewModel. The pane loads from WizardLauncher.ConnectionString,
/// which lies under MyDocuments, the test process's own folder (TestEnvironment). The project association is global
/// state, hence the ArcGIS host collection.</summary>
[Collection(ArcGisHost.Name)]
public sealed class MainPaneDispatcherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder and its own
    /// set of rows with fresh ids.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("emds-pane-").FullName;
    private readonly Workspace _workspace = new() { Name = "Forest" };
    private readonly Study _study = new() { Name = "Watersheds" };
    private readonly Analysis _analysis = new() { Name = "Soil" };
    private readonly EmdsTask _slope = new() { Name = "Slope priority", EngineType = "CDP" };
    private readonly EmdsTask _cover = new() { Name = "Cover priority", EngineType = "CDP" };
    private readonly WorkflowDefinition _definition = new() { Name = "Slope flow" };

    public void Dispose()
    {
        // The project association is global, so it is cleared for this project file before the
        // next test in the collection runs.
        ProjectWorkspaceContext.ClearCurrentProject(_workspace.ProjectFile);
        // Pooled connections can hold the database file open; emptying the pools releases them.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_home, true);
    }

    /// <summary>Seeds one workspace → study → analysis with two tasks (the first owning a one-step definition), then
    /// builds the pane and waits for its load.</summary>
    private async Task<EmdsMainViewModel> PaneAsync(bool projectOpen = false)
    {
        // The database path after the "Data Source=" prefix must lie under the test root,
        // otherwise the test fails before anything is written.
        Assert.StartsWith(TestEnvironment.Root, WizardLauncher.ConnectionString["Data Source=".Length..]);
        _workspace.ProjectFile = Path.Combine(_home, "forest.aprx");
        (_study.WorkspaceId, _analysis.WorkspaceId, _analysis.StudyId) = (_workspace.WorkspaceId, _workspace.WorkspaceId, _study.StudyId);
        foreach (var task in new[] { _slope, _cover })
            (task.WorkspaceId, task.StudyId, task.AnalysisId) = (_workspace.WorkspaceId, _study.StudyId, _analysis.AnalysisId);
        _definition.WorkspaceId = _workspace.WorkspaceId;
        // One task step with id cdp and an engine_type in its config; the inline save test later
        // reads primary_key from this same step's config.
        _definition.Payload = JsonSerializer.Serialize(new
        {
            name = "Slope flow",
            steps = new[] { new { id = "cdp", step_type = "task", name = "Slope", config = new Dictionary<string, object> { ["engine_type"] = "CDP" } } },
        });
        // Only the slope task owns the definition; the cover task has none.
        _slope.WorkflowDefinitionId = _definition.WorkflowDefinitionId;
        WizardLauncher.EnsureDbDirectoryExists();
        // All six rows go in with one SaveChanges, after the foreign keys above are set.
        await using (var db = await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString))
        {
            db.AddRange(_workspace, _study, _analysis, _definition, _slope, _cover);
            await db.SaveChangesAsync();
        }
        // Setting the current project is what makes this workspace the active one for the tests
        // that need it.
        if (projectOpen)
            ProjectWorkspaceContext.SetCurrentProject(_workspace.ProjectFile);
        var vm = new EmdsMainViewModel();
        // The constructor's load holds the gate; this one runs after it and sees the seeded rows.
        await vm.LoadAsync();
        // On failure the assertion shows the pane's status message.
        Assert.True(vm.HasLoaded && !vm.HasLoadError, vm.StatusMessage);
        return vm;
    }

    /// <summary>
    /// Find returns null when nothing matches; the null-forgiving operator assumes the node was
    /// seeded.
    /// </summary>
    private static MainPaneNodeKey KeyOf(EmdsMainViewModel vm, WorkspaceTreeNodeKind kind, Guid id) =>
        MainPaneNavigationPolicy.KeyFor(vm.Workspaces, Find(vm.Workspaces, kind, id))!;

    /// <summary>
    /// Depth-first search like the one in the local-AI tests, but it matches the node kind as well
    /// as the id, so studies, analyses and results can be found.
    /// </summary>
    private static WorkspaceTreeNode Find(IEnumerable<WorkspaceTreeNode> nodes, WorkspaceTreeNodeKind kind, Guid id) =>
        nodes.Select(node => node.Kind == kind && node.Id == id ? node : Find(node.Children, kind, id)).FirstOrDefault(node => node is not null)!;

    [Fact]
    public async Task Navigate_SelectsTheNode_AndFindMovesToTheNextMatch()
    {
        var vm = await PaneAsync();

        vm.NavigateMainPane(KeyOf(vm, WorkspaceTreeNodeKind.Task, _slope.TaskId));
        Assert.Equal((WorkspaceTreeNodeKind.Task, _slope.TaskId), (vm.SelectedNode.Kind, vm.SelectedNode.Id));
        // Navigation updates both the selected tree node and the pane projection's selected key.
        Assert.Equal(_slope.TaskId, vm.MainPane.SelectedKey!.Id);

        // FindNext matches "cover" against the tree text and moves the selection to the cover
        // task.
        Assert.True(vm.FindNext("cover"));
        Assert.Equal(_cover.TaskId, vm.SelectedNode.Id);
        // No match leaves the selection where it is.
        Assert.False(vm.FindNext("no such thing"));
        Assert.Equal(_cover.TaskId, vm.SelectedNode.Id);
    }

    [Fact]
    public async Task OpenWorkspace_OpensTheWorkspaceOfTheTarget_AndReturnOpensTheActiveOne()
    {
        var vm = await PaneAsync(projectOpen: true);
        var opener = new RecordingOpener();
        vm.WorkspaceOpener = opener;

        // Opening a workspace from a study node resolves to the study's workspace and makes it the
        // active one.
        Assert.True(await vm.RunPaneActionAsync(ContextualActionId.OpenWorkspace, KeyOf(vm, WorkspaceTreeNodeKind.Study, _study.StudyId)));
        Assert.Equal(_workspace.WorkspaceId, vm.ActiveWorkspaceId);
        // Return to active reopens that same workspace, so the opener records its id twice.
        Assert.True(await vm.RunPaneActionAsync(ContextualActionId.ReturnToActiveWorkspace, null));
        Assert.Equal([_workspace.WorkspaceId, _workspace.WorkspaceId], opener.Opened);
    }

    [Fact]
    public async Task ReturnToActiveWorkspace_WithNoProjectOpen_IsNotHandled()
    {
        var vm = await PaneAsync();
        var opener = new RecordingOpener();
        vm.WorkspaceOpener = opener;

        // With no current project there is no active workspace, so the dispatcher reports the
        // action unhandled and the opener is never called.
        Assert.False(await vm.RunPaneActionAsync(ContextualActionId.ReturnToActiveWorkspace, null));
        Assert.Empty(opener.Opened);
    }

    /// <summary>A valid edit can't be saved through the pane here: SaveInlineSetupAsync asks ShowPipelineBuilderButton whether a
    /// builder is open, and that type loads PresentationFramework, which the test runtime lacks. So the dispatcher is shown to
    /// reach SaveInlineSetupAsync with an edit it refuses, and the save it hands to InlineTaskSetupService is shown on the same
    /// master database without that check.</summary>
    [Fact]
    public async Task FinishTaskSetup_GoesToTheInlineSave_WhichWritesTheTasksDefinition()
    {
        var vm = await PaneAsync();
        var key = KeyOf(vm, WorkspaceTreeNodeKind.Task, _slope.TaskId);

        // A NaN budget reaches the inline save and is refused: the call counts as handled, and the
        // status shows the invalid-budget message.
        Assert.True(await vm.RunPaneActionAsync(ContextualActionId.FinishTaskSetup, key, InlineTaskSetupEdit.ForBudget(double.NaN)));
        Assert.Equal(Emds.AddIn.Properties.Resources.ResourceString("MainPaneSetupBudgetInvalid"), vm.InlineSetupStatus);

        // The save runs directly on the same database, with a factory that builds a new context
        // over the shared connection string.
        var saved = await InlineTaskSetupService.SaveAsync(
            () => new EmdsDbContext(EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString)),
            _slope.TaskId, InlineTaskSetupEdit.ForField(InlineSetupRole.PrimaryKey, "STAND_ID"));
        Assert.Equal(InlineSetupSaveResult.Saved, saved);
        await using var db = EmdsDbContextFactory.Create(WizardLauncher.ConnectionString);
        var payload = (await db.WorkflowDefinitions.SingleAsync(row => row.WorkflowDefinitionId == _definition.WorkflowDefinitionId)).Payload;
        // The edit lands as primary_key in the config of the definition's first step.
        Assert.Equal("STAND_ID", JsonDocument.Parse(payload).RootElement.GetProperty("steps")[0].GetProperty("config").GetProperty("primary_key").GetString());
    }

    [Fact]
    public async Task MoreActions_AsksTheViewForItsMenu_AndAnUnwiredActionIsNotHandled()
    {
        var vm = await PaneAsync();
        var key = KeyOf(vm, WorkspaceTreeNodeKind.Task, _slope.TaskId);
        var menus = 0;
        // The handler only counts how often the view is asked to show its menu.
        vm.MoreActionsRequested += (_, _) => menus++;

        // More actions is handled by raising MoreActionsRequested exactly once.
        Assert.True(await vm.RunPaneActionAsync(ContextualActionId.MoreActions, key));
        Assert.Equal(1, menus);
        // The footer scopes name no operation.
        Assert.False(await vm.RunPaneActionAsync(ContextualActionId.OpenLatestResult, key));
    }

    /// <summary>The builder window is WPF, which the test runtime lacks: an action that loaded a pipeline and went to show it
    /// fails there, and the failure's stack names the launcher method that did.</summary>
    private static async Task<string> BuilderOpenedBy(Task<bool> action) =>
        (await Assert.ThrowsAsync<FileNotFoundException>(() => action)).StackTrace!;

    [Fact]
    public async Task FinishTaskSetup_WithoutAnEdit_AndOpenBuilder_GoToTheBuilderOfTheNearestTaskOrAnalysis()
    {
        // A project is open so the builder actions have an active workspace.
        var vm = await PaneAsync(projectOpen: true);
        // A result under the slope task, added after PaneAsync, so LoadAsync is called again
        // before its node can be found.
        var result = new Result { TaskId = _slope.TaskId, AnalysisId = _analysis.AnalysisId, StudyId = _study.StudyId, WorkspaceId = _workspace.WorkspaceId, LayerName = "Slope ranks" };
        await using (var db = EmdsDbContextFactory.Create(WizardLauncher.ConnectionString))
        {
            db.Add(result);
            await db.SaveChangesAsync();
        }
        await vm.LoadAsync();

        // Finish setup with no edit goes to the launcher's pipeline-issue path for the task.
        Assert.Contains(nameof(WizardLauncher.ResolvePipelineIssuesAsync),
            await BuilderOpenedBy(vm.RunPaneActionAsync(ContextualActionId.FinishTaskSetup, KeyOf(vm, WorkspaceTreeNodeKind.Task, _slope.TaskId))));
        // From a result node the builder opens for the task that produced it.
        Assert.Contains(nameof(WizardLauncher.OpenPipelineBuilderForTaskAsync),
            await BuilderOpenedBy(vm.RunPaneActionAsync(ContextualActionId.OpenPipelineBuilder, KeyOf(vm, WorkspaceTreeNodeKind.Result, result.ResultId))));
        Assert.Contains("OpenPipelineBuilderForAnalysisAsync",
            await BuilderOpenedBy(vm.RunPaneActionAsync(ContextualActionId.OpenPipelineBuilder, KeyOf(vm, WorkspaceTreeNodeKind.Analysis, _analysis.AnalysisId))));
        // A study has no task or analysis to open a builder for, so the action is not handled.
        Assert.False(await vm.RunPaneActionAsync(ContextualActionId.OpenPipelineBuilder, KeyOf(vm, WorkspaceTreeNodeKind.Study, _study.StudyId)));
    }

    [Fact]
    public async Task ManageScenarios_OnAnAnalysis_DuplicatesItUnderTheGivenName_AsAScenarioInThePane()
    {
        var vm = await PaneAsync();
        var asked = "";

        // The callback receives the baseline name and the names already taken, and returns the
        // scenario's name; asked records what it was given.
        var scenarioId = await WizardLauncher.DuplicateAnalysisAsScenarioAsync(_analysis.AnalysisId, (baseline, taken) =>
        {
            asked = baseline + " | taken: " + string.Join(", ", taken);
            return "Soil, dry years";
        });
        await vm.LoadAsync();

        // The only name already taken is the analysis's own.
        Assert.Equal("Soil | taken: Soil", asked);
        var scenario = Find(vm.Workspaces, WorkspaceTreeNodeKind.Analysis, scenarioId!.Value);
        // The new analysis node points back to the original as its scenario source and carries the
        // chosen name.
        Assert.Equal((_analysis.AnalysisId, "Soil, dry years"), (scenario.ScenarioOfAnalysisId, scenario.Label));
        // Both tasks are copied with labels of the form name [engine]; sorting removes any
        // dependence on the tree's order.
        Assert.Equal(["Cover priority [CDP]", "Slope priority [CDP]"], scenario.Children.Select(task => task.Label).Order());
        // A callback that returns null stops the duplication, and the launcher returns null.
        Assert.Null(await WizardLauncher.DuplicateAnalysisAsScenarioAsync(_analysis.AnalysisId, (_, _) => null));
    }

    [Fact]
    public async Task ATasksSavedComment_ShowsInTheTree_AndATaskWithoutMetadataOpensItsComments()
    {
        var vm = await PaneAsync();

        // A task that has never saved comments reads back as empty text with null metadata.
        Assert.Equal(("", null), await WizardLauncher.ReadCommentsAsync(WorkspaceTreeNodeKind.Task, _cover.TaskId));
        Assert.True(await WizardLauncher.SaveCommentsAsync(WorkspaceTreeNodeKind.Task, _cover.TaskId, "Check the steep stands first.", null));
        await vm.LoadAsync();

        // After reloading, the saved comment appears as the task node's comments preview.
        Assert.Equal("Check the steep stands first.", Find(vm.Workspaces, WorkspaceTreeNodeKind.Task, _cover.TaskId).CommentsPreview);
    }

    /// <summary>
    /// Records each workspace id it is asked to open and reports success without opening anything.
    /// </summary>
    private sealed class RecordingOpener : IWorkspaceOpenService
    {
        public List<Guid> Opened { get; } = [];

        public Task<bool> OpenWorkspaceAsync(Guid workspaceId, CancellationToken ct = default)
        {
            Opened.Add(workspaceId);
            return Task.FromResult(true);
        }
    }
}
