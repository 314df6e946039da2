/*
 * Drives the add-in's result, comparison, narration and scenario services against a master
 * database that MasterDatabase places under the test's own documents folder. ResultServicesTests
 * seeds a CDP task with a baseline run and a child scenario run, each with a two-stand result
 * feature class. It then checks result lookup by node, loading for the viewer, publishing with a
 * renderer, difference comparison and restoring settings from provenance.
 * RunNarrationCitationTests checks which run-context numbers a narration may cite.
 * CdpScenarioTests runs scenario sandboxes through WizardLauncher on the Stands layer and inspects
 * the cloned task, the scenario run and its comparison with the baseline. Classes that use the
 * ArcGIS project and active map share the ArcGisHost collection, so they run one at a time.
 */
using System.Data;
using System.Text.Json;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.Core.Domain;
using Emds.Core.Insight;
using Emds.Data;
using Emds.Tests.Engines;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>
/// The master database the add-in's services open (006 AppPaths under MyDocuments): in the test
/// process MyDocuments follows XDG_DOCUMENTS_DIR of the test's own XDG_CONFIG_HOME.
/// </summary>
internal static class MasterDatabase
{
    public static async Task EnsureAsync()
    {
        // XDG_CONFIG_HOME must be set for the test process; the ! assumes it.
        var dirs = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "user-dirs.dirs");
        // The directories file is written only when absent, so every later call keeps the
        // documents folder chosen by the first; queries in these tests therefore pick rows by ids
        // they seeded themselves.
        if (!File.Exists(dirs))
            File.WriteAllText(dirs, $"XDG_DOCUMENTS_DIR=\"{Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "documents")).FullName}\"\n");
        WizardLauncher.EnsureDbDirectoryExists();
        // Creates the schema, then disposes the context at once; Open gives each caller a fresh
        // one.
        await (await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString)).DisposeAsync();
    }

    public static EmdsDbContext Open() => EmdsDbContextFactory.Create(WizardLauncher.ConnectionString);
}

