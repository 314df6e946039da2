/*
 * Creates a task as the wizards do, with its settings in a one-step definition and its model path
 * on the row, and runs it from the pane over the two stands. The tests then open the result's
 * viewer, run scenarios, compare against the baseline, and restore an earlier run. SeedTaskAsync
 * writes workspace, study and analysis rows straight into the master database before creating the
 * task. RunFromPaneAsync returns the newest result and the run id from its metadata, which the
 * scenario and restore tests use as a baseline. ScoresAsync reads the p1_priority_scores column
 * back, rounded to six decimals.
 */
using System.Data;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.Core.Domain;
using Emds.Core.Insight;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Emds.Engines.Adapters;
using Emds.Tests.Engines;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>
/// A task made as the wizards make one (its settings in its own one-step definition, its
/// model snapshot on the row), run from the pane over the two stands, then viewed, varied as a
/// scenario and restored.
/// </summary>
[Collection(ArcGisHost.Name)]
public sealed class WizardTaskRunTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-i22-").FullName;
    private readonly Func<EmdsDbContext, IWorkflowRunRecorder?, IResultPersistenceService> _persistence =
        WizardLauncher.ResultPersistenceServiceFactory;

    /// <summary>
    /// Replaced per test instance and restored in Dispose.
    /// </summary>
    public WizardTaskRunTests() =>
        // ArcGisResultPersistenceService draws through 002's WPF TruthValueScheme (see PipelineRunTests).
        WizardLauncher.ResultPersistenceServiceFactory = (db, _) => new PipelineRunTests.ResultRowPersistence(db);

    public void Dispose()
    {
        WizardLauncher.ResultPersistenceServiceFactory = _persistence;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Geodatabase.ClearInMemory();
        MapView.Active = null;
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// slopeMax defaults to 50. Passing 100 writes the steeper model whose expected scores appear
    /// in the sandbox and restore tests.
    /// </summary>
    private string CdpModel(string name, int slopeMax = 50) => EngineTestData.WriteCdpModel(Path.Combine(_folder, name), slopeMax);

    /// <summary>
    /// A new dictionary on every access, so a test that changes one cannot affect another.
    /// </summary>
    private static Dictionary<string, object?> CdpSettings => new()
    {
        ["field_mappings"] = new Dictionary<string, string> { ["SLOPE"] = "Slope", ["COVER"] = "Cover" },
        ["primary_key"] = "OBJECTID", ["display_field"] = "COVER", ["output_column_prefix"] = "p1_", ["input_table_name"] = "Stands",
    };

    private async Task<EmdsTask> SeedTaskAsync(string engine, string model, Dictionary<string, object?> settings)
    {
        // Makes sure the master database exists before rows are added to it directly below.
        await MasterDatabase.EnsureAsync();
        await Stands.PutOnActiveMapAsync(_folder);
        var workspace = new Workspace { Name = "Forest", ProjectFile = Path.Combine(_folder, "forest.aprx") };
        var study = new Study { WorkspaceId = workspace.WorkspaceId, Name = "Watersheds" };
        var analysis = new Analysis { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, Name = "Soil" };
        await using var db = MasterDatabase.Open();
        db.AddRange(workspace, study, analysis);
        await db.SaveChangesAsync();
        var task = await new TaskCreationService(new TaskRepository(db), new AnalysisRepository(db)).CreateAsync(new TaskCreationRequest(
            workspace.WorkspaceId, study.StudyId, analysis.AnalysisId, string.Empty, "Priority", engine, model, """["Stands"]"""));
        var payload = WizardLauncher.SingleStepPayload(task);
        foreach (var (key, value) in settings)
            payload.Steps[0].Config[key] = value;
        await WizardLauncher.PersistCreatedTaskAsync(db, task, payload);
        return task;
    }

    /// <summary>Runs the task from the pane (RunTask: cut from the analysis pipeline) and returns its stored result and run.</summary>
    private static async Task<(Result Result, Guid RunId)> RunFromPaneAsync(Guid taskId)
    {
        var run = await (await WizardLauncher.LoadTaskRunAsync(taskId))!.RunAsync();
        Assert.True(run.Success, run.ErrorMessage);
        await using var db = MasterDatabase.Open();
        // A task run more than once has several results, so the newest by CreatedAt is the one
        // this run produced.
        var result = await db.Results.OrderByDescending(r => r.CreatedAt).FirstAsync(r => r.TaskId == taskId);
        // Metadata without a workflow run id throws here through the null-forgiving operator and
        // .Value.
        return (result, ResultMetadataDto.TryDeserialize(result.Metadata)!.WorkflowRunId!.Value);
    }

    /// <summary>
    /// Rounded to six decimals so that floating-point noise does not break exact comparisons such
    /// as [0.325, 0.3].
    /// </summary>
    private static async Task<double[]> ScoresAsync(Result result) =>
        (await ResultActionService.LoadResultTableAsync(result.ResultId))!.Value.Table.Rows.Cast<DataRow>()
            .Select(row => Math.Round(Convert.ToDouble(row["p1_priority_scores"]), 6)).ToArray();

    [Fact]
    public async Task CdpResult_KeepsItsMappings_AndOpensTheAnalysisSession()
    {
        var task = await SeedTaskAsync("CDP", CdpModel("stands.cdpx"), CdpSettings);

        var (result, _) = await RunFromPaneAsync(task.TaskId);

        var viewer = Assert.IsType<CdpHotlinkViewModel>(await ResultActionService.LoadHotlinkViewModelAsync(result.ResultId));
        using var session = await viewer.EnsureSessionAsync();
        Assert.Equal(2, (await session.GetSensitivityAsync(1)).Rows.Count);
    }

    [Fact]
    public async Task NetWeaverResult_ShowsTheTopicsOfItsRun()
    {
        using var models = new EngineTestData();
        var task = await SeedTaskAsync("NETWEAVER", models.NetWeaver, new()
        {
            ["selected_topics"] = new List<string> { "Suitable", "Gentle" }, ["field_mappings"] = new Dictionary<string, string> { ["SLOPE"] = "Slope" },
            ["primary_key"] = "OBJECTID", ["display_field"] = "COVER", ["output_column_prefix"] = "nw_", ["input_table_name"] = "Stands",
        });

        var (result, _) = await RunFromPaneAsync(task.TaskId);

        var viewer = Assert.IsType<NetWeaverHotlinkViewModel>(await ResultActionService.LoadHotlinkViewModelAsync(result.ResultId));
        Assert.Equal([("Suitable", "nw_suitable"), ("Gentle", "nw_gentle")], viewer.Topics.Select(t => (t.TopicName, t.ColumnName!)));
        Assert.Equal("nw_gentle__dd", viewer.Metadata.TopicDissatisfactionColumns["Gentle"]);
    }

    [Fact]
    public async Task SandboxScenario_WithANewModel_RunsIt_KeepsItsResult_AndIsComparedWithItsBaseline()
    {
        var task = await SeedTaskAsync("CDP", CdpModel("stands.cdpx"), CdpSettings);
        // The baseline run id is kept so the scenario can be compared with it.
        var (_, baselineRunId) = await RunFromPaneAsync(task.TaskId);

        // Slope over 0-100 instead of 0-50: stand A (slope 10, dense) 0.4 -> 0.325, B (40, sparse) 0.6 -> 0.3.
        var scenario = await WizardLauncher.RunTaskScenarioSandboxAsync(new ScenarioSandboxExecutionRequest(task.TaskId, "Steeper",
            ScenarioTaskCloneMode.SelectedTaskAndDescendants, null,
            TaskSettingsOverride: new ScenarioTaskSettingsOverride(null, null, CdpModel("steeper.cdpx", 100), new Dictionary<string, object?>())));

        Assert.True(scenario!.ExecutionResult.Success, scenario.ExecutionResult.ErrorMessage);
        var candidates = await AnalysisDifferenceDataLoader.LoadCandidatesAsync(task.AnalysisId);
        // The preselection names the baseline first and the scenario second, and the assertion
        // checks that the chosen candidates keep that order.
        var choices = DifferenceComparisonPreselectionPlanner.Select(candidates,
            new DifferenceComparisonPreselection(baselineRunId, scenario.RunContext.RunId, true));
        Assert.Equal([baselineRunId, scenario.RunContext.RunId], choices.Select(c => c.Candidate.Provenance!.WorkflowRunId!.Value));
        // The preselected field is the baseline's first (SLOPE); the user picks the score.
        var (left, right) = (choices[0].Candidate, choices[1].Candidate);
        var comparison = DifferenceComparisonService.Compare(
            new DifferenceSelection(left.DisplayName, left.Table, "p1_priority_scores", left.TableName, left.Provenance),
            new DifferenceSelection(right.DisplayName, right.Table, "p1_priority_scores", right.TableName, right.Provenance));
        // Each difference is scenario minus baseline for one stand: 0.325 − 0.4 = −0.075 for A and
        // 0.3 − 0.6 = −0.3 for B.
        Assert.Equal([-0.075, -0.3], comparison.Table.Rows.Cast<DataRow>().Select(r => Math.Round(Convert.ToDouble(r[DifferenceComparisonService.DifferenceColumn]), 6)));
    }

    [Fact]
    public async Task ScenarioBuilder_RecordsItsRunUnderTheBaselineRun()
    {
        var task = await SeedTaskAsync("CDP", CdpModel("stands.cdpx"), CdpSettings);
        var (_, baselineRunId) = await RunFromPaneAsync(task.TaskId);

        var builder = await WizardLauncher.LoadPipelineForTaskAsync(task.TaskId, new ScenarioEscalation(task.TaskId, "Steeper",
            TaskSettingsOverride: new ScenarioTaskSettingsOverride(null, null, CdpModel("steeper.cdpx", 100), CdpSettings)));
        var run = await builder.RunAsync();

        Assert.True(run.Success, run.ErrorMessage);
        await using var db = MasterDatabase.Open();
        // Exactly one scenario-kind run exists for the analysis, and its parent is the baseline
        // run from the pane.
        Assert.Equal(baselineRunId, (await db.WorkflowRuns.SingleAsync(r => r.RunKind == "scenario" && r.AnalysisId == task.AnalysisId)).ParentRunId);
    }

    [Fact]
    public async Task RestoreFromRunDetails_ThenRun_UsesTheRestoredModel()
    {
        var task = await SeedTaskAsync("CDP", CdpModel("stands.cdpx"), CdpSettings);
        var (first, firstRunId) = await RunFromPaneAsync(task.TaskId);
        // The model is changed in the builder over the analysis pipeline; the next run scores with it.
        var builder = await WizardLauncher.LoadPipelineForTaskAsync(task.TaskId);
        // Selecting the step creates the task inspector that is cast on the next line.
        builder.SelectedStep = builder.Payload.Steps.Single();
        ((TaskPipelineStepInspectorViewModel)builder.SelectedStepInspector!).ModelPath = CdpModel("steeper.cdpx", 100);
        await builder.SaveAsync();
        var changed = await ScoresAsync((await RunFromPaneAsync(task.TaskId)).Result);
        // These are the steeper model's scores, the same values as in the sandbox test.
        Assert.Equal([0.325, 0.3], changed);

        // The provenance is looked up through the first run's node, so the restore brings back the
        // model used by that run.
        await new ProvenanceRestoreService().RestoreTaskAsync(
            (await ResultActionService.LoadProvenanceAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Run, firstRunId)))!);

        var restored = await ScoresAsync((await RunFromPaneAsync(task.TaskId)).Result);
        // After the restore the scores must equal the first run's scores exactly, after rounding.
        Assert.Equal(await ScoresAsync(first), restored);
    }
}

