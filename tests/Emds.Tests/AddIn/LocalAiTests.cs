using System.Text.Json;
using Emds.AddIn.Presentation;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.Services.AskEmds;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.Core.Insight;
using Emds.Tests.Core;

namespace Emds.Tests.AddIn;

/// <summary>
/// The tests that use the main pane's one local-AI runtime (MainPaneLocalRuntimeHost and
/// InsightRuntimeOwner are process-wide, and so is the AI lock) run alone, after the others.
/// The fixture turns the assistant on through UiPreferences, pointed at the llama-server stand-in,
/// and stops the runtime at the end.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LocalAiHost : ICollectionFixture<LocalAiSettings> { public const string Name = "Local AI host"; }

public sealed class LocalAiSettings : IDisposable
{
    public LocalAiSettings()
    {
        var model = Path.Combine(TestEnvironment.Root, "assistant.gguf");
        File.WriteAllBytes(model, "GGUF\u0003\0\0\0"u8.ToArray());
        // Paths first: turning the assistant on with no model would start the model download.
        UiPreferences.Instance.InsightServerPath = InsightNarrationTests.ServerPath();
        UiPreferences.Instance.InsightModelPath = model;
        UiPreferences.Instance.InsightEnabled = true;
    }

    public void Dispose()
    {
        MainPaneLocalRuntimeHost.ReleaseHold();
        InsightRuntimeOwner.Shutdown();
    }
}

[Collection(LocalAiHost.Name)]
public sealed class LocalAiTests
{
    [Fact]
    public void Preferences_LiveInTheTestProcessesOwnDataHome()
    {
        Assert.Equal(TestEnvironment.DataHome, Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        Assert.StartsWith(TestEnvironment.DataHome, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // The fixture's settings went through the shared instance into the temp prefs file.
        using var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(TestEnvironment.DataHome, "Emds", "ui-prefs.json")));
        Assert.True(saved.RootElement.GetProperty("insight_enabled").GetBoolean());
        Assert.Equal(UiPreferences.Instance.InsightModelPath, saved.RootElement.GetProperty("insight_model_path").GetString());
        Assert.StartsWith(TestEnvironment.Root, UiPreferences.Instance.InsightModelPath);
        Assert.Null(UiPreferences.Instance.LastPersistenceError);
    }

    // ---- Ask EMDS: a grounded answer, and the refusals that need no server ----

    private const string Question = "Which engine does the Fire risk task use?";

    /// <summary>Facts shaped as EmdsMainViewModel.BuildAskFactsAsync builds them, for one selected task.</summary>
    private static AskEmdsFacts Facts(bool withGuide)
    {
        var task = new Dictionary<string, object>
        {
            ["name"] = "Fire risk", ["engine"] = "CDP", ["setup"] = "Ready", ["input"] = "stands",
            ["last_completed_run"] = "2025-05-02T14:00:00Z", ["results"] = new List<object> { "Fire risk score" },
            ["description"] = null,
        };
        var project = new Dictionary<string, object>
        {
            ["selection"] = new Dictionary<string, object> { ["kind"] = "task", ["name"] = "Fire risk" },
            ["workspace"] = "Blue Ridge",
            ["study_area"] = new Dictionary<string, object> { ["name"] = "North unit", ["description"] = null },
            ["analysis"] = new Dictionary<string, object> { ["name"] = "Fuels 2025", ["description"] = "Stands to treat first." },
            ["task_count"] = 1L,
            ["tasks"] = new List<object> { task },
        };
        var models = new Dictionary<string, object>
        {
            ["Fire risk"] = new Dictionary<string, object?> { ["engine"] = "CDP", ["model_file"] = "fuels.cdpx", ["summary"] = null },
        };
        var runs = new[]
        {
            new Dictionary<string, object> { ["task"] = "Fire risk", ["status"] = "Completed", ["kind"] = "Task", ["when"] = "2025-05-02T14:00:00Z" },
        };
        // The chat panel replaces Help with the guide entries it finds for the question.
        return new AskEmdsFacts(project, models, null, runs, withGuide ? EmdsHelpGuide.Find(Question, "en", 3) : null);
    }

    [Theory]
    [InlineData(true, "help")]     // the stand-in names "help" (the first enum value the prompt holds)...
    [InlineData(false, "project")] // ...which becomes "project" when no guide entries were sent
    public async Task Ask_AnswersFromTheFactsThroughTheLocalRuntime(bool withGuide, string source)
    {
        var facts = Facts(withGuide);
        try
        {
            var answer = await AskEmdsChatService.AskAsync(Question, facts,
                MainPaneLocalRuntimeHost.Instance.GetGroundedRuntime(), Resources.ResourceString, CancellationToken.None);

            Assert.False(answer.IsRefused, answer.Refusal);
            Assert.Equal(Question, answer.Question);
            Assert.True(answer.InFacts);
            Assert.Equal(source, answer.Source);
            Assert.Equal(0, answer.Tier); // the fullest facts fitted
            Assert.Empty(answer.UnverifiedNumbers);
            Assert.Equal(facts.Help?.Select(entry => entry.Title) ?? [], answer.GuideTopics);
            // The stand-in answers with text it copied from the FACTS it was sent.
            Assert.Contains("emds.ask_facts/v1", answer.Text);
            Assert.Equal(InsightRuntimePhase.Loaded, InsightRuntimeOwner.Current!.Phase);
        }
        finally
        {
            AssertReleaseStopsTheRuntime();
        }
    }

