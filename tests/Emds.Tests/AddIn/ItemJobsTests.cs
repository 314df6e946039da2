/*
 * Exercises the add-in's item and utility jobs against real stores: WizardLauncher's delete,
 * rename, archive and comment operations on the master database and the active map, the settings
 * file and manual update check against a local HTTP feed, the log viewer's parsing and export, and
 * a GeoPackage round trip of a vector dataset through GDAL's ogr2ogr. Each item test seeds its own
 * uniquely named workspace plus a project and map in a per-test temporary folder. Because those
 * rows share the master database, the seeded ids are what each assertion filters on. The
 * ArcGisHost collection makes these tests run one after another with the other host-dependent
 * tests.
 */
using System.Net;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>
/// Item jobs as the pane's openers run them (WizardLauncher, on the master database and
/// the stand-in's map): delete with its map cleanup, rename with its group layers, archive, comments.
/// </summary>
[Collection(ArcGisHost.Name)]
public sealed class ItemJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder for the project
    /// file, and Dispose removes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-items-").FullName;

    public void Dispose()
    {
        // Releases pooled SQLite connections opened during the test before the folder is deleted
        // recursively.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>A workspace (in the master database) with a study, two analyses and a task under the first, and
    /// the map's study and analysis group layers stamped as the add-in stamps them.</summary>
    private async Task<(Study Study, Analysis Soil, Analysis Water, EmdsTask Task, Map Map)> Seed()
    {
        // Creates the database directory and schema if they are missing; the context is opened
        // only for that and is disposed at once.
        WizardLauncher.EnsureDbDirectoryExists();
        await (await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString)).DisposeAsync();
        // The GUID suffix keeps each seeded workspace distinct from those left by other tests in
        // the shared master database.
        var workspace = new Workspace { Name = "Forest " + Guid.NewGuid().ToString("N"), ProjectFile = Path.Combine(_folder, "forest.aprx") };
        // The rows point at one another through ids read before saving, so each entity must hold
        // its id from construction.
        var study = new Study { WorkspaceId = workspace.WorkspaceId, Name = "Watersheds" };
        var soil = new Analysis { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, Name = "Soil" };
        var water = new Analysis { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, Name = "Water" };
        var task = new EmdsTask { WorkspaceId = workspace.WorkspaceId, StudyId = study.StudyId, AnalysisId = soil.AnalysisId, Name = "Evaluate", EngineType = "CDP" };
        // All five rows are saved in a single SaveChanges, so the foreign keys resolve within one
        // batch.
        await using (var db = WizardLauncher.NewContext()) { db.AddRange(workspace, study, soil, water, task); await db.SaveChangesAsync(); }

        await Project.CreateAsync(new CreateProjectSettings { Name = "forest", LocationPath = _folder });
        var map = MapFactory.Instance.CreateMap("Map");
        var studyGroup = LayerFactory.Instance.CreateGroupLayer(map, 0, "Watersheds");
        // The study group carries a group role of "study" and the study id under the assessment
        // key; the analysis groups below get the "analysis" role and their own id.
        ArcGisMapLayers.WriteStamps(studyGroup, new Dictionary<string, string> { ["emds/group_role"] = "study", ["emds/assessment_id"] = study.StudyId.ToString() });
        foreach (var analysis in new[] { soil, water })
        {
            // Both analysis groups are nested inside the study group, which is why a flattened
            // list of names starts with Watersheds.
            var group = LayerFactory.Instance.CreateGroupLayer(studyGroup, 0, analysis.Name);
            ArcGisMapLayers.WriteStamps(group, new Dictionary<string, string> { ["emds/group_role"] = "analysis", ["emds/analysis_id"] = analysis.AnalysisId.ToString() });
        }
        // Setting the active view lets the launcher's map steps find these group layers.
        MapView.Active = new MapView(map);
        return (study, soil, water, task, map);
    }

    /// <summary>
    /// Flattened order lists each group before its nested layers, so the study group comes first.
    /// </summary>
    private static IReadOnlyList<string> LayerNames(Map map) => map.GetLayersAsFlattenedList().Select(layer => layer.Name).ToList();

    [Fact]
    public async Task Delete_ConfirmsThePreview_RemovesTheRows_AndTheAnalysisGroupFromTheMap()
    {
        var (_, soil, water, task, map) = await Seed();
        string? asked = null;

        // A confirm callback that returns false cancels the delete: the call returns false and the
        // Soil group stays on the map.
        Assert.False(await WizardLauncher.DeleteItemAsync(ArchivableKind.Analysis, soil.AnalysisId, (_, _, _) => false));
        Assert.Contains("Soil", LayerNames(map));

        // The callback gets an intro and the preview lines; joining them into one string lets the
        // assertions below check what the prompt listed.
        Assert.True(await WizardLauncher.DeleteItemAsync(ArchivableKind.Analysis, soil.AnalysisId,
            (intro, lines, _) => { asked = intro + "|" + string.Join("|", lines); return true; }));

        Assert.Contains("Soil", asked);
        // Only the Soil group leaves the map; the study group and the sibling Water group remain.
        Assert.Contains("Evaluate", asked); // the task beneath goes with it, and the prompt says so
        Assert.Equal(["Watersheds", "Water"], LayerNames(map));
        await using var db = WizardLauncher.NewContext();
        // The task under Soil is gone from the database, while the sibling analysis row survives.
        Assert.False(await db.Tasks.AnyAsync(t => t.TaskId == task.TaskId));
        Assert.True(await db.Analyses.AnyAsync(a => a.AnalysisId == water.AnalysisId));
    }

    [Fact]
    public async Task Rename_RenamesTheRowAndItsGroupLayer_OrSaysWhatIsWrong()
    {
        var (study, soil, _, _, map) = await Seed();

        // RenameItemAsync returns a localized message on refusal; "water" clashes with the sibling
        // analysis "Water" even though the case differs.
        Assert.Equal(Resources.ResourceString("RenameNameTaken"), await WizardLauncher.RenameItemAsync(ArchivableKind.Analysis, soil.AnalysisId, "water"));
        // 300 characters exceed RenameService.MaximumLength, and the message is formatted with
        // that limit.
        Assert.Equal(Resources.Format("RenameNameTooLongFormat", RenameService.MaximumLength),
            await WizardLauncher.RenameItemAsync(ArchivableKind.Study, study.StudyId, new string('x', 300)));
        // A null result means the rename succeeded.
        Assert.Null(await WizardLauncher.RenameItemAsync(ArchivableKind.Study, study.StudyId, "Basins"));

        // The study group is first in the flattened list, so index 0 shows that the group layer
        // was renamed along with the row.
        Assert.Equal("Basins", LayerNames(map)[0]);
        await using var db = WizardLauncher.NewContext();
        Assert.Equal("Basins", (await db.Studies.SingleAsync(s => s.StudyId == study.StudyId)).Name);
    }

    [Fact]
    public async Task ArchiveAndComments_AreSavedWhereTheTreeReadsThem()
    {
        var (study, _, _, task, _) = await Seed();

        // The flag passed is the current state: false archives the task, and the call returns
        // true.
        Assert.True(await WizardLauncher.ToggleArchivedAsync(WorkspaceTreeNodeKind.Task, task.TaskId, isArchived: false));
        // For the Workspace kind the call returns false.
        Assert.False(await WizardLauncher.ToggleArchivedAsync(WorkspaceTreeNodeKind.Workspace, task.WorkspaceId, isArchived: false));
        // The archive flag is kept in the task's Metadata and read through EntityMetadataFlags.
        await using (var db = WizardLauncher.NewContext())
            Assert.True(EntityMetadataFlags.IsArchived((await db.Tasks.SingleAsync(t => t.TaskId == task.TaskId)).Metadata));
        // Passing true switches the task back to unarchived.
        Assert.True(await WizardLauncher.ToggleArchivedAsync(WorkspaceTreeNodeKind.Task, task.TaskId, isArchived: true));

        // Comments are saved as plain text plus an optional HTML form.
        Assert.True(await WizardLauncher.SaveCommentsAsync(WorkspaceTreeNodeKind.Study, study.StudyId, "Upper basins", "<p>Upper basins</p>"));
        Assert.True(await WizardLauncher.SaveCommentsAsync(WorkspaceTreeNodeKind.Task, task.TaskId, "Check slope", null));
        Assert.Equal(("Upper basins", "<p>Upper basins</p>"), await WizardLauncher.ReadCommentsAsync(WorkspaceTreeNodeKind.Study, study.StudyId));
        // A null HTML form reads back as an empty string.
        Assert.Equal(("Check slope", ""), await WizardLauncher.ReadCommentsAsync(WorkspaceTreeNodeKind.Task, task.TaskId));
        // An id with no row reads back as null rather than as empty comments.
        Assert.Null(await WizardLauncher.ReadCommentsAsync(WorkspaceTreeNodeKind.Task, Guid.NewGuid()));
        await using (var db = WizardLauncher.NewContext())
        {
            // The plain text is stored in the row's Comments column.
            Assert.Equal("Upper basins", (await db.Studies.SingleAsync(s => s.StudyId == study.StudyId)).Comments);
            // Archiving and unarchiving leave the task's hidden flag unset.
            Assert.False(EntityMetadataFlags.IsHidden((await db.Tasks.SingleAsync(t => t.TaskId == task.TaskId)).Metadata));
        }
    }
}

