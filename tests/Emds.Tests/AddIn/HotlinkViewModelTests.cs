using System.Data;
using System.Globalization;
using System.IO.Compression;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.Core.Domain;
using Emds.Tests.Engines;
using EmdsForArcGisPro3.Controls.Services;

namespace Emds.Tests.AddIn;

/// <summary>The hotlink viewers' row, selection, topic and export rules, without a window.</summary>
public sealed class HotlinkViewModelTests
{
    private static DataTable Table()
    {
        var table = new DataTable("result");
        table.Columns.Add("OBJECTID", typeof(long));
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("nw_Habitat", typeof(double));
        table.Columns.Add("Conclusion", typeof(string));
        table.Columns.Add("pf0__in_portfolio", typeof(int));
        table.Columns.Add("pf0__portfolio_sort", typeof(int));
        table.Rows.Add(1L, "a", 0.5, "keep", 1, 2);
        table.Rows.Add(2L, "b", -0.2, "drop", 0, DBNull.Value);
        table.Rows.Add(3L, "c", 0.9, "keep", 1, 1);
        return table;
    }

    private static Result Result() => new() { ResultId = Guid.NewGuid(), TaskId = Guid.NewGuid(), LayerName = "Layer" };

    [Fact]
    public void ObjectIdOf_reads_numbers_and_text_and_refuses_the_rest()
    {
        var table = Table();
        Assert.Equal(2, HotlinkRowLocator.ObjectIdOf(table.DefaultView[1]));
        var text = new DataTable();
        text.Columns.Add("OBJECTID", typeof(string));
        text.Rows.Add(" 42 ");
        text.Rows.Add("x");
        text.Rows.Add(DBNull.Value);
        Assert.Equal(42, HotlinkRowLocator.ObjectIdOf(text.DefaultView[0]));
        Assert.Null(HotlinkRowLocator.ObjectIdOf(text.DefaultView[1]));
        Assert.Null(HotlinkRowLocator.ObjectIdOf(text.DefaultView[2]));
        Assert.Null(HotlinkRowLocator.ObjectIdOf(null));
    }

    [Fact]
    public void Selecting_a_row_raises_once_per_different_row()
    {
        var vm = new ZallevexHotlinkViewModel(Result(), "Task", Table(), new ResultMetadataDto());
        var raised = 0;
        vm.SelectedRowChanged += (_, _) => raised++;
        vm.SelectedRow = vm.FindRowByOid(3);
        // Another view of the same DataRow is no change.
        vm.SelectedRow = new DataView(vm.ResultTable)[2];
        Assert.Equal(1, raised);
        Assert.Equal(3, vm.GetSelectedOid());
        vm.SelectedRow = null;
        Assert.Equal(2, raised);
        Assert.Null(vm.GetSelectedOid());
    }

    [Fact]
    public void Zallevex_counts_conclusions_and_colours_each()
    {
        // A run stores its first number column as the score field; that is no conclusion.
        var vm = new ZallevexHotlinkViewModel(Result(), "Task", Table(), new ResultMetadataDto { PrimaryScoreField = "nw_Habitat" });
        Assert.Equal("Conclusion", vm.ResultField);
        Assert.Equal(("keep", 2), (vm.ConclusionRows[0].Conclusion, vm.ConclusionRows[0].Count));
        Assert.Equal(2, vm.CategoryColorMap.Count);
        Assert.Equal("Layer", vm.ResultLayerName);
    }

    [Fact]
    public void Portfolio_ranks_only_ranked_rows_in_rank_order()
    {
        var vm = new PortfolioHotlinkViewModel(Result(), "Task", Table(), new ResultMetadataDto());
        Assert.Equal("pf0__in_portfolio", vm.InPortfolioField);
        Assert.Equal(new[] { 3L, 1L }, vm.RankedView.Cast<DataRowView>().Select(r => (long)r["OBJECTID"]));
    }

