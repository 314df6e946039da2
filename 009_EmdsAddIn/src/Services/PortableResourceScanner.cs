/*
 * Scans a read-only SQLite snapshot for referenced resource files and for a legacy result marker.
 * FindPaths reads every column of whichever of the tasks and workflow definition tables exist,
 * walks JSON-bearing columns recursively, and keeps string values whose extension is on a fixed
 * list, deduplicated case-insensitively. HasRetainedLegacyResultOrigin checks whether any workflow
 * step run summary mentions portability_result_origin. Each method opens and disposes its own
 * connection, and neither writes to the snapshot.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Emds.AddIn.Services;

internal static class PortableResourceScanner
{
    /// <summary>
    /// Returns false when the workflow_step_runs table is absent, so snapshots without it are not
    /// an error; the LIKE is a plain substring test, so the marker counts anywhere in the summary
    /// text.
    /// </summary>
    public static bool HasRetainedLegacyResultOrigin(string snapshotPath)
    {
        // With pooling off, disposing the connection closes the snapshot file instead of keeping
        // it in a pool.
        var settings = new SqliteConnectionStringBuilder
        {
            DataSource = snapshotPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        using var connection = new SqliteConnection(settings.ToString());
        connection.Open();
        using var exists = connection.CreateCommand();
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='workflow_step_runs'";
        if (Convert.ToInt64(exists.ExecuteScalar()) == 0) return false;
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM workflow_step_runs WHERE output_summary_json LIKE '%portability_result_origin%'";
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    public static IReadOnlyList<string> FindPaths(string snapshotPath)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var settings = new SqliteConnectionStringBuilder
        {
            DataSource = snapshotPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        using var connection = new SqliteConnection(settings.ToString());
        connection.Open();
        using var tables = connection.CreateCommand();
        // Only tables that actually exist are read, and names come only from this fixed list, so
        // the interpolated table name below is one of these three.
        tables.CommandText = """
            SELECT name FROM sqlite_master
            WHERE type='table'
              AND name IN ('tasks','workflow_definitions','workflow_definition_revisions')
            """;
        var names = new List<string>();
        using (var reader = tables.ExecuteReader())
            while (reader.Read()) names.Add(reader.GetString(0));

        foreach (string table in names)
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT * FROM \"{table}\"";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Null, numeric and blob cells are skipped; only text can hold a path.
                    if (reader.GetValue(i) is not string value) continue;
                    string name = reader.GetName(i);
                    if (name.EndsWith("_json", StringComparison.Ordinal) ||
                        name is "metadata" or "payload" or "input_tables" or "result_tables")
                    {
                        // JSON-named text not starting with a brace or bracket falls through to
                        // Add as a plain string; text that starts with one but fails to parse
                        // throws out of FindPaths.
                        if (value.StartsWith('{') || value.StartsWith('['))
                        {
                            using JsonDocument document = JsonDocument.Parse(value);
                            Collect(document.RootElement, paths);
                            continue;
                        }
                    }
                    Add(value, paths);
                }
            }
        }
        return paths.ToArray();
    }

    /// <summary>
    /// Only values are visited, never property names; numbers, booleans and nulls add nothing.
    /// </summary>
    private static void Collect(JsonElement element, HashSet<string> paths)
    {
        if (element.ValueKind == JsonValueKind.String) Add(element.GetString(), paths);
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (JsonElement child in element.EnumerateArray()) Collect(child, paths);
        else if (element.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty property in element.EnumerateObject()) Collect(property.Value, paths);
    }

    private static void Add(string? value, HashSet<string> paths)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Contains("{{", StringComparison.Ordinal)) return;
        // Lowercasing makes the match case-insensitive, e.g. "C:\m\tool.PY" yields ".py" and is
        // kept.
        string extension = Path.GetExtension(value).ToLowerInvariant();
        // Parent-directory proximity is not a semantic result contract. Packaging a result
        // would preserve unrelated siblings while still omitting protected output metadata.
        if (extension is ".nw2" or ".dne" or ".zallevex" or ".nwgp" or ".cdpx" or ".xdsl" or ".py")
            paths.Add(value);
    }
}