/// <summary>A CDP result's explanation, as the CDP viewer asks for it, through the llama-server stand-in.</summary>
[Collection(LocalAiHost.Name)]
public sealed class CdpExplanationTests
{
    [Fact]
    public async Task CdpExplanation_ThroughTheLocalRuntime_IsVerified()
    {
        using var models = new EngineTestData();
        var mappings = new Dictionary<string, string> { ["SLOPE"] = "Slope", ["COVER"] = "Cover" };
        // Runs the adapter directly on EngineTestData.Stands, with no database or map involved.
        var output = (await new CdpEngineAdapter().RunAsync(models.Cdp, EngineTestData.Stands(), mappings, "OBJECTID", "NAME", "p1_")).Output;
        // The viewer is built from a Result that is never stored, with metadata naming the score,
        // key, display field and mappings.
        var viewer = new CdpHotlinkViewModel(new Result { ResultId = Guid.NewGuid(), LayerName = "Priority" }, "Priority", output, new ResultMetadataDto
        {
            EngineKind = "CDP", ModelPath = models.Cdp, PrimaryScoreField = "p1_priority_scores", PrimaryKey = "OBJECTID", DisplayField = "NAME", FieldMappings = mappings,
        });
        // CdpHotlinkWindow.BuildPriorityPackAsync and OnPriorityBriefingClick.
        var session = await viewer.EnsureSessionAsync();
        // Sensitivity is taken for the first row and passed into the pack together with a
        // model_file entry.
        var pack = InsightCdpPack.Build(viewer.ResultTable, "p1_priority_scores", "OBJECTID", "NAME", await session.GetSensitivityAsync(1),
            null, new Dictionary<string, object?> { ["model_file"] = "stands.cdpx" }, 5, 3);
        try
        {
            // The runtime is acquired with this test as its owner, which must match the Release
            // call in the finally block.
            var narration = InsightNarrator.NarrateCdp(pack, InsightRuntimeOwner.Acquire(this, UiPreferences.Instance.ToInsightRuntimeSettings()));

            // When narration is refused, the assertion message lists each rejection's detail, or
            // nothing if there are no rejections.
            Assert.True(narration.Status == "narrated", string.Join("; ", narration.Rejections?.Select(r => r.Detail) ?? []));
        }
        finally
        {
            // The session is disposed before the runtime is released, and both happen even when
            // the assertion fails.
            await viewer.DisposeSessionAsync();
            InsightRuntimeOwner.Release(this);
        }
    }
}