/// <summary>
/// Jobs through the add-in's own services: a result's table and map layer, its hotlink
/// view model, the comparison of two runs and a restore from a run's provenance.
/// </summary>
[Collection(ArcGisHost.Name)]
public sealed class ResultServicesTests : IDisposable
{
    /// <summary>
    /// The CDP output column with prefix "p1_"; the seeded metadata names it as the primary score
    /// field, and the renderer is keyed on it.
    /// </summary>
    private const string ScoreField = "p1_priority_scores";
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-results-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Geodatabase.ClearInMemory();
        // Clearing the active map keeps the next test in the collection from seeing this map or
        // its layers.
        MapView.Active = null;
        Directory.Delete(_folder, true);
    }

    private sealed record Seeded(Analysis Analysis, EmdsTask Task, WorkflowDefinition Definition, WorkflowRun Baseline, WorkflowRun Scenario, Result BaselineResult, Result ScenarioResult);

    /// <summary>A CDP task with a baseline run and a scenario run of it, each with a stored result table of two stands.</summary>
    private async Task<Seeded> SeedAsync()
    {
        // The database comes first; the active map starts empty, so the layer EnsureOnMapAsync
        // adds is the only one.
        await MasterDatabase.EnsureAsync();
        await Project.CreateAsync(new CreateProjectSettings { Name = "forest", LocationPath = _folder });
        MapView.Active = new MapView(MapFactory.Instance.CreateMap("Map"));
        var workspace = new Workspace { Name = "Forest", ProjectFile = Path.Combine(_folder, "forest.aprx") };
        var study = new Study { WorkspaceId = workspace.WorkspaceId, Name = "Watersheds" };
        var analysis = new Analysis { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, Name = "Soil" };
        var task = new EmdsTask { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysis.AnalysisId, Name = "Priority", EngineType = "CDP" };
        // The step's model_path is "first.cdpx"; the restore test edits it and expects it to come
        // back.
        var payload = JsonSerializer.Serialize(new { name = "Flow", steps = new[] { new { id = "cdp", step_type = "task", name = "Priority", config = new { engine_type = "CDP", model_path = "first.cdpx" } } } });
        var definition = new WorkflowDefinition { WorkspaceId = workspace.WorkspaceId, Name = "Flow", Payload = payload };
        // Links the task to its definition, which the provenance summary reports and the restore
        // writes back into.
        task.WorkflowDefinitionId = definition.WorkflowDefinitionId;
        // Both runs are completed; Label repeats the run kind, so the provenance comparison shows
        // "baseline" against "scenario".
        WorkflowRun Run(string kind, Guid? parent) => new()
        {
            WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysis.AnalysisId, WorkflowDefinitionId = definition.WorkflowDefinitionId,
            RunKind = kind, ParentRunId = parent, Label = kind, Status = "completed", EndTime = DateTime.UtcNow,
        };
        var baseline = Run("baseline", null);
        // The scenario's ParentRunId is the baseline, which RunTargetAsync reports and the
        // comparison preselection uses.
        var scenario = Run("scenario", baseline.Id);
        var gdb = Path.Combine(_folder, "data.gdb");
        // Writes a feature class of rows named S0, S1 and so on with the given scores, and returns
        // an unsaved Result whose metadata ties it to the run by WorkflowRunId.
        Result Stored(WorkflowRun run, string table, params double[] scores)
        {
            var fc = Geodatabase.CreateInMemoryFeatureClass(gdb, table, GeometryType.Point, SpatialReferences.WebMercator,
                new Field("NAME", FieldType.String), new Field(ScoreField, FieldType.Double));
            for (var i = 0; i < scores.Length; i++)
            {
                using var buffer = fc.CreateRowBuffer();
                (buffer["NAME"], buffer[ScoreField]) = ($"S{i}", scores[i]);
                buffer["Shape"] = MapPointBuilderEx.CreateMapPoint(i, i, SpatialReferences.WebMercator);
                fc.CreateRow(buffer).Dispose();
            }
            return new Result
            {
                TaskId = task.TaskId, AnalysisId = analysis.AnalysisId, StudyId = study.StudyId, WorkspaceId = workspace.WorkspaceId,
                LayerName = table, TableName = table, CreatedAt = run.StartTime,
                Metadata = JsonSerializer.Serialize(new ResultMetadataDto { EngineKind = "CDP", PrimaryScoreField = ScoreField, WorkflowRunId = run.Id }),
            };
        }
        // Baseline 0.4 and 0.6 against scenario 0.5 and 0.6, so the per-row differences expected
        // later are 0.1 and 0.0.
        var baselineResult = Stored(baseline, "priority_baseline", 0.4, 0.6);
        var scenarioResult = Stored(scenario, "priority_scenario", 0.5, 0.6);
        await using var db = MasterDatabase.Open();
        db.AddRange(workspace, study, analysis, definition, task, baseline, scenario, baselineResult, scenarioResult);
        // Only the baseline has a step run; its ParametersJson records the model path that the
        // restore brings back.
        var step = new WorkflowStepRun { RunId = baseline.Id, TaskId = task.TaskId, WorkflowStepId = "cdp", Name = "Priority", EngineType = "CDP", Status = "completed", ParametersJson = """{"model_path":"first.cdpx"}""" };
        // The baseline result's lineage names both run and step run; the scenario's names only its
        // run.
        db.AddRange(step,
            new ResultLineage { ResultId = baselineResult.ResultId, RunId = baseline.Id, StepRunId = step.Id },
            new ResultLineage { ResultId = scenarioResult.ResultId, RunId = scenario.Id });
        await db.SaveChangesAsync();
        return new Seeded(analysis, task, definition, baseline, scenario, baselineResult, scenarioResult);
    }

    [Fact]
    public async Task RunResult_LoadsForItsViewer_AndIsPublishedWithItsRenderer()
    {
        var seeded = await SeedAsync();
        var key = new MainPaneNodeKey(WorkspaceTreeNodeKind.Run, seeded.Baseline.Id);

        // A run node resolves to exactly the result recorded for that run.
        var result = Assert.Single(await ResultActionService.ResultsForNodeAsync(key));
        // The result is non-null here; the table comes back in stored row order, and the layer key
        // points at the same result.
        var (table, metadata, layerKey) = (await ResultActionService.LoadResultTableAsync(result.ResultId))!.Value;
        Assert.Equal([0.4, 0.6], table.Rows.Cast<DataRow>().Select(r => (double)r[ScoreField]));
        Assert.Equal(("CDP", seeded.BaselineResult.ResultId), (metadata!.EngineKind, layerKey.ResultId));
        // CDP metadata selects the CDP hotlink view model, which holds the full result table.
        var viewer = Assert.IsType<CdpHotlinkViewModel>(await ResultActionService.LoadHotlinkViewModelAsync(result.ResultId));
        Assert.Equal(2, viewer.ResultTable.Rows.Count);

        await ResultActionService.EnsureOnMapAsync(result.ResultId);
        var layer = Assert.Single(MapView.Active!.Map.GetLayersAsFlattenedList().OfType<FeatureLayer>());
        Assert.Equal("priority_baseline", layer.Name);
        // A CDP result is drawn with class breaks on its primary score field, five breaks for the
        // Cdp scheme.
        var renderer = Assert.IsType<CIMClassBreaksRenderer>(layer.GetRenderer());
        Assert.Equal((ScoreField, 5), (renderer.Field, renderer.Breaks.Length));
    }

    [Fact]
    public async Task ScenarioRun_IsComparedWithItsParentRun()
    {
        var seeded = await SeedAsync();

        // The target is (task, run, parent run); for the scenario the parent is the baseline.
        var target = await ResultActionService.RunTargetAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Run, seeded.Scenario.Id));
        Assert.Equal((seeded.Task.TaskId, seeded.Scenario.Id, (Guid?)seeded.Baseline.Id), target);
        var candidates = await AnalysisDifferenceDataLoader.LoadCandidatesAsync(seeded.Analysis.AnalysisId);
        // Preselection puts the parent run on the left and the scenario on the right, so the
        // baseline table comes first.
        var choices = DifferenceComparisonPreselectionPlanner.Select(candidates, new DifferenceComparisonPreselection(target!.Value.ParentRunId, target.Value.RunId, true));
        Assert.Equal(["priority_baseline", "priority_scenario"], choices.Select(c => c.Candidate.TableName));

        var comparison = DifferenceComparisonService.Compare(
            new DifferenceSelection(choices[0].Candidate.DisplayName, choices[0].Candidate.Table, choices[0].FieldName, choices[0].Candidate.TableName, choices[0].Candidate.Provenance),
            new DifferenceSelection(choices[1].Candidate.DisplayName, choices[1].Candidate.Table, choices[1].FieldName, choices[1].Candidate.TableName, choices[1].Candidate.Provenance));
        // Each difference is right minus left per row: 0.5 − 0.4 = 0.1 and 0.6 − 0.6 = 0.0.
        Assert.Equal([0.1, 0.0], comparison.Table.Rows.Cast<DataRow>().Select(r => Math.Round(Convert.ToDouble(r[DifferenceComparisonService.DifferenceColumn]), 6)));
        Assert.Contains(comparison.ProvenanceComparison!.Differences, d => d.IsDifferent && d.Left == "baseline" && d.Right == "scenario");
    }

    [Fact]
    public async Task RunDetails_RestoreTheRecordedStepSettings()
    {
        var seeded = await SeedAsync();
        // Changes the definition after the run, so the restore has something to undo.
        await using (var db = MasterDatabase.Open())
        {
            var definition = await db.WorkflowDefinitions.SingleAsync(d => d.WorkflowDefinitionId == seeded.Definition.WorkflowDefinitionId);
            definition.Payload = definition.Payload.Replace("first.cdpx", "edited.cdpx");
            await db.SaveChangesAsync();
        }

        var summary = await ResultActionService.LoadProvenanceAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Run, seeded.Baseline.Id));
        Assert.Equal((seeded.Task.TaskId, seeded.Definition.WorkflowDefinitionId), (summary!.TaskId, summary.WorkflowDefinitionId));
        // Restoring writes the baseline step run's recorded parameters back into the definition.
        await new ProvenanceRestoreService().RestoreTaskAsync(summary);

        await using (var db = MasterDatabase.Open())
        {
            var payload = WorkflowDefinitionJson.Deserialize((await db.WorkflowDefinitions.SingleAsync(d => d.WorkflowDefinitionId == seeded.Definition.WorkflowDefinitionId)).Payload);
            Assert.Equal("first.cdpx", payload.Steps.Single().Config["model_path"]?.ToString());
            // The seed stored no revisions, so the restore records exactly one.
            Assert.Single(await db.WorkflowDefinitionRevisions.Where(r => r.WorkflowDefinitionId == seeded.Definition.WorkflowDefinitionId).ToListAsync());
        }
    }

    [Fact]
    public async Task NodesWithoutARecordedRun_HaveNoRunTarget_AndStandForNoResult()
    {
        var seeded = await SeedAsync();
        // An unknown run id gives no target rather than throwing.
        Assert.Null(await ResultActionService.RunTargetAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Run, Guid.NewGuid())));
        // An analysis node carries no run, so it has no provenance.
        Assert.Null(await ResultActionService.LoadProvenanceAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Analysis, seeded.Analysis.AnalysisId)));
        Assert.Empty(await ResultActionService.ResultsForNodeAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Study, Guid.NewGuid())));
        // A task stands for all its results, newest first.
        Assert.Equal(2, (await ResultActionService.ResultsForNodeAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Task, seeded.Task.TaskId))).Count);
    }

    [Theory]
    [InlineData("CDP", ResultBinScheme.Cdp)]
    [InlineData(" netweaver ", ResultBinScheme.NetWeaver)]
    [InlineData("Portfolio", ResultBinScheme.Portfolio)]
    [InlineData("ZALLEVEX", null)]
    [InlineData(null, null)]
    public void EachEngineGetsItsRenderer(string? engine, ResultBinScheme? scheme) =>
        Assert.Equal(scheme, ResultActionService.BinSchemeFor(engine));
}

