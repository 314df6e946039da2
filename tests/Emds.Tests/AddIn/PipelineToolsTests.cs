/*
 * Checks PipelineDryRunService on a payload that loops over "A,B" with a CDP task inside and ends
 * with a PORTFOLIO task. DefaultVariables seeds the declared inputs and gives the
 * collect_rows_into target "scores" an empty string. RunAsync walks the steps without an engine
 * and records one entry per task visit, so the loop's child appears once per list item. Given a
 * single step, it runs only that step and leaves the payload's two top-level steps untouched.
 */
using Emds.AddIn.Services;
using Emds.Workflow.Steps;

namespace Emds.Tests.AddIn;

/// <summary>The pipeline builder's dry run.</summary>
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
        // "A,B" yields two iterations of score, then last.
        Assert.Equal(["score", "score", "last"], whole.Steps.Select(step => step.StepId));
        Assert.Equal(["CDP", "CDP", "PORTFOLIO"], whole.Steps.Select(step => step.EngineType));
        Assert.Contains("stand", whole.Steps[0].VariableNames);

        var only = await PipelineDryRunService.RunAsync(payload, defaults, payload.Steps[1]);
        Assert.Equal("last", Assert.Single(only.Steps).StepId);
        Assert.Equal(2, payload.Steps.Count);
    }
}
