/*
 * Runs the pane's three local-AI features end to end through their view models over the runtime
 * held by MainPaneLocalRuntimeHost.Instance: the main view model's Ask chat over a seeded master
 * database, the Describe-it assistant handing its draft to a builder payload, and the CDP wizard's
 * field suggestions over an in-memory geodatabase table. Each test calls ReleaseHold in a finally
 * block, so the next test in the collection starts with no runtime held. The Ask test changes
 * HOME, which is process-wide, and restores it afterwards. RecordingRuntime sits between the
 * wizard and the grounded runtime so the test can read the facts the wizard sent.
 */
using Emds.AddIn.Presentation;
using System.Text.Json;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using Emds.AddIn.Services;
using Emds.AddIn.Services.AskEmds;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.AddIn.ViewModels;
using Emds.AddIn.ViewModels.Wizards;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Workflow.Steps;
using Xunit.Abstractions;

namespace Emds.Tests.AddIn;

/// <summary>Ask and Describe it through their view models over the pane's local runtime (the llama-server
/// stand-in). Local-AI collection: it runs alone, so the Ask test may point HOME (the master database) at a temp folder.</summary>
[Collection(LocalAiHost.Name)]
public sealed class LocalAiViewModelTests(ITestOutputHelper output)
{
    [Fact]
    public async Task Ask_ThePanesChatAnswersAQuestionFromTheSelectedTasksFacts()
    {
        var home = Directory.CreateTempSubdirectory("emds-ask-").FullName;
        // The old HOME is kept so the finally block can put it back; environment variables are
        // shared by the whole process.
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            // The ids chain each row to its parents (study to workspace, analysis to both, task to
            // all three), so the loaded tree nests Fire risk under Blue Ridge, North unit and
            // Fuels 2025.
            var workspace = new Workspace { Name = "Blue Ridge", ProjectFile = Path.Combine(home, "ridge.aprx") };
            var study = new Study { Name = "North unit", WorkspaceId = workspace.WorkspaceId };
            var analysis = new Analysis { Name = "Fuels 2025", WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId };
            var task = new EmdsTask { Name = "Fire risk", EngineType = "CDP", WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = analysis.AnalysisId };
            // The database file's folder must exist before the context can create the file under
            // the new HOME.
            WizardLauncher.EnsureDbDirectoryExists();
            // The context is disposed before the pane loads, so the rows are committed and its
            // connection is closed first.
            await using (var db = await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString))
            {
                db.AddRange(workspace, study, analysis, task);
                await db.SaveChangesAsync();
            }
            var vm = new EmdsMainViewModel();
            // Loading reads the rows just saved, because the view model is built after
            // SaveChangesAsync returns.
            await vm.LoadAsync();
            var chat = vm.AskChat;
            // Find gives the task's tree node, KeyFor turns it into the pane key, and navigating
            // selects the task, so the chat's facts are built for Fire risk.
            vm.NavigateMainPane(MainPaneNavigationPolicy.KeyFor(vm.Workspaces, Find(vm.Workspaces, task.TaskId)));
            // Both flags must hold before asking; the collection fixture has turned the assistant
            // on with a server and model path.
            Assert.True(chat.IsAvailable && chat.IsAiReady);

            chat.Question = "Which engine does the Fire risk task use?";
            // AskAsync takes the question from chat.Question and adds exactly one answer to
            // chat.Answers.
            await chat.AskAsync();

