/*
 * Runs a portfolio task through EngineRoutingTaskRunner with only the portfolio adapter supplied;
 * every other adapter slot gets null!, so the PORTFOLIO route must use that adapter alone. The
 * item table is passed as XML with an embedded schema in input_table_json, and the strategy and
 * budget are passed as a JSON string.
 */
using System.Data;
using Emds.Engines;
using Emds.Engines.Adapters;
using Emds.Engines.Models.Portfolio;
using Emds.Workflow.Steps;

namespace Emds.Tests.Portfolio;

public class PortfolioAdapterTests
{
    [Fact]
    public async Task PortfolioTaskRunsTheProgramThroughTheRouter()
    {
        var table = new DataTable("rSchema") { Columns = { "ItemId", { "Cost", typeof(double) }, { "Benefit", typeof(double) }, { "Prioritization", typeof(double) }, "BudgetCode" } };
        foreach (var i in PortfolioProgramTests.Items) table.Rows.Add("p" + i[0], i[1], i[2], i[3], "A");
        var xml = new StringWriter();
        table.WriteXml(xml, XmlWriteMode.WriteSchema);
        var adapter = new ZallevexPortfolioEngineAdapter(Path.Combine(PortfolioProgramTests.EnginesRoot(), "Portfolio"), new DefaultProcessRunner());
        var step = new WorkflowDefinitionStep { Config = { ["engine_type"] = "PORTFOLIO", ["input_table_json"] = xml.ToString(),
            ["portfolio_parameters"] = """{"Strategy":1,"Direction":0,"OverallBudget":70,"PortfolioName":"Plan"}""" } };

        var result = ((PortfolioTaskOutput)(await new EngineRoutingTaskRunner(null!, null!, null!, adapter, null!).RunTaskAsync(step, new Dictionary<string, object?>(), default))!).Result;

        // The result rows come in order p3, p5, p2, p1, p4. Read in that order, InPortfolioSort is
        // 1 for p3, p2 and p4, the three selected items, which spend 60 of the budget of 70.
        Assert.Equal("p3,p5,p2,p1,p4", string.Join(",", result.Rows.Select(r => r.ItemId)));
        Assert.Equal("10101", string.Join("", result.Rows.Select(r => r.InPortfolioSort)));
        Assert.Equal((60, 3), (result.Report.TotalSpent, result.Report.SelectedCount));
    }
}
