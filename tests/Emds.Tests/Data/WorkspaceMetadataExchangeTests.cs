/*
 * Checks that WorkspaceMetadataExchange moves exactly one workspace between SQLite files. Export
 * copies the chosen workspace's rows into a new snapshot file. Import writes them into an existing
 * database while rewriting the project file and the mapped model paths. AddWorkspace builds one
 * workspace, one study and one task through the creation services. All files live in a per-test
 * temporary directory that Dispose removes.
 */
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.Data;

public sealed class WorkspaceMetadataExchangeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("emds-exchange-").FullName;

    public void Dispose()
    {
        // Pooled connections would keep the database files open, so they are cleared before the
        // directory is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    private string File(string name) => Path.Combine(_dir, name);

    private static async Task<Guid> AddWorkspace(EmdsDbContext db, string name, string modelPath)
    {
        var workspace = await new WorkspaceCreationService(new WorkspaceRepository(db)).CreateAsync(new WorkspaceCreationRequest(name, null, $"C:/old/{name}.aprx"));
        var study = await new StudyCreationService(new StudyRepository(db), new WorkspaceRepository(db))
            .CreateAsync(new StudyCreationRequest(workspace.WorkspaceId, "Study", "", "overlay", "ref"));
        await new TaskCreationService(new TaskRepository(db), new AnalysisRepository(db))
            .CreateAsync(new TaskCreationRequest(workspace.WorkspaceId, study.StudyId, null, "Analysis", "Task", "NETWEAVER", modelPath));
        return workspace.WorkspaceId;
    }

    [Fact]
    public async Task ExportThenImport_CarriesExactlyOneWorkspace()
    {
        Guid kept, other;
        using (var db = EmdsDbContextFactory.CreateAndEnsureSchema($"Data Source={File("source.sqlite")}"))
        {
            kept = await AddWorkspace(db, "Kept", "C:/old/model.nwk");
            other = await AddWorkspace(db, "Other", "C:/old/other.nwk");
        }
        EmdsDbContextFactory.CreateAndEnsureSchema($"Data Source={File("dest.sqlite")}").Dispose();
        // Closes the connections pooled by the contexts above before the exchange opens the files
        // by path.
        SqliteConnection.ClearAllPools();

        // 'other' sits in the same source file, so the counts of 1 show that only the kept
        // workspace was exported.
        var exported = WorkspaceMetadataExchange.Export(File("source.sqlite"), kept, File("snapshot.sqlite"));
        // The dictionary maps old model paths to new ones, and the imported task's ModelPath is
        // rewritten through it.
        var imported = WorkspaceMetadataExchange.Import(File("snapshot.sqlite"), File("dest.sqlite"), kept, "D:/new/Kept.aprx",
            new Dictionary<string, string> { ["C:/old/model.nwk"] = "D:/new/model.nwk" });

        Assert.Equal((1, 1, 1, 1, 0), (exported["workspaces"], exported["studies"], exported["analyses"], exported["tasks"], exported["activity_events"]));
        Assert.Equal((1, 1), (imported["workspaces"], imported["tasks"]));
        using var dest = EmdsDbContextFactory.Create($"Data Source={File("dest.sqlite")}");
        var workspace = Assert.Single(dest.Workspaces.AsNoTracking());
        Assert.Equal((kept, "D:/new/Kept.aprx"), (workspace.WorkspaceId, workspace.ProjectFile));
        Assert.Equal("D:/new/model.nwk", Assert.Single(dest.Tasks.AsNoTracking()).ModelPath);
        Assert.Equal(kept, Assert.Single(dest.Studies.AsNoTracking()).WorkspaceId);
        // The snapshot holds only 'kept', so importing it under the id of 'other' is rejected as
        // invalid data.
        Assert.Throws<InvalidDataException>(() => WorkspaceMetadataExchange.Import(File("snapshot.sqlite"), File("other.sqlite"), other, "x.aprx"));
        // Export refuses to overwrite a snapshot file that already exists.
        Assert.Throws<IOException>(() => WorkspaceMetadataExchange.Export(File("source.sqlite"), kept, File("snapshot.sqlite")));
    }
}
