/*
 * Runs one CDP task step end to end, the way the add-in runs a pipeline. Stands writes a CDP model
 * and a two-stand point feature class, then creates a project whose active map shows it as the
 * layer "Stands". The test seeds workspace, study, analysis, task and definition rows in a SQLite
 * file, records a revision and starts a run. It then executes the payload through
 * WorkflowDefinitionExecutor with a CompositeTaskRunner that routes the step to the CDP adapter
 * and saves the result through ResultRowPersistence. Finally it checks the run and step rows, the
 * Result row and the output scores. Dispose releases SQLite pools and clears in-memory
 * geodatabases before deleting the temporary folder.
 */
using System.Data;
using System.Text.Json;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Engines;
using Emds.Engines.Adapters;
using Emds.Tests.Engines;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>Tests that use the ArcGIS stand-in's one project and active map run one at a time.</summary>
[CollectionDefinition(Name)]
public sealed class ArcGisHost { public const string Name = "ArcGIS host"; }

/// <summary>Two stands (slope 10 dense costing 300, 40 sparse costing 100) as the layer "Stands" of a new project's
/// active map, and a CDP model that weighs slope three times cover.</summary>
internal static class Stands
{
    /// <summary>
    /// The returned path is used as the task's model_path.
    /// </summary>
    public static string WriteCdpModel(string folder) => EngineTestData.WriteCdpModel(Path.Combine(folder, "stands.cdpx"));

    /// <summary>Returns the geodatabase (folder/data.gdb) that holds the stands.</summary>
    public static async Task<string> PutOnActiveMapAsync(string folder)
    {
        // The stands are created under this path; ResultRowPersistence later writes the result
        // feature class under the same path, which PipelineResultPersistenceOptions passes on.
        var gdb = Path.Combine(folder, "data.gdb");
        var stands = Geodatabase.CreateInMemoryFeatureClass(gdb, "stands", GeometryType.Point, SpatialReferences.WebMercator,
            new Field("SLOPE", FieldType.Double), new Field("COVER", FieldType.String), new Field("COST", FieldType.Double));
        // Each tuple is one stand, and its point's x and y both equal its slope, so the stands
        // fall at (10,10) and (40,40).
        foreach (var (slope, cover, cost) in new[] { (10.0, "Dense", 300.0), (40.0, "Sparse", 100.0) })
        {
            // Each row gets its own buffer, disposed at the end of the iteration; the created row
            // is disposed at once because only the stored values matter.
            using var buffer = stands.CreateRowBuffer();
            (buffer["SLOPE"], buffer["COVER"], buffer["COST"]) = (slope, cover, cost);
            buffer["Shape"] = MapPointBuilderEx.CreateMapPoint(slope, slope, SpatialReferences.WebMercator);
            stands.CreateRow(buffer).Dispose();
        }
        // The layer is named "Stands" and its map becomes MapView.Active, so a step whose
        // input_table_name is "Stands" finds it on the active map.
        await Project.CreateAsync(new CreateProjectSettings { Name = "forest", LocationPath = folder });
        var map = MapFactory.Instance.CreateMap("Map");
        LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(stands) { Name = "Stands" }, map);
        MapView.Active = new MapView(map);
        return gdb;
    }
}

