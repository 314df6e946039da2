/*
 * Supplies the shared fixtures for the engine tests: an in-memory stand table and, per instance, a
 * fresh temporary folder holding one model file each for CDP, NetWeaver, Zallevex and SMILE. The
 * constructor writes every file at once, so the path properties are usable as soon as an instance
 * exists, and Dispose removes the folder. Static helpers serialize a table to XML, read one column
 * as an object array, and build an engine router. That router's Zallevex and Portfolio adapters
 * point at folders under artifacts/engines, located by walking up from the test output to the
 * directory holding Emds.slnx.
 */
using System.Data;
using System.IO.Compression;
using System.Text;
using Emds.Engines;
using Emds.Engines.Adapters;

namespace Emds.Tests.Engines;

/// <summary>A stand table and one model file per engine, written to a fresh folder.</summary>
internal sealed class EngineTestData : IDisposable
{
    /// <summary>
    /// Writes the stands' CDP model, .cdpx XML as CdpxDocument reads it: the goal Priority over Slope
    /// (raw weight 3, Numeric [0 - <paramref name="slopeMax"/>]) and Cover (raw weight 1, Verbal Dense|Medium|Sparse).
    /// </summary>
    public static string WriteCdpModel(string path, int slopeMax = 50)
    {
        // With a single $, any literal brace in the XML would be read as an interpolation hole.
        // Here the only hole is slopeMax, which sets the upper end of the Slope scale.
        File.WriteAllText(path, $"""
            <CDP>
              <StoreHModel><Name>Stand priority</Name><LevelCount>2</LevelCount><HBlockCount>3</HBlockCount></StoreHModel>
              <HLevels>
                <StoreHLevel><HLevelsCounter>1</HLevelsCounter><Name>Goal</Name></StoreHLevel>
                <StoreHLevel><HLevelsCounter>2</HLevelsCounter><Name>Criteria</Name></StoreHLevel>
              </HLevels>
              <HBlocks>
                <HBlock>
                  <Name>Priority</Name><HBlockID>1</HBlockID><Note>Slope weighs three times cover</Note><Cell><Level>1</Level></Cell>
                  <ChildCount>2</ChildCount>
                  <Descendants>
                    <Descendant><ChildHBIndex>2</ChildHBIndex><RawWeights>3</RawWeights></Descendant>
                    <Descendant><ChildHBIndex>3</ChildHBIndex><RawWeights>1</RawWeights></Descendant>
                  </Descendants>
                  <ParentCount>0</ParentCount>
                </HBlock>
                <HBlock>
                  <Name>Slope</Name><HBlockID>2</HBlockID><Note>Slope in percent</Note><Cell><Level>2</Level></Cell>
                  <ChildCount>0</ChildCount><ParentCount>1</ParentCount><Parents><Parent><ParentHBIndex>1</ParentHBIndex></Parent></Parents>
                  <PrimaryScaleType>Numeric</PrimaryScaleType><ScaleDetails>[0 - {slopeMax}]</ScaleDetails>
                </HBlock>
                <HBlock>
                  <Name>Cover</Name><HBlockID>3</HBlockID><Note></Note><Cell><Level>2</Level></Cell>
                  <ChildCount>0</ChildCount><ParentCount>1</ParentCount><Parents><Parent><ParentHBIndex>1</ParentHBIndex></Parent></Parents>
                  <PrimaryScaleType>Verbal</PrimaryScaleType><ScaleDetails>Dense|Medium|Sparse</ScaleDetails>
                </HBlock>
              </HBlocks>
            </CDP>
            """);
        // Returning the path lets a caller write the file and use its path in one expression.
        return path;
    }

    /// <summary>
    /// The constructor stores this text zlib-compressed as habitat.fx. Suitable, the goal the
    /// schema and adapter tests select, combines Gentle and Shaded.
    /// </summary>
    public const string NetWeaverModel = """
        kb Habitat
        var Slope SLOPE
        var Canopy
        goal Gentle = curve(Slope, 10:1, 40:-1)
        goal Shaded = curve(Canopy, 20:-1, 80:1)
        goal Suitable = and(Gentle, Shaded)
        display Suitable Suitable habitat
        """;

