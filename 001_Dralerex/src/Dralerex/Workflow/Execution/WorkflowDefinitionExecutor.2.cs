/*
 * Runs a workflow as a tree of steps walked depth-first, with one WorkflowExecutionResult shared
 * by every step: handlers read and overwrite its Variables in place and append to its Events.
 * ExecuteAsync seeds the variables and runs the top-level list through ExecuteStepsAsync, which
 * logs each step and passes it to DispatchAsync to pick a handler from the step_type string.
 * Composite handlers call ExecuteStepsAsync again for their child lists. A failure therefore rises
 * through every enclosing step until continue_on_error, a TRY_CATCH or ExecuteAsync stops it.
 */
using System.Linq;
using System.Text.Json;
using Dralerex.Workflow.Steps;

namespace Dralerex.Workflow.Execution;

/// <summary>
/// Runs a <see cref="WorkflowDefinitionPayload"/> natively in .NET.
///
/// <para>Key invariants:
/// <list type="number">
///   <item>Variables are resolved via <see cref="VariableResolver"/> at
///   each step's consumption point.</item>
///   <item>Every step records started / succeeded / failed / skipped events.
///   A failing step aborts the run unless it has <c>continue_on_error</c>;
///   the run's error message is then stored on the result.</item>
///   <item><see cref="MaxNestingDepth"/> guards against runaway recursion.</item>
/// </list>
/// </para>
/// </summary>
public sealed class WorkflowDefinitionExecutor
{
    /// <summary>
    /// Top-level steps run at depth 0 and each dispatch adds one, so the children of a step at
    /// depth 16 arrive with 17 and throw before any of them runs, failing that enclosing step.
    /// </summary>
    public const int MaxNestingDepth = 16;

    private readonly IWorkflowTaskRunner _taskRunner;

    public WorkflowDefinitionExecutor(IWorkflowTaskRunner taskRunner)
    {
        _taskRunner = taskRunner;
    }

