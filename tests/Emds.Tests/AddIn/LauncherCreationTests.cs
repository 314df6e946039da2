/*
 * Drives the launcher's creation path end to end on in-memory geodatabases and the master
 * database. The steps are: a workspace project with its data.gdb, a study area whose overlay is
 * built from a target layer on the active map, an analysis, and one task per engine, each
 * persisted with a single-step workflow definition and a revision. The phases must run in order,
 * because each one reads the ids, metadata or overlay that the one before it left. A second test
 * checks that names unusable as folder names are refused before anything is written. A third
 * routes portfolio parameters, as the pane's inline edits write them, through
 * EngineRoutingTaskRunner to a recording engine.
 */
using System.Text.Json;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels.Wizards;
using Emds.Core.Domain;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Emds.Engines;
using Emds.Engines.Adapters;
using Emds.Engines.Contracts;
using Emds.Engines.Models.Portfolio;
using Emds.Tests.Engines;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>A workspace, its study area, an analysis and a task of each engine, as the launcher creates them.</summary>
[Collection(ArcGisHost.Name)]
public sealed class LauncherCreationTests : IDisposable
{
    /// <summary>
    /// A new folder for each test; it receives the workspace folder and the source geodatabase
    /// path.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-create-").FullName;
    /// <summary>
    /// Model files for the engines, disposed with the test.
    /// </summary>
    private readonly EngineTestData _models = new();

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Clears in-memory geodatabases so the next test does not see this test's feature classes.
        Geodatabase.ClearInMemory();
        _models.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Workspace_study_area_analysis_and_a_task_of_each_engine()
    {
        // Create workspace: project, data.gdb and row in the master database.
        var workspace = await WizardLauncher.CreateWorkspaceAsync(" Forest ", _folder);
        // The name " Forest " is trimmed, so the folder and project are named Forest.
        var workspaceFolder = Path.Combine(_folder, "Forest");
        var gdb = Path.Combine(workspaceFolder, "data.gdb");
        Assert.Equal((Path.Combine(workspaceFolder, "Forest.aprx"), gdb), (Project.Current.URI, Project.Current.DefaultGeodatabasePath));
        Assert.True(Directory.Exists(gdb));
        // A second workspace with the same name fails with IOException because its folder already
        // exists.
        await Assert.ThrowsAsync<IOException>(() => WizardLauncher.CreateWorkspaceAsync("Forest", _folder));

        // Create study area: the stands layer of the active map as target, the overlay built and added to the map.
        var stands = Geodatabase.CreateInMemoryFeatureClass(Path.Combine(_folder, "source.gdb"), "stands", GeometryType.Point,
            SpatialReferences.WebMercator, new Field("NAME", FieldType.String), new Field("SLOPE", FieldType.Double), new Field("COVER", FieldType.String));
        // Two stands whose point coordinates equal their slope, so both overlay rows are easy to
        // tell apart.
        foreach (var (name, slope, cover) in new[] { ("A", 10.0, "Dense"), ("B", 40.0, "Sparse") })
        {
            using var buffer = stands.CreateRowBuffer();
            (buffer["NAME"], buffer["SLOPE"], buffer["COVER"]) = (name, slope, cover);
            buffer["Shape"] = MapPointBuilderEx.CreateMapPoint(slope, slope, SpatialReferences.WebMercator);
            stands.CreateRow(buffer).Dispose();
        }
        var map = MapFactory.Instance.CreateMap("Map");
        LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(stands) { Name = "Stands" }, map);
        MapView.Active = new MapView(map);

        // Declared outside the block so the analysis and task phases can use the created study.
        Study study;
        using (var ctx = WizardLauncher.NewContext())
        {
            var vm = new CreateStudyAreaViewModel(new StudyCreationService(new StudyRepository(ctx), new WorkspaceRepository(ctx)))
                { WorkspaceId = workspace.WorkspaceId, WorkspaceFolder = workspaceFolder, WorkspaceFgdbPath = gdb, Name = "Watersheds" };
            // Lists the active map's layers as rows the user could pick a role for; only Stands is
            // made the target.
            foreach (var row in await ActiveMapStudyLayerLister.ListAsync())
                vm.Layers.Add(row);
            vm.Layers.Single(l => l.LayerName == "Stands").Role = LayerRole.IncludeAsTarget;
            study = await vm.CreateAsync();
            // Builds the overlay in the workspace geodatabase; the report names the overlay
            // feature class and lists any errors.
            var report = await new ArcGisStudyAreaOverlayBuilder().BuildAsync(study, vm.BuildRequest(), gdb);
            Assert.Empty(report.Errors);
            // Adds the overlay with the study's placement and stamps, so it can be found as a
            // layer on the map below.
            await new ArcGisProjectFileCreator().AddLayerToActiveMapAsync(gdb, report.OverlayFeatureClass, vm.EffectiveOutputLayerName,
                ArcGisLayerOrganization.CreateStudyAreaPlacement(study.Name, study.StudyId), layerStamps: ArcGisLayerOrganization.StudyLayerStamps(study.StudyId, "assessment"));
            // The outcome is written to the study's metadata, which the analysis phase reads back.
            await WizardLauncher.RecordStudyOverlayOutcomeAsync(study.StudyId, "succeeded", report.OverlayFeatureClass, null);
            // Counting the overlay's rows checks that both stands reached it.
            var overlay = Assert.Single(map.GetLayersAsFlattenedList().OfType<FeatureLayer>(), l => l.Name == vm.EffectiveOutputLayerName);
            using var cursor = overlay.GetFeatureClass().Search();
            var rows = 0;
            while (cursor.MoveNext()) rows++;
            Assert.Equal(2, rows);
        }

