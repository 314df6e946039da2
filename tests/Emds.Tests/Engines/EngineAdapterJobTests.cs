/*
 * Drives the CDP, NetWeaver and Zallevex engine adapters against the sample models and stand table
 * from EngineTestData, which is disposed after each test. The CDP tests list leaf criteria, split
 * priority scores into per-criterion contributions within a session, and run the model with
 * validation settings. The NetWeaver test reads model metadata and input curves. The Zallevex test
 * lists questions and runs the external engine through DefaultProcessRunner.
 */
using Emds.Engines;
using Emds.Engines.Adapters;
using Emds.Engines.Contracts;

namespace Emds.Tests.Engines;

public sealed class EngineAdapterJobTests
{
    private static readonly Dictionary<string, string> CdpMappings = new() { ["SLOPE"] = "Slope", ["COVER"] = "Cover" };

    [Fact]
    public async Task Cdp_lists_leaf_criteria_and_a_session_splits_scores_into_contributions()
    {
        using var data = new EngineTestData();
        var adapter = new CdpEngineAdapter();

        var leaves = await adapter.ListLeafCriteriaAsync(data.Cdp);
        using var session = await adapter.CreateSessionAsync(data.Cdp, EngineTestData.Stands(), CdpMappings, "OBJECTID", "NAME");
        var contributions = await session.GetContributionsAsync();

        Assert.Equal(new[] { new CdpLeafCriterion(2, "Slope", "Slope in percent", ""), new CdpLeafCriterion(3, "Cover", "", "") }, leaves);
        Assert.Equal(new[] { 1, 2 }, session.Levels.Select(l => l.LevelId));
        // Stand A: slope 10 of [0 - 50] rates 0.2 at weight 0.75; Dense rates 1 at weight 0.25.
        Assert.Equal(new[] { 0.15, 0.6, 0.375 }, EngineRoutingTaskRunnerTests.Rounded(contributions, "Slope"));
        Assert.Equal(new[] { 0.25, 0.0, 0.125 }, EngineRoutingTaskRunnerTests.Rounded(contributions, "Cover"));
    }

    [Fact]
    public async Task Cdp_run_rejects_an_unmapped_criterion_and_reports_unrated_rows()
    {
        using var data = new EngineTestData();
        var adapter = new CdpEngineAdapter();
        var stands = EngineTestData.Stands();
        stands.Rows[1]["SLOPE"] = DBNull.Value;

        // COVER is left unmapped here, so the model's Cover criterion has no input, and the error
        // message names it.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            adapter.RunAsync(data.Cdp, stands, new Dictionary<string, string> { ["SLOPE"] = "Slope" }, "OBJECTID", "NAME"));
        // With TreatAsUnrated, the row whose slope was cleared is kept instead of raising, and its
        // score comes back null.
        var run = await adapter.RunAsync(data.Cdp, stands, CdpMappings, "OBJECTID", "NAME",
            new CdpValidationSettings(Unrated: CdpMissingValuePolicy.TreatAsUnrated));

        Assert.Contains("'Cover'", error.Message);
        // The scores 0.4 and 0.5 equal the per-stand sums of the contributions in the session
        // test: 0.15 + 0.25 and 0.375 + 0.125.
        Assert.Equal(new double?[] { 0.4, null, 0.5 }, EngineTestData.Column(run.Output, "PriorityScores").Select(v => v is double d ? Math.Round(d, 6) : (double?)null));
        // The single cleared row is counted both by the run and by validation, and mapped_fields
        // counts the two mappings.
        Assert.Equal("1", run.Metadata["unrated_count"]);
        Assert.Equal("1", run.Metadata["validation_unrated_count"]);
        Assert.Equal("2", run.Metadata["mapped_fields"]);
    }

    [Fact]
    public async Task NetWeaver_lists_topics_variables_tree_and_input_curves()
    {
        using var data = new EngineTestData();
        var adapter = new NetWeaverEngineAdapter();

        var metadata = await adapter.ListMetadataAsync(data.NetWeaver);
        var curves = await adapter.ReadInputCurvesAsync(data.NetWeaver);

        Assert.Equal("Habitat", metadata.ModelName);
        Assert.Equal(new[] { "Gentle", "Shaded", "Suitable" }, metadata.Topics.Select(t => t.Name));
        Assert.Equal(new[] { "Gentle", "Shaded", "Suitable" }, metadata.SummaryTopics.Select(t => t.Name));
        // Each input variable is paired with the field the model expects for it; for Slope that
        // field is SLOPE.
        Assert.Equal(new[] { ("Canopy", "Canopy"), ("Slope", "SLOPE") }, metadata.InputVariables.Select(v => (v.Name, v.ExpectedField)));
        var suitable = metadata.TopicTree.Single(t => t.Name == "Suitable");
        Assert.Equal("Suitable habitat", suitable.DisplayName);
        Assert.Equal(new[] { "Gentle", "Shaded" }, suitable.Children.Select(c => c.Name));
        Assert.All(metadata.TopicTree, t => Assert.True(t.IsSelectable));
        Assert.Equal(new[] { "Canopy", "Slope" }, curves.Select(c => c.Variable));
        // The second curve, for Slope, has points at x = 10 and x = 40.
        Assert.Equal(new double?[] { 10, 40 }, curves[1].Points.Select(p => p.X));
    }

    [Fact]
    public async Task Zallevex_lists_questions_and_fails_when_the_program_fails()
    {
        using var data = new EngineTestData();
        var adapter = new ZallevexEngineAdapter(Path.Combine(EngineTestData.EnginesRoot, "ZALLEVEX"), new DefaultProcessRunner());

        var questions = await adapter.ListQuestionsAsync(data.Zallevex);
        // The model file does not exist, so the external program exits with an error, and the
        // adapter reports its exit code in an InvalidOperationException.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            adapter.RunAsync(Path.Combine(data.Folder, "missing.ksl"), EngineTestData.Stands(), new[] { "Slope=SLOPE" }));

        Assert.Equal(new[] { "Slope", "Cover" }, questions);
        Assert.Contains("exited with code", error.Message);
    }
}