/// <summary>Settings and the log viewer, as the Settings window and ViewLogsView use them.</summary>
[Collection(ArcGisHost.Name)]
public sealed class SettingsAndLogsTests
{
    [Fact]
    public async Task Settings_AreSavedAndReadBack_AndTheManualUpdateCheckReadsTheFeedAtItsAddress()
    {
        // A unique folder under the test root keeps this preferences file apart from any other.
        var path = Path.Combine(TestEnvironment.Root, "settings-" + Guid.NewGuid().ToString("N"), "ui-prefs.json");
        // Five levels up from the test output directory to the repository's stubs folder, which
        // holds the feed file.
        var feedFile = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "UpdateFeed", "emds-arcgis-update.json");
        using var listener = new HttpListener();
        // Port 0 asks the system for a free loopback port; its number is read and the probe is
        // released so HttpListener can bind it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request with the feed file's bytes and then closes the response.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = await File.ReadAllBytesAsync(feedFile);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        // The fresh instance at the same path must read back both values, which shows that setting
        // them wrote the file.
        var prefs = new UiPreferences(path) { UpdateFeedUrl = $"http://127.0.0.1:{port}/emds-arcgis-update.json", DefaultOutputLocation = TestEnvironment.Root };
        var reread = new UiPreferences(path);
        Assert.Equal((prefs.UpdateFeedUrl, TestEnvironment.Root), (reread.UpdateFeedUrl, reread.DefaultOutputLocation));

