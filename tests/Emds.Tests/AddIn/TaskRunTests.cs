/*
 * Runs tasks and pipelines end to end over the stands layer put on the active map, then checks run
 * rows, stored results, retry payloads and validation codes. SetUpAsync writes the CDP model,
 * places the layer, replaces the shared static result persistence factory with a row-only one, and
 * seeds a workspace, study and analysis. Dispose puts the captured factory back, clears SQLite
 * pools and the in-memory geodatabase, and deletes the temp folder. Cdp builds the step settings.
 * TaskAsync copies them into a task's one-step definition, and CdpPipelineAsync copies them into a
 * builder step, so most tests differ only in how the task is started and run.
 */
using System.Data;
using ArcGIS.Core.Data;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Emds.Engines;
using Emds.Engines.Adapters;
using Emds.Tests.Engines;
using Emds.Tests.Portfolio;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>Tasks made from the engine picker, late child tasks, portfolio tasks, builder-added task
/// steps, Python v2 steps after an engine step, and retries, over the stands layer of the active map.</summary>
[Collection(ArcGisHost.Name)]
public sealed class TaskRunTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder. The model, geodatabase and script files all go
    /// here, and Dispose deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-i21-").FullName;
    private readonly EngineTestData _models = new();
    /// <summary>
    /// Captures the static factory at construction so Dispose can restore it. SetUpAsync and the
    /// failure test overwrite this process-wide value, and later tests would otherwise inherit the
    /// overwritten one.
    /// </summary>
    private readonly Func<EmdsDbContext, IWorkflowRunRecorder?, IResultPersistenceService> _persistence =
        WizardLauncher.ResultPersistenceServiceFactory;
    /// <summary>
    /// Stays empty until SetUpAsync writes the CDP model, so Cdp and CdpPipelineAsync must only be
    /// used after SetUpAsync has run.
    /// </summary>
    private string _model = "";

    public void Dispose()
    {
        // Restored first so that no later cleanup step can leave another test class with the
        // replaced factory.
        WizardLauncher.ResultPersistenceServiceFactory = _persistence;
        // Releases pooled SQLite connections, which can keep database files in the folder open
        // while it is deleted below.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Geodatabase.ClearInMemory();
        _models.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>The stands layer on the map, its CDP model, result rows kept by a plain persistence service (see
    /// PipelineRunTests) and a workspace, study and analysis; the study's overlay is the stands layer.</summary>
    private async Task<(Workspace, Study, Analysis)> SetUpAsync()
    {
        // The model path is stored in _model, because Cdp reads it whenever it builds a step
        // config.
        _model = Stands.WriteCdpModel(_folder);
        await Stands.PutOnActiveMapAsync(_folder);
        // Results are kept only as rows through PipelineRunTests.ResultRowPersistence. The run
        // recorder argument is ignored.
        WizardLauncher.ResultPersistenceServiceFactory = (db, _) => new PipelineRunTests.ResultRowPersistence(db);
        var (workspace, study, analysis) = await LauncherPipelineTests.SeedAsync(_folder);
        // Points the study's output at the layer that PutOnActiveMapAsync placed, so runs write to
        // and read from "Stands".
        study.OutputLayerName = "Stands";
        return (workspace, study, analysis);
    }

    /// <summary>
    /// With the default "assessment" source the step reads the "Stands" table directly. For any
    /// other source, such as "previous_result", input_table_name is left out and the step reads an
    /// earlier output instead. Scores get the "p1_" prefix, so the CDP score column becomes
    /// p1_priority_scores, which DoubleScript reads.
    /// </summary>
    private Dictionary<string, object?> Cdp(string source = "assessment")
    {
        var config = new Dictionary<string, object?>
        {
            ["engine_type"] = "CDP", ["model_path"] = _model, ["input_source"] = source, ["display_field"] = "COVER",
            ["field_mappings"] = new Dictionary<string, string> { ["SLOPE"] = "Slope", ["COVER"] = "Cover" },
            ["primary_key"] = "OBJECTID", ["output_column_prefix"] = "p1_",
        };
        // This is the only place the input table is added, so a child built with
        // Cdp("previous_result") has no table of its own.
        if (source == "assessment")
            config["input_table_name"] = "Stands";
        return config;
    }

    /// <summary>A new pipeline in the builder whose step is the CDP task "Priority" on the stands layer.</summary>
    private async Task<PipelineBuilderViewModel> CdpPipelineAsync()
    {
        var (workspace, study, analysis) = await SetUpAsync();
        // The builder is tied to the seeded ids so that SaveAsync and RunAsync record under that
        // analysis.
        var builder = new PipelineBuilderViewModel { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysis.AnalysisId };
        builder.NewPipeline("Flow");
        var step = builder.AddStep("task");
        step.Name = "Priority";
        // Copying entry by entry overwrites any defaults that AddStep put into the step's config
        // under the same keys.
        foreach (var (key, value) in Cdp())
            step.Config[key] = value;
        return builder;
    }

    /// <summary>A task with its one-step definition of <paramref name="config"/>, persisted as the wizards persist theirs.</summary>
    internal static async Task<EmdsTask> TaskAsync(Analysis analysis, string name, Dictionary<string, object?> config, Guid? parent = null)
    {
        // One context is used for both creation and persistence, and it is disposed when the
        // method returns.
        await using var ctx = WizardLauncher.NewContext();
        // The config must hold "engine_type" as a string, because it is cast for the request. A
        // parent id makes the new task a child of that task.
        var task = await new TaskCreationService(new TaskRepository(ctx), new AnalysisRepository(ctx)).CreateAsync(new TaskCreationRequest(
            analysis.WorkspaceId, analysis.StudyId, analysis.AnalysisId, string.Empty, name, (string)config["engine_type"]!, null, ParentTaskId: parent));
        // The definition has exactly one step. The loop below overwrites or adds each config key
        // on Steps[0] before the task and payload are persisted together.
        var payload = WizardLauncher.SingleStepPayload(task);
        foreach (var (key, value) in config)
            payload.Steps[0].Config[key] = value;
        await WizardLauncher.PersistCreatedTaskAsync(ctx, task, payload);
        return task;
    }

    /// <summary>
    /// A NetWeaver task made through the picker runs over the study's overlay and processes both
    /// stand rows.
    /// </summary>
    [Fact]
    public async Task NetWeaverTaskFromThePicker_RunsOnTheStudysOverlay()
    {
        var (workspace, study, analysis) = await SetUpAsync();
        EmdsTask task;
        // The creation context is scoped to this statement so it is disposed before the run opens
        // its own contexts.
        await using (var ctx = WizardLauncher.NewContext())
            task = await WizardLauncher.CreatePickedTaskAsync(ctx, workspace.WorkspaceId, study, analysis.AnalysisId, "NETWEAVER", _models.NetWeaver, null);

        // LoadTaskRunAsync is null-forgiven, so a task it cannot load fails the test with an
        // exception rather than an assertion.
        var result = await (await WizardLauncher.LoadTaskRunAsync(task.TaskId))!.RunAsync();

        Assert.True(result.Success, result.ErrorMessage);
        await using var db = WizardLauncher.NewContext();
        // SingleAsync also proves that exactly one step run was recorded for the task. Its
        // RowsProcessed is 2, one for each stand.
        Assert.Equal(2, (await db.WorkflowStepRuns.SingleAsync(s => s.TaskId == task.TaskId)).RowsProcessed);
    }

    /// <summary>
    /// Two Python tasks picked for the same engine get separate definitions, and each definition
    /// keeps the script path.
    /// </summary>
    [Fact]
    public async Task TwoPickerTasksOfOneEngine_EachGetADefinition_AndAPythonTaskItsScript()
    {
        var (workspace, study, analysis) = await SetUpAsync();
        var script = Path.Combine(_folder, "score.py");
        await using var ctx = WizardLauncher.NewContext();
        // Both calls pass the same script path and engine. The definition name must therefore come
        // from the task id to keep them apart.
        var first = await WizardLauncher.CreatePickedTaskAsync(ctx, workspace.WorkspaceId, study, analysis.AnalysisId, "PYTHONSCRIPT", script, null);
        var second = await WizardLauncher.CreatePickedTaskAsync(ctx, workspace.WorkspaceId, study, analysis.AnalysisId, "PYTHONSCRIPT", script, null);

        var definition = await ctx.WorkflowDefinitions.SingleAsync(d => d.WorkflowDefinitionId == second.WorkflowDefinitionId);
        // The "N" format is 32 hex digits with no hyphens, and [..8] keeps the first eight. A task
        // whose id starts "3fa85f64" would get the name "PYTHONSCRIPT task 3fa85f64".
        Assert.Equal("PYTHONSCRIPT task " + second.TaskId.ToString("N")[..8], definition.Name);
        Assert.NotEqual(first.WorkflowDefinitionId, second.WorkflowDefinitionId);
        // Reads the stored payload back from JSON, so this checks what was persisted, not the
        // in-memory object.
        Assert.Equal(script, WizardLauncher.GetStepConfigString(WorkflowDefinitionJson.Deserialize(definition.Payload)!.Steps[0], "script_path"));
    }

    /// <summary>
    /// A child task made after its parent reads the parent's stored result, runs alone, and can be
    /// retried alone.
    /// </summary>
    [Fact]
    public async Task ChildTaskAddedAfterItsParent_RunsAloneOnTheParentsOutput_AndItsRunIsRetriedAlone()
    {
        var (_, _, analysis) = await SetUpAsync();
        var parent = await TaskAsync(analysis, "Priority", Cdp());
        // The Result row stands in for the parent's earlier run. Without it, the child's
        // previous_result input would have no table to resolve.
        await using (var db = WizardLauncher.NewContext())
        {
            // The parent's result table is the stands layer.
            db.Results.Add(new Result { TaskId = parent.TaskId, AnalysisId = analysis.AnalysisId, StudyId = analysis.StudyId,
                WorkspaceId = analysis.WorkspaceId, LayerName = "Stands", TableName = "Stands" });
            await db.SaveChangesAsync();
        }
        // Made after the parent and its result exist, with ParentTaskId set, so that its
        // definition links back to the parent.
        var child = await TaskAsync(analysis, "Refined", Cdp("previous_result"), parent.TaskId);

        var result = await (await WizardLauncher.LoadTaskRunAsync(child.TaskId))!.RunAsync();

        Assert.True(result.Success, result.ErrorMessage);
        await using var ctx = WizardLauncher.NewContext();
        // SingleAsync fails if the parent also produced a run, so this proves that the child ran
        // alone.
        var run = await ctx.WorkflowRuns.SingleAsync(r => r.AnalysisId == analysis.AnalysisId);
        var step = await ctx.WorkflowStepRuns.SingleAsync(s => s.RunId == run.Id);
        // Comparing one tuple checks both values in a single assertion: the step belongs to the
        // child and it processed both stands.
        Assert.Equal((child.TaskId, 2), (step.TaskId!.Value, step.RowsProcessed));
        var retry = await WizardLauncher.LoadRetryRunAsync(run.Id, child.TaskId);
        // The retry payload holds one step whose task_id is the child's id in "D" format, the
        // hyphenated form, so the parent is not re-run.
        Assert.Equal([child.TaskId.ToString("D")], retry!.Payload.Steps.Select(s => WizardLauncher.GetStepConfigString(s, "task_id")));
    }

    /// <summary>
    /// A portfolio step run directly through the executor keeps its result with the input rows.
    /// Validation reports the missing settings once the parameters are removed.
    /// </summary>
    [Fact]
    public async Task PortfolioTaskOnLayerColumns_KeepsItsResultWithTheInputsRows()
    {
        var (workspace, study, analysis) = await SetUpAsync();
        // Builds the router from every engine adapter. The portfolio adapter takes its program
        // folder from PortfolioProgramTests.EnginesRoot.
        var router = new EngineRoutingTaskRunner(new CdpEngineAdapter(), new NetWeaverEngineAdapter(), new ZallevexEngineAdapter(_folder, new DefaultProcessRunner()),
            new ZallevexPortfolioEngineAdapter(Path.Combine(PortfolioProgramTests.EnginesRoot(), "Portfolio"), new DefaultProcessRunner()), new SmileEngineAdapter());
        // The runner is built by hand rather than loaded from a task, so it receives Guid.Empty
        // where the Zallevex test in WizardTaskResultTests passes a task id. Results go through
        // the current static factory into data.gdb.
        var runner = new CompositeTaskRunner(router, WizardLauncher.NewContext, Guid.Empty, analysis.AnalysisId, study.StudyId, workspace.WorkspaceId,
            "stop_partial", null, new PipelineResultPersistenceOptions(WizardLauncher.ResultPersistenceServiceFactory, Path.Combine(_folder, "data.gdb"), "stands"));
        var step = new WorkflowDefinitionStep { Id = "plan", StepType = "task", Name = "Plan" };
        // The portfolio parameters travel as one JSON string. It names the key, cost and benefit
        // fields and an overall budget of 150.
        foreach (var (key, value) in new Dictionary<string, object?>
                 {
                     ["engine_type"] = "PORTFOLIO", ["input_table_name"] = "Stands", ["store_result_as"] = "plan",
                     ["portfolio_parameters"] = """{"UniqueField":"OBJECTID","CostField":"COST","BenefitField":"SLOPE","OverallBudget":150}""",
                 })
            step.Config[key] = value;
        var payload = new WorkflowDefinitionPayload { Name = "Plan" };
        payload.Steps.Add(step);

        // No definition is stored in the database; the payload built above is executed as is.
        var result = await new WorkflowDefinitionExecutor(runner).ExecuteAsync(payload);

        Assert.True(result.Success, result.ErrorMessage);
        // Exactly one result is persisted for the single step.
        Assert.Single(runner.PersistedResults);
        // Stand 2 gives more slope per cost and fits the budget; stand 1 does not.
        var output = WorkflowTaskOutcome.ExtractOutputTable(result.Variables["plan"])!;
        // Each row becomes an (OBJECTID, in-portfolio flag) pair, where 1 means the stand was
        // chosen. The order of the rows matters to Assert.Equal.
        Assert.Equal([(1, 0), (2, 1)], output.Rows.Cast<DataRow>().Select(r => (Convert.ToInt32(r["OBJECTID"]), (int)r["pf0__in_portfolio"])));
        // Without parameters, the cost field and budget are reported too, so the pane shows their setup rows.
        step.Config.Remove("portfolio_parameters");
        var codes = PipelineValidationService.Validate(payload).Select(i => i.Code).ToList();
        Assert.Contains(PipelineValidationIssueCode.PortfolioCostFieldRequired, codes);
        Assert.Contains(PipelineValidationIssueCode.PortfolioBudgetRequired, codes);
    }

    [Fact]
    public async Task TaskStepAddedInTheBuilder_SurvivesSaveAndRunPipeline()
    {
        // The task made here becomes the first step of the analysis pipeline that is loaded next.
        var (_, _, analysis) = await SetUpAsync();
        await TaskAsync(analysis, "Priority", Cdp());
        var builder = (await WizardLauncher.LoadPipelineForAnalysisAsync(analysis.AnalysisId))!;
        var added = builder.AddStep("task");
        added.Name = "Added";
        foreach (var (key, value) in Cdp())
            added.Config[key] = value;
        // Saving should create a task row for the added step. The query below finds it by the name
        // "Added".
        await builder.SaveAsync();

        // RunPipeline on the analysis: its pipeline after a sync.
        var pipeline = (await WizardLauncher.LoadPipelineForAnalysisAsync(analysis.AnalysisId))!;
        var result = await pipeline.RunAsync();

        Assert.True(result.Success, result.ErrorMessage);
        // Checks that the builder-added step survived the save, in order, after the wizard-made
        // task's step.
        Assert.Equal(["Priority", "Added"], pipeline.Payload.Steps.Select(s => s.Name));
        await using var db = WizardLauncher.NewContext();
        var task = await db.Tasks.SingleAsync(t => t.AnalysisId == analysis.AnalysisId && t.Name == "Added");
        // The added step's own task processed both stands.
        Assert.Equal(2, (await db.WorkflowStepRuns.SingleAsync(s => s.TaskId == task.TaskId)).RowsProcessed);
    }

    /// <summary>
    /// Reads the JSON manifest from stdin and finds the input whose binding is "input". It reads
    /// OBJECTID and p1_priority_scores from that SQLite table and writes each score times two into
    /// a next_input table in the output database. It then prints the outputs with their schema and
    /// transport, keyed on OBJECTID.
    /// </summary>
    private const string DoubleScript = """
        import json, sqlite3, sys
        m = json.load(sys.stdin)
        source = {i["binding"]: i["transport"] for i in m["inputs"]}["input"]
        rows = sqlite3.connect(source["path"]).execute('SELECT OBJECTID, p1_priority_scores FROM "%s"' % source["table"]).fetchall()
        out = sqlite3.connect(m["outputs"]["database"])
        out.execute('CREATE TABLE next_input (OBJECTID INTEGER, doubled REAL)')
        out.executemany('INSERT INTO next_input VALUES (?, ?)', [(i, s * 2) for i, s in rows])
        out.commit()
        columns = [{"name": "OBJECTID", "logical_type": "int64", "nullable": False}, {"name": "doubled", "logical_type": "float64", "nullable": True}]
        print(json.dumps({"contract": m["contract"], "metrics": {}, "outputs": [{"binding": "next_input",
            "schema": {"schema_version": 1, "columns": columns, "key_columns": ["OBJECTID"]},
            "transport": {"format": "sqlite", "path": m["outputs"]["database"], "table": "next_input"}}]}))
        """;

    [Fact]
    public async Task PythonV2StepAfterACdpStepOnAMapTable_ReadsTheCdpScores()
    {
        // Starts from the builder with the CDP "Priority" step already on the stands layer.
        var builder = await CdpPipelineAsync();
        // Storing the CDP output as "cdp" lets the test read the original scores back after the
        // run.
        builder.Payload.Steps[0].Config["store_result_as"] = "cdp";
        var script = Path.Combine(_folder, "double.py");
        File.WriteAllText(script, DoubleScript);
        var python = builder.AddStep("task");
        python.Name = "Double";
        // The v2 contract, previous_result input and the next_input artifact output together route
        // the CDP table into the script and the script's table back into the run variables.
        foreach (var (key, value) in new Dictionary<string, object?>
                 {
                     ["engine_type"] = "PYTHONSCRIPT", ["python_contract"] = "emds.python_task/v2", ["script_path"] = script,
                     ["input_source"] = "previous_result", ["primary_key"] = "OBJECTID",
                     ["artifact_outputs"] = new Dictionary<string, object?> { ["next_input"] = new Dictionary<string, object?> { ["store_as"] = "doubled" } },
                 })
            python.Config[key] = value;

        var result = await builder.RunAsync();

        Assert.True(result.Success, result.ErrorMessage);
        // The expected values are the CDP scores times two, computed independently of the script.
        var scores = WorkflowTaskOutcome.ExtractOutputTable(result.Variables["cdp"])!.Rows.Cast<DataRow>().Select(r => Convert.ToDouble(r["p1_priority_scores"]) * 2);
        // last_task_result maps artifact bindings to tables, so the script's next_input table is
        // read from there.
        var doubled = ((IReadOnlyDictionary<string, object?>)result.Variables["last_task_result"]!)["next_input"] as DataTable;
        // The comparison depends on order, so the script must keep the rows in the order of the
        // CDP output.
        Assert.Equal(scores, doubled!.Rows.Cast<DataRow>().Select(r => (double)r["doubled"]));
    }

    /// <summary>
    /// A for_loop of two Python v2 steps, where the first has a seed table and the second reads the
    /// first's output, raises no validation issue.
    /// </summary>
    [Fact]
    public void PythonFeedbackLoop_PassesValidation()
    {
        // Only a non-null seed gives a step its own input_table_json. The artifact store name
        // "next_" + id keeps the two steps' outputs apart.
        WorkflowDefinitionStep Grow(string id, string? seed)
        {
            var step = new WorkflowDefinitionStep { Id = id, StepType = "task", Name = id };
            foreach (var (key, value) in new Dictionary<string, object?>
                     {
                         ["engine_type"] = "PYTHONSCRIPT", ["python_contract"] = "emds.python_task/v2", ["script_path"] = "grow.py",
                         ["input_source"] = "previous_result", ["input_table_json"] = seed, ["primary_key"] = "id",
                         ["artifact_outputs"] = new Dictionary<string, object?> { ["next_input"] = new Dictionary<string, object?> { ["store_as"] = "next_" + id } },
                     })
                step.Config[key] = value;
            return step;
        }
        // Loop bounds are set with a tuple assignment: end 2 and step 1.
        var loop = new WorkflowDefinitionStep { Id = "years", StepType = "for_loop", Name = "Years" };
        (loop.Config["end"], loop.Config["step"]) = (2, 1);
        // The first step reads its seed table, the second the first's next_input.
        loop.Children.Add(Grow("grow", "<seed/>"));
        loop.Children.Add(Grow("thin", null));
        var payload = new WorkflowDefinitionPayload { Name = "Growth" };
        payload.Steps.Add(loop);

        // Assert.Empty means not even a warning is reported for the loop.
        Assert.Empty(PipelineValidationService.Validate(payload));
    }

    /// <summary>
    /// When saving the result throws, the run still completes and reports the error in its notes
    /// and status message.
    /// </summary>
    [Fact]
    public async Task RunWhoseResultIsNotSaved_FinishesWithTheFailureInItsNoteAndStatus()
    {
        // Set up before the factory is replaced, so that only persistence during RunAsync meets
        // the exception.
        var builder = await CdpPipelineAsync();
        // Every call to the factory throws, so each attempt to build a persistence service fails
        // with this IOException.
        WizardLauncher.ResultPersistenceServiceFactory = (_, _) => throw new IOException("The geodatabase is locked.");

        var result = await builder.RunAsync();

        // The run itself is still expected to succeed even though its result could not be saved.
        Assert.True(result.Success, result.ErrorMessage);
        await using var db = WizardLauncher.NewContext();
        // Looked up by the builder's definition id; SingleAsync also proves that only one run was
        // recorded.
        var run = await db.WorkflowRuns.SingleAsync(r => r.WorkflowDefinitionId == builder.WorkflowDefinitionId);
        Assert.Equal("completed", run.Status);
        // The note prefixes the failing step's name, giving "Priority: " followed by the exception
        // message.
        Assert.Contains("Priority: The geodatabase is locked.", run.Notes);
        Assert.Contains("Priority: The geodatabase is locked.", builder.StatusMessage);
    }
}
