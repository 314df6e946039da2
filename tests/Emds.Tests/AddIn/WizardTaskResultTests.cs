/*
 * Runs tasks created as the wizards create them, with no output column prefix, and opens each
 * stored result in its viewer to check that the engine-specific views still work. Every test
 * instance swaps the shared static persistence factory for a row-only one in its constructor.
 * Dispose restores the factory, clears the map view, SQLite pools and the in-memory geodatabase,
 * and deletes the temp folder. TaskAsync puts the stands on the map, seeds an analysis and
 * delegates to TaskRunTests.TaskAsync. ViewerAsync runs the task from the pane and loads the
 * viewer for its single result.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.Core.Domain;
using Emds.Core.Insight;
using Emds.Data;
using Emds.Tests.Engines;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>Results of tasks made as the wizards make them (no output prefix) in their viewers, the analysis
/// pipeline after a scenario builder run, and the export of a map with a table from outside the workspace.</summary>
[Collection(ArcGisHost.Name)]
public sealed class WizardTaskResultTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-i28-").FullName;
    private readonly EngineTestData _models = new();
    private readonly Func<EmdsDbContext, IWorkflowRunRecorder?, IResultPersistenceService> _persistence =
        WizardLauncher.ResultPersistenceServiceFactory;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with the row-only factory.
    /// </summary>
    public WizardTaskResultTests() =>
        WizardLauncher.ResultPersistenceServiceFactory = (db, _) => new PipelineRunTests.ResultRowPersistence(db);

    public void Dispose()
    {
        WizardLauncher.ResultPersistenceServiceFactory = _persistence;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Geodatabase.ClearInMemory();
        // Cleared because the export test installs its own MapView, which would otherwise reach
        // later tests.
        MapView.Active = null;
        _models.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Base settings shared by every engine here. Each extra (key, value) pair adds a key or
    /// overwrites one of the base keys. No output_column_prefix is set.
    /// </summary>
    private static Dictionary<string, object?> Config(string engine, string model, params (string Key, object? Value)[] settings)
    {
        var config = new Dictionary<string, object?> { ["engine_type"] = engine, ["model_path"] = model, ["input_table_name"] = "Stands", ["primary_key"] = "OBJECTID", ["display_field"] = "COVER" };
        foreach (var (key, value) in settings)
            config[key] = value;
        return config;
    }

    private static Dictionary<string, object?> Cdp(string model) =>
        Config("CDP", model, ("field_mappings", new Dictionary<string, string> { ["SLOPE"] = "Slope", ["COVER"] = "Cover" }));

    /// <summary>The stands on the map and a task of <paramref name="config"/> made as the wizards make one.</summary>
    private async Task<EmdsTask> TaskAsync(Dictionary<string, object?> config)
    {
        await Stands.PutOnActiveMapAsync(_folder);
        var (_, _, analysis) = await LauncherPipelineTests.SeedAsync(_folder);
        return await TaskRunTests.TaskAsync(analysis, "Priority", config);
    }

    /// <summary>Runs the task from the pane and opens its result's viewer.</summary>
    private static async Task<HotlinkViewModelBase?> ViewerAsync(Guid taskId)
    {
        var run = await (await WizardLauncher.LoadTaskRunAsync(taskId))!.RunAsync();
        Assert.True(run.Success, run.ErrorMessage);
        await using var db = WizardLauncher.NewContext();
        // SingleAsync expects exactly one result for the task, so a second stored result would
        // fail the test here.
        return await ResultActionService.LoadHotlinkViewModelAsync((await db.Results.SingleAsync(r => r.TaskId == taskId)).ResultId);
    }

    [Fact]
    public async Task CdpResultWithoutPrefix_OpensItsAnalysisSession()
    {
        // The viewer type must match the CDP engine. Anything else fails Assert.IsType before the
        // session is opened.
        var viewer = Assert.IsType<CdpHotlinkViewModel>(await ViewerAsync((await TaskAsync(Cdp(_models.Cdp))).TaskId));

        using var session = await viewer.EnsureSessionAsync();
        // Sensitivity for the first row yields one row per stand, which is two.
        Assert.Equal(2, (await session.GetSensitivityAsync(1)).Rows.Count);
    }

    [Fact]
    public async Task NetWeaverResultWithoutPrefix_RunPackHasItsTopics()
    {
        // Topics are selected as Suitable, then Gentle.
        var task = await TaskAsync(Config("NETWEAVER", _models.NetWeaver, ("selected_topics", new List<string> { "Suitable", "Gentle" }),
            ("field_mappings", new Dictionary<string, string> { ["SLOPE"] = "Slope" })));
        var viewer = Assert.IsType<NetWeaverHotlinkViewModel>(await ViewerAsync(task.TaskId));

        // NetWeaverHotlinkWindow.BuildInsightRunPack.
        var pack = InsightEvidencePack.BuildRunPack(viewer.ResultTable, topicColumns: viewer.Metadata.TopicColumns);
        // The pack lists topics as Gentle, then Suitable, not in the selection order.
        Assert.Equal(["Gentle", "Suitable"], ((List<Dictionary<string, object?>>)pack["topics"]!).Select(t => t["name"]));
    }

    [Fact]
    public async Task ZallevexResultOfANamedResultColumn_IsCountedByIt()
    {
        var model = Path.Combine(_folder, "treat.ksl");
        // The rule concludes Thin when Slope is above 30 and Leave otherwise. With one stand on
        // each side of 30, each conclusion is counted once.
        File.WriteAllText(model, "result Treatment\nquestion Slope How steep?\nrule Thin if Slope > 30\ndefault Leave\n");
        var task = await TaskAsync(Config("ZALLEVEX", model, ("mapping_lines", new List<string> { "Slope=SLOPE" })));
        // The pane's run over the engines the build lays out (the tests' folder has none beside the add-in).
        var runner = new CompositeTaskRunner(EngineTestData.Router(), WizardLauncher.NewContext, task.TaskId, task.AnalysisId, task.StudyId,
            task.WorkspaceId, "stop_partial", null, new PipelineResultPersistenceOptions(WizardLauncher.ResultPersistenceServiceFactory, Path.Combine(_folder, "data.gdb"), "stands"));
        await using (var db = WizardLauncher.NewContext())
        {
            // Executes the task's own stored definition, so the mapping_lines setting comes from
            // what the task persisted.
            var payload = WorkflowDefinitionJson.Deserialize((await db.WorkflowDefinitions.SingleAsync(d => d.WorkflowDefinitionId == task.WorkflowDefinitionId)).Payload);
            Assert.True((await new WorkflowDefinitionExecutor(runner).ExecuteAsync(payload)).Success);
        }

        // The viewer is loaded from the one result the runner persisted.
        var viewer = Assert.IsType<ZallevexHotlinkViewModel>(await ResultActionService.LoadHotlinkViewModelAsync(runner.PersistedResults.Single().ResultId));
        Assert.Equal([("Leave", 1), ("Thin", 1)], viewer.ConclusionRows.Select(r => (r.Conclusion, r.Count)));
    }

    [Fact]
    public async Task AfterAScenarioBuilderRun_TheAnalysisPipelineRuns()
    {
        var task = await TaskAsync(Cdp(_models.Cdp));
        // The scenario replaces the task's model and settings with the same CDP model and
        // settings.
        var scenario = await WizardLauncher.LoadPipelineForTaskAsync(task.TaskId, new ScenarioEscalation(task.TaskId, "Equal weights",
            TaskSettingsOverride: new ScenarioTaskSettingsOverride(null, null, _models.Cdp, Cdp(_models.Cdp))));
        Assert.True((await scenario.RunAsync()).Success);

        // The analysis pipeline is loaded only after the scenario run. Its single step must still
        // be the wizard task "Priority".
        var pipeline = (await WizardLauncher.LoadPipelineForAnalysisAsync(task.AnalysisId))!;
        var run = await pipeline.RunAsync();

        Assert.True(run.Success, run.ErrorMessage);
        Assert.Equal(["Priority"], pipeline.Payload.Steps.Select(s => s.Name));
    }

    [Fact]
    public async Task Export_WithAStandaloneTableFromOutsideTheWorkspace_IsRefused()
    {
        var workspace = await WizardLauncher.CreateWorkspaceAsync("Forest", _folder);
        var outside = Path.Combine(_folder, "outside.gdb");
        // Dispose releases the returned table handle; the table itself stays in the in-memory
        // geodatabase.
        Geodatabase.CreateInMemoryTable(outside, "inventory", new Field("PLOT", FieldType.Integer)).Dispose();
        var map = MapFactory.Instance.CreateMap("Map");
        // The standalone table's display name is "Stand inventory". The refusal message is
        // expected to use that name, not the table name.
        StandaloneTableFactory.Instance.CreateStandaloneTable(new StandaloneTableCreationParams(new Uri(Path.Combine(outside, "inventory"))) { Name = "Stand inventory" }, map);
        MapView.Active = new MapView(map);
        // Makes the workspace's project current, so the export checks the map's tables against
        // this workspace.
        ProjectWorkspaceContext.SetCurrentProject(workspace.ProjectFile);

        var refusal = await Assert.ThrowsAsync<NotSupportedException>(() =>
            new ArcGisPortableWorkspaceService().ExportAsync(workspace.WorkspaceId, Path.Combine(_folder, "forest.emdsworkspace")));
        Assert.Contains("Stand inventory", refusal.Message);
    }
}