            var answer = Assert.Single(chat.Answers);
            output.WriteLine(answer.Text + " | " + answer.TagText + " | " + answer.NoteText);
            Assert.False(answer.IsRefused, answer.TagText);
            // The model was asked (not the guide alone), and the stand-in copied its words from the FACTS the pane sent.
            Assert.Contains("emds.ask_facts/v1", answer.Text);
            // If this note were present, the answer would have come from the guide alone rather
            // than from the model.
            Assert.DoesNotContain(Emds.AddIn.Properties.Resources.ResourceString("AskEmdsGuideOnlyNote"), answer.NoteText);
            // A successful ask clears the question box.
            Assert.Equal("", chat.Question);
        }
        finally
        {
            MainPaneLocalRuntimeHost.ReleaseHold();
            Environment.SetEnvironmentVariable("HOME", oldHome);
            // Pooled Sqlite connections can keep the database file open, so the pools are emptied
            // before the temp folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(home, true);
        }
    }

    /// <summary>
    /// Depth-first search: each node yields itself when it is a Task with the id, otherwise the
    /// recursive result over its children, and the first non-null wins. It returns null when no
    /// task matches, hidden by the null-forgiving operator.
    /// </summary>
    private static WorkspaceTreeNode Find(IEnumerable<WorkspaceTreeNode> nodes, Guid id) =>
        nodes.Select(node => node.Id == id && node.Kind == WorkspaceTreeNodeKind.Task ? node : Find(node.Children, id)).FirstOrDefault(node => node is not null)!;

    [Fact]
    public async Task DescribeIt_DraftsAWorkflowAndHandsItToTheBuildersPayload()
    {
        // The same analysis context the service-level draft tests use: one CDP model file written
        // under the test root.
        var context = LocalAiTests.DraftContext();
        WorkflowDefinitionPayload handed = null;
        // The apply delegate stores whatever PreparePayload builds from the validation, the
        // current payload and this builder id, so the test can inspect what the builder would
        // receive.
        var builderId = Guid.NewGuid().ToString("D");
        // The hand-off as WizardLauncher.ShowCreateComplexTaskFromDraftAsync starts it: the builder's payload.
        var assistant = new MainPaneWorkflowAssistantViewModel(() => context, () => MainPaneLocalRuntimeHost.Instance.GetRuntime(),
            (validation, current, _) => Task.FromResult(handed = WorkflowDraftApplication.PreparePayload(validation, current, builderId)));
        try
        {
            assistant.Objective = "Rank the stands by fire risk with the CDP model.";
            await assistant.GenerateAsync();
            // Generation must leave the draft applicable; the assertion message carries the status
            // and issue lines when it does not.
            Assert.True(assistant.CanApply, assistant.Status + " " + string.Join(" / ", assistant.IssueLines));
            await assistant.ApplyAsync();

            Assert.True(handed is not null, assistant.Status + " " + string.Join(" / ", assistant.IssueLines));
            Assert.Equal(builderId, handed.Id);
            var step = Assert.Single(handed.Steps);
            // The single step is a task step whose config names the CDP engine and the context's
            // model file path.
            Assert.Equal(("task", "CDP", context.Models[0].ModelPath), (step.StepType, step.Config["engine_type"]?.ToString(), step.Config["model_path"]?.ToString()));
            // The step id is checked only for being a GUID, since the model's own step id is
            // replaced.
            Assert.True(Guid.TryParse(step.Id, out _)); // the model's step id is replaced
            // After one apply CanApply turns false, so the same draft cannot be handed over twice.
            Assert.False(assistant.CanApply); // applied once
        }
        finally
        {
            MainPaneLocalRuntimeHost.ReleaseHold();
        }
    }

    /// <summary>Hands each call to the runtime on, keeping the facts it was given.</summary>
    private sealed class RecordingRuntime(IGroundedRuntime runtime) : IGroundedRuntime
    {
        /// <summary>
        /// Holds the first context tier of the most recent call; each call overwrites it. The test
        /// parses it as JSON.
        /// </summary>
        public string Context { get; private set; } = "";

        public Task<(string, string, int)> GenerateAsync(string systemRules, IReadOnlyList<string> contextTiers, string responseSchema,
            string schemaName, string userPreamble, string userInstruction, CancellationToken cancellationToken)
        {
            // Only tier 0 is kept, and the call is passed on unchanged, so the answers are still
            // the runtime's own.
            Context = contextTiers[0];
            return runtime.GenerateAsync(systemRules, contextTiers, responseSchema, schemaName, userPreamble, userInstruction, cancellationToken);
        }
    }

    [Fact]
    public async Task SuggestFields_TheCdpWizardMapsTheAcceptedSuggestion_FromTheInputTablesColumnFacts()
    {
        // An in-memory Sqlite database lives only while its connection is open, so the connection
        // outlives the context built on it.
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:");
        using var db = EmdsDbContextFactory.CreateInMemory(connection);
        // The wizard's input table: the study overlay in the workspace geodatabase (not in the map).
        var folder = Directory.CreateTempSubdirectory("emds-suggest-").FullName;
        var gdb = Path.Combine(folder, "data.gdb");
        // Three fields, one text and two numeric, so the column facts cover both a number and a
        // text column.
        using var overlay = Geodatabase.CreateInMemoryFeatureClass(gdb, "ridge_overlay", GeometryType.Point, SpatialReferences.WebMercator,
            new Field("FUEL_LOAD", FieldType.Double), new Field("SLOPE_PCT", FieldType.Double), new Field("CANOPY_CVR", FieldType.String));
        // Three rows, the second with a null SLOPE_PCT. Traced: SLOPE_PCT gets rows 3, nulls 1,
        // min 12.5, max 40; CANOPY_CVR gets the two distinct values dense and open.
        foreach (var (fuel, slope, canopy) in new (double, double?, string)[] { (3, 12.5, "dense"), (5, null, "open"), (4, 40, "dense") })
        {
            using var buffer = overlay.CreateRowBuffer();
            (buffer["FUEL_LOAD"], buffer["SLOPE_PCT"], buffer["CANOPY_CVR"]) = (fuel, slope, canopy);
            // Each point uses the row's fuel value for both coordinates; only the attribute
            // columns matter to the test.
            buffer["Shape"] = MapPointBuilderEx.CreateMapPoint(fuel, fuel, SpatialReferences.WebMercator);
            // CreateRow returns a row that the test does not use, so it is disposed at once.
            overlay.CreateRow(buffer).Dispose();
        }
        var vm = new CreateNewCdpViewModel(WizardLauncher.SharedCdpEngine, new TaskCreationService(new TaskRepository(db), new AnalysisRepository(db)))
            { InputTableName = "ridge_overlay", InputGeodatabasePath = gdb };
        // Three model criteria, with Fuel mapped to FUEL_LOAD below, so Slope and Canopy are the
        // only unmapped criteria.
        foreach (var field in new[] { "Slope", "Canopy", "Fuel" }) vm.Mappings.Add(new FieldMappingRow { ModelField = field });
        vm.Mappings[2].DataSourceField = "FUEL_LOAD";
        // Because FUEL_LOAD is already taken, only SLOPE_PCT and CANOPY_CVR are free columns to
        // offer the model.
        foreach (var column in new[] { "FUEL_LOAD", "SLOPE_PCT", "CANOPY_CVR" }) vm.InputColumns.Add(column);
        var runtime = new RecordingRuntime(MainPaneLocalRuntimeHost.Instance.GetGroundedRuntime()!);
        try
        {
            var suggestions = await vm.SuggestFieldsAsync(runtime, CancellationToken.None);

            // The free columns go to the model with their facts from the table's three rows.
            var columns = JsonDocument.Parse(runtime.Context).RootElement.GetProperty("columns").EnumerateArray()
                .ToDictionary(column => column.GetProperty("name").GetString()!, column => column.GetRawText());
            // The list is compared in order, and the mapped FUEL_LOAD is absent from it.
            Assert.Equal(["SLOPE_PCT", "CANOPY_CVR"], columns.Keys);
            Assert.Equal("""{"max":40,"min":12.5,"name":"SLOPE_PCT","nulls":1,"rows":3,"samples":["12.5","40"],"type":"number"}""", columns["SLOPE_PCT"]);
            // A text column reports null min and max, and no nulls because all three rows hold a
            // value.
            Assert.Equal("""{"max":null,"min":null,"name":"CANOPY_CVR","nulls":0,"rows":3,"samples":["dense","open"],"type":"text"}""", columns["CANOPY_CVR"]);
            // Only unmapped criteria and free columns come back (Parse drops anything else).
            var suggestion = Assert.Single(suggestions);
            Assert.Contains(suggestion.Variable, new[] { "Slope", "Canopy" });
            Assert.Contains(suggestion.Column, new[] { "SLOPE_PCT", "CANOPY_CVR" });
            // One mapping is applied, filling the suggested criterion's DataSourceField.
            Assert.Equal(1, vm.ApplyFieldSuggestions(suggestions));
            Assert.Equal(suggestion.Column, vm.Mappings.Single(row => row.ModelField == suggestion.Variable).DataSourceField);
            // A second apply finds the criterion already mapped and changes nothing, returning 0.
            Assert.Equal(0, vm.ApplyFieldSuggestions(suggestions)); // a mapped criterion is not overwritten
        }
        finally
        {
            MainPaneLocalRuntimeHost.ReleaseHold();
            Directory.Delete(folder, true);
        }
    }
}
