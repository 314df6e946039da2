using Emds.Workflow.Execution;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

/// <summary>What a dry run did: the executor's result and, per task step reached, what it would have run.</summary>
public sealed record PipelineDryRunResult(
    WorkflowExecutionResult Execution,
    IReadOnlyList<PipelineDryRunStep> Steps);

/// <summary>A task step the dry run reached, with its engine and the variables it saw.</summary>
public sealed record PipelineDryRunStep(
    string StepId,
    string StepName,
    string EngineType,
    IReadOnlyList<string> VariableNames,
    int? InputRowCount);

/// <summary>
/// Dry-runs a pipeline with mock variables: the real executor walks the steps (conditions, loops,
/// variables) while task steps run no engine — each passes its input table on and is recorded.
/// </summary>
public static class PipelineDryRunService
{
    /// <summary>
    /// The mock window's starting values: the payload's declared inputs with their defaults, plus
    /// an empty value for every collection variable a loop reads that no input declares.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> DefaultVariables(WorkflowDefinitionPayload? payload)
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (payload == null)
            return result;
        foreach (var input in payload.Inputs)
            result[input.Key] = input.Value;
        foreach (var name in WorkflowDefinitionExecutor.FindCollectionVariableNames(payload))
            result.TryAdd(name, string.Empty);
        return result;
    }

    /// <summary>
    /// Runs the payload (or, with <paramref name="onlyStep"/>, that step alone) on a copy, with
    /// <paramref name="variables"/> as the initial variables.
    /// </summary>
    public static async Task<PipelineDryRunResult> RunAsync(
        WorkflowDefinitionPayload payload,
        IReadOnlyDictionary<string, object?> variables,
        WorkflowDefinitionStep? onlyStep = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The copy keeps the builder's payload untouched by anything the run writes into configs.
        var copy = WorkflowDefinitionJson.Deserialize(WorkflowDefinitionJson.Serialize(payload));
        if (onlyStep != null)
        {
            var step = WorkflowDefinitionJson.DeserializeStep(WorkflowDefinitionJson.SerializeStep(onlyStep));
            copy.Steps.Clear();
            copy.Steps.Add(step);
        }
        var runner = new DryRunTaskRunner();
        var execution = await new WorkflowDefinitionExecutor(runner)
            .ExecuteAsync(copy, variables, ct).ConfigureAwait(false);
        return new PipelineDryRunResult(execution, runner.Steps);
    }

    private sealed class DryRunTaskRunner : IWorkflowTaskRunner
    {
        private readonly List<PipelineDryRunStep> _steps = new();

        public IReadOnlyList<PipelineDryRunStep> Steps => _steps;

        public Task<object?> RunTaskAsync(WorkflowDefinitionStep step, IReadOnlyDictionary<string, object?> variables, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var input = variables.TryGetValue("__previous_step_output_table__", out var previous) ? previous as DataTable : null;
            var engine = WizardLauncher.GetStepConfigString(step, "engine_type");
            _steps.Add(new PipelineDryRunStep(step.Id, step.Name, engine,
                variables.Keys.Where(k => !k.StartsWith("__", StringComparison.Ordinal)).OrderBy(k => k).ToList(),
                input?.Rows.Count));
            // The step's input goes on as its output, so later steps see a table where one would be.
            return Task.FromResult<object?>(input?.Copy());
        }
    }
}
