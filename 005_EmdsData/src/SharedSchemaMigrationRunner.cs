using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using static Emds.Data.ActivityEventsSchemaMigrationRunner;

namespace Emds.Data;

/// <summary>
/// Creates the shared <c>emds_schema_migrations</c> ledger and installs the workflow artifact
/// tables (<c>workflow_artifacts</c>, <c>workflow_artifact_bindings</c>,
/// <c>workflow_artifact_edges</c>) from the embedded DDL, recording the checksum in the ledger.
/// The DDL only adds what is missing; existing tables must already have the canonical columns and
/// primary key, or the artifact store reports repair required.
/// </summary>
public static class SharedSchemaMigrationRunner
{
    public const string MigrationId = "20260601_01_workflow_artifacts_v1";
    public const string ContractName = "emds.workflow.artifacts";
    public const int ContractVersion = 1;
    public const string ResourceName = "Emds.Data.Migrations.20260601_01_workflow_artifacts_v1.sql";

    private static readonly string[] Tables = ["workflow_artifacts", "workflow_artifact_bindings", "workflow_artifact_edges"];

    private static readonly byte[] DdlBytes = LoadCanonicalDdlBytes();

    public static string CanonicalDdlSha256 { get; } =
        Convert.ToHexString(SHA256.HashData(DdlBytes)).ToLowerInvariant();

    public static string CanonicalDdl => Encoding.UTF8.GetString(DdlBytes);

    /// <summary>
    /// Applies the migration on the caller's connection and never throws for database faults. The
    /// backup directory is accepted for the checkpoint runner's call; nothing here rewrites existing
    /// rows, so no backup is taken.
    /// </summary>
    public static SharedSchemaMigrationResult Run(
        SqliteConnection connection,
        string addinId,
        string addinVersion,
        string? backupDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var openedHere = connection.State != ConnectionState.Open;
        try
        {
            if (openedHere) connection.Open();
            Execute(connection, "PRAGMA busy_timeout=1500;");
            Execute(connection,
                "CREATE TABLE IF NOT EXISTS emds_schema_migrations (" +
                "migration_id TEXT PRIMARY KEY, contract_name TEXT NOT NULL, " +
                "contract_version INTEGER NOT NULL, applied_at TEXT NOT NULL, " +
                "applied_by_product TEXT NOT NULL, applied_by_version TEXT NOT NULL, " +
                "ddl_sha256 TEXT NOT NULL);");

            if (Scalar(connection,
                    "SELECT 1 FROM emds_schema_migrations WHERE contract_name=$name AND contract_version>$version LIMIT 1;",
                    ("$name", ContractName), ("$version", ContractVersion)) != null)
                return Result(SharedSchemaCapability.ReadOnlyNewerContract,
                    "The catalog has a newer workflow artifact contract; artifact writes are off.");

            if (Scalar(connection, "SELECT ddl_sha256 FROM emds_schema_migrations WHERE migration_id=$id;",
                    ("$id", MigrationId)) is string applied)
            {
                if (!string.Equals(applied, CanonicalDdlSha256, StringComparison.Ordinal))
                    return Result(SharedSchemaCapability.RepairRequired,
                        $"Migration {MigrationId} has checksum {applied}, expected {CanonicalDdlSha256}.");
                var appliedError = ShapeError(connection);
                return appliedError is null
                    ? Result(SharedSchemaCapability.Available, "Workflow artifact schema is available.")
                    : Result(SharedSchemaCapability.RepairRequired, appliedError);
            }

            Execute(connection, "BEGIN IMMEDIATE;");
            try
            {
                // Another runner may have recorded the marker while this one waited for the lock.
                if (Scalar(connection, "SELECT ddl_sha256 FROM emds_schema_migrations WHERE migration_id=$id;",
                        ("$id", MigrationId)) is string raced)
                {
                    Execute(connection, "ROLLBACK;");
                    var racedError = string.Equals(raced, CanonicalDdlSha256, StringComparison.Ordinal)
                        ? ShapeError(connection)
                        : $"Migration {MigrationId} has checksum {raced}, expected {CanonicalDdlSha256}.";
                    return racedError is null
                        ? Result(SharedSchemaCapability.Available, "Workflow artifact schema is available.")
                        : Result(SharedSchemaCapability.RepairRequired, racedError);
                }
                Execute(connection, CanonicalDdl);
                var shapeError = ShapeError(connection);
                if (shapeError is not null)
                {
                    Execute(connection, "ROLLBACK;");
                    return Result(SharedSchemaCapability.RepairRequired, shapeError);
                }
                using var marker = connection.CreateCommand();
                marker.CommandText =
                    "INSERT INTO emds_schema_migrations " +
                    "(migration_id, contract_name, contract_version, applied_at, applied_by_product, applied_by_version, ddl_sha256) " +
                    "VALUES ($id, $name, $version, $at, $product, $productVersion, $sha);";
                marker.Parameters.AddWithValue("$id", MigrationId);
                marker.Parameters.AddWithValue("$name", ContractName);
                marker.Parameters.AddWithValue("$version", ContractVersion);
                marker.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                marker.Parameters.AddWithValue("$product", addinId);
                marker.Parameters.AddWithValue("$productVersion", addinVersion);
                marker.Parameters.AddWithValue("$sha", CanonicalDdlSha256);
                marker.ExecuteNonQuery();
                Execute(connection, "COMMIT;");
                return Result(SharedSchemaCapability.Available, $"Applied workflow artifact migration {MigrationId}.");
            }
            catch
            {
                try { Execute(connection, "ROLLBACK;"); }
                catch (SqliteException) { }
                throw;
            }
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 5 or 6)
        {
            return Result(SharedSchemaCapability.DatabaseBusy,
                "The shared catalog is locked by another process. Close the other writer and retry.", ex);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 11 or 26)
        {
            return Result(SharedSchemaCapability.DatabaseCorrupt,
                "SQLite reported catalog corruption. Artifact writes are disabled.", ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result(SharedSchemaCapability.RepairRequired,
                "The workflow artifact schema could not be prepared: " + ex.Message, ex);
        }
        finally { if (openedHere) connection.Close(); }
    }

    public static Task<SharedSchemaMigrationResult> RunAsync(
        SqliteConnection connection,
        string addinId,
        string addinVersion,
        string? backupDirectory = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Run(connection, addinId, addinVersion, backupDirectory));
    }

