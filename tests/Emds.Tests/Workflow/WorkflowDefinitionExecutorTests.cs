/*
 * Exercises WorkflowDefinitionExecutor on workflow JSON built from strings. Step writes one step
 * object and Payload wraps the steps in a definition whose input region is "north". The executor
 * resolves {{ }} placeholders from workflow variables, runs the steps in order, hands task steps
 * to an IWorkflowTaskRunner, and reports success, variables and per-step events. RecordingRunner
 * stands in for the engines so a test can see the resolved config each task received and the
 * iteration index it ran under. The tests cover config resolution, loops, if/else operators,
 * failure handling, cancellation and resuming from a checkpoint.
 */
using System.Data;
using System.Text.Json;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;

namespace Emds.Tests.Workflow;

public class WorkflowDefinitionExecutorTests
{
    /// <summary>Records each task step it is handed and answers with a one-row table, or throws when told to.</summary>
    private sealed class RecordingRunner : IWorkflowTaskRunner
    {
        /// <summary>
        /// Steps and Iterations each gain one entry per call, so the same index in both describes
        /// the same call.
        /// </summary>
        public List<WorkflowDefinitionStep> Steps { get; } = new();
        public List<object?> Iterations { get; } = new();

        public Task<object?> RunTaskAsync(WorkflowDefinitionStep step, IReadOnlyDictionary<string, object?> variables, CancellationToken ct = default)
        {
            Steps.Add(step);
            // Outside a loop the index variable is absent, so TryGetValue leaves index null and a
            // null is recorded.
            variables.TryGetValue(WorkflowIterationVariables.IterationIndex, out var index);
            Iterations.Add(index);
            // Any "fail" key triggers the failure, whatever its value.
            if (step.Config.ContainsKey("fail")) throw new InvalidOperationException("engine failed");
            var table = new DataTable("out");
            table.Columns.Add("score", typeof(double));
            // The score is 1.5 times the number of calls so far, so each call's row is different.
            table.Rows.Add(Steps.Count * 1.5);
            return Task.FromResult<object?>(table);
        }
    }

    private static Task<WorkflowExecutionResult> Run(string json, IWorkflowTaskRunner? runner = null, CancellationToken ct = default)
        => new WorkflowDefinitionExecutor(runner ?? new NullTaskRunner()).ExecuteAsync(WorkflowDefinitionJson.Deserialize(json), null, ct);

    /// <summary>
    /// The $$ raw string makes single braces literal and {{ }} the interpolation holes. Single
    /// quotes in config become double quotes, so callers can write JSON inside C# strings. A fresh
    /// GUID keeps every step id unique.
    /// </summary>
    private static string Step(string type, string config, string children = "[]", string elseChildren = "[]", bool continueOnError = false)
        => $$"""{"id":"{{type}}-{{Guid.NewGuid():N}}","name":"{{type}}","step_type":"{{type}}","continue_on_error":{{(continueOnError ? "true" : "false")}},"config":{{{config.Replace('\'', '"')}}},"children":{{children}},"else_children":{{elseChildren}}}""";

    private static string Payload(params string[] steps) => $$"""{"name":"wf","inputs":{"region":"north"},"steps":[{{string.Join(",", steps)}}]}""";

    [Fact]
    public async Task Task_step_gets_its_config_resolved_in_the_shapes_the_engine_router_reads()
    {
        var runner = new RecordingRunner();
        // set_variable makes model "north.cdpx". The task step must resolve strings nested inside
        // objects and arrays, keep non-strings such as 5, and set last_task_id, which the log step
        // then reads.
        var result = await Run(Payload(
            Step("set_variable", "'variable_name':'model','value':'{{ region }}.cdpx'"),
            Step("task", "'engine_type':'CDP','model_path':'{{ model }}','field_mappings':{'slope':'{{region}}_slope','n':5},'selected_topics':['{{ region }}','fixed'],'input_table_json':'{{ region }}','store_result_as':'scores'"),
            Step("log", "'message':'ran {{ last_task_id }} for {{ region }}'")), runner);

        Assert.True(result.Success, result.ErrorMessage);
        var config = Assert.Single(runner.Steps).Config;
        Assert.Equal("north.cdpx", config["model_path"]?.ToString());
        // Nested config values reach the runner as JsonElement, not as dictionaries.
        var mappings = Assert.IsType<JsonElement>(config["field_mappings"]);
        Assert.Equal("north_slope", mappings.GetProperty("slope").GetString());
        Assert.Equal(5, mappings.GetProperty("n").GetInt32());
        Assert.Equal(new[] { "north", "fixed" }, Assert.IsType<JsonElement>(config["selected_topics"]).EnumerateArray().Select(e => e.GetString()));
        // input_table_json is passed through verbatim, so a placeholder-like string in table data
        // is not expanded.
        Assert.Equal("{{ region }}", ((JsonElement)config["input_table_json"]!).GetString());
        // store_result_as stores the runner's returned table under "scores".
        Assert.IsType<DataTable>(result.Variables["scores"]);
        Assert.Contains(result.Events, e => e.StepType == "log" && e.Message != null && e.Message.StartsWith("ran task-") && e.Message.EndsWith("for north"));
    }

