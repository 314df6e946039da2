using Emds.AddIn.Services;
using Emds.Workflow.Steps;

namespace Emds.Tests.AddIn;

/// <summary>The pipeline builder's dry run and the log viewer.</summary>
public sealed class PipelineToolsTests
{
    private static WorkflowDefinitionPayload Pipeline() => WorkflowDefinitionJson.Deserialize("""
        {
          "name": "Each stand",
          "inputs": { "stands": "A,B" },
          "steps": [
            { "id": "loop", "step_type": "for_loop", "config": { "loop_type": "each", "list_value": "{{ stands }}", "variable_name": "stand" },
              "children": [ { "id": "score", "step_type": "task", "name": "Score", "config": { "engine_type": "CDP", "collect_rows_into": "scores" } } ] },
            { "id": "last", "step_type": "task", "name": "Rank", "config": { "engine_type": "PORTFOLIO" } }
          ]
        }
        """);

    [Fact]
    public async Task DryRun_WalksTheStepsWithMockVariables_WithoutRunningAnEngine()
    {
        var payload = Pipeline();
        var defaults = PipelineDryRunService.DefaultVariables(payload);
        Assert.Equal(("A,B", ""), (defaults["stands"]?.ToString(), defaults["scores"]));

        var whole = await PipelineDryRunService.RunAsync(payload, defaults);
        Assert.True(whole.Execution.Success, whole.Execution.ErrorMessage);
        Assert.Equal(["score", "score", "last"], whole.Steps.Select(step => step.StepId));
        Assert.Equal(["CDP", "CDP", "PORTFOLIO"], whole.Steps.Select(step => step.EngineType));
        Assert.Contains("stand", whole.Steps[0].VariableNames);

        var only = await PipelineDryRunService.RunAsync(payload, defaults, payload.Steps[1]);
        Assert.Equal("last", Assert.Single(only.Steps).StepId);
        Assert.Equal(2, payload.Steps.Count);
    }

    [Fact]
    public async Task LogViewer_ReadsEntriesNewestFirst_WithLevelsAndDetails_AndExportsThem()
    {
        var folder = Directory.CreateTempSubdirectory("emds-log-").FullName;
        try
        {
            var log = Path.Combine(folder, "emds-startup-diag.log");
            File.WriteAllText(log, """
                [2026-12-01 08:00:00.000] ArcGIS Pro session start.
                [2026-12-01 08:00:05.250] !! EXCEPTION in LoadAsync
                   [0] System.IO.IOException: boom
                [2026-12-01 08:00:06.000] Overlay: warning, layer missing
                """);

            var entries = await LogViewerService.LoadAsync(log);

            Assert.Equal(["Warning", "Error", "Info"], entries.Select(entry => entry.Level));
            Assert.Equal(("LoadAsync", "[0] System.IO.IOException: boom"), (entries[1].Source, entries[1].Details.Trim()));
            Assert.Empty(await LogViewerService.LoadAsync(Path.Combine(folder, "missing.log")));
            var export = Path.Combine(folder, "export.tsv");
            await LogViewerService.ExportAsync(entries, export);
            Assert.Equal(5, File.ReadAllLines(export).Length);
        }
        finally { Directory.Delete(folder, true); }
    }
}