    [Fact]
    public void NetWeaver_topics_follow_metadata_and_track_pending_map_changes()
    {
        var metadata = new ResultMetadataDto
        {
            TopicColumns = new Dictionary<string, string> { ["Habitat"] = "NW_HABITAT", ["Missing"] = "nope" },
        };
        var vm = new NetWeaverHotlinkViewModel(Result(), "Task", Table(), metadata);
        Assert.Equal(new[] { "Habitat", "Missing" }, vm.Topics.Select(t => t.TopicName));
        Assert.Equal("nw_Habitat", vm.Topics[0].ColumnName);
        Assert.False(vm.Topics[1].HasColumn);
        vm.ActiveTopic = vm.Topics[1];
        Assert.Null(vm.ActiveTopic);

        vm.Topics[0].IncludeOnMap = true;
        Assert.Single(vm.TopicsToAdd());
        vm.CommitMapSelectionChanges();
        Assert.Empty(vm.TopicsToAdd());
        Assert.True(vm.Topics[0].AlreadyOnMap);
        vm.Topics[0].IncludeOnMap = false;
        Assert.Single(vm.TopicsToRemove());
        Assert.All(vm.TopicEdges(), edge => Assert.True(edge.IsRoot));
    }

    [Fact]
    public async Task Cdp_viewer_hierarchy_read_by_the_parser_agrees_with_the_engine_session()
    {
        using var data = new EngineTestData();
        var vm = new CdpHotlinkViewModel(Result(), "Priority", EngineTestData.Stands(), new ResultMetadataDto
        {
            ModelPath = data.Cdp, PrimaryKey = "OBJECTID", DisplayField = "NAME",
            FieldMappings = new() { ["SLOPE"] = "Slope", ["COVER"] = "Cover" },
        });

        // As CdpHotlinkWindow does: the hierarchy pane from the parser, the analysis tabs from the session.
        var document = CdpxParser.LoadFromFile(vm.Metadata.ModelPath!);
        var session = await vm.EnsureSessionAsync();
        var sensitivity = await session.GetSensitivityAsync();

        Assert.Equal(document.Levels.LevelList.Select(l => (l.Counter, l.Name)), session.Levels.Select(l => (l.LevelId, l.Name)));
        Assert.Equal(document.Blocks.BlockList.Select(b => (b.BlockID, b.Cell.Level, b.Name)),
            session.ContributionCriteria.Select(c => (c.HBlockId, c.LevelId, c.Name)));
        var goal = document.Blocks.BlockList.Single(b => b.ParentBlocks.Count == 0);
        var raw = goal.Descendants.DescendantList.Select(d => d.RawWeights).ToList();
        Assert.Equal(goal.ChildBlocks.Select((child, i) => ($"{goal.BlockID}-{child.BlockID}", (raw[i] / raw.Sum()).ToString(CultureInfo.InvariantCulture))),
            sensitivity.Rows.Cast<DataRow>().Select(r => ((string)r["WeightID"], (string)r["WeightValue"])));
    }

    [Fact]
    public async Task Xlsx_export_writes_one_sheet_per_table()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            var summary = SpreadsheetExportService.ToDataTable(new[] { new { Column = "x", Mean = 1.5 } });
            summary.TableName = "Summary";
            await SpreadsheetExportService.ExportTablesToXlsxAsync([Table(), summary], path);
            using var zip = ZipFile.OpenRead(path);
            Assert.NotNull(zip.GetEntry("xl/worksheets/sheet2.xml"));
            using var reader = new StreamReader(zip.GetEntry("xl/workbook.xml")!.Open());
            var workbook = reader.ReadToEnd();
            Assert.Contains("name=\"result\"", workbook);
            Assert.Contains("name=\"Summary\"", workbook);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Attribute_apply_saves_then_accepts_edits()
    {
        var table = Table();
        table.AcceptChanges();
        table.Rows[0]["Name"] = "edited";
        DataTable? saved = null;
        var outcome = await FeatureAttributeEditService.ApplyAsync(table, (t, _) => { saved = t; return Task.CompletedTask; });
        Assert.Equal(1, outcome.ChangedRowCount);
        Assert.Same(table, saved);
        Assert.Null(table.GetChanges());
    }
}
