/*
 * Runs a command-line tool that either copies a legacy database into a new database or lists the
 * tables of any SQLite file. Main checks the arguments in a fixed order: help first, then inspect
 * mode, then the argument count, then whether the source file exists. For a migration it builds
 * two connection strings and hands them to MigrationRunner. The report's Success flag sets the
 * exit code.
 */
using Emds.Core;
using Emds.Migration;
using Microsoft.Data.Sqlite;

namespace Emds.Migration
{
    /// <summary>
    /// CLI entry point: <c>emds-migrate &lt;legacy-db-path&gt; &lt;new-db-path&gt;</c>.
    /// Reads an EmdsForArcGisPro3 emdsInfo.Sqlite and writes an equivalent
    /// QGIS-era EMDS database at the new path.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine(VersionInfo.AboutString + " — Migration Utility");
            Console.WriteLine();

            // No arguments at all count as a help request and exit 0, not as a usage error.
            if (args.Length == 0 || args[0] is "-h" or "--help")
            {
                PrintUsage();
                return 0;
            }

            // Inspect-only mode: --inspect <path>
            if (args.Length == 2 && args[0] == "--inspect")
                return InspectLegacy(args[1]);

            // A lone "--inspect" has length 1 and lands here, as does "--inspect a b" with length
            // 3, so both exit 2.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Error: expected exactly 2 arguments.");
                PrintUsage();
                return 2;
            }

            var legacyPath = args[0];
            var newPath = args[1];

            // Only the source is checked, and a missing target path is not an error here.
            if (!File.Exists(legacyPath))
            {
                Console.Error.WriteLine($"Error: legacy DB not found: {legacyPath}");
                return 3;
            }

            Console.WriteLine($"Source : {legacyPath}");
            Console.WriteLine($"Target : {newPath}");
            Console.WriteLine();

            // The source opens read-only so the migration cannot change it. The target uses the
            // library's default mode, which creates the file if it is absent.
            var legacyCs = $"Data Source={legacyPath};Mode=ReadOnly";
            var newCs    = $"Data Source={newPath}";

            var runner = new MigrationRunner();
            var report = runner.Run(legacyCs, newCs);

            Console.WriteLine();
            Console.WriteLine(report.ToString());
            // A run that finishes but reports failure exits 1, which keeps it apart from argument
            // errors (2) and a missing file (3).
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
            using var conn = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
            conn.Open();

            using var cmd = conn.CreateCommand();
            // Only user tables are read from the schema table, sorted by name.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
            var tables = new List<string>();
            using (var r = cmd.ExecuteReader())
                while (r.Read()) tables.Add(r.GetString(0));

            Console.WriteLine($"Tables ({tables.Count}):");
            foreach (var t in tables)
            {
                using var countCmd = conn.CreateCommand();
                // A table name cannot be a query parameter, so it is quoted with each embedded
                // double quote doubled: my"tab becomes "my""tab".
                countCmd.CommandText = $"SELECT COUNT(*) FROM \"{t.Replace("\"", "\"\"")}\"";
                var count = Convert.ToInt64(countCmd.ExecuteScalar());
                // Pads the name left-aligned to 40 characters and the count right-aligned to 8.
                Console.WriteLine($"  {t,-40} {count,8} rows");
            }
            return 0;
        }
    }
}