    [Fact]
    public void ResolveDeep_keeps_typed_dictionaries_and_lists()
    {
        var vars = new Dictionary<string, object?> { ["x"] = 7 };
        // ResolveDeep returns the same collection type it was given, with the values resolved.
        var dict = Assert.IsType<Dictionary<string, string>>(VariableResolver.ResolveDeep(new Dictionary<string, string> { ["k"] = "v{{x}}" }, vars));
        Assert.Equal("v7", dict["k"]);
        // "{{ =x }}" resolves to "7", and the unknown variable y resolves to an empty string.
        Assert.Equal(new[] { "7", "" }, Assert.IsType<List<string>>(VariableResolver.ResolveDeep(new List<string> { "{{ =x }}", "{{ y }}" }, vars)));
    }

    [Fact]
    public async Task Range_loop_collects_rows_stamped_with_the_iteration_variable()
    {
        var runner = new RecordingRunner();
        // collect_rows_into appends every task's rows to one table. collect_stamp_variables adds a
        // "year" column holding the loop value.
        var task = Step("task", "'engine_type':'CDP','collect_rows_into':'all_rows','collect_stamp_variables':'year'");
        // A range from 2020 to 2022 with step 1 includes both ends, which gives three iterations.
        var result = await Run(Payload(Step("for_loop", "'loop_type':'range','variable_name':'year','start':2020,'end':2022,'step':1", $"[{task}]")), runner);

        Assert.True(result.Success, result.ErrorMessage);
        var rows = Assert.IsType<DataTable>(result.Variables["all_rows"]);
        // The stamped year comes back as long.
        Assert.Equal(new long[] { 2020, 2021, 2022 }, rows.Rows.Cast<DataRow>().Select(r => (long)r["year"]));
        // The iteration index counts from 0 whatever the range values are.
        Assert.Equal(new object?[] { 0, 1, 2 }, runner.Iterations);
        // FindCollectionVariableNames finds collect_rows_into targets from the definition alone,
        // without running anything.
        Assert.Equal(new[] { "all_rows" }, WorkflowDefinitionExecutor.FindCollectionVariableNames(WorkflowDefinitionJson.Deserialize(Payload(task))));
    }

    [Fact]
    public async Task Each_loop_walks_a_list_with_its_index_and_a_zero_step_fails()
    {
        var log = Step("log", "'message':'{{ i }}={{ item }}'");
        // list_value "a, b,c" is split on commas and trimmed, giving a, b and c at indexes 0, 1
        // and 2.
        var result = await Run(Payload(Step("for_loop", "'loop_type':'each','variable_name':'item','index_variable_name':'i','list_value':'a, b,c'", $"[{log}]")));
        Assert.Equal(new[] { "0=a", "1=b", "2=c" }, result.Events.Where(e => e.StepType == "log" && e.Status == StepEventStatus.Succeeded && e.Message != null).Select(e => e.Message));

        // A step of 0 is rejected before any iteration runs; this config gives no loop_type.
        var zero = await Run(Payload(Step("for_loop", "'start':1,'end':3,'step':0")));
        Assert.False(zero.Success);
        Assert.Contains("cannot be 0", zero.ErrorMessage);
    }