/// <summary>What the run narration may cite agrees with what the verifier accepts: the run context the add-in packs.</summary>
public sealed class RunNarrationCitationTests
{
    /// <summary>
    /// Returns the given narration with control "stop" whatever pack it receives, and keeps the
    /// system rules so the test can read which names the prompt allowed.
    /// </summary>
    private sealed class CitingRuntime(string narration) : IInsightRuntime
    {
        public string Rules { get; private set; } = "";
        public bool Available() => true;
        public (string ModelText, string ControlJson) GenerateNarration(string packCanonical, string profileNotes, string systemRules)
        {
            Rules = systemRules;
            return (narration, "stop");
        }
        public Dictionary<string, object?> ProvenanceStamp(string packHash) => new() { ["pack"] = packHash };
    }

    [Fact]
    public void RunNarration_CitingThePackedRunContext_IsAccepted()
    {
        // One numeric column with two rows gives the pack a row_count of 2; rows_processed 7 comes
        // from the run context, and the canned narration cites both.
        var table = new DataTable();
        table.Columns.Add("nw_Habitat", typeof(double));
        table.Rows.Add(0.5);
        table.Rows.Add(-0.25);
        var pack = InsightEvidencePack.BuildRunPack(table, new Dictionary<string, object?> { ["workflow_name"] = "Evaluate", ["rows_processed"] = 7 });
        var runtime = new CitingRuntime("""{"summary":"Seven rows.","key_numbers":[{"name":"rows_processed","value":7},{"name":"row_count","value":2}],"caveats":[]}""");

        var result = InsightNarrator.NarrateRun(pack, runtime: runtime);

        // "narrated" means the verifier accepted both citations.
        Assert.Equal("narrated", result.Status);
        Assert.Contains("rows_processed", runtime.Rules);
        Assert.DoesNotContain("topics[3].mean", runtime.Rules);
    }

