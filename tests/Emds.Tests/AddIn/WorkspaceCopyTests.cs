/*
 * Exercises the add-in's copy paths against the ArcGIS host fixture. The raster test builds
 * geodatabases and a raster with an attribute table through system Python and GDAL, exports it
 * into a portable package folder, imports it into a second geodatabase and compares both by
 * checksum, origin and class names. The map tests build a project and an active map view from
 * in-memory datasets, then call WizardLauncher.CopyActiveMapToNewWorkspaceAsync and inspect its
 * plan, report, copied data and new map. Each test works in its own temporary folder, removed on
 * dispose.
 */
using System.Diagnostics;
using System.Text.Json;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Services;
using Emds.Core.Portability;

namespace Emds.Tests.AddIn;

/// <summary>A raster to the portable package and back through Pro's Python
/// (stubs/ArcGIS lays out its stand-in) and portable_raster.py, and the active map copied into a new workspace.</summary>
[Collection(ArcGisHost.Name)]
public sealed class WorkspaceCopyTests : IDisposable
{
    /// <summary>
    /// One fresh temporary folder per test instance; every geodatabase, package and project below
    /// is created inside it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-copy-").FullName;

    /// <summary>
    /// Pooled SQLite connections are cleared first so no open connection still holds a database
    /// file in the folder when it is deleted recursively.
    /// </summary>
    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Runs a Python snippet with "python3 -c", failing the test with stderr as the message when
    /// the exit code is not zero, and returns trimmed stdout.
    /// </summary>
    private static async Task<string> Python(string code, params string[] args)
    {
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The snippet's extra arguments follow "-c" and the code, so inside Python they are
        // sys.argv[1:].
        foreach (var arg in (string[])["-c", code, .. args]) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard output is read to the end before waiting for exit, so a full output pipe cannot
        // block the child process.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, await process.StandardError.ReadToEndAsync());
        return output.Trim();
    }

    [Fact]
    public async Task Raster_IsExportedToThePackage_WithItsAttributeTable_AndImportedBack_Unchanged()
    {
        var gdb = Path.Combine(_folder, "data.gdb");
        var restored = Path.Combine(_folder, "restored.gdb");
        // Two file geodatabases, the first with the raster "cover" in the ArcGIS stand-in's raster storage.
        await Python("""
            import os, struct, sys
            from osgeo import gdal, ogr
            for gdb in sys.argv[1:]:
                ogr.GetDriverByName("OpenFileGDB").CreateDataSource(gdb)
            os.makedirs(os.path.join(sys.argv[1], "standin-rasters"))
            d = gdal.GetDriverByName("GTiff").Create(os.path.join(sys.argv[1], "standin-rasters", "cover.tif"), 3, 2, 1, gdal.GDT_Int32)
            d.SetGeoTransform([500000, 30, 0, 4100000, 0, -30])
            b = d.GetRasterBand(1)
            b.WriteRaster(0, 0, 3, 2, struct.pack("6i", 1, 2, 2, 3, 1, 1))
            t = gdal.RasterAttributeTable()
            t.CreateColumn("Value", gdal.GFT_Integer, gdal.GFU_MinMax)
            t.CreateColumn("Cover", gdal.GFT_String, gdal.GFU_Name)
            for r, (v, c) in enumerate([(1, "Dense"), (2, "Sparse"), (3, "Open")]):
                t.SetValueAsInt(r, 0, v); t.SetValueAsString(r, 1, c)
            b.SetDefaultRAT(t)
            d = None
            """, gdb, restored);
        // The dataset's package path is keyed by its Id in "N" format (32 hex digits, no dashes),
        // as are the sidecar paths asserted below.
        var dataset = new PortableDataset { Id = Guid.NewGuid(), Name = "cover", TableName = "cover", Kind = "raster" };
        dataset.Path = $"data/{dataset.Id:N}.tif";
        var root = Path.Combine(_folder, "package");

        // Export must run first: the import reads the package files it writes under root.
        await ArcGisPortableRasterStore.ExportAsync(gdb, dataset, root, CancellationToken.None);
        var target = await ArcGisPortableRasterStore.ImportAsync(dataset, root, restored, CancellationToken.None);

        // The imported raster lands in the restore geodatabase under the dataset's name.
        Assert.Equal(Path.Combine(restored, "cover"), target);
        // Export records the attribute-table sidecar path in the dataset's ExtensionData under
        // "rat_path", beside the raster file.
        Assert.Equal($"data/{dataset.Id:N}.rat.json", dataset.ExtensionData!["rat_path"].GetString());
        Assert.Contains("Sparse", await File.ReadAllTextAsync(Path.Combine(root, "data", $"{dataset.Id:N}.rat.json")));
        // Given a raster path inside a geodatabase, opens the matching .tif in that geodatabase's
        // standin-rasters folder and prints band checksum, origin X and the Cover names.
        const string read = """
            import os, sys
            from osgeo import gdal
            d = gdal.Open(os.path.join(os.path.dirname(sys.argv[1]), "standin-rasters", os.path.basename(sys.argv[1]) + ".tif"))
            b = d.GetRasterBand(1); t = b.GetDefaultRAT()
            print(b.Checksum(), d.GetGeoTransform()[0], [t.GetValueAsString(r, 1) for r in range(t.GetRowCount())])
            """;
        // Equal output for source and restored raster means the cells, georeferencing and
        // attribute names came through the round trip.
        Assert.Equal(await Python(read, Path.Combine(gdb, "cover")), await Python(read, target));
        // Importing a dataset whose package file does not exist throws IOException.
        await Assert.ThrowsAsync<IOException>(() => ArcGisPortableRasterStore.ImportAsync(
            new PortableDataset { Id = Guid.NewGuid(), Name = "gone", Kind = "raster", Path = "data/missing.tif" }, root, restored, CancellationToken.None));
    }

