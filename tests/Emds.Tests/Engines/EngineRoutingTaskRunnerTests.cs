/*
 * Runs one workflow through WorkflowDefinitionExecutor with EngineTestData's router. A
 * set_variable step stores the model folder, and each task step then resolves "{{ folder }}" in
 * its model_path from that variable. Each task's engine_type picks the engine, and store_result_as
 * names the variable under which the typed run result is kept. The test then reads each result's
 * Output table. A second workflow checks that an input table written without its schema fails the
 * step.
 */
using System.Data;
using System.Text.Json;
using Emds.Engines.Contracts;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;

namespace Emds.Tests.Engines;

public sealed class EngineRoutingTaskRunnerTests
{
    [Fact]
    public async Task Workflow_routes_each_task_to_its_engine_and_stores_its_result_table()
    {
        using var data = new EngineTestData();
        var xml = EngineTestData.ToXml(EngineTestData.Stands());
        // Flattens the engine-specific extras into a config dictionary of JsonElements, then adds
        // the keys every task shares. The step name is the engine string.
        object Task(string engine, string storeAs, string model, object extra)
        {
            var config = JsonSerializer.SerializeToElement(extra).EnumerateObject()
                .ToDictionary(p => p.Name, p => (object)p.Value);
            config["engine_type"] = engine;
            config["model_path"] = "{{ folder }}/" + model;
            config["input_table_json"] = xml;
            config["store_result_as"] = storeAs;
            return new { step_type = "task", name = engine, config };
        }
        // The engine strings vary in case ("netweaver", "SMILE") and in spacing (" Zallevex "),
        // and each still reaches its engine, so routing trims and ignores case.
        var payload = WorkflowDefinitionJson.Deserialize(JsonSerializer.Serialize(new
        {
            name = "engines",
            steps = new[]
            {
                new { step_type = "set_variable", name = "folder", config = (object)new { variable_name = "folder", value = data.Folder } },
                Task("CDP", "cdp", "stands.cdpx", new { field_mappings = new { SLOPE = "Slope", COVER = "Cover" }, primary_key = "OBJECTID", display_field = "NAME", output_column_prefix = "p1_" }),
                Task("netweaver", "nw", "habitat.fx", new { selected_topics = new[] { "Suitable" }, field_mappings = new { SLOPE = "Slope", Canopy = "Canopy" }, output_column_prefix = "nw_" }),
                Task(" Zallevex ", "zx", "risk.ksl", new { mapping_lines = new[] { "Slope=SLOPE", "Cover=COVER" } }),
                Task("SMILE", "smile", "erosion.xdsl", new { }),
                Task("BOGUS", "none", "stands.cdpx", new { }),
            },
        }));

        // EngineTestData is disposed by the using, which cleans up the model folder after both
        // runs.
        var result = await new WorkflowDefinitionExecutor(EngineTestData.Router()).ExecuteAsync(payload);

        Assert.True(result.Success, result.ErrorMessage);
        var cdp = ((CdpRunResult)result.Variables["cdp"]!).Output;
        Assert.Equal(new[] { 0.4, 0.6, 0.5 }, Rounded(cdp, "p1_priority_scores"));
        var nw = ((NetWeaverRunResult)result.Variables["nw"]!).Output;
        // NetWeaver output holds the key column plus, for each selected topic, a prefixed
        // lower-case score column and a "__dd" companion.
        Assert.Equal(new[] { "OBJECTID", "nw_suitable", "nw_suitable__dd" }, nw.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(new[] { 1.0, -1.0, 0.0 }, Rounded(nw, "nw_suitable"));
        Assert.Equal(new[] { 0.0, 0.0, 0.5 }, Rounded(nw, "nw_suitable__dd"));
        var zallevex = ((ZallevexRunResult)result.Variables["zx"]!).Output;
        Assert.Equal(new object?[] { "Low", "High", "Medium" }, EngineTestData.Column(zallevex, "Risk"));
        var smile = ((SmileRunResult)result.Variables["smile"]!).Output;
        // SMILE adds one column per outcome state, named node "__" state; here the "high" state of
        // Erosion.
        Assert.Equal(new[] { 0.1, 0.8, 0.1 }, Rounded(smile, "Erosion__high"));
        // An unknown engine type doesn't fail the workflow. Its store_result_as variable is still
        // created and holds null.
        Assert.True(result.Variables.ContainsKey("none"));
        Assert.Null(result.Variables["none"]);

        // An input table written without its schema can't be read: the step fails instead of scoring no rows.
        var unreadable = WorkflowDefinitionJson.Deserialize(JsonSerializer.Serialize(new
        {
            name = "unreadable",
            steps = new[] { new { step_type = "task", name = "CDP", config = (object)new { engine_type = "CDP", model_path = Path.Combine(data.Folder, "stands.cdpx"),
                input_table_json = "<Stands><Stand><OBJECTID>1</OBJECTID></Stand></Stands>", primary_key = "OBJECTID" } } },
        }));
        // A schema-less XML table can't be read into typed columns, so the run must fail and name
        // the config key.
        var failed = await new WorkflowDefinitionExecutor(EngineTestData.Router()).ExecuteAsync(unreadable);
        Assert.False(failed.Success);
        Assert.Contains("input_table_json", failed.ErrorMessage);
    }

    /// <summary>
    /// Rounds to 6 places so that floating-point noise from the engines doesn't break exact array
    /// comparisons.
    /// </summary>
    internal static double[] Rounded(DataTable table, string column)
        => EngineTestData.Column(table, column).Select(v => Math.Round(Convert.ToDouble(v), 6)).ToArray();
}
