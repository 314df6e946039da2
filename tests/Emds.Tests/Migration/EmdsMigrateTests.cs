/*
 * Drives the Emds.Migration console program end to end. Each test builds a legacy SQLite database
 * with raw SQL, runs Program.Main with console output captured, then opens the target through
 * EmdsDbContextFactory to check what was written. The legacy rows form a chain of project, spatial
 * reference, provenance and task detail, and below the project each level has one row with a real
 * parent and one orphan whose parent is absent. These map onto workspace, study, analysis and
 * task. Each instance gets its own temporary directory, which Dispose removes after clearing the
 * SQLite pools so no pooled connection keeps the files open.
 */
using Emds.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using MigrateProgram = Emds.Migration.Program;

namespace Emds.Tests.Migration;

public sealed class EmdsMigrateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("emds-migrate-").FullName;
    /// <summary>
    /// These ids are static, so they are shared across test instances, and the assertions compare
    /// the migrated keys with them.
    /// </summary>
    private static readonly Guid P = Guid.NewGuid(), S = Guid.NewGuid(), A = Guid.NewGuid(), T1 = Guid.NewGuid(), T2 = Guid.NewGuid();

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>A legacy emdsInfo.Sqlite: one project, and beneath it a kept row and an orphan at each level.</summary>
    private string BuildLegacy(string plural = "s")
    {
        var path = Path.Combine(_dir, "emdsInfo.Sqlite");
        // Pooling=false closes the file as soon as the connection is disposed, so the migrator can
        // then open it.
        using var c = new SqliteConnection($"Data Source={path};Pooling=false");
        c.Open();
        using var cmd = c.CreateCommand();
        // plural builds the table names with or without a trailing "s", and the migrator must
        // handle both. Each orphan points at $x0, an id that matches no row, which gives three
        // orphans. The base layer list 'roads;streams; ;soils' contains one blank entry.
        cmd.CommandText = $"""
            CREATE TABLE Project{plural} (Id TEXT NOT NULL, ProjectId TEXT, ProjectName TEXT NOT NULL, Comments TEXT, EnvFolder TEXT,
              ProjectFolder TEXT, ProjectFile TEXT, MapDocumentName TEXT, DatabaseConnection TEXT, SqliteFolder TEXT, SqliteFileName TEXT,
              CreationDateTime TEXT, ModificationDate TEXT, BaseLayerNames TEXT, MinimumX REAL, MaximumX REAL, MinimumY REAL, MaximumY REAL,
              RasterDictionary TEXT, CellSize REAL, SaveInMemory INTEGER, EmdsXmlFilename TEXT);
            CREATE TABLE SpatialReference{plural} (Id TEXT NOT NULL, ProjectId TEXT NOT NULL, SpatialReferenceName TEXT NOT NULL, Comments TEXT,
              OverlayLayerName TEXT, RasterOverlayFileName TEXT, CreationDateTime TEXT, ModificationDate TEXT);
            CREATE TABLE Provenance{plural} (Id TEXT NOT NULL, SpatialReferenceId TEXT NOT NULL, ProjectId TEXT NOT NULL, ProvenanceName TEXT NOT NULL,
              Comments TEXT, CreationDateTime TEXT, ModificationDate TEXT);
            CREATE TABLE TaskDetail{plural} (Id TEXT NOT NULL, ProvenanceId TEXT NOT NULL, ParentTaskID TEXT, TaskDetailName TEXT NOT NULL,
              EngineType TEXT, ModelFilename TEXT, InputTables TEXT, ResultsTables TEXT, CreationDateTime TEXT, ModificationDate TEXT);
            INSERT INTO Project{plural} (Id, ProjectName, Comments, MapDocumentName, BaseLayerNames, CreationDateTime)
              VALUES ($p, 'Forest plan', 'legacy', 'forest.aprx', 'roads;streams; ;soils', '2021-03-04 10:11:12');
            INSERT INTO SpatialReference{plural} (Id, ProjectId, SpatialReferenceName, OverlayLayerName) VALUES ($s, $p, 'Watersheds', 'ws_overlay'),
              ($x1, $x0, 'Orphan study', NULL);
            INSERT INTO Provenance{plural} (Id, SpatialReferenceId, ProjectId, ProvenanceName) VALUES ($a, $s, $p, 'Baseline'), ($x2, $x0, $p, 'Orphan analysis');
            INSERT INTO TaskDetail{plural} (Id, ProvenanceId, ParentTaskID, TaskDetailName, EngineType, InputTables) VALUES
              ($t1, $a, NULL, 'Evaluate', 'NETWEAVER', 'stands|roads'), ($t2, $a, $t1, 'Prioritize', NULL, NULL), ($x3, $x0, NULL, 'Orphan task', 'CDP', NULL);
            """;
        // Legacy ids are text in D or N form; the project uses the upper-case N form.
        cmd.Parameters.AddWithValue("$p", P.ToString("N").ToUpperInvariant());
        // The other ids use the lower-case D form with hyphens, so the migrator must parse both
        // the N and D forms.
        foreach (var (name, id) in new[] { ("$s", S), ("$a", A), ("$t1", T1), ("$t2", T2), ("$x0", Guid.NewGuid()), ("$x1", Guid.NewGuid()), ("$x2", Guid.NewGuid()), ("$x3", Guid.NewGuid()) })
            cmd.Parameters.AddWithValue(name, id.ToString("D"));
        cmd.ExecuteNonQuery();
        return path;
    }

    private static (int Code, string Output) Run(params string[] args)
    {
        // The real writers are saved so the finally block can restore them even if Main throws.
        // stdout and stderr share one writer, so a single string holds all output.
        var (stdout, stderr) = (Console.Out, Console.Error);
        var writer = new StringWriter();
        Console.SetOut(writer);
        Console.SetError(writer);
        try { return (MigrateProgram.Main(args), writer.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    [Theory]
    [InlineData("s")]
    [InlineData("")]
    public void Migrate_WritesTheHierarchyAndSkipsOrphansWithWarnings(string plural)
    {
        var target = Path.Combine(_dir, "new.sqlite");

        var (code, output) = Run(BuildLegacy(plural), target);

        Assert.Equal(0, code);
        Assert.Contains("Migration SUCCEEDED", output);
        // Each of the three orphans is skipped, and each one raises a warning.
        Assert.Contains("Skipped    : 3", output);
        Assert.Contains("Warnings   : 3", output);
        using var db = EmdsDbContextFactory.Create($"Data Source={target}");
        var workspace = Assert.Single(db.Workspaces.AsNoTracking());
        // The project id is parsed from its N form. The blank layer entry is dropped and the
        // remaining names become a JSON array.
        Assert.Equal((P, "Forest plan", "forest.aprx", """["roads","streams","soils"]"""), (workspace.WorkspaceId, workspace.Name, workspace.ProjectFile, workspace.InputLayers));
        Assert.Equal(S, Assert.Single(db.Studies.AsNoTracking()).StudyId);
        Assert.Equal(A, Assert.Single(db.Analyses.AsNoTracking()).AnalysisId);
        var tasks = db.Tasks.AsNoTracking().OrderBy(t => t.Name).ToList();
        Assert.Equal([T1, T2], tasks.Select(t => t.TaskId));
        // Every task carries its analysis, study and workspace ids, so the whole chain is recorded
        // on each task.
        Assert.All(tasks, t => Assert.Equal((A, S, P), (t.AnalysisId, t.StudyId, t.WorkspaceId)));
        // The '|'-separated input tables become the JSON array ["stands","roads"].
        Assert.Equal(("NETWEAVER", """["stands","roads"]""", (Guid?)null), (tasks[0].EngineType, tasks[0].InputTables, tasks[0].ParentTaskId));
        // A null EngineType becomes "GENERIC", null InputTables becomes "[]", and the ParentTaskID
        // text is parsed into T1.
        Assert.Equal(("GENERIC", "[]", (Guid?)T1), (tasks[1].EngineType, tasks[1].InputTables, tasks[1].ParentTaskId));
    }

    [Fact]
    public void Migrate_ATaskWithAMalformedAnalysisId_IsAnErrorAndTheOtherTasksAreSaved()
    {
        var legacy = BuildLegacy();
        // The using block closes this extra connection before the migration opens the file.
        using (var c = new SqliteConnection($"Data Source={legacy};Pooling=false"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // Adds a task whose ProvenanceId is not a GUID to the plural tables that BuildLegacy()
            // creates by default.
            cmd.CommandText = "INSERT INTO TaskDetails (Id, ProvenanceId, TaskDetailName) VALUES ($id, 'not-a-guid', 'Broken');";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
            cmd.ExecuteNonQuery();
        }
        var target = Path.Combine(_dir, "new.sqlite");

        var (code, output) = Run(legacy, target);

        // Exit code 1 reports the error, yet the two valid tasks are still saved, so one bad row
        // does not stop the others.
        Assert.Equal(1, code);
        Assert.Contains("Task 'Broken' failed", output);
        using var db = EmdsDbContextFactory.Create($"Data Source={target}");
        Assert.Equal([T1, T2], db.Tasks.AsNoTracking().OrderBy(t => t.Name).Select(t => t.TaskId));
    }

    [Fact]
    public void Inspect_ListsTablesWithRowCounts()
    {
        var (code, output) = Run("--inspect", BuildLegacy());

        Assert.Equal(0, code);
        // Counts include the orphan rows, so TaskDetails has 3 rows.
        Assert.Contains("Tables (4):", output);
        Assert.Matches(@"TaskDetails\s+3 rows", output);
        Assert.Matches(@"Projects\s+1 rows", output);
    }

    /// <summary>
    /// No arguments gives exit code 0 and a single argument gives 2. A missing source gives 3 for
    /// both migration and --inspect.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(2, "only-one")]
    [InlineData(3, "missing.sqlite", "new.sqlite")]
    [InlineData(3, "--inspect", "missing.sqlite")]
    public void ArgumentsAndMissingFiles_GiveTheirExitCodes(int expected, params string[] args)
    {
        // Only arguments ending in ".sqlite" are placed inside the temporary directory; flags and
        // other text pass through unchanged.
        Assert.Equal(expected, Run(args.Select(a => a.EndsWith(".sqlite") ? Path.Combine(_dir, a) : a).ToArray()).Code);
        // None of these runs creates the target file.
        Assert.False(File.Exists(Path.Combine(_dir, "new.sqlite")));
    }
}