    [Theory]
    [InlineData("   ", true, "AskEmdsChatEmpty")]
    [InlineData(Question, false, "AskEmdsChatUnavailable")]
    public async Task Ask_RefusesWithoutQuestionOrRuntime(string question, bool withRuntime, string reasonKey)
    {
        var answer = await AskEmdsChatService.AskAsync(question, Facts(true),
            withRuntime ? MainPaneLocalRuntimeHost.Instance.GetGroundedRuntime() : null, Resources.ResourceString, CancellationToken.None);

        Assert.True(answer.IsRefused);
        Assert.Equal(Resources.ResourceString(reasonKey), answer.Refusal);
        Assert.Equal((question.Trim(), "", false, "none"), (answer.Question, answer.Text, answer.InFacts, answer.Source));
        Assert.Null(InsightRuntimeOwner.Current); // nothing was started
    }

    // ---- Workflow drafting ----

    /// <summary>An analysis with one CDP task, as EmdsMainViewModel.BuildWorkflowAssistantContext gathers it.</summary>
    internal static WorkflowAssistantContext DraftContext()
    {
        var model = Path.Combine(TestEnvironment.Root, "fuels.cdpx");
        File.WriteAllText(model, "<CDP />");
        var analysisId = Guid.NewGuid();
        return WorkflowAssistantContextBuilder.Build(
            new WorkflowAssistantScope(Guid.NewGuid(), Guid.NewGuid(), analysisId, "Analysis", analysisId),
            [new WorkflowAssistantModel("CDP", model, ["Slope", "Canopy"], ["Fuel"], null)],
            ["OBJECTID", "SLOPE_PCT", "CANOPY"],
            [],
            MainPaneHelpCatalog.GetTopics(ContextKind.Analysis, "CDP").Select(topic => new WorkflowAssistantHelp(
                topic.Id, Resources.ResourceString(topic.TitleResourceKey), Resources.ResourceString(topic.BodyResourceKey))),
            [],
            []);
    }

    [Fact]
    public async Task Draft_TheStandInsAnswerPassesTheValidator_WithTheMappingLeftToTheUser()
    {
        var context = DraftContext();
        try
        {
            var result = await new WorkflowAssistantService().GenerateAsync(
                "Rank the stands by fire risk with the CDP model.", context,
                MainPaneLocalRuntimeHost.Instance.GetRuntime()!, CancellationToken.None);

            // The stand-in follows the schema's $ref into the step and answers only the config keys the request limits
            // (engine, model, fields, topics): one task step, with the field mapping left as incomplete configuration.
            Assert.True(result.CanOpenBuilder);
            Assert.Equal("task", Assert.Single(result.Proposal.Payload.Steps).StepType);
            Assert.All(result.Issues, issue => Assert.True(issue.IsIncompleteConfiguration && !issue.BlocksHandoff));
        }
        finally
        {
            AssertReleaseStopsTheRuntime();
        }
    }

    [Fact]
    public async Task Draft_AsksOrRejectsBeforeCallingTheRuntime()
    {
        var context = DraftContext();
        var runtime = MainPaneLocalRuntimeHost.Instance.GetRuntime()!;
        var missing = Path.Combine(TestEnvironment.Root, "gone", "fuels-2024.cdpx");

        var asked = await new WorkflowAssistantService().GenerateAsync(
            $"Rank the stands with \"{missing}\".", context, runtime, CancellationToken.None);
        Assert.True(asked.NeedsClarification);
        Assert.Empty(asked.Issues);
        Assert.Equal(context.Fingerprint, asked.Proposal.ContextFingerprint);
        Assert.Equal([string.Format(Resources.ResourceString("MainPaneAssistantMissingModelFormat"), missing)], asked.Proposal.Questions);

        var blank = await new WorkflowAssistantService().GenerateAsync(" ", context, runtime, CancellationToken.None);
        Assert.Null(blank.Proposal);
        Assert.Equal("MainPaneAssistantInvalidObjective", Assert.Single(blank.Issues).ResourceKey);
        Assert.Null(InsightRuntimeOwner.Current); // nothing was started
    }

    /// <summary>The pane's release stops the stand-in: the owner drops the runtime once its child has exited.</summary>
    private static void AssertReleaseStopsTheRuntime()
    {
        var runtime = InsightRuntimeOwner.Current;
        MainPaneLocalRuntimeHost.ReleaseHold();
        Assert.Null(InsightRuntimeOwner.Current);
        if (runtime is not null) Assert.Equal(InsightRuntimePhase.Stopped, runtime.Phase);
    }
}