    /// <summary>
    /// Null when every artifact table has the columns and the single-column primary key that the
    /// canonical DDL creates (read from a scratch in-memory database); extra columns are allowed.
    /// </summary>
    public static string? ShapeError(SqliteConnection connection)
    {
        using var canonical = new SqliteConnection("Data Source=:memory:");
        canonical.Open();
        Execute(canonical, CanonicalDdl);
        foreach (var table in Tables)
        {
            var expected = Columns(canonical, table);
            var actual = Columns(connection, table);
            if (actual.Count == 0) return $"Table '{table}' is missing.";
            var missing = expected.Keys.Where(c => !actual.ContainsKey(c)).ToArray();
            if (missing.Length > 0) return $"Table '{table}' lacks: {string.Join(", ", missing)}.";
            if (!actual.Where(c => c.Value).Select(c => c.Key).SequenceEqual(expected.Where(c => c.Value).Select(c => c.Key)))
                return $"Table '{table}' has an unexpected primary key.";
        }
        return null;
    }

    /// <summary>Column name to primary-key flag, in declaration order.</summary>
    private static Dictionary<string, bool> Columns(SqliteConnection connection, string table)
    {
        var columns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info(\"{table}\");";
        using var reader = command.ExecuteReader();
        while (reader.Read()) columns[reader.GetString(1)] = reader.GetInt32(5) != 0;
        return columns;
    }

    private static SharedSchemaMigrationResult Result(SharedSchemaCapability capability, string message,
        Exception? exception = null) =>
        new(capability, JsonNamingPolicy.SnakeCaseLower.ConvertName(capability.ToString()), message, null, exception);

    private static byte[] LoadCanonicalDdlBytes()
    {
        using var stream = typeof(SharedSchemaMigrationRunner).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded migration {ResourceName} is missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
