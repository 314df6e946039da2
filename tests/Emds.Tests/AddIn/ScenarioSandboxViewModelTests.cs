/*
 * Drives ScenarioSandboxViewModel with a CDP summary of two lowest criteria, Soil at 0.25 and
 * Water at 0.75, and sometimes also a NetWeaver summary as the history model. The tests check that
 * the wizard steps stay between 1 and 3, and that requests carry edits only when a row differs
 * from the summary. They also check that a task-settings result feeds both the override and the
 * rows, and how leverage chips are ordered before and after a run.
 */
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.AddIn.Wizards;
using Emds.Core.Insight;

namespace Emds.Tests.AddIn;

/// <summary>The scenario sandbox's step flow and the requests it builds from the user's edits.</summary>
public sealed class ScenarioSandboxViewModelTests
{
    // A CDP summary as CdpModelSummaryJsonFactory writes it: Goal (1) over Soil (2) and Water (3).
    private const string CdpSummary =
        """{"summary_schema_version":1,"model_kind":"cdp","name":"Forest","schema_version":"6","criteria":[{"hblock_id":1,"name":"Goal","level":0,"is_lowest":false},{"hblock_id":2,"name":"Soil","level":1,"parent_hblock_id":1,"is_lowest":true},{"hblock_id":3,"name":"Water","level":1,"parent_hblock_id":1,"is_lowest":true}],"lowest_criteria":[{"hblock_id":2,"name":"Soil"},{"hblock_id":3,"name":"Water"}],"weights":[{"criterion_id":1,"sub_criterion_id":2,"weight":0.250000},{"criterion_id":1,"sub_criterion_id":3,"weight":0.750000}],"alternatives":[],"rules":[]}""";

    // A NetWeaver summary as NetWeaverModelSummaryBuilder writes it.
    private const string NetWeaverSummary =
        """{"summary_schema_version":1,"model_kind":"netweaver","name":"Habitat","schema_version":"6","topics":[{"id":"topic://habitat","id_kind":"synthetic","name":"Habitat"},{"id":"topic://roads","id_kind":"synthetic","name":"Roads"}],"data_links":[{"id":"dl://canopy","id_kind":"synthetic","name":"Canopy","expected_field":"CANOPY"}]}""";

    /// <summary>
    /// The last two arguments supply an optional history model kind and its summary JSON; only the
    /// NetWeaver test passes them.
    /// </summary>
    private static ScenarioSandboxViewModel Cdp(Guid taskId, Guid? parentRunId, string? histKind = null, string? histJson = null) =>
        new(taskId, "Weights", "CDP", "Soil analysis", 2, parentRunId, CdpSummary, histKind, histJson);

    [Fact]
    public void Steps_go_change_test_apply_and_stop_at_both_ends()
    {
        var vm = Cdp(Guid.NewGuid(), null);
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.Equal(1, vm.WizardStep);
        Assert.True(vm.IsChangeStepActive);
        // GoBack at step 1 leaves the step at 1 and raises no PropertyChanged, so the recorded
        // list stays empty.
        vm.GoBack();
        Assert.Equal(1, vm.WizardStep);
        Assert.Empty(changed);

        // Moving from 1 to 2 raises a notification for IsTestStepActive, which a bound view needs
        // to switch panels.
        vm.GoNext();
        Assert.Equal(2, vm.WizardStep);
        Assert.True(vm.IsTestStepActive);
        Assert.False(vm.IsChangeStepActive);
        Assert.Contains(nameof(ScenarioSandboxViewModel.IsTestStepActive), changed);

        // Two GoNext calls from step 2 still end at 3, so the step stops at the last one, apply.
        vm.GoNext();
        vm.GoNext();
        Assert.Equal(3, vm.WizardStep);
        Assert.True(vm.IsApplyStepActive);

        vm.GoBack();
        Assert.True(vm.IsTestStepActive);
    }