/// <summary>A pipeline run as the add-in runs one: the executor, the composite runner, an engine of 008,
/// the run recorder and the result persisted into the (stand-in) project geodatabase.</summary>
[Collection(ArcGisHost.Name)]
public sealed class PipelineRunTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// runs after each test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-run-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep emds.sqlite open, and on Windows an open file blocks the
        // recursive delete below.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Geodatabase.ClearInMemory();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task CdpTaskOnAMapLayer_RunsAndIsRecordedWithItsResult()
    {
        var model = Stands.WriteCdpModel(_folder);
        var gdb = await Stands.PutOnActiveMapAsync(_folder);

        var connection = $"Data Source={Path.Combine(_folder, "emds.sqlite")}";
        // This creates the schema once and disposes the context at once; each later block opens a
        // fresh context through Db.
        await (await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(connection)).DisposeAsync();
        // A factory rather than one context, so CompositeTaskRunner can open its own contexts
        // while the test keeps separate ones.
        EmdsDbContext Db() => EmdsDbContextFactory.Create(connection);
        // Guid keys exist from construction: study, analysis and task read the parents' ids before
        // anything is saved.
        var workspace = new Workspace { Name = "Forest", ProjectFile = Path.Combine(_folder, "forest.aprx") };
        var study = new Study { WorkspaceId = workspace.WorkspaceId, Name = "Watersheds" };
        var analysis = new Analysis { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, Name = "Soil" };
        var pipeline = new EmdsTask { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysis.AnalysisId, Name = "Pipeline", EngineType = "PIPELINE" };
        var definition = new WorkflowDefinition { WorkspaceId = workspace.WorkspaceId, Name = "Flow" };
        await using (var db = Db()) { db.AddRange(workspace, study, analysis, pipeline, definition); await db.SaveChangesAsync(); }

        // One task step: field_mappings links the layer's SLOPE and COVER fields to the model's
        // Slope and Cover, store_result_as names the variable read back below, and the "p1_"
        // prefix yields the p1_priority_scores column.
        var payloadJson = JsonSerializer.Serialize(new
        {
            name = "Flow",
            steps = new[]
            {
                new
                {
                    id = "cdp", step_type = "task", name = "Priority",
                    config = new Dictionary<string, object>
                    {
                        ["engine_type"] = "CDP", ["model_path"] = model, ["input_table_name"] = "Stands", ["store_result_as"] = "cdp",
                        ["field_mappings"] = new { SLOPE = "Slope", COVER = "Cover" }, ["primary_key"] = "OBJECTID", ["output_column_prefix"] = "p1_",
                    },
                },
            },
        });
        WorkflowRunContext run;
        await using (var db = Db())
        {
            // Records a revision of exactly this JSON, labelled "first", and the run refers to its
            // id.
            var revision = await new ProvenanceRepository(db).EnsureWorkflowRevisionAsync(definition.WorkflowDefinitionId, payloadJson, "first");
            // The returned context carries the run id that the runner records step runs against
            // and that CompleteRunAsync closes.
            run = await new WorkflowRunRecorder(new ProvenanceRepository(db)).StartRunAsync(new StartWorkflowRunRequest(
                workspace.WorkspaceId, study.StudyId, analysis.AnalysisId, definition.WorkflowDefinitionId, revision.Id));
        }
        // The router has an adapter for every engine kind, though this payload only reaches the
        // CDP one.
        var router = new EngineRoutingTaskRunner(new CdpEngineAdapter(), new NetWeaverEngineAdapter(),
            new ZallevexEngineAdapter(_folder, new DefaultProcessRunner()), new ZallevexPortfolioEngineAdapter(_folder, new DefaultProcessRunner()), new SmileEngineAdapter());
        // ArcGisResultPersistenceService writes through 002's TruthValueScheme, a WPF type that can't load here; the
        // result row is written by a plain persistence service instead.
        var persistence = new PipelineResultPersistenceOptions((db, _) => new ResultRowPersistence(db), gdb, "stands");
        var runner = new CompositeTaskRunner(router, Db, pipeline.TaskId, analysis.AnalysisId, study.StudyId, workspace.WorkspaceId,
            "stop_partial", run, persistence);

        // The executor deserialises the same JSON that was stored as the revision, so the run
        // executes the recorded definition.
        var result = await new WorkflowDefinitionExecutor(runner).ExecuteAsync(WorkflowDefinitionJson.Deserialize(payloadJson));
        // The run is completed before any assert, so a failed execution is still recorded as
        // "failed" with its error message.
        await using (var db = Db())
            await new WorkflowRunRecorder(new ProvenanceRepository(db)).CompleteRunAsync(run, result.Success ? "completed" : "failed", result.ErrorMessage);

        Assert.True(result.Success, result.ErrorMessage);
        // Persistence failures are collected on the runner rather than thrown, so they are checked
        // explicitly and shown in the failure message.
        Assert.True(runner.PersistenceFailures.Count == 0, string.Join("; ", runner.PersistenceFailures));
        var persisted = Assert.Single(runner.PersistedResults);
        await using (var db = Db())
        {
            Assert.Equal("completed", (await db.WorkflowRuns.SingleAsync(r => r.Id == run.RunId)).Status);
            var step = await db.WorkflowStepRuns.SingleAsync(s => s.RunId == run.RunId);
            // The single step run is completed, processed both stands and points at the persisted
            // result.
            Assert.Equal(("completed", 2, (Guid?)persisted.ResultId), (step.Status, step.RowsProcessed, step.ResultId));
            // LayerName is the step's name "Priority" because ResultRowPersistence copies TaskName
            // into it.
            Assert.Equal(("Priority", (Guid?)step.TaskId), ((await db.Results.SingleAsync(r => r.ResultId == persisted.ResultId)).LayerName, (Guid?)persisted.TaskId));
        }
        var output = WorkflowTaskOutcome.ExtractOutputTable(result.Variables["cdp"])!;
        // Stand A (slope 10, dense) scores 0.4 and stand B (slope 40, sparse) scores 0.6; rounding
        // to six places absorbs floating-point noise.
        Assert.Equal([0.4, 0.6], output.Rows.Cast<DataRow>().Select(row => Math.Round(Convert.ToDouble(row["p1_priority_scores"]), 6)));
    }

    /// <summary>
    /// ArcGisResultPersistenceService as far as it can run here: the engine output becomes the result's feature class
    /// (its columns as they are, a point per row) and the result row gets the metadata the service stores.
    /// </summary>
    internal sealed class ResultRowPersistence(EmdsDbContext db) : IResultPersistenceService
    {
        public async Task<ResultPersistenceOutcome> PersistAsync(ResultPersistenceRequest request, CancellationToken ct = default)
        {
            // For example, engine kind "CDP" with suffix "x" gives the feature class name
            // "cdp_result_x".
            var name = $"{request.EngineKind.ToLowerInvariant()}_result_{request.OutputNameSuffix}";
            // OBJECTID is left out of the copied columns; every other column is kept in order.
            var columns = request.EngineOutput.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "OBJECTID").ToList();
            // String columns become text fields and every other type becomes Double, so integer
            // columns are stored as doubles.
            var table = Geodatabase.CreateInMemoryFeatureClass(request.FgdbPath, name, GeometryType.Point, SpatialReferences.WebMercator,
                columns.Select(c => new Field(c.ColumnName, c.DataType == typeof(string) ? FieldType.String : FieldType.Double)).ToArray());
            for (var i = 0; i < request.EngineOutput.Rows.Count; i++)
            {
                using var buffer = table.CreateRowBuffer();
                foreach (var column in columns)
                    buffer[column.ColumnName] = request.EngineOutput.Rows[i].IsNull(column) ? null : request.EngineOutput.Rows[i][column];
                buffer["Shape"] = MapPointBuilderEx.CreateMapPoint(i, i, SpatialReferences.WebMercator);
                table.CreateRow(buffer).Dispose();
            }
            var row = new Result
            {
                TaskId = request.TaskId, AnalysisId = request.AnalysisId, StudyId = request.StudyId,
                WorkspaceId = request.WorkspaceId, LayerName = request.TaskName, TableName = name,
                Metadata = ArcGisResultPersistenceService.SerializeMetadata(request),
            };
            db.Results.Add(row);
            // Saving assigns nothing new to the Guid key; the test reads ResultId back from the
            // outcome's row.
            await db.SaveChangesAsync(ct);
            return new ResultPersistenceOutcome(row, request.FgdbPath, name, request.TaskName, request.PrimaryScoreField);
        }
    }
}