        // Create analysis.
        Guid analysisId;
        using (var ctx = WizardLauncher.NewContext())
        {
            // Reloaded in a new context so the recorded overlay outcome is read from the database.
            study = (await new StudyRepository(ctx).GetAsync(study.StudyId))!;
            Assert.Equal("succeeded", StudyOverlayReadiness.ReadOutcome(study.Metadata));
            // The padded name checks that analysis creation accepts surrounding spaces.
            var vm = new CreateAnalysisViewModel(new AnalysisCreationService(new AnalysisRepository(ctx), new StudyRepository(ctx)), study) { Name = " Soil " };
            analysisId = (await vm.CreateAsync()).AnalysisId;
        }

        // Create tasks: the CDP and ZALLEVEX wizards' view models, the other engines straight from the picker's choice.
        var overlayName = StudyOverlayName.Resolve(study);
        using (var ctx = WizardLauncher.NewContext())
        {
            var cdp = new CreateNewCdpViewModel(WizardLauncher.SharedCdpEngine, new TaskCreationService(new TaskRepository(ctx), new AnalysisRepository(ctx)))
                { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysisId, ModelPath = _models.Cdp, InputTableName = overlayName, InputGeodatabasePath = gdb };
            // Model fields must load before input columns so AutoMapByName can pair them; SLOPE
            // and COVER match, and NAME stays unmapped, giving 2.
            await cdp.LoadModelFieldsAsync();
            Assert.True(await cdp.LoadInputTableColumnsAsync() > 0);
            Assert.Equal(2, cdp.AutoMapByName());
            var cdpTask = await cdp.CreateTaskAsync();
            // PersistCreatedTaskAsync stores the workflow payload built from the task, which the
            // later checks read.
            await WizardLauncher.PersistCreatedTaskAsync(ctx, cdpTask, cdp.BuildWorkflowPayload(cdpTask));

            var zallevex = new CreateNewZallevexViewModel(new TaskCreationService(new TaskRepository(ctx), new AnalysisRepository(ctx)))
                { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysisId, ModelPath = _models.Zallevex, InputTableName = overlayName };
            zallevex.Mappings.Add(new FieldMappingRow { ModelField = "Slope", DataSourceField = "SLOPE" });
            // FinishAsync with null creates the task but starts no run.
            var (zallevexTask, run) = await zallevex.FinishAsync(null);
            Assert.Null(run);
            await WizardLauncher.PersistCreatedTaskAsync(ctx, zallevexTask, zallevex.BuildWorkflowPayload(zallevexTask));

            // PORTFOLIO and PYTHONSCRIPT get no model file, so the snapshot check below covers
            // both cases.
            foreach (var (engine, model) in new[] { ("NETWEAVER", _models.NetWeaver), ("PORTFOLIO", null), ("SMILE", _models.Smile), ("PYTHONSCRIPT", null) })
            {
                var task = await new TaskCreationService(new TaskRepository(ctx), new AnalysisRepository(ctx)).CreateAsync(new TaskCreationRequest(
                    workspace.WorkspaceId, study.StudyId, analysisId, string.Empty, engine + " task", engine, model));
                // SingleStepPayload wraps the task in one step carrying its engine type and task
                // id.
                await WizardLauncher.PersistCreatedTaskAsync(ctx, task, WizardLauncher.SingleStepPayload(task));
            }
        }