        // CheckNowAsync reads the shared Instance, so its feed address is swapped in here and
        // restored in finally.
        var shared = UiPreferences.Instance.UpdateFeedUrl;
        UiPreferences.Instance.UpdateFeedUrl = prefs.UpdateFeedUrl;
        try
        {
            var result = await UpdateNotificationService.CheckNowAsync();
            // Awaiting serve proves that the check really fetched the feed from the listener.
            await serve;
            Assert.True(result.HasUpdate, result.Message);
            Assert.Equal("99.0.0", result.Feed!.Version);
            // The check also records the announced version in the shared preferences.
            Assert.Equal("99.0.0", UiPreferences.Instance.LastAvailableUpdateVersion);
        }
        finally { UiPreferences.Instance.UpdateFeedUrl = shared; }
    }

    [Fact]
    public async Task LogViewer_ReadsTheLogNewestFirst_WithItsExceptionDetails_AndExportsIt()
    {
        var log = Path.Combine(TestEnvironment.Root, $"log-{Guid.NewGuid():N}.log");
        // Three entries: a startup line, an exception line followed by an indented detail line,
        // and a plain message.
        await File.WriteAllTextAsync(log, """
            [2025-05-02 14:00:00.125] Startup: add-in loaded
            [2025-05-02 14:00:01.000] !! EXCEPTION in Delete: dataset roads
              IOException: locked
            [2025-05-02 14:00:02.000] a warning about the map
            """);

        var entries = await LogViewerService.LoadAsync(log);

        // Entries come out newest first: the last line as Warning, the exception line as Error and
        // the startup line as Info.
        Assert.Equal(["Warning", "Error", "Info"], entries.Select(e => e.Level));
        // The text after "EXCEPTION in" becomes the source, and the indented line becomes the
        // details.
        Assert.Equal(("Delete: dataset roads", "IOException: locked"), (entries[1].Source, entries[1].Details.Trim()));
        Assert.Equal("Startup", entries[2].Source);
        // A missing file yields an empty list instead of an exception.
        Assert.Empty(await LogViewerService.LoadAsync(log + ".missing"));
        var export = log + ".txt";
        await LogViewerService.ExportAsync(entries, export);
        // The export writes one tab-separated line per entry with the timestamp, level, source and
        // raw first line.
        Assert.Contains("2025-05-02 14:00:01.000\tError\tDelete: dataset roads\t!! EXCEPTION in Delete: dataset roads", await File.ReadAllTextAsync(export));
        // The startup diagnostics log lives under the test root.
        Assert.EndsWith("emds-startup-diag.log", StartupDiagnostics.LogPath);
        Assert.StartsWith(TestEnvironment.Root, StartupDiagnostics.LogPath);
    }
}