    [Theory]
    [InlineData("workflow_name")]
    [InlineData("duration_ms")]
    public void OnlyNumbersThePackHolds_AreCitable(string cited)
    {
        // An empty table, so only the run-context entries can be cited.
        var pack = InsightEvidencePack.BuildRunPack(new DataTable(), new Dictionary<string, object?> { ["workflow_name"] = "Evaluate", ["rows_processed"] = 7 });
        using var doc = JsonDocument.Parse(InsightCanonicalJson.Serialize(pack));
        // Both cases cite the value 7: workflow_name holds text and duration_ms is absent from the
        // pack, so the citations check rejects either.
        var verdict = InsightVerifier.VerifyNarration($$"""{"summary":"","key_numbers":[{"name":"{{cited}}","value":7}],"caveats":[]}""", doc.RootElement, "stop");
        Assert.Contains(verdict.Rejections, r => r.Check == "citations");
    }
}

/// <summary>A scenario of a CDP task: cloned beside its source, run through the engine with another model, and compared with its baseline run.</summary>
[Collection(ArcGisHost.Name)]
public sealed class CdpScenarioTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-scenario-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Geodatabase.ClearInMemory();
        MapView.Active = null;
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each call writes a separate model file under the test folder and returns its path.
    /// </summary>
    private string Model(string name, int slopeMax) => EngineTestData.WriteCdpModel(Path.Combine(_folder, name), slopeMax);

    /// <summary>The study's Stands layer (two stands) in the active map, and a workspace, study and analysis for it.</summary>
    private async Task<(Workspace Workspace, Study Study, Analysis Analysis)> SeedStandsAsync()
    {
        await MasterDatabase.EnsureAsync();
        await Stands.PutOnActiveMapAsync(_folder);

        var workspace = new Workspace { Name = "Forest", ProjectFile = Path.Combine(_folder, "forest.aprx") };
        var study = new Study { WorkspaceId = workspace.WorkspaceId, Name = "Watersheds" };
        var analysis = new Analysis { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, Name = "Soil" };
        return (workspace, study, analysis);
    }

    /// <summary>The analysis's CDP task over the Stands layer with the stands' model.</summary>
    private EmdsTask PriorityTask(Analysis analysis) => new()
    {
        WorkspaceId = analysis.WorkspaceId, StudyId = analysis.StudyId, AnalysisId = analysis.AnalysisId, Name = "Priority", EngineType = "CDP",
        ModelPath = Model("stands.cdpx", 50), InputTables = """["Stands"]""",
        Metadata = """{"workflow_step_config":{"field_mappings":{"SLOPE":"Slope","COVER":"Cover"},"primary_key":"OBJECTID","output_column_prefix":"p1_"}}""",
    };

    [Fact]
    public async Task Scenario_IsClonedRunAndComparedWithItsBaseline()
    {
        var (workspace, study, analysis) = await SeedStandsAsync();
        var task = PriorityTask(analysis);
        // The analysis's completed baseline run, which the scenario run must name as its parent.
        var baseline = new WorkflowRun { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysis.AnalysisId, RunKind = "baseline", Status = "completed", EndTime = DateTime.UtcNow };
        await using (var db = MasterDatabase.Open())
        {
            db.AddRange(workspace, study, analysis, task, baseline,
                new WorkflowStepRun { RunId = baseline.Id, TaskId = task.TaskId, Name = "Priority", EngineType = "CDP", Status = "completed", ParametersJson = $$"""{"model_path":{{JsonSerializer.Serialize(task.ModelPath)}}}""" });
            await db.SaveChangesAsync();
        }

        // Clones the task as "Steeper" and overrides only its model path with a second model.
        var run = await WizardLauncher.RunTaskScenarioSandboxAsync(new ScenarioSandboxExecutionRequest(task.TaskId, "Steeper", ScenarioTaskCloneMode.SelectedTaskAndDescendants, null,
            TaskSettingsOverride: new ScenarioTaskSettingsOverride(null, null, Model("steeper.cdpx", 100), new Dictionary<string, object?>())));

        Assert.True(run!.ExecutionResult.Success, run.ExecutionResult.ErrorMessage);
        await using (var db = MasterDatabase.Open())
        {
            var scenario = await db.WorkflowRuns.SingleAsync(r => r.Id == run.RunContext.RunId);
            Assert.Equal(("scenario", "completed", (Guid?)baseline.Id), (scenario.RunKind, scenario.Status, scenario.ParentRunId));
            // The clone is the only other task in the analysis.
            var clone = await db.Tasks.SingleAsync(t => t.AnalysisId == analysis.AnalysisId && t.TaskId != task.TaskId);
            Assert.Equal("Steeper", clone.Name);
        }
        var target = await ResultActionService.RunTargetAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Run, run.RunContext.RunId));
        Assert.Equal(baseline.Id, target!.Value.ParentRunId);
        // Compares the baseline's provenance with the scenario's: run kind and parameters differ,
        // and the right side names the new model.
        var comparison = ProvenanceComparisonService.Compare(
            (await ResultActionService.LoadProvenanceAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Run, baseline.Id)))!,
            (await ResultActionService.LoadProvenanceAsync(new MainPaneNodeKey(WorkspaceTreeNodeKind.Run, run.RunContext.RunId)))!);
        Assert.Contains(comparison.Differences, d => d.IsDifferent && d.Label == "Run kind");
        Assert.Contains(comparison.Differences, d => d.IsDifferent && d.Label == "Parameters" && d.Right!.Contains("steeper.cdpx"));
    }

    [Fact]
    public async Task Scenario_WithAnEditedCdpWeight_ScoresTheEditedModel()
    {
        var (workspace, study, analysis) = await SeedStandsAsync();
        var task = PriorityTask(analysis);
        await using (var db = MasterDatabase.Open())
        {
            db.AddRange(workspace, study, analysis, task);
            await db.SaveChangesAsync();
        }

        // Slope's weight in Priority goes from 0.75 to 0.25: stand A (slope 10, dense) 0.4 -> 0.8, B (40, sparse) 0.6 -> 0.2.
        var run = await WizardLauncher.RunTaskScenarioSandboxAsync(new ScenarioSandboxExecutionRequest(task.TaskId, "Gentler", ScenarioTaskCloneMode.SelectedTaskAndDescendants, null,
            new ScenarioModelEdits("cdp", [new CdpWeightOverride(2, "Slope", 0.75, 0.25)], [])));

        Assert.True(run!.ExecutionResult.Success, run.ExecutionResult.ErrorMessage);
        // The scenario's output is read from the last_task_result variable.
        var output = WorkflowTaskOutcome.ExtractOutputTable(run.ExecutionResult.Variables["last_task_result"])!;
        Assert.Equal([0.8, 0.2], output.Rows.Cast<DataRow>().Select(row => Math.Round(Convert.ToDouble(row["p1_priority_scores"]), 6)));
    }

    [Fact]
    public async Task PipelineScenario_RunsTheCopiedDefinitionUnderItsCurrentRevision()
    {
        var (workspace, study, analysis) = await SeedStandsAsync();
        // Same single CDP step as in PipelineRunTests, stored as the definition of a WORKFLOW
        // task.
        var payload = JsonSerializer.Serialize(new
        {
            name = "Flow",
            steps = new[] { new { id = "cdp", step_type = "task", name = "Priority", config = new Dictionary<string, object>
            {
                ["engine_type"] = "CDP", ["model_path"] = Model("stands.cdpx", 50), ["input_table_name"] = "Stands", ["store_result_as"] = "cdp",
                ["field_mappings"] = new { SLOPE = "Slope", COVER = "Cover" }, ["primary_key"] = "OBJECTID", ["output_column_prefix"] = "p1_",
            } } },
        });
        var definition = new WorkflowDefinition { WorkspaceId = workspace.WorkspaceId, Name = "Flow", Payload = payload };
        var pipeline = new EmdsTask { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysis.AnalysisId, Name = "Pipeline", EngineType = "WORKFLOW", WorkflowDefinitionId = definition.WorkflowDefinitionId };
        await using (var db = MasterDatabase.Open())
        {
            db.AddRange(workspace, study, analysis, definition, pipeline);
            await db.SaveChangesAsync();
        }

        // No overrides: the scenario clones the pipeline task and runs its definition.
        var run = await WizardLauncher.RunTaskScenarioSandboxAsync(new ScenarioSandboxExecutionRequest(pipeline.TaskId, "Copy", ScenarioTaskCloneMode.SelectedTaskAndDescendants, null));

        Assert.True(run!.ExecutionResult.Success, run.ExecutionResult.ErrorMessage);
        await using (var db = MasterDatabase.Open())
        {
            var scenario = await db.WorkflowRuns.SingleAsync(r => r.Id == run.RunContext.RunId);
            // The scenario run's revision belongs to the source definition id.
            var revision = await db.WorkflowDefinitionRevisions.SingleAsync(r => r.Id == scenario.WorkflowDefinitionRevisionId);
            Assert.Equal(definition.WorkflowDefinitionId, revision.WorkflowDefinitionId);
        }
    }
}