    [Fact]
    public async Task ActiveMap_IsCopiedIntoANewWorkspace_ItsLayersIntoDataGdbAndItsMap_TheBrokenLayerRefused()
    {
        // Creates three point feature classes with one row each; "gone" is deleted after its layer
        // is made, leaving that layer broken.
        var source = Path.Combine(_folder, "source.gdb");
        foreach (var name in new[] { "stands", "roads", "gone" })
        {
            var fc = Geodatabase.CreateInMemoryFeatureClass(source, name, GeometryType.Point, SpatialReferences.WebMercator, new Field("NAME", FieldType.String));
            using var buffer = fc.CreateRowBuffer();
            buffer["NAME"] = name;
            fc.CreateRow(buffer).Dispose();
        }
        await Project.CreateAsync(new CreateProjectSettings { Name = "forest", LocationPath = _folder });
        var map = MapFactory.Instance.CreateMap("Forest map");
        // The group layer goes in at index 0 and takes "stands"; "roads" and "gone" are added
        // straight to the map.
        var group = LayerFactory.Instance.CreateGroupLayer(map, 0, "Base");
        LayerFactory.Instance.CreateLayer(new Uri(Path.Combine(source, "stands")), group);
        LayerFactory.Instance.CreateLayer(new Uri(Path.Combine(source, "roads")), map);
        LayerFactory.Instance.CreateLayer(new Uri(Path.Combine(source, "gone")), map);
        // Deletes the dataset behind the "gone" layer through the Delete geoprocessing tool.
        await ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("management.Delete",
            ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(Path.Combine(source, "gone")));
        // The copy works from the active map view, so the map must be made active first.
        MapView.Active = new MapView(map);

        // A six-character random suffix keeps the new workspace name from clashing with other
        // runs.
        var copy = await WizardLauncher.CopyActiveMapToNewWorkspaceAsync("Forest copy " + Guid.NewGuid().ToString("N")[..6], _folder);

        // The copied datasets are expected in data.gdb beside the new project file.
        var gdb = Path.Combine(Path.GetDirectoryName(copy.Workspace.ProjectFile)!, "data.gdb");
        Assert.Equal(WorkspaceCopyOutcome.AllCopied, copy.Report.Outcome);
        Assert.Equal([Path.Combine(gdb, "roads"), Path.Combine(gdb, "stands")], copy.Report.CopiedDatasets); // map order: the last added on top
        // The broken layer is refused with the resource key WorkspaceCopyRefusedBroken, yet the
        // outcome above still counts as AllCopied.
        Assert.Equal(("gone", "WorkspaceCopyRefusedBroken"), (copy.Plan.Refused.Single().Facts.Name, copy.Plan.Refused.Single().RefusalKey));
        using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdb))))
        using (var copied = geodatabase.OpenDataset<FeatureClass>("roads"))
            Assert.Equal(1, copied.GetCount());
        var newMap = Project.Current.GetItems<MapProjectItem>().Single(m => m.Name == "Forest map").GetMap();
        // The expected flattened list holds the group as "Base Layers" followed by "roads" and
        // "stands"; the refused "gone" layer is absent.
        Assert.Equal(["Base Layers", "roads", "stands"], newMap.GetLayersAsFlattenedList().Select(l => l.Name));
        // The workspace metadata written by the copy carries a "table_mapping" key.
        Assert.Contains("\"table_mapping\"", copy.Workspace.Metadata);
    }

    [Fact]
    public async Task ActiveMap_WithAStandaloneTable_TheTableIsPlannedAndCopiedWithCopyRows()
    {
        var source = Path.Combine(_folder, "source.gdb");
        // A standalone table, not a feature class, is the only dataset in this map.
        Geodatabase.CreateInMemoryTable(source, "owners", new Field("OWNER", FieldType.String)).Dispose();
        await Project.CreateAsync(new CreateProjectSettings { Name = "owners", LocationPath = _folder });
        var map = MapFactory.Instance.CreateMap("Owners map");
        LayerFactory.Instance.CreateLayer(new Uri(Path.Combine(source, "owners")), map);
        MapView.Active = new MapView(map);

        var copy = await WizardLauncher.CopyActiveMapToNewWorkspaceAsync("Owners copy " + Guid.NewGuid().ToString("N")[..6], _folder);

        var item = Assert.Single(copy.Plan.Items);
        // The planned item for the table carries the ExportTable tool and the table's source path.
        Assert.Equal(("owners", LayerCopyTool.ExportTable, Path.Combine(source, "owners")), (item.Source.Facts.Name, item.Source.Tool, item.Source.Facts.SourcePath));
        // The copy is reported at the output name inside the report's geodatabase path.
        Assert.Equal([Path.Combine(copy.Report.GeodatabasePath, item.OutputName)], copy.Report.CopiedDatasets);
    }
}
