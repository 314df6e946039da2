/*
 * Runs as a command-line tool that either lists the tables and row counts of any SQLite file or
 * migrates a legacy database into a new one, and reports the outcome as an exit code. Main checks
 * its arguments in a fixed order: help or no arguments, then "--inspect", then exactly two paths.
 * For a migration it checks that the legacy file exists, builds both connection strings, passes
 * them to MigrationRunner.Run and prints the returned report.
 */
using Emds.Core;

namespace Emds.Migration;

/// <summary>
/// CLI entry point.  Migrates the legacy EmdsForArcGisPro3 .Sqlite into the
/// new schema.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Console.WriteLine(VersionInfo.AboutString + " — Migration Utility");
        Console.WriteLine();

        // Asking for help, or giving no arguments at all, counts as success and returns 0.
        if (args.Length == 0 || args[0] is "-h" or "--help")
        {
            PrintUsage();
            return 0;
        }

        // This check has to come before the two-argument migration path, or "--inspect x" would be
        // read as a legacy path named "--inspect".
        if (args.Length == 2 && args[0] == "--inspect")
        {
            return InspectLegacy(args[1]);
        }

        if (args.Length != 2)
        {
            Console.Error.WriteLine("Error: expected exactly 2 arguments.");
            PrintUsage();
            return 2;
        }

        string legacyPath = args[0];
        string newPath    = args[1];

        // Only the source is checked; the target path is handed on unchecked.
        if (!File.Exists(legacyPath))
        {
            Console.Error.WriteLine($"Error: legacy DB not found: {legacyPath}");
            return 3;
        }

        Console.WriteLine($"Source : {legacyPath}");
        Console.WriteLine($"Target : {newPath}");
        Console.WriteLine();

        // The legacy file is opened with Mode=ReadOnly so SQLite refuses writes to it, while the
        // target uses the default mode, which can create the file.
        string legacyCs = $"Data Source={legacyPath};Mode=ReadOnly";
        string newCs    = $"Data Source={newPath}";

        var runner = new MigrationRunner();
        var report = runner.Run(legacyCs, newCs);

        Console.WriteLine();
        Console.WriteLine(report.ToString());

        // Exit code 1 means the migration ran but its report shows failure.
        return report.Success ? 0 : 1;
    }

    private static void PrintUsage()
    {
        Console.WriteLine("Usage:");
        Console.WriteLine("  emds-migrate <legacy-db-path> <new-db-path>");
        Console.WriteLine("  emds-migrate --inspect <db-path>");
        Console.WriteLine();
        Console.WriteLine("Translates an EmdsForArcGisPro3 emdsInfo.Sqlite to the new");
        Console.WriteLine("QGIS-style schema (workspaces / studies / analyses / tasks).");
        Console.WriteLine();
        Console.WriteLine("Use --inspect to list tables and row counts in any SQLite DB.");
        Console.WriteLine();
        Console.WriteLine("Exit codes:");
        Console.WriteLine("  0  success");
        Console.WriteLine("  1  migration ran but reported errors");
        Console.WriteLine("  2  invalid arguments");
        Console.WriteLine("  3  source file not found");
    }

    private static int InspectLegacy(string path)
    {
        if (!File.Exists(path))
        {
            Console.Error.WriteLine($"Error: file not found: {path}");
            return 3;
        }

        Console.WriteLine($"Inspecting: {path}");
        Console.WriteLine();

        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={path};Mode=ReadOnly");
        conn.Open();

        using var listCmd = conn.CreateCommand();
        listCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
        var tables = new List<string>();
        // The reader is disposed before the per-table count commands run on the same connection.
        using (var r = listCmd.ExecuteReader())
        {
            while (r.Read()) tables.Add(r.GetString(0));
        }

        Console.WriteLine($"Tables ({tables.Count}):");
        foreach (var t in tables)
        {
            using var cmd = conn.CreateCommand();
            // Any double quote in a table name is doubled, so a"b becomes "a""b" and the name
            // stays one identifier.
            cmd.CommandText = $"SELECT COUNT(*) FROM \"{t.Replace("\"", "\"\"")}\"";
            long count = Convert.ToInt64(cmd.ExecuteScalar());
            Console.WriteLine($"  {t,-40} {count,8} rows");
        }
        return 0;
    }
}
