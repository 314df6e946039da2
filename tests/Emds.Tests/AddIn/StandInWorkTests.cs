/*
 * Runs the add-in's ArcGIS jobs in the shared ArcGisHost collection and checks the data they leave
 * behind. Each test gets its own temporary folder, and Dispose clears the in-memory geodatabase
 * and the pooled SQLite connections before deleting that folder. StudyAsync and DemWorkspaceAsync
 * create a workspace through WizardLauncher, which makes it Project.Current. They then fill its
 * default geodatabase and set an active map over it. Tests then run a study builder, a copy or an
 * export and import, and read the result back as field values through Rows or as raster cells
 * through Cells.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels.Wizards;
using Emds.Core.Domain;
using Emds.Data.Repositories;
using Emds.Data.Services;

namespace Emds.Tests.AddIn;

/// <summary>The add-in's jobs over the ArcGIS stand-in get the work they report — a study of the selected
/// stands, an overlay laid with Identity, a workspace to a portable package and back, a workspace copy of a table and a raster,
/// a raster study of a DEM, a workspace with a DEM to a package and back.</summary>
[Collection(ArcGisHost.Name)]
public sealed class StandInWorkTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into its own "emds-standin-"
    /// directory.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-standin-").FullName;

    public void Dispose()
    {
        // Pooled connections can keep database files in the folder open, which would make the
        // recursive delete below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // The in-memory geodatabase content is static state, so it is cleared to keep one test's
        // tables out of the next.
        Geodatabase.ClearInMemory();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Every square is 10 high and runs from x to x + width; for example, Square(10, 10) is stand
    /// B, spanning 10 to 20.
    /// </summary>
    private static Polygon Square(double x, double width) => PolygonBuilderEx.CreatePolygon(
        [MapPointBuilderEx.CreateMapPoint(x, 0), MapPointBuilderEx.CreateMapPoint(x + width, 0),
         MapPointBuilderEx.CreateMapPoint(x + width, 10), MapPointBuilderEx.CreateMapPoint(x, 10)], SpatialReferences.WebMercator);

    /// <summary>A new workspace whose data.gdb holds six stands A-F (10 m squares in a row) and two soils (clay under A-C,
    /// sand under D-F), both on its active map; its study overlay built by the add-in from the selected stands and the overlays named.</summary>
    private async Task<(Workspace Workspace, string Gdb, string Overlay)> StudyAsync(IReadOnlyList<int> selected, params string[] overlays)
    {
        var workspace = await WizardLauncher.CreateWorkspaceAsync("Forest", _folder);
        var gdb = Project.Current.DefaultGeodatabasePath;
        var stands = Geodatabase.CreateInMemoryFeatureClass(gdb, "stands", GeometryType.Polygon, SpatialReferences.WebMercator, new Field("NAME", FieldType.String));
        var soils = Geodatabase.CreateInMemoryFeatureClass(gdb, "soils", GeometryType.Polygon, SpatialReferences.WebMercator, new Field("SOIL", FieldType.String));
        // Stand i sits at x = 10 * i, so A to F fill 0 to 60; clay spans 0 to 30 under A to C and
        // sand 30 to 60 under D to F. Both feature classes go through one loop as (class, field,
        // value, shape) tuples.
        foreach (var (fc, field, value, shape) in "ABCDEF".Select((name, i) => (stands, "NAME", name.ToString(), Square(10 * i, 10)))
            .Concat([(soils, "SOIL", "clay", Square(0, 30)), (soils, "SOIL", "sand", Square(30, 30))]))
        {
            using var buffer = fc.CreateRowBuffer();
            (buffer[field], buffer["Shape"]) = (value, shape);
            // CreateRow inserts the row; the returned row is disposed at once because only the
            // insert matters.
            fc.CreateRow(buffer).Dispose();
        }
        var map = MapFactory.Instance.CreateMap("Map");
        LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(stands) { Name = "Stands" }, map);
        LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(soils) { Name = "Soils" }, map);
        // The layer lister and AddLayerToActiveMapAsync both work on the active map, so it must be
        // set before they run.
        MapView.Active = new MapView(map);

        using var ctx = WizardLauncher.NewContext();
        // SelectedFeatureIds are object ids in insertion order from 1, so A is 1 and F is 6; an
        // empty list keeps every stand.
        var vm = new CreateStudyAreaViewModel(new StudyCreationService(new StudyRepository(ctx), new WorkspaceRepository(ctx)))
            { WorkspaceId = workspace.WorkspaceId, WorkspaceFolder = Path.GetDirectoryName(gdb)!, WorkspaceFgdbPath = gdb, Name = "Watersheds", SelectedFeatureIds = selected };
        foreach (var row in await ActiveMapStudyLayerLister.ListAsync())
            vm.Layers.Add(row);
        vm.Layers.Single(l => l.LayerName == "Stands").Role = LayerRole.IncludeAsTarget;
        // Stands is always the target, and each named overlay is marked for the assessment so the
        // builder overlays it.
        foreach (var overlay in overlays)
            vm.Layers.Single(l => l.LayerName == overlay).Role = LayerRole.IncludeInAssessment;
        // CreateAsync stores the study before the builder runs with the view model's request, and
        // any error fails the setup. The overlay is added to the map under the effective output
        // name, which the tests use to find it.
        var report = await new ArcGisStudyAreaOverlayBuilder().BuildAsync(await vm.CreateAsync(), vm.BuildRequest(), gdb);
        Assert.Empty(report.Errors);
        await new ArcGisProjectFileCreator().AddLayerToActiveMapAsync(gdb, report.OverlayFeatureClass, vm.EffectiveOutputLayerName);
        return (workspace, gdb, vm.EffectiveOutputLayerName);
    }

    private static List<Dictionary<string, object?>> Rows(Table table)
    {
        // OID and geometry fields are left out so the dictionaries hold only attribute values that
        // can be compared.
        var fields = table.GetDefinition().GetFields().Where(f => f.FieldType is not (FieldType.OID or FieldType.Geometry)).ToList();
        var rows = new List<Dictionary<string, object?>>();
        using var cursor = table.Search();
        while (cursor.MoveNext())
            rows.Add(fields.ToDictionary(f => f.Name, f => cursor.Current[f.Name]));
        return rows;
    }

    /// <summary>
    /// Single throws if no feature layer, or more than one, has the name.
    /// </summary>
    private static FeatureLayer Layer(string name) => MapView.Active.Map.GetLayersAsFlattenedList().OfType<FeatureLayer>().Single(l => l.Name == name);

    [Fact]
    public async Task Study_FromTwoSelectedStands_HasTwoRows()
    {
        // Object ids 2 and 5 select B and E.
        var (_, _, overlay) = await StudyAsync([2, 5]);

        Assert.Equal(["B", "E"], Rows(Layer(overlay).GetFeatureClass()).Select(r => r["NAME"]));
    }

    [Fact]
    public async Task Overlay_ThroughIdentity_HasTheIdentityLayersFields()
    {
        // With no selection all six stands are kept, and the Identity overlay with Soils adds the
        // SOIL field to each. The output order is not fixed, so the strings are sorted before
        // comparing.
        var (_, _, overlay) = await StudyAsync([], "Soils");

        Assert.Equal(["A clay", "B clay", "C clay", "D sand", "E sand", "F sand"],
            Rows(Layer(overlay).GetFeatureClass()).Select(r => $"{r["NAME"]} {r["SOIL"]}").Order());
    }

    [Fact]
    public async Task Workspace_IsExportedToAPortablePackage_AndImportedIntoANewWorkspace_WithItsLayersAndRows()
    {
        var (workspace, _, overlay) = await StudyAsync([1, 2, 3]);
        // Points the workspace context at the new project file before the export runs.
        ProjectWorkspaceContext.SetCurrentProject(workspace.ProjectFile);
        var package = Path.Combine(_folder, "forest.emdsworkspace");
        // The layer names are taken before the import, which replaces Project.Current.
        var layers = MapView.Active.Map.GetLayersAsFlattenedList().Select(l => l.Name).ToList();

        var service = new ArcGisPortableWorkspaceService();
        await service.ExportAsync(workspace.WorkspaceId, package);
        await service.ImportAsync(package, Path.Combine(_folder, "Restored"));

        // The import opens a new project named after the target folder: Restored\Restored.aprx.
        Assert.Equal(Path.Combine(_folder, "Restored", "Restored.aprx"), Project.Current.URI);
        var map = Project.Current.GetItems<MapProjectItem>().Single().GetMap();
        Assert.Equal(layers, map.GetLayersAsFlattenedList().Select(l => l.Name));
        var restored = map.GetLayersAsFlattenedList().OfType<FeatureLayer>().Single(l => l.Name == overlay).GetFeatureClass();
        // The restored overlay must read from the restored data.gdb, not from the source
        // workspace.
        Assert.Equal(Path.Combine(_folder, "Restored", "data.gdb", Path.GetFileName(restored.GetPath().LocalPath)), restored.GetPath().LocalPath);
        Assert.Equal(["A", "B", "C"], Rows(restored).Select(r => r["NAME"]));
    }

    [Fact]
    public async Task WorkspaceCopy_CopiesATableAndARaster()
    {
        // The source geodatabase sits outside any workspace, so the copy has to move the data.
        var source = Path.Combine(_folder, "source.gdb");
        var plots = Geodatabase.CreateInMemoryTable(source, "plots", new Field("PLOT", FieldType.Integer));
        foreach (var plot in new[] { 7, 9 })
        {
            using var buffer = plots.CreateRowBuffer();
            buffer["PLOT"] = plot;
            plots.CreateRow(buffer).Dispose();
        }
        // The raster is 2 x 2 with values 1 to 4 over a 20 by 20 envelope.
        Geodatabase.CreateInMemoryRaster(source, "elevation", new double[,] { { 1, 2 }, { 3, 4 } }, EnvelopeBuilderEx.CreateEnvelope(0, 0, 20, 20));
        // Each source is classified from its facts, with its position as the index and the dataset
        // path inside the source geodatabase.
        var sources = new[] { ("plots", WorkspaceLayerClass.StandaloneTable), ("elevation", WorkspaceLayerClass.Raster) }
            .Select((s, i) => WorkspaceLayerSourceClassifier.Classify(new WorkspaceLayerFacts(s.Item1, s.Item1, [], i, s.Item2,
                WorkspaceDataStore.FileGeodatabase, DatasetName: s.Item1, SourcePath: Path.Combine(source, s.Item1), FeatureCount: 2))).ToList();
        var plan = WorkspaceCopyPlanner.Plan(sources, sources.Select(s => s.Facts.Uri).ToHashSet(), [], long.MaxValue);
        var workspace = await WizardLauncher.CreateWorkspaceAsync("Copy", _folder);

        // Copies into the folder of the workspace's project file, and the report gives the
        // geodatabase that now holds the data.
        var report = await new ArcGisGeodatabaseProvisioner().CopyAsync(Path.GetDirectoryName(workspace.ProjectFile)!, plan);

        Assert.Equal(WorkspaceCopyOutcome.AllCopied, report.Outcome);
        using var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(report.GeodatabasePath)));
        Assert.Equal([7, 9], Rows(geodatabase.OpenDataset<Table>("plots")).Select(r => r["PLOT"]));
        using var raster = geodatabase.OpenDataset<RasterDataset>("elevation").CreateFullRaster();
        // Band 0 is read in row order, so the 2 x 2 block comes back as 1, 2, 3, 4.
        Assert.Equal([1.0, 2, 3, 4], raster.Read(0, 0, raster.CreatePixelBlock(2, 2)).GetPixelData(0, false).Cast<double>());
    }

    /// <summary>
    /// Two rows of three cells; over a 30 by 20 envelope each cell is 10 m.
    /// </summary>
    private static readonly double[,] Dem = { { 100, 110, 120 }, { 130, 140, 150 } };

    /// <summary>A new workspace whose data.gdb holds a 10 m DEM of 3 x 2 cells, on its active map as "DEM".</summary>
    private async Task<(Workspace Workspace, string Gdb)> DemWorkspaceAsync()
    {
        var workspace = await WizardLauncher.CreateWorkspaceAsync("Slopes", _folder);
        var gdb = Project.Current.DefaultGeodatabasePath;
        Geodatabase.CreateInMemoryRaster(gdb, "elevation", Dem, EnvelopeBuilderEx.CreateEnvelope(0, 0, 30, 20, SpatialReferences.WebMercator));
        var map = MapFactory.Instance.CreateMap("Map");
        LayerFactory.Instance.CreateLayer(new Uri(Path.Combine(gdb, "elevation")), map, 0, "DEM");
        MapView.Active = new MapView(map);
        return (workspace, gdb);
    }

    /// <summary>
    /// Reads band 0 of the whole raster as a flat array in row order, the same order as Cast over
    /// Dem.
    /// </summary>
    private static double[] Cells(Raster raster) =>
        raster.Read(0, 0, raster.CreatePixelBlock(raster.GetWidth(), raster.GetHeight())).GetPixelData(0, false).Cast<double>().ToArray();

    [Fact]
    public async Task RasterStudy_OfADem_CopiesItIntoTheWorkspace_AndRefusesAnotherCellSize()
    {
        var (workspace, gdb) = await DemWorkspaceAsync();
        using var ctx = WizardLauncher.NewContext();
        var vm = new CreateStudyAreaViewModel(new StudyCreationService(new StudyRepository(ctx), new WorkspaceRepository(ctx)))
            { WorkspaceId = workspace.WorkspaceId, WorkspaceFolder = Path.GetDirectoryName(gdb)!, WorkspaceFgdbPath = gdb, Name = "Terrain" };
        foreach (var row in await ActiveMapStudyLayerLister.ListAsync())
            vm.Layers.Add(row);
        vm.Layers.Single(l => l.LayerName == "DEM").Role = LayerRole.IncludeAsTarget;
        var study = await vm.CreateAsync();

        // The first build uses the view model's default cell size. Setting RasterCellSize to "30",
        // three times the DEM's 10 m cells, makes the second build report a single error instead
        // of resampling.
        var report = await new ArcGisRasterStudyAreaBuilder().BuildAsync(study, vm.BuildRequest(), gdb);
        vm.RasterCellSize = "30";
        var resampled = await new ArcGisRasterStudyAreaBuilder().BuildAsync(study, vm.BuildRequest(), gdb);

        Assert.Empty(report.Errors);
        using var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdb)));
        // The report's OverlayFeatureClass names the copied raster dataset, whose cells match Dem
        // cell for cell.
        Assert.Equal(Dem.Cast<double>(), Cells(geodatabase.OpenDataset<RasterDataset>(report.OverlayFeatureClass).CreateFullRaster()));
        Assert.Contains("does not resample them to the cellSize", Assert.Single(resampled.Errors));
    }

    [Fact]
    public async Task Workspace_WithADem_IsExportedAndImported_WithTheRasterLayersCells()
    {
        var (workspace, gdb) = await DemWorkspaceAsync();
        // A stands feature class is added beside the DEM, so the package carries both a vector and
        // a raster layer.
        var stands = Geodatabase.CreateInMemoryFeatureClass(gdb, "stands", GeometryType.Polygon, SpatialReferences.WebMercator, new Field("NAME", FieldType.String));
        using (var buffer = stands.CreateRowBuffer())
        {
            (buffer["NAME"], buffer["Shape"]) = ("A", Square(0, 10));
            stands.CreateRow(buffer).Dispose();
        }
        LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(stands) { Name = "Stands" }, MapView.Active.Map);
        ProjectWorkspaceContext.SetCurrentProject(workspace.ProjectFile);
        var package = Path.Combine(_folder, "slopes.emdsworkspace");

        var service = new ArcGisPortableWorkspaceService();
        await service.ExportAsync(workspace.WorkspaceId, package);
        await service.ImportAsync(package, Path.Combine(_folder, "Restored"));

        var layers = Project.Current.GetItems<MapProjectItem>().Single().GetMap().GetLayersAsFlattenedList();
        // After the import, Stands is listed before DEM.
        Assert.Equal(["Stands", "DEM"], layers.Select(l => l.Name));
        var layer = layers.OfType<RasterLayer>().Single();
        // The restored raster layer keeps the DEM's six cells unchanged.
        Assert.Equal(Dem.Cast<double>(), Cells(layer.GetRaster()));
    }
}