    /// <summary>
    /// Execute <paramref name="payload"/>. <paramref name="initialVariables"/>
    /// (optional) pre-seeds the variable dictionary — useful for scheduled runs
    /// or workflow previews.
    /// </summary>
    public async Task<WorkflowExecutionResult> ExecuteAsync(
        WorkflowDefinitionPayload payload,
        IReadOnlyDictionary<string, object?>? initialVariables = null,
        CancellationToken ct = default)
    {
        // Initial variables are written with the indexer and inputs below use TryAdd, so the
        // caller wins: initialVariables {x: 1} with inputs {x: 2} leaves x = 1.
        var result = new WorkflowExecutionResult();
        if (initialVariables is not null)
            foreach (var kv in initialVariables) result.Variables[kv.Key] = kv.Value;

        // Workflow-level inputs ride into variables too (so {{ input_x }} works
        // at depth 0 without nested step.set_variable bookkeeping).
        foreach (var kv in payload.Inputs)
            result.Variables.TryAdd(kv.Key, kv.Value);

        // Catches every exception, including the OperationCanceledException from a cancelled
        // token, so failure is reported through the result rather than thrown; each level rethrows
        // with throw;, so ErrorMessage is the innermost message.
        try
        {
            await ExecuteStepsAsync(payload.Steps, result, depth: 0, ct);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    private async Task ExecuteStepsAsync(
        IEnumerable<WorkflowDefinitionStep> steps,
        WorkflowExecutionResult result,
        int depth,
        CancellationToken ct)
    {
        // Checked per list before any step runs, so even an empty child list past the limit
        // throws.
        if (depth > MaxNestingDepth)
            throw new InvalidOperationException(
                $"Workflow nesting exceeded {MaxNestingDepth} levels.");

        foreach (var step in steps)
        {
            // Checked only between steps; a running step stops only if its handler or the task
            // runner observes ct.
            ct.ThrowIfCancellationRequested();

            // A disabled step gets only a Skipped event, with no Started event, and none of its
            // children run.
            if (!step.Enabled)
            {
                result.Events.Add(new StepEvent(
                    StepId: step.Id, Name: step.Name, StepType: step.StepType,
                    Status: StepEventStatus.Skipped, Reason: "disabled", DateTime.UtcNow));
                continue;
            }

            result.Events.Add(new StepEvent(
                StepId: step.Id, Name: step.Name, StepType: step.StepType,
                Status: StepEventStatus.Started, Reason: null, DateTime.UtcNow));

            try
            {
                await DispatchAsync(step, result, depth + 1, ct);
                result.Events.Add(new StepEvent(
                    StepId: step.Id, Name: step.Name, StepType: step.StepType,
                    Status: StepEventStatus.Succeeded, Reason: null, DateTime.UtcNow));
            }
            catch (Exception ex)
            {
                // The exception is swallowed and the next sibling runs. Since children log Failed
                // before rethrowing, a deep failure adds a Failed event for each enclosing step
                // until one continues or a TRY_CATCH catches it.
                if (step.ContinueOnError)
                    result.Events.Add(new StepEvent(
                        StepId: step.Id, Name: step.Name, StepType: step.StepType,
                        Status: StepEventStatus.Warning, Reason: ex.Message, DateTime.UtcNow));
                else
                {
                    result.Events.Add(new StepEvent(
                        StepId: step.Id, Name: step.Name, StepType: step.StepType,
                        Status: StepEventStatus.Failed, Reason: ex.Message, DateTime.UtcNow));
                    throw;
                }
            }
        }
    }

    private async Task DispatchAsync(
        WorkflowDefinitionStep step,
        WorkflowExecutionResult result,
        int depth,
        CancellationToken ct)
    {
        // FromWire throws ArgumentException for unknown strings such as "Task", recorded as this
        // step's failure.
        switch (StepTypeJson.FromWire(step.StepType))
        {
            case StepType.Task:
                await ExecuteTaskAsync(step, result, depth, ct);
                break;
            case StepType.SetVariable:
                ExecuteSetVariable(step, result);
                break;
            case StepType.ForLoop:
                await ExecuteForLoopAsync(step, result, depth, ct);
                break;
            case StepType.IfElse:
                await ExecuteIfElseAsync(step, result, depth, ct);
                break;
            case StepType.Log:
                ExecuteLog(step, result);
                break;
            case StepType.TryCatch:
                await ExecuteTryCatchAsync(step, result, depth, ct);
                break;
            default:
                throw new InvalidOperationException($"Unknown step_type: {step.StepType}");
        }
    }

    // -------------------- TASK --------------------

    private async Task ExecuteTaskAsync(WorkflowDefinitionStep step, WorkflowExecutionResult result, int depth, CancellationToken ct)
    {
        // Only presence is checked; the runner receives the whole step, not this value.
        var engine = ConfigString(step, "engine_type");
        if (string.IsNullOrEmpty(engine))
            throw new InvalidOperationException($"TASK step '{step.Name}' is missing required config 'engine_type'.");

        var taskResult = await _taskRunner.RunTaskAsync(step, result.Variables, ct);
        // last_task_result is overwritten even with null, while __previous_step_output_table__
        // changes only on a non-null result and so keeps the latest non-null output.
        result.Variables["last_task_result"] = taskResult;
        result.Variables["last_task_id"] = step.Id;
        if (taskResult is not null)
            result.Variables["__previous_step_output_table__"] = taskResult;

        var storeAs = ConfigString(step, "store_result_as");
        if (!string.IsNullOrEmpty(storeAs)) result.Variables[storeAs] = taskResult;

        // Children run after the task, so they can read last_task_result.
        if (step.Children.Count > 0)
            await ExecuteStepsAsync(step.Children, result, depth, ct);
    }

    // -------------------- SET_VARIABLE --------------------

    private void ExecuteSetVariable(WorkflowDefinitionStep step, WorkflowExecutionResult result)
    {
        var name = ConfigString(step, "variable_name");
        if (string.IsNullOrEmpty(name))
            throw new InvalidOperationException($"SET_VARIABLE step '{step.Name}' missing 'variable_name'.");
        // Only a string value is resolved, and the result is text: with n = 5, "{{ n }}" stores
        // "5". Other JSON values are stored as ConfigGet converted them.
        var raw = ConfigGet(step, "value");
        var resolved = VariableResolver.Resolve(raw, result.Variables);
        // All scopes share one flat dictionary; any scope other than workflow_input behaves like
        // local.
        var scope = ConfigString(step, "scope") ?? "local";

        // Only presence is checked, so a name set by an earlier step is kept too; an absent name
        // is created.
        if (scope == "workflow_input" && result.Variables.ContainsKey(name))
            return;   // preserves workflow input
        result.Variables[name] = resolved;
    }

    // -------------------- FOR_LOOP --------------------

    private async Task ExecuteForLoopAsync(WorkflowDefinitionStep step, WorkflowExecutionResult result, int depth, CancellationToken ct)
    {
        // Any loop_type other than "each" runs the range form; the loop variable keeps its last
        // value after the loop.
        var loopType = ConfigString(step, "loop_type") ?? "range";
        var varName  = ConfigString(step, "variable_name") ?? "loop_index";

        if (loopType == "each")
        {
            var listValue = ConfigGet(step, "list_value");
            var resolvedList = VariableResolver.Resolve(listValue, result.Variables);
            var items = NormalizeList(resolvedList);
            var indexVar = ConfigString(step, "index_variable_name");

            // A null or empty list skips the children without error; indexVar receives the
            // zero-based int position.
            for (var i = 0; i < items.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                result.Variables[varName] = items[i];
                if (!string.IsNullOrEmpty(indexVar)) result.Variables[indexVar] = i;
                await ExecuteStepsAsync(step.Children, result, depth, ct);
            }
            return;
        }

        // RANGE
        var startVal = (int)OperatorEvaluator.CoerceFloat(VariableResolver.Resolve(ConfigGet(step, "start"), result.Variables));
        var endVal   = (int)OperatorEvaluator.CoerceFloat(VariableResolver.Resolve(ConfigGet(step, "end"),   result.Variables));
        var stepVal  = (int)OperatorEvaluator.CoerceFloat(VariableResolver.Resolve(ConfigGet(step, "step"),  result.Variables));
        if (stepVal == 0) throw new InvalidOperationException("FOR_LOOP step cannot be 0.");

        // end is inclusive: start 1, end 5, step 2 gives inclusiveEnd 6 and i = 1, 3, 5; start 5,
        // end 1, step -2 gives 0 and i = 5, 3, 1. A start past end in the step's direction runs
        // nothing.
        var inclusiveEnd = endVal + (stepVal > 0 ? 1 : -1);
        for (var i = startVal; stepVal > 0 ? i < inclusiveEnd : i > inclusiveEnd; i += stepVal)
        {
            ct.ThrowIfCancellationRequested();
            result.Variables[varName] = i;
            await ExecuteStepsAsync(step.Children, result, depth, ct);
        }
    }

    // -------------------- IF_ELSE --------------------

    private async Task ExecuteIfElseAsync(WorkflowDefinitionStep step, WorkflowExecutionResult result, int depth, CancellationToken ct)
    {
        // variable_name is a plain key, not a template; a missing variable gives actual null,
        // compared as "" by equals and 0 by numeric operators.
        var varName  = ConfigString(step, "variable_name") ?? string.Empty;
        var op       = ConfigString(step, "operator")      ?? "equals";
        var expected = VariableResolver.Resolve(ConfigGet(step, "expected_value"), result.Variables);
        var second   = VariableResolver.Resolve(ConfigGet(step, "second_value"),  result.Variables);

        object? actual = result.Variables.TryGetValue(varName, out var av) ? av : null;

        bool conditionMet;
        try
        {
            // An unknown operator throws, so a misspelt operator silently takes the else branch.
            conditionMet = OperatorEvaluator.Evaluate(op, actual, expected, second);
        }
        catch
        {
            conditionMet = false;
        }

        // ElseChildren defaults to empty, so a false condition with no else steps does nothing.
        var branch = conditionMet ? step.Children : step.ElseChildren;
        await ExecuteStepsAsync(branch, result, depth, ct);
    }

    // -------------------- LOG --------------------

    private void ExecuteLog(WorkflowDefinitionStep step, WorkflowExecutionResult result)
    {
        // This Succeeded event carries the message; ExecuteStepsAsync adds its own, so a LOG step
        // yields Started plus two Succeeded events.
        var message = VariableResolver.ResolveString(ConfigString(step, "message"), result.Variables);
        result.Events.Add(new StepEvent(
            StepId: step.Id, Name: step.Name, StepType: step.StepType,
            Status: StepEventStatus.Succeeded, Reason: message, DateTime.UtcNow));
    }

    // -------------------- TRY_CATCH --------------------

    private async Task ExecuteTryCatchAsync(WorkflowDefinitionStep step, WorkflowExecutionResult result, int depth, CancellationToken ct)
    {
        var errVar = ConfigString(step, "error_variable") ?? "last_error";
        // Removing it first stops an earlier error message surviving a successful body.
        result.Variables.Remove(errVar);
        try
        {
            await ExecuteStepsAsync(step.Children, result, depth, ct);
        }
        catch (Exception ex)
        {
            // ElseChildren act as the catch block; cancellation and nesting-limit errors land here
            // too, and an exception from the catch block propagates.
            result.Variables[errVar] = ex.Message;
            await ExecuteStepsAsync(step.ElseChildren, result, depth, ct);
        }
    }

    // -------------------- helpers --------------------

    private static object? ConfigGet(WorkflowDefinitionStep step, string key)
        => step.Config.TryGetValue(key, out var v) ? (v is JsonElement je ? JsonElementToObject(je) : v) : null;

    /// <summary>
    /// Non-strings use ToString: JSON 3 becomes long 3 and "3", true gives "True"; absent keys and
    /// JSON null give null.
    /// </summary>
    private static string? ConfigString(WorkflowDefinitionStep step, string key)
        => ConfigGet(step, key) switch
        {
            null        => null,
            string s    => s,
            var other   => other.ToString(),
        };

    /// <summary>
    /// Whole numbers fitting a long become long, others double (1e30); arrays and objects convert
    /// recursively, and duplicate property names make ToDictionary throw.
    /// </summary>
    private static object? JsonElementToObject(JsonElement e) => e.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => e.GetString(),
        System.Text.Json.JsonValueKind.Number => e.TryGetInt64(out var l) ? (object)l : e.GetDouble(),
        System.Text.Json.JsonValueKind.True   => true,
        System.Text.Json.JsonValueKind.False  => false,
        System.Text.Json.JsonValueKind.Null   => null,
        System.Text.Json.JsonValueKind.Array => e.EnumerateArray().Select(JsonElementToObject).ToList(),
        System.Text.Json.JsonValueKind.Object => e.EnumerateObject().ToDictionary(
            p => p.Name,
            p => JsonElementToObject(p.Value)),
        _ => e.ToString(),
    };

    /// <summary>
    /// An existing IList&lt;object?&gt; is returned as the same instance. A string starting with
    /// "[" is parsed as JSON, and invalid JSON throws. Other strings split on commas, trimmed,
    /// empties dropped ("a, b,,c" gives a, b, c). A scalar becomes a one-item list.
    /// </summary>
    private static IList<object?> NormalizeList(object? value) => value switch
    {
        null                       => new List<object?>(),
        IList<object?> list        => list,
        System.Collections.IEnumerable enumerable when value is not string
            => enumerable.Cast<object?>().ToList(),
        string s when s.StartsWith("[")  => JsonElementToObject(System.Text.Json.JsonDocument.Parse(s).RootElement) as IList<object?> ?? new List<object?>(),
        string s                          => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Cast<object?>().ToList(),
        _                                 => new List<object?> { value },
    };
}
