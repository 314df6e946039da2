/*
 * Tests how EngineTableSchemaService predicts the columns an engine run will produce, rates how
 * sure it is of that prediction, checks the prediction against a real output table, and
 * fingerprints schemas. Every test builds its input through Request, which pairs the stand table's
 * schema with the configuration keys an engine step carries. The NetWeaver and CDP tests then run
 * the real adapters on model files from EngineTestData and compare the produced DataTable with the
 * prediction. One static Service serves every test.
 */
using System.Data;
using System.Text.Json;
using Emds.Engines.Adapters;
using Emds.Engines.Contracts;
using Emds.Engines.Schema;

namespace Emds.Tests.Engines;

public sealed class EngineTableSchemaServiceTests
{
    private static readonly EngineTableSchemaService Service = new();

    /// <summary>
    /// Builds a request for the given engine that selects the topics "Suitable" and "Soil Loss", is
    /// keyed on OBJECTID and is tagged with step id "step-1". selected_topics is passed as a
    /// JsonElement rather than a string array, which is the shape a deserialized workflow config
    /// holds.
    /// </summary>
    private static EngineSchemaRequest Request(string engine, string prefix, string? display = "NAME", DataTable? input = null)
        => new(engine, EngineTableSchemaService.FromDataTable(input ?? EngineTestData.Stands()), new Dictionary<string, object?>
        {
            ["selected_topics"] = JsonSerializer.SerializeToElement(new[] { "Suitable", "Soil Loss" }),
            ["output_column_prefix"] = prefix,
            ["primary_key"] = "OBJECTID",
            ["display_field"] = display,
        }, "step-1");

    /// <summary>
    /// The cases show that engine names are matched after trimming and ignoring case, so " nw " and
    /// "cdp" both work. A prefix holding a "{{ run }}" placeholder drops confidence to Predicted
    /// and adds SCHEMA_PARAMETERIZED. SMILE gets Unknown with ENGINE_SCHEMA_UNKNOWN.
    /// </summary>
    [Theory]
    [InlineData("NETWEAVER", "nw_", EngineTableSchemaConfidence.DerivedFromConfiguration, null)]
    [InlineData(" nw ", "{{ run }}_", EngineTableSchemaConfidence.Predicted, "SCHEMA_PARAMETERIZED")]
    [InlineData("CDP", "p1_", EngineTableSchemaConfidence.ConfiguredOnly, null)]
    [InlineData("cdp", "{{ run }}_", EngineTableSchemaConfidence.Predicted, "SCHEMA_PARAMETERIZED")]
    [InlineData("SMILE", "", EngineTableSchemaConfidence.Unknown, "ENGINE_SCHEMA_UNKNOWN")]
    public async Task DescribeAsync_rates_the_confidence_of_its_prediction(string engine, string prefix, EngineTableSchemaConfidence confidence, string? diagnostic)
    {
        var schema = await Service.DescribeAsync(Request(engine, prefix));

        Assert.Equal(confidence, schema.Confidence);
        // A null expected code means the schema has no diagnostics at all. SingleOrDefault also
        // fails the test if more than one diagnostic is reported.
        Assert.Equal(diagnostic, schema.Diagnostics.SingleOrDefault()?.Code);
        // The stored fingerprint must equal one recomputed from the finished schema, so
        // Fingerprint depends only on the schema's content.
        Assert.Equal(EngineTableSchemaService.Fingerprint(schema), schema.Fingerprint);
    }

    [Fact]
    public async Task DescribeAsync_names_the_netweaver_columns_the_run_produces()
    {
        // The instance writes the NetWeaver model file that the adapter run below reads. Disposing
        // it deletes that folder.
        using var data = new EngineTestData();
        var schema = await Service.DescribeAsync(Request("NETWEAVER", "nw_"));

        Assert.Equal("OBJECTID", schema.KeyColumn);
        // The topic "Soil Loss" becomes the prefix plus the lower-cased name with the space turned
        // into an underscore: "nw_soil_loss". Its dissatisfaction column adds "__dd" to that name.
        Assert.Equal(("nw_soil_loss", "nw_soil_loss__dd"), (schema.TopicColumns["Soil Loss"], schema.TopicDissatisfactionColumns["Soil Loss"]));
        // The 5 stand columns are carried through, and each of the 2 selected topics adds 2
        // columns.
        Assert.Equal(5 + 4, schema.Columns.Count);
        // Runs the real adapter on "Suitable" alone to confirm that the predicted names are the
        // ones the engine actually writes.
        var output = (await new NetWeaverEngineAdapter().RunAsync(data.NetWeaver, EngineTestData.Stands(), new[] { "Suitable" },
            new Dictionary<string, string> { ["SLOPE"] = "Slope" }, "nw_")).Output;
        Assert.True(output.Columns.Contains(schema.TopicColumns["Suitable"]));
        Assert.True(output.Columns.Contains(schema.TopicDissatisfactionColumns["Suitable"]));
    }

    [Fact]
    public async Task Reconcile_accepts_the_cdp_run_and_reports_missing_and_retyped_columns()
    {
        using var data = new EngineTestData();
        var expected = await Service.DescribeAsync(Request("CDP", "p1_"));
        var run = await new CdpEngineAdapter().RunAsync(data.Cdp, EngineTestData.Stands(),
            new Dictionary<string, string> { ["SLOPE"] = "Slope", ["COVER"] = "Cover" }, "OBJECTID", "NAME", "p1_");
        var broken = new DataTable("cdp_output");
        broken.Columns.Add("objectid", typeof(string));
        broken.Columns.Add("NAME", typeof(string));

        // The real run output should pass. broken lacks the priority column and declares the key
        // column as a string.
        var accepted = Service.Reconcile(expected, run.Output);
        var rejected = Service.Reconcile(expected, broken);

        Assert.True(accepted.IsCompatible);
        // The stand input columns SLOPE, COVER and Canopy are not in the CDP prediction. They are
        // reported as unexpected, but the run is still compatible.
        Assert.Equal(new[] { "SLOPE", "COVER", "Canopy" }, accepted.UnexpectedColumns);
        // A schema read from an actual table is rated Exact.
        Assert.Equal(EngineTableSchemaConfidence.Exact, accepted.Actual.Confidence);
        Assert.False(rejected.IsCompatible);
        Assert.Equal(new[] { "p1_priority_scores" }, rejected.MissingExpectedColumns);
        // Lower-case "objectid" still matches OBJECTID, so it is reported as a type mismatch
        // rather than as a missing column.
        Assert.Equal(new[] { "OBJECTID: expected Int32, actual String" }, rejected.TypeMismatches);
        Assert.Empty(rejected.UnexpectedColumns);
    }

    [Fact]
    public void Fingerprint_ignores_column_order_and_case_but_not_confidence()
    {
        var table = EngineTestData.Stands();
        // reordered holds the same column types in reverse order, with every name lower-cased.
        var reordered = new DataTable();
        foreach (DataColumn c in table.Columns.Cast<DataColumn>().Reverse())
            reordered.Columns.Add(c.ColumnName.ToLowerInvariant(), c.DataType);

        var a = EngineTableSchemaService.FromDataTable(table);
        var b = EngineTableSchemaService.FromDataTable(reordered);

        Assert.Equal(a.Fingerprint, b.Fingerprint);
        // Changing only the confidence changes the fingerprint, so confidence is part of what gets
        // hashed.
        Assert.NotEqual(a.Fingerprint, EngineTableSchemaService.Fingerprint(a with { Confidence = EngineTableSchemaConfidence.Predicted }));
    }
}
