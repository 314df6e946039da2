/*
 * Runs pipelines through the launcher's run core against the master database. One test builds a
 * CDP pipeline in PipelineBuilderViewModel, rearranges and saves it, reloads it and runs it, then
 * checks the recorded run, step run and result. The other records a three-iteration for_loop run
 * of a Python script step, pauses it after an iteration, marks it cancelled and resumes it from
 * its committed checkpoints. ResultPersistenceServiceFactory is static and the first test replaces
 * it, so the factory is captured at construction and put back in Dispose.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>Pipelines built in the builder, saved, reloaded and run through the launcher's run core;
/// runs held while they run so the pane can pause, cancel and follow them.</summary>
[Collection(ArcGisHost.Name)]
public sealed class LauncherPipelineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder for models,
    /// scripts and the project.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-j14-").FullName;
    /// <summary>
    /// Captured before any test changes it, so Dispose can restore the shared factory.
    /// </summary>
    private readonly Func<EmdsDbContext, Emds.AddIn.Services.Provenance.IWorkflowRunRecorder?, IResultPersistenceService> _persistence =
        WizardLauncher.ResultPersistenceServiceFactory;

    public void Dispose()
    {
        WizardLauncher.ResultPersistenceServiceFactory = _persistence;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Geodatabase.ClearInMemory();
        Directory.Delete(_folder, true);
    }

    /// <summary>A workspace (its project in <paramref name="folder"/>), a study and an analysis in the master database.</summary>
    internal static async Task<(Workspace, Study, Analysis)> SeedAsync(string folder)
    {
        // Ensures the database directory and schema exist; the context is disposed as soon as the
        // schema is in place.
        WizardLauncher.EnsureDbDirectoryExists();
        await (await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString)).DisposeAsync();
        var workspace = new Workspace { Name = "Forest", ProjectFile = Path.Combine(folder, "forest.aprx") };
        var study = new Study { WorkspaceId = workspace.WorkspaceId, Name = "Watersheds" };
        var analysis = new Analysis { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, Name = "Soil" };
        await using var db = WizardLauncher.NewContext();
        db.AddRange(workspace, study, analysis);
        await db.SaveChangesAsync();
        return (workspace, study, analysis);
    }

    [Fact]
    public async Task PipelineBuiltSavedAndReloaded_RunsToItsPersistedResult()
    {
        var model = Stands.WriteCdpModel(_folder);
        await Stands.PutOnActiveMapAsync(_folder);
        // ArcGisResultPersistenceService draws through 002's WPF TruthValueScheme (see PipelineRunTests).
        WizardLauncher.ResultPersistenceServiceFactory = (db, _) => new PipelineRunTests.ResultRowPersistence(db);
        var (workspace, study, analysis) = await SeedAsync(_folder);

        // The builder starts bound to the seeded workspace, study and analysis, which the save
        // attaches the definition to.
        var builder = new PipelineBuilderViewModel { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysis.AnalysisId };
        builder.NewPipeline("Flow");
        builder.AddStep("try_catch");
        // AddStep appends the step and returns it; the try_catch goes first, then the task.
        var step = builder.AddStep("task");
        step.Name = "Priority";
        ((TaskPipelineStepInspectorViewModel)builder.SelectedStepInspector!).ModelPath = model;
        // Configures a CDP step over the Stands layer that maps SLOPE and COVER to the model's
        // fields.
        foreach (var (key, value) in new Dictionary<string, object?>
                 {
                     ["engine_type"] = "CDP", ["input_source"] = "assessment", ["display_field"] = "COVER", ["input_table_name"] = "Stands",
                     ["field_mappings"] = new Dictionary<string, string> { ["SLOPE"] = "Slope", ["COVER"] = "Cover" },
                     ["primary_key"] = "OBJECTID", ["output_column_prefix"] = "p1_",
                 })
            step.Config[key] = value;
        // Moving the task up puts it first, so index 1 is the try_catch, and deleting it leaves
        // only Priority.
        builder.MoveSelectedStep(-1);
        builder.SelectedStep = builder.Payload.Steps[1];
        builder.DeleteSelectedStep();
        await builder.SaveAsync();
        // A dirty builder after saving means validation blocked the save; the message lists the
        // issues.
        Assert.False(builder.IsDirty, string.Join("; ", builder.ValidationIssues.Select(i => i.Message)));

        // Reloads the definition from the database so the run uses the saved payload, not the one
        // in memory.
        var reloaded = await WizardLauncher.CreatePipelineBuilderViewModelAsync(builder.WorkflowDefinitionId, null,
            analysis.AnalysisId, study.StudyId, workspace.WorkspaceId);
        Assert.Equal(["Priority"], reloaded!.Payload.Steps.Select(s => s.Name));
        var result = await reloaded.RunAsync();

        Assert.True(result.Success, result.ErrorMessage);
        await using var db = WizardLauncher.NewContext();
        var run = await db.WorkflowRuns.SingleAsync(r => r.WorkflowDefinitionId == builder.WorkflowDefinitionId);
        var stepRun = await db.WorkflowStepRuns.SingleAsync(s => s.RunId == run.Id);
        // Two rows processed, one for each stand feature.
        Assert.Equal(("completed", "completed", 2), (run.Status, stepRun.Status, stepRun.RowsProcessed));
        Assert.Equal("Priority", (await db.Results.SingleAsync(r => r.ResultId == stepRun.ResultId)).LayerName);
    }

    /// <summary>
    /// Reads the JSON manifest on stdin and uses the table bound as "input", falling back to
    /// "current_input". It writes next_input and interpreted_result, each holding every input row
    /// with total plus one, into the output database, and prints their schemas and transports. The
    /// 0.3 second sleep keeps each iteration running long enough for the pause poll to find it in
    /// progress.
    /// </summary>
    private const string GrowScript = """
        import json, sqlite3, sys, time
        m = json.load(sys.stdin)
        inputs = {i["transport"]["table"]: i["transport"] for i in m["inputs"]}
        source = inputs.get("input") or inputs["current_input"]
        rows = sqlite3.connect(source["path"]).execute('SELECT id, total FROM "%s"' % source["table"]).fetchall()
        out = sqlite3.connect(m["outputs"]["database"])
        columns = [{"name": "id", "logical_type": "int64", "nullable": False}, {"name": "total", "logical_type": "float64", "nullable": True}]
        outputs = []
        for name in ("next_input", "interpreted_result"):
            out.execute('CREATE TABLE "%s" (id INTEGER, total REAL)' % name)
            out.executemany('INSERT INTO "%s" VALUES (?, ?)' % name, [(i, t + 1) for i, t in rows])
            outputs.append({"binding": name, "schema": {"schema_version": 1, "columns": columns, "key_columns": ["id"]},
                            "transport": {"format": "sqlite", "path": m["outputs"]["database"], "table": name}})
        out.commit()
        time.sleep(0.3)
        print(json.dumps({"contract": m["contract"], "outputs": outputs, "metrics": {}}))
        """;

    [Fact]
    public async Task ForLoopRunPausedAfterAnIteration_ResumesFromItsCheckpointToTheEnd()
    {
        var script = Path.Combine(_folder, "grow.py");
        File.WriteAllText(script, GrowScript);
        // One seed row (id 1, total 0), written as XML with its schema as the step's input table.
        var seed = new System.Data.DataTable("seed");
        seed.Columns.Add("id", typeof(long));
        seed.Columns.Add("total", typeof(double));
        seed.Rows.Add(1L, 0.0);
        using var xml = new StringWriter();
        seed.WriteXml(xml, System.Data.XmlWriteMode.WriteSchema);
        // The workspace geodatabase that keeps the run's artifact tables.
        Geodatabase.CreateInMemoryFeatureClass(Path.Combine(_folder, "data.gdb"), "stands", GeometryType.Point,
            SpatialReferences.WebMercator, new Field("SLOPE", FieldType.Double));
        await Project.CreateAsync(new CreateProjectSettings { Name = "forest", LocationPath = _folder });
        var (workspace, study, analysis) = await SeedAsync(_folder);
        // A range of 0 to 2 with step 1; the checkpoints expected below are 0, 1 and 2, so the end
        // is included.
        var loop = new WorkflowDefinitionStep { Id = "years", StepType = "for_loop", Name = "Years" };
        foreach (var (key, value) in new Dictionary<string, object?> { ["loop_type"] = "range", ["start"] = 0, ["end"] = 2, ["step"] = 1, ["variable_name"] = "year" })
            loop.Config[key] = value;
        var grow = new WorkflowDefinitionStep { Id = "grow", StepType = "task", Name = "Grow" };
        foreach (var (key, value) in new Dictionary<string, object?>
                 {
                     ["engine_type"] = "PYTHONSCRIPT", ["python_contract"] = "emds.python_task/v2", ["script_path"] = script,
                     ["input_source"] = "previous_result", ["input_table_json"] = xml.ToString(), ["primary_key"] = "id",
                     ["artifact_outputs"] = new Dictionary<string, object?>
                     {
                         ["next_input"] = new Dictionary<string, object?> { ["store_as"] = "next_{{year}}" },
                         ["interpreted_result"] = new Dictionary<string, object?> { ["store_as"] = "result_{{year}}" },
                     },
                 })
            grow.Config[key] = value;
        loop.Children.Add(grow);
        var payload = new WorkflowDefinitionPayload { Name = "Growth" };
        payload.Steps.Add(loop);
        var payloadJson = WorkflowDefinitionJson.Serialize(payload);
        var definition = new WorkflowDefinition { WorkspaceId = workspace.WorkspaceId, Name = "Growth", Payload = payloadJson };
        WorkflowRunContext run;
        await using (var db = WizardLauncher.NewContext())
        {
            db.Add(definition);
            await db.SaveChangesAsync();
            // The run must point at a revision of the exact payload it executes.
            var revision = await new ProvenanceRepository(db).EnsureWorkflowRevisionAsync(definition.WorkflowDefinitionId, payloadJson, "first");
            run = await new WorkflowRunRecorder(new ProvenanceRepository(db)).StartRunAsync(new StartWorkflowRunRequest(
                workspace.WorkspaceId, study.StudyId, analysis.AnalysisId, definition.WorkflowDefinitionId, revision.Id));
        }

        // Started without being awaited, so the test can ask for a pause while it is running.
        var running = WizardLauncher.ExecuteRecordedRunAsync(WorkflowDefinitionJson.Deserialize(payloadJson)!, run, Guid.Empty,
            "stop_partial", "baseline", null, null, null, CancellationToken.None);
        // Polls every 10 ms until the pause request is accepted, or until the run ends without
        // one.
        while (!WizardLauncher.PauseAfterCurrentIteration(run.RunId) && !running.IsCompleted)
            await Task.Delay(10);
        // A paused run ends with PipelineRunPausedException instead of a result.
        var paused = await Assert.ThrowsAsync<PipelineRunPausedException>(() => running);
        await using (var db = WizardLauncher.NewContext())
            await new WorkflowRunRecorder(new ProvenanceRepository(db)).CompleteRunAsync(run, "cancelled", paused.Message);

        var resumed = await WizardLauncher.ResumeRunAsync(run.RunId);

        Assert.True(resumed.Success, resumed.ErrorMessage);
        await using (var db = WizardLauncher.NewContext())
        {
            var committed = await db.WorkflowIterationCheckpoints.Where(c => c.Status == "committed")
                .OrderBy(c => c.IterationIndex).Select(c => new { c.RunId, c.IterationIndex }).ToListAsync();
            // Resuming records a continuation run whose ParentRunId is the paused run.
            var continuation = await db.WorkflowRuns.SingleAsync(r => r.ParentRunId == run.RunId);
            // The number of iterations reused equals the number the paused run committed.
            Assert.Equal(("completed", resumed.ReusedIterationCount), (continuation.Status, committed.Count(c => c.RunId == run.RunId)));
            // Together the two runs committed iterations 0, 1 and 2, each once.
            Assert.Equal([0, 1, 2], committed.Where(c => c.RunId == run.RunId || c.RunId == continuation.Id).Select(c => c.IterationIndex));
        }
    }
}