/// <summary>A workspace's vector dataset to a portable GeoPackage and back into a file geodatabase through GDAL,
/// with the converter's feature and field checks (on the GDAL that is installed, 3.6 included).</summary>
public sealed class PortableDatasetTests
{
    [Fact]
    public async Task VectorDataset_IsExportedToThePackage_AndImportedBack_Unchanged()
    {
        // A temporary folder holds the source GeoJSON, both geodatabases and the package, and
        // finally deletes them all.
        var folder = Directory.CreateTempSubdirectory("emds-portable-").FullName;
        try
        {
            var geojson = Path.Combine(folder, "stands.geojson");
            await File.WriteAllTextAsync(geojson, """
                {"type":"FeatureCollection","features":[
                 {"type":"Feature","properties":{"NAME":"A","SLOPE":10.5,"AGE":40},"geometry":{"type":"Point","coordinates":[1,2]}},
                 {"type":"Feature","properties":{"NAME":"B","SLOPE":3.0,"AGE":12},"geometry":{"type":"Point","coordinates":[3,4]}}]}
                """);
            // Runs ogr2ogr from the PATH and fails the test with its error output when the exit
            // code is not zero.
            async Task Gdal(params string[] args)
            {
                var start = new System.Diagnostics.ProcessStartInfo("ogr2ogr") { RedirectStandardError = true };
                foreach (var arg in args) start.ArgumentList.Add(arg);
                using var process = System.Diagnostics.Process.Start(start)!;
                await process.WaitForExitAsync();
                Assert.True(process.ExitCode == 0, await process.StandardError.ReadToEndAsync());
            }
            var gdb = Path.Combine(folder, "data.gdb");
            // Builds the source geodatabase with a "stands" layer made from the two GeoJSON
            // points.
            await Gdal("-f", "OpenFileGDB", gdb, geojson, "-nln", "stands");
            var restored = Path.Combine(folder, "restored.gdb");
            // The target is made a real file geodatabase by giving it an unrelated "seed" layer,
            // so the import writes into an existing geodatabase.
            await Gdal("-f", "OpenFileGDB", restored, geojson, "-nln", "seed");
            var root = Path.Combine(folder, "package");
            var dataset = new Emds.Core.Portability.PortableDataset { Id = Guid.NewGuid(), Name = "stands", TableName = "stands" };

            var converter = new PortableDatasetConverter();
            // Exports the listed datasets from the geodatabase into a package folder under root.
            await converter.ExportAsync(gdb, [dataset], root, CancellationToken.None);
            // The import returns a map from each dataset id, as a string, to the path of its
            // restored feature class.
            var mapping = await converter.ImportAsync(new Emds.Core.Portability.PortableWorkspaceManifest { Datasets = [dataset] },
                root, restored, CancellationToken.None);

            // The package keeps all its vector data in data/workspace.gpkg.
            Assert.True(File.Exists(Path.Combine(root, "data", "workspace.gpkg")));
            // The export records emds_feature_key as the dataset's key field on the same object
            // that was passed in.
            Assert.Equal(["emds_feature_key"], dataset.KeyFields);
            Assert.Equal(Path.Combine(restored, "stands"), mapping[dataset.Id.ToString()]);
        }
        finally { Directory.Delete(folder, true); }
    }
}