        using (var ctx = WizardLauncher.NewContext())
        {
            var tasks = await ctx.Tasks.AsNoTracking().Where(t => t.AnalysisId == analysisId).ToListAsync();
            // Sorted so the check does not depend on the order in which the tasks were created.
            Assert.Equal(["CDP", "NETWEAVER", "PORTFOLIO", "PYTHONSCRIPT", "SMILE", "ZALLEVEX"], tasks.Select(t => t.EngineType).Order());
            foreach (var task in tasks)
            {
                var definition = await ctx.WorkflowDefinitions.SingleAsync(d => d.WorkflowDefinitionId == task.WorkflowDefinitionId);
                var step = Assert.Single(WorkflowDefinitionJson.Deserialize(definition.Payload).Steps);
                Assert.Equal((task.EngineType, task.TaskId.ToString("D")),
                    (WizardLauncher.GetStepConfigString(step, "engine_type"), WizardLauncher.GetStepConfigString(step, "task_id")));
                Assert.True(await ctx.WorkflowDefinitionRevisions.AnyAsync(r => r.WorkflowDefinitionId == definition.WorkflowDefinitionId));
                // A model file gives a snapshot, stamped on the task row and its step.
                Assert.Equal(task.ModelPath != null, task.ModelSnapshotId != null);
                Assert.Equal(task.ModelSnapshotId?.ToString() ?? string.Empty, WizardLauncher.GetStepConfigString(step, "model_snapshot_id"));
            }
            var cdpDefinitionId = tasks.Single(t => t.EngineType == "CDP").WorkflowDefinitionId;
            var cdpStep = WorkflowDefinitionJson.Deserialize((await ctx.WorkflowDefinitions.SingleAsync(d =>
                d.WorkflowDefinitionId == cdpDefinitionId)).Payload).Steps[0];
            // Field mappings are stored as JSON keyed by the source field, taken from the two
            // pairs AutoMapByName made.
            Assert.Equal((overlayName, "{\"SLOPE\":\"Slope\",\"COVER\":\"Cover\"}"),
                (WizardLauncher.GetStepConfigString(cdpStep, "input_table_name"), WizardLauncher.GetStepConfigString(cdpStep, "field_mappings")));
        }
    }

    [Fact]
    public async Task Workspace_names_that_are_no_folder_name_are_refused()
    {
        // A blank name, a name with a path separator and ".." are each refused with
        // ArgumentException.
        foreach (var name in new[] { " ", "a/b", ".." })
            await Assert.ThrowsAsync<ArgumentException>(() => WizardLauncher.CreateWorkspaceAsync(name, _folder));
        // Nothing is created in the folder by any refused name.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_folder));
    }

    [Fact]
    public async Task Portfolio_parameters_as_the_pane_writes_them_reach_the_router()
    {
        var config = new Dictionary<string, object>();
        // The inline edits write JSON into config["portfolio_parameters"]; the padded cost field
        // arrives as "COST".
        InlineTaskSetupEdit.ForField(InlineSetupRole.PortfolioCost, " COST ").Apply(config);
        InlineTaskSetupEdit.ForBudget(5000).Apply(config);
        var engine = new RecordingPortfolio();
        // The other engines get real adapters, but only the portfolio engine is reached because
        // every step names PORTFOLIO.
        var router = new EngineRoutingTaskRunner(new CdpEngineAdapter(), new NetWeaverEngineAdapter(),
            new ZallevexEngineAdapter(_folder, new DefaultProcessRunner()), engine, new SmileEngineAdapter());
        async Task<PortfolioParameters> Route(string parameters)
        {
            // The input table is a DataTable written as XML with ItemId, COST and Benefit columns
            // and no rows.
            var step = new WorkflowDefinitionStep { StepType = "task", Config = new() { ["engine_type"] = "PORTFOLIO", ["portfolio_parameters"] = parameters,
                ["input_table_json"] = EngineTestData.ToXml(new System.Data.DataTable("items") { Columns = { "ItemId", "COST", "Benefit" } }) } };
            await router.RunTaskAsync(step, new Dictionary<string, object?>(), CancellationToken.None);
            // Returns the parameters the router parsed and passed to the recording engine.
            return engine.Parameters!;
        }

        var pane = await Route((string)config["portfolio_parameters"]);
        // With only a field and a budget written, direction defaults to Down and strategy to
        // CostBenefit.
        Assert.Equal(("COST", 5000.0, PortfolioDirection.Down, PortfolioStrategy.CostBenefit), (pane.CostField, pane.OverallBudget, pane.Direction, pane.Strategy));
        // Enum values are accepted by name, including snake_case strategy names.
        var named = await Route("""{"OverallBudget":10,"Direction":"Up","Strategy":"prioritization_cost"}""");
        Assert.Equal((PortfolioDirection.Up, PortfolioStrategy.PrioritizationCost), (named.Direction, named.Strategy));
        // Numeric values are accepted too: 1 maps to Up and 0 to Cost.
        var numeric = await Route("""{"OverallBudget":10,"Direction":1,"Strategy":0}""");
        Assert.Equal((PortfolioDirection.Up, PortfolioStrategy.Cost), (numeric.Direction, numeric.Strategy));
        // The budget stays required; an unknown strategy is refused.
        await Assert.ThrowsAsync<JsonException>(() => Route("""{"CostField":"COST"}"""));
        await Assert.ThrowsAsync<ArgumentException>(() => Route("""{"OverallBudget":10,"Strategy":"cheapest"}"""));
    }

    /// <summary>
    /// Keeps the parameters it is handed and returns an empty result, so the test sees exactly what
    /// the router parsed.
    /// </summary>
    private sealed class RecordingPortfolio : IPortfolioEngine
    {
        public PortfolioParameters? Parameters { get; private set; }

        public Task<PortfolioResult> RunAsync(IReadOnlyList<PortfolioInputRow> input, PortfolioParameters parameters, CancellationToken ct = default)
        {
            Parameters = parameters;
            // The report is all zeros apart from the budget, which fills its second and third
            // positions.
            return Task.FromResult(new PortfolioResult([], new PortfolioReport(0, parameters.OverallBudget, parameters.OverallBudget, 0, 0, 0, 0, 0, 0, 0)));
        }
    }
}