    [Fact]
    public void Requests_carry_only_the_changed_weights_and_the_parent_run()
    {
        var taskId = Guid.NewGuid();
        var parentRunId = Guid.NewGuid();
        var vm = Cdp(taskId, parentRunId);
        Assert.True(vm.IsCdp);
        Assert.True(vm.ShowCdpEdits);
        Assert.False(vm.ShowNetWeaverEdits);
        Assert.Equal(new[] { 2, 3 }, vm.CdpWeights.Select(row => row.HBlockId));
        // No row differs from its summary weight yet, so the request carries no ModelEdits at all
        // rather than an empty set.
        Assert.Null(vm.CreateRequest().ModelEdits);

        // Soil goes from 0.25 to 0.5, and the scenario name is padded so the test shows it is
        // trimmed to "More soil".
        vm.CdpWeights.Single(row => row.HBlockId == 2).Weight = 0.5;
        vm.ScenarioName = "  More soil ";

        var run = vm.CreateRequest();
        Assert.Equal(taskId, run.SourceTaskId);
        Assert.Equal(parentRunId, run.ParentRunId);
        Assert.Equal("More soil", run.ScenarioName);
        Assert.False(run.IsTest);
        Assert.False(run.IsPreview);
        var weight = Assert.Single(run.ModelEdits!.CdpWeightOverrides);
        // The override holds the HBlock id, the criterion name, the summary weight 0.25 and the
        // new weight 0.5.
        Assert.Equal(new CdpWeightOverride(2, "Soil", 0.25, 0.5), weight);
        Assert.Equal("cdp", run.ModelEdits.ModelKind);

        // The preview request carries the same overrides as the run request but sets IsPreview.
        var preview = vm.CreatePreviewRequest();
        Assert.True(preview.IsPreview);
        Assert.Equal(run.ModelEdits.CdpWeightOverrides, preview.ModelEdits!.CdpWeightOverrides);

        // The test request is capped at ScenarioSandboxTestService.MaxTestLimit through
        // PreviewLimit.
        var test = vm.CreateTestRequest();
        Assert.True(test.IsTest);
        Assert.False(test.IsPreview);
        Assert.Equal(ScenarioSandboxTestService.MaxTestLimit, test.PreviewLimit);

        var escalation = vm.CreateEscalation();
        Assert.True(escalation.HasEdits);
        Assert.Equal(taskId, escalation.SourceTaskId);

        // Setting the weight back removes the override.
        vm.CdpWeights.Single(row => row.HBlockId == 2).Weight = 0.25;
        Assert.Null(vm.CreateRequest().ModelEdits);
    }

    [Fact]
    public void Descendant_netweaver_model_adds_ignore_edits_beside_the_weights()
    {
        // Passing kind "NETWEAVER" with the NetWeaver summary shows the NetWeaver edits while the
        // model itself stays CDP.
        var vm = Cdp(Guid.NewGuid(), null, "NETWEAVER", NetWeaverSummary);
        Assert.True(vm.ShowNetWeaverEdits);
        Assert.False(vm.IsNetWeaver);

        vm.NetWeaverNodes.Single(node => node.NodeName == "Roads").IsIgnored = true;
        var edits = vm.CreateRequest().ModelEdits!;
        Assert.Equal("netweaver", edits.ModelKind);
        Assert.Equal(new NetWeaverIgnoreOverride("topic://roads", "Roads", true), Assert.Single(edits.NetWeaverIgnoreOverrides));
        Assert.Empty(edits.CdpWeightOverrides);
    }

    [Fact]
    public void Task_settings_result_becomes_the_override_and_its_weight_overrides_show_on_the_rows()
    {
        var vm = Cdp(Guid.NewGuid(), null);
        var parameters = new Dictionary<string, object?>
        {
            ["cdp_weight_overrides"] = """[{"h_block_id":3,"weight":0.6}]""",
        };

        // The result's task name and model path become the request's TaskSettingsOverride, and a
        // status message is set.
        vm.ApplyTaskSettingsResult(new WizardConfigureOnlyResult("CDP", "Weights v2", @"C:\models\forest.cdpx", parameters));

        var request = vm.CreateRequest();
        Assert.Equal("Weights v2", request.TaskSettingsOverride!.TaskName);
        Assert.Equal(@"C:\models\forest.cdpx", request.TaskSettingsOverride.ModelPath);
        // The Water override of 0.6 from the parameters shows on the rows, so it leaves the
        // request as the single weight override.
        Assert.Equal(0.6, Assert.Single(request.ModelEdits!.CdpWeightOverrides).Weight);
        Assert.False(string.IsNullOrWhiteSpace(vm.StatusMessage));
    }

    [Fact]
    public void Leverage_chips_start_from_the_model_and_rank_from_the_run()
    {
        var vm = Cdp(Guid.NewGuid(), null);
        // Before any run, the first chip is Water, the criterion with the larger model weight
        // (0.75 against 0.25).
        Assert.Equal("Water", vm.CdpLeverage.First().Label);
        Assert.False(vm.IsCdpLeverageRanked);

        // Slope has HBlock 4, which the model does not contain, and null result fields; after
        // ranking it gives no chip, and the order is Water then Soil.
        vm.ApplyCdpLeverage(new[]
        {
            new InsightCdpPack.SensitivityWeight("w1", "Goal", 1, "Soil", 2, "0.25", 0.25, 12.5, "Alt B", "2", "0.4"),
            new InsightCdpPack.SensitivityWeight("w2", "Goal", 1, "Water", 3, "0.75", 0.75, 3.0, "Alt C", "3", "0.6"),
            new InsightCdpPack.SensitivityWeight("w3", "Goal", 1, "Slope", 4, "0.1", 0.1, null, null, null, null),
        });

        Assert.True(vm.IsCdpLeverageRanked);
        Assert.Equal(new[] { "Water", "Soil" }, vm.CdpLeverage.Select(chip => chip.Label));
        Assert.Equal(3, vm.CdpLeverage[0].HBlockId);

        // Nothing to rank keeps the chips as they are.
        vm.ApplyNetWeaverLeverage(Array.Empty<InsightSelectionPack.LowestChildCount>(), 10);
        Assert.False(vm.IsNetWeaverLeverageRanked);
    }
}