    /// <summary>
    /// LessThan "10" against "9" is false, so values are compared as numbers; as strings "10" would
    /// sort first. Between "5" with bounds 1 and 4 is false. An unknown operator takes the else
    /// branch instead of failing.
    /// </summary>
    [Theory]
    [InlineData(IfOperators.Equals, "5", "5", null, true)]
    [InlineData(IfOperators.NotEquals, "5", "6", null, true)]
    [InlineData(IfOperators.LessThan, "10", "9", null, false)]
    [InlineData(IfOperators.GreaterThan, "10", "9", null, true)]
    [InlineData(IfOperators.LessThanOrEquals, "9", "9", null, true)]
    [InlineData(IfOperators.GreaterThanOrEquals, "8", "9", null, false)]
    [InlineData(IfOperators.IsEmpty, "", null, null, true)]
    [InlineData(IfOperators.IsNotEmpty, "x", null, null, true)]
    [InlineData(IfOperators.IsTruthy, "yes", null, null, true)]
    [InlineData(IfOperators.IsFalsy, "0", null, null, true)]
    [InlineData(IfOperators.Contains, "forest stand", "stand", null, true)]
    [InlineData(IfOperators.InList, "b", "a,b,c", null, true)]
    [InlineData(IfOperators.Between, "5", "1", "4", false)]
    [InlineData("no_such_operator", "5", "5", null, false)]
    public async Task If_else_takes_the_branch_its_operator_decides(string op, string actual, string? expected, string? second, bool then)
    {
        // JsonSerializer.Serialize turns a C# string into a quoted JSON literal and null into the
        // JSON null.
        var set = Step("set_variable", $"'variable_name':'v','value':{JsonSerializer.Serialize(actual)}");
        // This config is already written with double quotes, so the quote replacement in Step
        // leaves it unchanged.
        var branch = (string tag) => $"[{Step("set_variable", $"\"variable_name\":\"branch\",\"value\":\"{tag}\"")}]";
        var ifElse = Step("if_else", $"'variable_name':'v','operator':'{op}','expected_value':{JsonSerializer.Serialize(expected)},'second_value':{JsonSerializer.Serialize(second)}", branch("then"), branch("else"));
        var result = await Run(Payload(set, ifElse));
        Assert.Equal(then ? "then" : "else", result.Variables["branch"]);
    }

    [Fact]
    public async Task Failures_go_to_catch_or_warnings_or_end_the_run()
    {
        // continue_on_error decides whether the failure becomes a warning or stops the run.
        var failing = (bool tolerate) => Step("task", "'engine_type':'CDP','fail':true", continueOnError: tolerate);
        // try_catch runs children first and runs else_children when one of them fails, with the
        // exception message stored in err.
        var caught = await Run(Payload(Step("try_catch", "'error_variable':'err'", $"[{failing(false)}]", $"[{Step("log", "'message':'caught {{ err }}'")}]")), new RecordingRunner());
        Assert.True(caught.Success);
        Assert.Equal("engine failed", caught.Variables["err"]);
        Assert.Contains(caught.Events, e => e.Message == "caught engine failed");

        var tolerated = await Run(Payload(failing(true), Step("set_variable", "'variable_name':'after','value':1")), new RecordingRunner());
        Assert.True(tolerated.Success);
        Assert.Contains(tolerated.Events, e => e.Status == StepEventStatus.Warning && e.Message == "engine failed");
        Assert.True(tolerated.Variables.ContainsKey("after"));

        // With neither try_catch nor continue_on_error, the run stops at the failure and later
        // steps never run.
        var stopped = await Run(Payload(failing(false), Step("set_variable", "'variable_name':'after','value':1")), new RecordingRunner());
        Assert.False(stopped.Success);
        Assert.Equal("engine failed", stopped.ErrorMessage);
        Assert.False(stopped.Variables.ContainsKey("after"));

        // A task without engine_type fails with a message naming that key, even when the default
        // NullTaskRunner is used.
        var noEngine = await Run(Payload(Step("task", "'model_path':'m'")));
        Assert.Contains("engine_type", noEngine.ErrorMessage);
    }

    [Fact]
    public async Task Unknown_step_type_fails_the_step_and_cancellation_throws()
    {
        // An empty config string yields "config":{}.
        var result = await Run(Payload(Step("teleport", "")));
        Assert.False(result.Success);
        Assert.Contains("Unknown step_type", result.ErrorMessage);
        Assert.Contains(result.Events, e => e.Status == StepEventStatus.Failed);

        using var cts = new CancellationTokenSource();
        // The token is cancelled before the run starts, and the executor throws rather than
        // returning a failed result.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run(Payload(Step("log", "'message':'x'")), ct: cts.Token));
    }

    [Fact]
    public async Task Resumed_run_skips_earlier_steps_and_starts_at_the_given_iteration()
    {
        var runner = new RecordingRunner();
        // The loop step has the fixed id "loop" so the resume options can name it. Its JSON omits
        // continue_on_error and else_children.
        var payload = WorkflowDefinitionJson.Deserialize(Payload(
            Step("task", "'engine_type':'CDP'"),
            """{"id":"loop","name":"loop","step_type":"for_loop","config":{"start":0,"end":4,"step":1},"children":[""" + Step("task", "'engine_type':'CDP'") + "]}"));
        var checkpoint = Guid.NewGuid();

        // Resuming at iteration 2 of "loop" skips the task before the loop and reuses iterations 0
        // and 1, so the runner sees only 2, 3 and 4.
        var result = await new WorkflowDefinitionExecutor(runner).ExecuteResumedAsync(payload, new WorkflowExecutionResumeOptions("loop", 2, checkpoint));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(new object?[] { 2, 3, 4 }, runner.Iterations);
        Assert.Equal(2, result.ReusedIterationCount);
        Assert.Equal(checkpoint, result.SourceCheckpointId);
        Assert.Contains(result.Events, e => e.Status == StepEventStatus.Skipped && e.Message == "reused from checkpoint");

        // The loop runs 0 to 4 inclusive, so iteration 5 lies outside it and is rejected.
        var outside = await new WorkflowDefinitionExecutor(runner).ExecuteResumedAsync(payload, new WorkflowExecutionResumeOptions("loop", 5, checkpoint));
        Assert.Contains("outside loop", outside.ErrorMessage);
    }
}
