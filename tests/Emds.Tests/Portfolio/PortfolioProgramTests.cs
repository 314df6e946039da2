/*
 * Runs the built executeZALLEVEXPortfolio.exe from artifacts/engines as a child process on five
 * items with a budget of 70, and checks the JSON envelope it writes to the --out file. The
 * envelope holds Report, LayerName and a Results DataTable serialized as XML. Parameters are
 * positional fields, each followed by ";;;;;". ProcessSimplePortfolio reads the items from a
 * separate XML file. ProcessPortfolioWithPortfolio gets both the items and a funding table as XML
 * inside the parameter file. The tests cover the ranking mode picked by each flag, the budget
 * fill, the sort and cumulative columns, and a nonzero exit with a message on stderr and no output
 * for bad fields.
 */
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Emds.Tests.Portfolio;

public class PortfolioProgramTests
{
    // ItemId, Cost, Benefit, Prioritization; budget 70.
    internal static readonly double[][] Items = [[1, 40, 10, 5], [2, 10, 30, 1], [3, 30, 60, 9], [4, 20, 5, 7], [5, 50, 50, 3]];
    const string Guid1 = "6f9619ff-8b86-d011-b42d-00c04fc964ff";

    internal static string EnginesRoot() => EnginesRootFrom();

    /// <summary>
    /// Climbs from this source file's folder, supplied at compile time by CallerFilePath, until it
    /// reaches the folder that holds Emds.slnx.
    /// </summary>
    static string EnginesRootFrom([CallerFilePath] string here = "")
    {
        var dir = Path.GetDirectoryName(here)!;
        while (!File.Exists(Path.Combine(dir, "Emds.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "artifacts", "engines");
    }

    static string Params(int flag, bool up)
    {
        // Fields 0-12 hold the key, benefit, budget-code and cost column names, the budget 70,
        // four GUIDs, the task name twice and two empty fields. The task name shows up in
        // LayerName.
        var f = new List<string> { "ItemId", "Benefit", "BudgetCode", "Cost", "70", Guid1, Guid1, Guid1, Guid1, "Plan", "Plan", "", "" };
        // Fields 13-17 are the mode flags, and only the one equal to flag is "True".
        for (int i = 13; i < 18; i++) f.Add((i == flag).ToString());
        f.Add(up.ToString());
        // Modes 16 and 17 rank by Prioritization and need its column name, so 19 fields become 20.
        if (flag >= 16) f.Add("Prioritization");
        return string.Join(";;;;;", f) + ";;;;;";
    }

    static DataTable ItemsTable(bool leadingObjectId)
    {
        // ItemId is a string column, and every item's BudgetCode is "A".
        var table = new DataTable("rSchema") { Columns = { "ItemId", { "Cost", typeof(double) }, { "Benefit", typeof(double) }, { "Prioritization", typeof(double) }, "BudgetCode" } };
        foreach (var i in Items) table.Rows.Add(i[0].ToString(), i[1], i[2], i[3], "A");
        if (leadingObjectId)
        {
            // Moves the key out of the first position, with OBJECTID values 101-105 put in front.
            table.Columns.Add("OBJECTID", typeof(int)).SetOrdinal(0);
            foreach (DataRow row in table.Rows) row["OBJECTID"] = 100 + int.Parse((string)row["ItemId"]);
        }
        return table;
    }

    static string Xml(DataTable table)
    {
        using var writer = new StringWriter();
        // Writes the schema so that the reader gets typed columns back.
        table.WriteXml(writer, XmlWriteMode.WriteSchema);
        return writer.ToString();
    }

    static (int Exit, string Error, string? Json) Run(string parameters, bool leadingObjectId = false, bool withPortfolio = false)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        ItemsTable(leadingObjectId).WriteXml(Path.Combine(dir, "in.xml"), XmlWriteMode.WriteSchema);
        File.WriteAllText(Path.Combine(dir, "p.txt"), parameters);
        // In the with-portfolio mode the items travel inside the parameter file, so only that file
        // is passed.
        string[] inputs = withPortfolio ? [Path.Combine(dir, "p.txt")] : [Path.Combine(dir, "in.xml"), Path.Combine(dir, "p.txt")];
        var start = new ProcessStartInfo(Path.Combine(EnginesRoot(), "Portfolio", "executeZALLEVEXPortfolio.exe"),
            [withPortfolio ? "ProcessPortfolioWithPortfolio" : "ProcessSimplePortfolio", .. inputs, "--out", Path.Combine(dir, "r.json")]) { RedirectStandardError = true };
        try
        {
            using var p = Process.Start(start)!;
            // Reads stderr asynchronously before waiting, so a full pipe can't block the child
            // while the test waits for it to exit.
            var error = p.StandardError.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000));
            var json = Path.Combine(dir, "r.json");
            // Json is null when the program wrote no output file, which the bad-parameter test
            // relies on.
            return (p.ExitCode, error.Result, File.Exists(json) ? File.ReadAllText(json) : null);
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Trace for flag 15 (benefit per cost): 2 (3.0), 3 (2.0), 5 (1.0), 1 and 4 (0.25 each). The
    /// fill takes 2 (10), then 3 (40 in all), skips 5 (90 &gt; 70) and 1 (80), and takes 4 (60). A
    /// misfit doesn't stop the fill, so "11001" with 10 left. Every mode spends 60 on three items.
    /// </summary>
    [Theory]
    [InlineData(13, true, "2,4,3,1,5", "11100")]   // Portfolio: cost, cheapest first
    [InlineData(14, false, "3,5,2,1,4", "10101")]  // CostOnly: benefit, highest first; 5 and 1 don't fit
    [InlineData(15, false, "2,3,5,1,4", "11001")]  // BenefitsOnly: benefit per cost; tie 1/4 keeps input order
    [InlineData(16, false, "3,4,1,5,2", "11001")]  // WithPortfolioBenefits: Prioritization
    [InlineData(17, false, "4,3,1,2,5", "11010")]  // WithCostBenefitRatio: Prioritization per cost
    public void ProcessSimplePortfolioRanksFillsBudgetAndAddsTotals(int flag, bool up, string order, string inPortfolio)
    {
        var (exit, error, json) = Run(Params(flag, up));
        Assert.True(exit == 0, error);
        var envelope = JsonSerializer.Deserialize<Dictionary<string, string>>(json!)!;
        // Efficacy is the funded items' benefit sum over cost, 95 / 60, except for the
        // prioritization modes, which sum Prioritization instead: 9 + 7 + 1 = 17 for items 3, 4
        // and 2.
        Assert.Equal("Total: 60---Left: 10.0---LeftA: 10.0---LeftB: 0.0---LeftC: 0.0---Count: 3---Efficacy: " + (flag >= 16 ? 17 : 95) / 60.0, envelope["Report"]);
        Assert.Equal("Portfolio for task Plan", envelope["LayerName"]);
        var results = new DataTable();
        results.ReadXml(new StringReader(envelope["Results"]));
        var rows = results.Rows.Cast<DataRow>().ToList();
        Assert.Equal(order, string.Join(",", rows.Select(r => r["ItemId"])));
        Assert.Equal(inPortfolio, string.Join("", rows.Select(r => r["InPortfolioSort"])));
        // PortfolioSort is simply the ranking position, 1 to 5.
        Assert.Equal([1, 2, 3, 4, 5], rows.Select(r => (int)r["PortfolioSort"]));
        foreach (var r in rows)
        {
            var item = Items.Single(i => i[0] == (int)r["ItemId"]);
            Assert.Equal((item[1], item[2]), (Convert.ToDouble(r["Cost"]), Convert.ToDouble(r["Benefit"])));
            if (flag >= 16) Assert.Equal(item[3], Convert.ToDouble(r["Prioritization"]));
        }
        // In-portfolio rows are numbered first, then the rest, each in ranking order; the sums run in that order.
        var act = rows.Where(r => (int)r["InPortfolioSort"] == 1).Concat(rows.Where(r => (int)r["InPortfolioSort"] == 0)).ToList();
        double cost = 0, benefit = 0;
        // For flag 13 the funded rows 2, 4 and 3 give CumCost 10, 30, 60, then unfunded 1 and 5
        // continue with 100 and 150.
        for (int i = 0; i < act.Count; i++)
        {
            cost += Convert.ToDouble(act[i]["Cost"]);
            benefit += Convert.ToDouble(act[i]["Benefit"]);
            Assert.Equal((i + 1, cost, benefit), ((int)act[i]["ActSort"], (double)act[i]["CumCost"], (double)act[i]["CumBenefit"]));
        }
    }

    [Fact]
    public void PrioritizationRunKeepsEachItemsBenefit_WhenTheKeyIsNotTheFirstColumn()
    {
        // With OBJECTID as the first column, each Benefit must still belong to its own ItemId and
        // not be read by position.
        var (exit, error, json) = Run(Params(16, false), leadingObjectId: true);
        Assert.True(exit == 0, error);
        var results = new DataTable();
        results.ReadXml(new StringReader(JsonSerializer.Deserialize<Dictionary<string, string>>(json!)!["Results"]));
        Assert.All(results.Rows.Cast<DataRow>(), r => Assert.Equal(Items.Single(i => i[0] == (int)r["ItemId"])[2], Convert.ToDouble(r["Benefit"])));
    }

    [Fact]
    public void ProcessPortfolioWithPortfolioRanksTheItemsAndFundingOfItsParameterFile()
    {
        // Budgets A, B, C come from the funding table's first row; budget code 0 (an item's empty code) is paid from A.
        var funding = new DataTable("funding") { Columns = { { "Code", typeof(double) }, { "A", typeof(double) }, { "B", typeof(double) }, { "C", typeof(double) } } };
        // The report below shows 20 left of A after funding items 2 and 4 (10 + 20), which is too
        // little for item 3 at 30.
        funding.Rows.Add(50, 30, 20, 0);
        funding.Rows.Add(0, 100, 0, 0);
        var f = new List<string> { "ItemId", "Benefit", "BudgetCode", "Cost", "70", Guid1, Guid1, Guid1, Guid1, "Plan", "Plan", "", "", "True", "False", "False", "True", Xml(ItemsTable(false)), Xml(funding) };
        // The parameter fields end with the items XML and the funding XML, so the item file isn't
        // used.
        var (exit, error, json) = Run(string.Join(";;;;;", f) + ";;;;;", withPortfolio: true);
        Assert.True(exit == 0, error);
        var envelope = JsonSerializer.Deserialize<Dictionary<string, string>>(json!)!;
        Assert.Equal("Total: 30---Left: 70.0---LeftA: 20.0---LeftB: 30.0---LeftC: 20.0---Count: 2---Efficacy: " + 35 / 30.0, envelope["Report"]);
        var results = new DataTable();
        results.ReadXml(new StringReader(envelope["Results"]));
        Assert.Equal("2:1,4:1,3:0,1:0,5:0", string.Join(",", results.Rows.Cast<DataRow>().Select(r => $"{r["ItemId"]}:{r["InPortfolioSort"]}")));
    }

    [Theory]
    [InlineData(";;;;;", ";;", "require 19 positional fields")]
    [InlineData("6f9619ff", "6f9619fx", "Guid")]
    [InlineData("True", "yes", "'yes' was not recognized as a valid Boolean")]
    [InlineData("ItemId;", "Nope;", "missing its configured unique key column: Nope")]
    public void BadParametersStopWithoutResults(string from, string to, string message)
    {
        // Replace changes every occurrence. ";;" breaks the field count, "6f9619fx" breaks all
        // four GUIDs, "yes" replaces each "True" flag, and "Nope;" renames only the first field,
        // the key column.
        var (exit, error, json) = Run(Params(13, true).Replace(from, to));
        Assert.NotEqual(0, exit);
        Assert.Contains(message, error);
        // A failed run leaves no output file, so no partial results come back.
        Assert.Null(json);
    }
}