    /// <summary>
    /// This text is written unchanged as risk.ksl.
    /// </summary>
    public const string ZallevexModel = """
        result Risk
        question Slope How steep is the stand?
        question Cover How dense is the canopy?
        rule High if Slope > 30 and Cover = Sparse
        rule Medium if Slope > 15
        default Low
        """;

    /// <summary>
    /// This text is written unchanged as erosion.xdsl.
    /// </summary>
    public const string SmileModel = """
        node Steep no,yes link=SLOPE cuts=30 probs=0.7,0.3
        node Erosion low,high parents=Steep probs=0.9,0.1,0.2,0.8
        """;

    public EngineTestData()
    {
        // The folder must exist before any model file is written into it.
        Directory.CreateDirectory(Folder);
        WriteCdpModel(Cdp);
        File.WriteAllText(Zallevex, ZallevexModel);
        File.WriteAllText(Smile, SmileModel);
        // The using declarations dispose deflate before file when the constructor ends. That lets
        // the zlib stream flush its last block before the file closes, so habitat.fx holds
        // compressed bytes, not plain text.
        using var file = File.Create(NetWeaver);
        using var deflate = new ZLibStream(file, CompressionLevel.Optimal);
        deflate.Write(Encoding.UTF8.GetBytes(NetWeaverModel));
    }

    /// <summary>
    /// Resolved once for the type; both router adapters that run external programs find their
    /// folders under it.
    /// </summary>
    public static string EnginesRoot { get; } = Path.Combine(RepoRoot(), "artifacts", "engines");

    /// <summary>
    /// A GUID in N form gives every instance its own folder, so tests running in parallel never
    /// share model files.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "emds-engines-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The four paths are recomputed from Folder on every read. Tests hand these file names, with
    /// these extensions, to the adapters.
    /// </summary>
    public string Cdp => Path.Combine(Folder, "stands.cdpx");
    public string NetWeaver => Path.Combine(Folder, "habitat.fx");
    public string Zallevex => Path.Combine(Folder, "risk.ksl");
    public string Smile => Path.Combine(Folder, "erosion.xdsl");

    /// <summary>Three stands; stand 3 has no canopy value.</summary>
    public static DataTable Stands()
    {
        // Each call returns a new table, so a test may change it without affecting other tests.
        var table = new DataTable("stands");
        table.Columns.Add("OBJECTID", typeof(int));
        table.Columns.Add("NAME", typeof(string));
        table.Columns.Add("SLOPE", typeof(double));
        table.Columns.Add("COVER", typeof(string));
        table.Columns.Add("Canopy", typeof(double));
        table.Rows.Add(1, "A", 10.0, "Dense", 80.0);
        table.Rows.Add(2, "B", 40.0, "Sparse", 50.0);
        // DBNull gives stand 3 a missing Canopy value.
        table.Rows.Add(3, "C", 25.0, "Medium", DBNull.Value);
        return table;
    }

    public static string ToXml(DataTable table)
    {
        using var writer = new StringWriter();
        // WriteSchema embeds the column types in the XML, so a reader can rebuild typed columns
        // instead of plain strings.
        table.WriteXml(writer, XmlWriteMode.WriteSchema);
        return writer.ToString();
    }

    public static EngineRoutingTaskRunner Router()
    {
        // One process runner is shared by both adapters that launch external programs.
        var runner = new DefaultProcessRunner();
        // The constructor arguments run in the order CDP, NetWeaver, Zallevex, Portfolio, SMILE.
        // PortfolioAdapterTests relies on that order when it passes nulls for the other adapters.
        return new EngineRoutingTaskRunner(
            new CdpEngineAdapter(),
            new NetWeaverEngineAdapter(),
            new ZallevexEngineAdapter(Path.Combine(EnginesRoot, "ZALLEVEX"), runner),
            new ZallevexPortfolioEngineAdapter(Path.Combine(EnginesRoot, "Portfolio"), runner),
            new SmileEngineAdapter());
    }

    public static object?[] Column(DataTable table, string column)
        => table.Rows.Cast<DataRow>().Select(r => r.IsNull(column) ? null : r[column]).ToArray();

    public void Dispose()
    {
        // An IOException, such as a file still held open, is swallowed so cleanup never fails a
        // test. In that case the folder may remain.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up one parent at a time. At the filesystem root Parent is null, which ends the
        // loop and leads to the exception below.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Emds.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Emds.slnx not found above the test output.");
    }
}
