using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Emds.Data;

/// <summary>
/// Applies and validates the exact workflow checkpoint catalog contract.
/// </summary>
public static class WorkflowCheckpointSchemaMigrationRunner
{
    /// <summary>
    /// Key of this migration's row in emds_schema_migrations. It is also embedded in backup file
    /// names.
    /// </summary>
    public const string MigrationId = "20260714_01_workflow_iteration_checkpoints_v1";
    public const string ContractName = "emds.workflow.checkpoints";
    public const int ContractVersion = 1;
    /// <summary>
    /// Manifest resource name that LoadCanonicalDdlBytes reads. If it does not match the embedded
    /// file, the static initializer throws and the whole type becomes unusable.
    /// </summary>
    public const string ResourceName =
        "Emds.Data.Migrations.20260714_01_workflow_iteration_checkpoints_v1.sql";

    private const string TableName = "workflow_iteration_checkpoints";
    private const string ResumeSourceTableName = "workflow_run_resume_sources";

    /// <summary>
    /// Loaded once during type initialization. It must stay declared above CanonicalDdlSha256,
    /// because static initializers run in textual order and the hash reads this field.
    /// </summary>
    private static readonly byte[] DdlBytes = LoadCanonicalDdlBytes();

    /// <summary>Exact bytes of the embedded migration DDL.</summary>
    public static ReadOnlyMemory<byte> CanonicalDdlBytes => DdlBytes;

    /// <summary>Canonical DDL decoded from <see cref="CanonicalDdlBytes"/>.</summary>
    public static string CanonicalDdl => Encoding.UTF8.GetString(DdlBytes);

    /// <summary>
    /// Lowercase hex SHA-256 of the exact embedded bytes. The ledger's ddl_sha256 must equal it
    /// ordinally, so any byte change to the script, including whitespace or line endings, turns
    /// existing catalogs into RepairRequired.
    /// </summary>
    public static string CanonicalDdlSha256 { get; } = LowerSha256(DdlBytes);

    /// <summary>
    /// Columns in declared order. ValidateShapeAsync compares them by position, so the order here
    /// must match the DDL's column order exactly. C defaults to NOT NULL with no default; Cn is
    /// nullable with no default. The id entry expects the not-null flag false and the primary-key
    /// flag set.
    /// </summary>
    private static readonly ColumnShape[] ExpectedColumns =
    {
        C("id", "TEXT", false, default, true),
        C("contract_version", "INTEGER", defaultValue: "1"),
        C("workspace_id", "TEXT"),
        C("workflow_definition_id", "TEXT"),
        C("workflow_definition_revision_id", "TEXT"),
        C("workflow_definition_revision_sha256", "TEXT"),
        C("run_id", "TEXT"),
        C("loop_step_id", "TEXT"),
        C("run_kind", "TEXT", defaultValue: "'baseline'"),
        Cn("scenario_id", "TEXT"),
        C("iteration_index", "INTEGER"),
        C("iteration_variables_json", "TEXT", defaultValue: "'{}'"),
        C("iteration_variables_sha256", "TEXT"),
        C("execution_fingerprint_json", "TEXT"),
        C("execution_fingerprint_sha256", "TEXT"),
        C("attempt_number", "INTEGER", defaultValue: "1"),
        C("status", "TEXT", defaultValue: "'preparing'"),
        C("required_output_artifact_ids_json", "TEXT", defaultValue: "'[]'"),
        Cn("next_input_artifact_id", "TEXT"),
        Cn("artifact_set_sha256", "TEXT"),
        Cn("checksum_algorithm", "TEXT"),
        Cn("parent_run_id", "TEXT"),
        Cn("source_run_id", "TEXT"),
        Cn("source_checkpoint_id", "TEXT"),
        Cn("error_code", "TEXT"),
        Cn("error_message", "TEXT"),
        C("idempotency_key", "TEXT"),
        Cn("resume_claim_run_id", "TEXT"),
        Cn("resume_claim_token_sha256", "TEXT"),
        Cn("resume_claimed_at", "TEXT"),
        Cn("resume_claim_expires_at", "TEXT"),
        Cn("resume_claim_consumed_at", "TEXT"),
        C("created_at", "TEXT"),
        Cn("committed_at", "TEXT"),
        Cn("failed_at", "TEXT"),
        Cn("invalidated_at", "TEXT"),
        Cn("created_by", "TEXT"),
        C("created_by_product", "TEXT"),
        C("created_by_version", "TEXT"),
        Cn("invalidated_reason", "TEXT"),
    };

    /// <summary>
    /// Only these named indexes are inspected. Any other index on the table is ignored, and column
    /// lists are compared in order, so (run_id, status) does not match (status, run_id).
    /// </summary>
    private static readonly IndexShape[] ExpectedIndexes =
    {
        I("ux_workflow_iteration_checkpoints_idempotency", true, "idempotency_key"),
        I("ux_workflow_iteration_checkpoints_run_loop_iteration_attempt", true,
            "run_id", "loop_step_id", "iteration_index", "attempt_number"),
        I("idx_workflow_iteration_checkpoints_run_status", false, "run_id", "status"),
        I("idx_workflow_iteration_checkpoints_workspace_status", false,
            "workspace_id", "status"),
        I("idx_workflow_iteration_checkpoints_definition_revision", false,
            "workflow_definition_id", "workflow_definition_revision_id"),
        I("idx_workflow_iteration_checkpoints_source", false,
            "source_checkpoint_id", "source_run_id"),
        I("idx_workflow_iteration_checkpoints_resume_claim", false,
            "resume_claim_run_id", "resume_claim_expires_at"),
    };

    /// <summary>
    /// Positional shape of the resume-source table, checked with the same rules as ExpectedColumns.
    /// </summary>
    private static readonly ColumnShape[] ExpectedResumeSourceColumns =
    {
        C("child_run_id", "TEXT", false, default, true),
        C("source_checkpoint_id", "TEXT"),
        C("source_run_id", "TEXT"),
        C("parent_run_id", "TEXT"),
        C("workspace_id", "TEXT"),
        C("workflow_definition_id", "TEXT"),
        C("workflow_definition_revision_id", "TEXT"),
        C("execution_fingerprint_sha256", "TEXT"),
        C("created_at", "TEXT"),
        Cn("created_by", "TEXT"),
        C("created_by_product", "TEXT"),
        C("created_by_version", "TEXT"),
    };

    private static readonly IndexShape[] ExpectedResumeSourceIndexes =
    {
        I("ux_workflow_run_resume_sources_checkpoint_child", true,
            "source_checkpoint_id", "child_run_id"),
        I("idx_workflow_run_resume_sources_parent", false,
            "parent_run_id", "source_run_id"),
    };

    /// <summary>
    /// Synchronous wrapper that blocks the calling thread on RunAsync, with no cancellation token.
    /// </summary>
    public static SharedSchemaMigrationResult Run(
        SqliteConnection connection,
        string appliedByProduct,
        string appliedByVersion,
        string? backupDirectory = null) =>
        RunAsync(connection, appliedByProduct, appliedByVersion, backupDirectory)
            .GetAwaiter()
            .GetResult();

    /// <summary>
    /// Returns a result for every outcome except cancellation. Busy, corrupt and unexpected
    /// failures are mapped to capabilities, and OperationCanceledException propagates.
    /// </summary>
    public static async Task<SharedSchemaMigrationResult> RunAsync(
        SqliteConnection connection,
        string appliedByProduct,
        string appliedByVersion,
        string? backupDirectory = null,
        CancellationToken ct = default)
    {
        // Only null, empty or whitespace values are rejected. The product and version strings are
        // trimmed later, just before they are written to the ledger.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(appliedByProduct);
        ArgumentException.ThrowIfNullOrWhiteSpace(appliedByVersion);

        // Command timeout in seconds for commands created from this connection, which keeps every
        // step here short.
        connection.DefaultTimeout = 2;
        // Remembers whether this method opened the connection, so the finally block closes only
        // connections it opened and leaves a caller's open connection open.
        bool opened = connection.State != System.Data.ConnectionState.Open;
        if (opened)
            await connection.OpenAsync(ct).ConfigureAwait(false);

        try
        {
            SharedSchemaMigrationResult? inspection;
            // The shared runner must succeed first, presumably because the ledger table queried
            // below belongs to it. Any result that is not available is passed back unchanged.
            var shared = await SharedSchemaMigrationRunner.RunAsync(
                connection, appliedByProduct, appliedByVersion, backupDirectory, ct)
                .ConfigureAwait(false);
            if (!shared.IsAvailable)
                return shared;

            // Set after the shared runner, so SQLite waits up to 1.5 seconds for a lock before
            // raising a busy error on the later checkpoint statements.
            await ExecuteAsync(connection, "PRAGMA busy_timeout=1500;", ct).ConfigureAwait(false);
            // Any ledger row with this contract name and a higher version wins. This version then
            // neither validates nor applies anything.
            if (await HasNewerContractAsync(connection, ct).ConfigureAwait(false))
                return Result(
                    SharedSchemaCapability.ReadOnlyNewerContract,
                    "The shared catalog contains a newer checkpoint contract. " +
                    "Checkpoint writes are disabled in this version.");

            // A non-null hash means this migration was recorded earlier, so nothing is applied.
            // The catalog is only verified, and both tables and all indexes are required.
            var ledgerHash = await ReadLedgerHashAsync(connection, ct).ConfigureAwait(false);
            if (ledgerHash != null)
            {
                // The comparison is ordinal, so an uppercase hex hash in the ledger counts as a
                // mismatch.
                if (!string.Equals(ledgerHash, CanonicalDdlSha256, StringComparison.Ordinal))
                    return Result(
                        SharedSchemaCapability.RepairRequired,
                        $"Migration {MigrationId} has checksum {ledgerHash}, " +
                        $"expected {CanonicalDdlSha256}.");
                var ledgerShapeProblem = await ValidateShapeAsync(
                    connection, requireTable: true, ct).ConfigureAwait(false);
                inspection = ledgerShapeProblem is null
                    ? Result(SharedSchemaCapability.Available, "Checkpoint schema is available.")
                    : Result(SharedSchemaCapability.RepairRequired, ledgerShapeProblem);
                return inspection;
            }

            // With no ledger row, missing tables and indexes are tolerated, but anything already
            // present must match exactly. This stops the script from running over a conflicting
            // half-built schema.
            var catalogShapeProblem = await ValidateShapeAsync(
                connection, requireTable: false, ct).ConfigureAwait(false);
            if (catalogShapeProblem != null)
                return Result(SharedSchemaCapability.RepairRequired, catalogShapeProblem);

            // Probes the write lock before making a backup, so a catalog held by another writer
            // returns DatabaseBusy without leaving a backup file behind.
            if (!await CanAcquireImmediateAsync(connection, ct).ConfigureAwait(false))
                return Result(
                    SharedSchemaCapability.DatabaseBusy,
                    "The shared catalog is locked by another process. Close the other writer and retry.");

            // The backup is taken once and its path is reused in every attempt's result.
            var backupPath = await CreateBackupIfNeededAsync(
                connection, backupDirectory, ct).ConfigureAwait(false);
            // Three attempts in total. After the first busy result it waits 100 ms, after the
            // second 200 ms, and the third busy result is returned as is.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var result = await TryApplyAsync(
                    connection, appliedByProduct.Trim(), appliedByVersion.Trim(), backupPath, ct)
                    .ConfigureAwait(false);
                // Any result other than DatabaseBusy is final, including RepairRequired and
                // Available.
                if (result.Capability != SharedSchemaCapability.DatabaseBusy || attempt == 2)
                    return result;
                await Task.Delay(100 * (attempt + 1), ct).ConfigureAwait(false);
            }
            // Only reachable if the loop exits without returning. Every iteration of the loop
            // above returns on its last attempt.
            return Result(
                SharedSchemaCapability.DatabaseBusy,
                "The shared catalog remained busy after bounded retries.");
        }
        catch (SqliteException ex) when (IsBusy(ex))
        {
            // Busy errors raised outside TryApplyAsync, such as from the lock probe's other
            // statements or the backup, end up here.
            return Result(
                SharedSchemaCapability.DatabaseBusy,
                "The shared catalog is locked by another process. Close the other writer and retry.",
                exception: ex);
        }
        catch (SqliteException ex) when (IsCorrupt(ex))
        {
            return Result(
                SharedSchemaCapability.DatabaseCorrupt,
                "SQLite reported catalog corruption. Checkpoint writes are disabled.",
                exception: ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result(
                SharedSchemaCapability.RepairRequired,
                $"The checkpoint schema could not be validated: {ex.Message}",
                exception: ex);
        }
        finally
        {
            // Runs on every path, including cancellation.
            if (opened)
                await connection.CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the DDL, re-validates the shape and writes the ledger row inside a single write
    /// transaction, so the schema and its ledger row are committed together or not at all.
    /// </summary>
    private static async Task<SharedSchemaMigrationResult> TryApplyAsync(
        SqliteConnection connection,
        string product,
        string version,
        string? backupPath,
        CancellationToken ct)
    {
        // Tracks whether a transaction is open, so the catch blocks roll back only what this
        // method began. Every explicit ROLLBACK or COMMIT clears it before returning.
        bool began = false;
        try
        {
            // IMMEDIATE takes the write lock at BEGIN, so a concurrent runner fails here with a
            // busy error instead of conflicting later during DDL.
            await ExecuteAsync(connection, "BEGIN IMMEDIATE;", ct).ConfigureAwait(false);
            began = true;

            // Another runner may have recorded the ledger row while this one waited for the lock.
            if (await ReadLedgerHashAsync(connection, ct).ConfigureAwait(false) is string raced)
            {
                // The transaction is rolled back before validation, so the raced row is verified
                // through a plain read, the same way RunAsync treats an existing row.
                await ExecuteAsync(connection, "ROLLBACK;", ct).ConfigureAwait(false);
                began = false;
                var racedProblem = string.Equals(raced, CanonicalDdlSha256, StringComparison.Ordinal)
                    ? await ValidateShapeAsync(connection, requireTable: true, ct).ConfigureAwait(false)
                    : $"Migration {MigrationId} has checksum {raced}, expected {CanonicalDdlSha256}.";
                return racedProblem is null
                    ? Result(SharedSchemaCapability.Available, "Checkpoint schema is available.", backupPath)
                    : Result(SharedSchemaCapability.RepairRequired, racedProblem, backupPath);
            }

            // The whole script runs as one command, which can hold several statements. Its effects
            // are visible to the validation below before they are committed.
            await ExecuteAsync(connection, CanonicalDdl, ct).ConfigureAwait(false);

            // Validates with both tables required, so a script that does not produce exactly the
            // expected shape is rolled back and no ledger row is written.
            var shapeProblem = await ValidateShapeAsync(
                connection, requireTable: true, ct).ConfigureAwait(false);
            if (shapeProblem != null)
            {
                await ExecuteAsync(connection, "ROLLBACK;", ct).ConfigureAwait(false);
                began = false;
                return Result(SharedSchemaCapability.RepairRequired, shapeProblem, backupPath);
            }

            // The ledger row stores the same hash RunAsync compares against later, so a committed
            // migration passes the checksum check on the next run.
            await using (var insert = connection.CreateCommand())
            {
                insert.CommandText =
                    "INSERT INTO emds_schema_migrations\n" +
                    "    (migration_id, contract_name, contract_version, applied_at,\n" +
                    "     applied_by_product, applied_by_version, ddl_sha256)\n" +
                    "VALUES ($id, $name, $version, $at, $product, $productVersion, $sha);";
                insert.Parameters.AddWithValue("$id", MigrationId);
                insert.Parameters.AddWithValue("$name", ContractName);
                insert.Parameters.AddWithValue("$version", ContractVersion);
                // Round-trip "O" format in UTC, for example 2024-01-02T03:04:05.0000000Z,
                // independent of the current culture.
                insert.Parameters.AddWithValue(
                    "$at", DateTime.UtcNow.ToString(
                        "O", CultureInfo.InvariantCulture));
                insert.Parameters.AddWithValue("$product", product);
                insert.Parameters.AddWithValue(
                    "$productVersion", version);
                insert.Parameters.AddWithValue("$sha", CanonicalDdlSha256);
                await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // The DDL and the ledger row become visible together here.
            await ExecuteAsync(connection, "COMMIT;", ct).ConfigureAwait(false);
            began = false;
            return Result(
                SharedSchemaCapability.Available,
                $"Applied checkpoint migration {MigrationId}.",
                backupPath);
        }
        catch (SqliteException ex) when (IsBusy(ex))
        {
            // A busy error during DDL or INSERT rolls the transaction back and reports
            // DatabaseBusy, which makes RunAsync retry.
            if (began) await TryRollbackAsync(connection).ConfigureAwait(false);
            return Result(
                SharedSchemaCapability.DatabaseBusy,
                "The shared catalog is locked by another process.",
                backupPath,
                ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The corruption check runs only on a SqliteException. Any other exception type passes
            // null and is mapped to RepairRequired.
            if (began) await TryRollbackAsync(connection).ConfigureAwait(false);
            return Result(
                IsCorrupt(ex as SqliteException)
                    ? SharedSchemaCapability.DatabaseCorrupt
                    : SharedSchemaCapability.RepairRequired,
                $"Checkpoint migration rolled back: {ex.Message}",
                backupPath,
                ex);
        }
        catch (OperationCanceledException)
        {
            // Rolls back without the cancelled token before rethrowing, so the connection is not
            // left inside an open transaction.
            if (began) await TryRollbackAsync(connection).ConfigureAwait(false);
            throw;
        }
    }

    private static async Task<bool> HasNewerContractAsync(
        SqliteConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT 1 FROM emds_schema_migrations\n" +
            "WHERE contract_name=$name AND contract_version>$version LIMIT 1;";
        command.Parameters.AddWithValue("$name", ContractName);
        command.Parameters.AddWithValue("$version", ContractVersion);
        // A non-null scalar means at least one newer row exists. The statement fails if the ledger
        // table is absent.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
    }

    private static async Task<string?> ReadLedgerHashAsync(
        SqliteConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT ddl_sha256 FROM emds_schema_migrations WHERE migration_id=$id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        // Yields null when no row exists for MigrationId, which RunAsync treats as not yet
        // applied.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    /// <summary>
    /// Returns null when the shape is acceptable, or a message naming the first conflict found.
    /// With requireTable false, absent tables and indexes pass, but present ones must still match
    /// exactly.
    /// </summary>
    private static async Task<string?> ValidateShapeAsync(
        SqliteConnection connection, bool requireTable, CancellationToken ct)
    {
        var columns = await ReadColumnsAsync(
            connection, TableName, ct).ConfigureAwait(false);
        // table_info returns no rows for a table that does not exist, so zero columns is how
        // absence is detected.
        if (columns.Count == 0)
        {
            if (requireTable)
                return $"Required checkpoint table '{TableName}' is missing.";
        }
        else
        {
            // The count is checked first, so an added or dropped column reports a count mismatch
            // before any per-column check.
            if (columns.Count != ExpectedColumns.Length)
            {
                return $"Checkpoint table '{TableName}' has " +
                       $"{columns.Count} columns; expected {ExpectedColumns.Length}.";
            }
            // Names and defaults are compared case-sensitively after default normalization, while
            // types ignore case, so "text" matches "TEXT".
            for (int i = 0; i < ExpectedColumns.Length; i++)
            {
                var actual = columns[i];
                var expected = ExpectedColumns[i];
                if (!string.Equals(actual.Name, expected.Name, StringComparison.Ordinal) ||
                    !string.Equals(actual.Type, expected.Type, StringComparison.OrdinalIgnoreCase) ||
                    actual.NotNull != expected.NotNull ||
                    actual.PrimaryKey != expected.PrimaryKey ||
                    !DefaultsEqual(actual.DefaultValue, expected.DefaultValue))
                {
                    return $"Checkpoint column {i} '{actual.Name}' has a conflicting shape.";
                }
            }

            // Index checks for this table run only when the table exists, because they sit inside
            // the else branch.
            foreach (IndexShape expected in ExpectedIndexes)
            {
                var actual = await ReadIndexAsync(
                    connection, TableName, expected.Name, ct)
                    .ConfigureAwait(false);
                if (actual is null)
                {
                    if (requireTable)
                        return $"Required checkpoint index '{expected.Name}' is missing.";
                    continue;
                }
                if (actual.Value.Unique != expected.Unique ||
                    !actual.Value.Columns.SequenceEqual(
                        expected.Columns, StringComparer.Ordinal))
                {
                    return $"Checkpoint index '{expected.Name}' has a conflicting shape.";
                }
            }
        }

        // The resume-source table is checked even when the checkpoint table is absent and
        // tolerated.
        var sourceColumns = await ReadColumnsAsync(
            connection, ResumeSourceTableName, ct)
            .ConfigureAwait(false);
        // When requireTable is false and this table is absent, its indexes are not looked up at
        // all.
        if (sourceColumns.Count == 0)
        {
            if (requireTable)
                return "Required checkpoint table " +
                       $"'{ResumeSourceTableName}' is missing.";
            return null;
        }
        if (sourceColumns.Count != ExpectedResumeSourceColumns.Length)
        {
            return $"Checkpoint table '{ResumeSourceTableName}' has " +
                   $"{sourceColumns.Count} columns; expected " +
                   $"{ExpectedResumeSourceColumns.Length}.";
        }
        for (int i = 0; i < ExpectedResumeSourceColumns.Length; i++)
        {
            var actual = sourceColumns[i];
            var expected = ExpectedResumeSourceColumns[i];
            if (!string.Equals(actual.Name, expected.Name, StringComparison.Ordinal) ||
                !string.Equals(actual.Type, expected.Type, StringComparison.OrdinalIgnoreCase) ||
                actual.NotNull != expected.NotNull ||
                actual.PrimaryKey != expected.PrimaryKey ||
                !DefaultsEqual(actual.DefaultValue, expected.DefaultValue))
            {
                return $"Resume-source column {i} '{actual.Name}' has a conflicting shape.";
            }
        }
        foreach (IndexShape expected in ExpectedResumeSourceIndexes)
        {
            var actual = await ReadIndexAsync(
                connection, ResumeSourceTableName,
                expected.Name, ct).ConfigureAwait(false);
            if (actual is null)
            {
                if (requireTable)
                    return "Required resume-source index " +
                           $"'{expected.Name}' is missing.";
                continue;
            }
            if (actual.Value.Unique != expected.Unique ||
                !actual.Value.Columns.SequenceEqual(
                    expected.Columns, StringComparer.Ordinal))
            {
                return $"Resume-source index '{expected.Name}' has a conflicting shape.";
            }
        }

        return null;
    }

    /// <summary>
    /// Reads table_info rows in column order: name, declared type, the not-null flag, the default
    /// expression as text or null, and a non-zero primary-key position turned into a flag.
    /// </summary>
    private static async Task<List<ColumnShape>> ReadColumnsAsync(
        SqliteConnection connection, string table, CancellationToken ct)
    {
        var result = new List<ColumnShape>();
        await using var command = connection.CreateCommand();
        // The table name is quoted as an identifier. Only the two constant table names are passed
        // in.
        command.CommandText = $"PRAGMA table_info(\"{table}\");";
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            result.Add(new ColumnShape(
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt32(3) != 0,
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.GetInt32(5) != 0));
        }
        return result;
    }

    /// <summary>
    /// Returns null when the table has no index with that exact name. Otherwise it returns the
    /// unique flag and the indexed column names in key order.
    /// </summary>
    private static async Task<(bool Unique, string[] Columns)?> ReadIndexAsync(
        SqliteConnection connection, string table, string indexName, CancellationToken ct)
    {
        // Stays null until index_list finds a row whose name matches ordinally. That row's unique
        // flag is then kept and the scan stops.
        bool? unique = null;
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = $"PRAGMA index_list(\"{table}\");";
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                if (!string.Equals(reader.GetString(1), indexName, StringComparison.Ordinal))
                    continue;
                unique = reader.GetInt32(2) != 0;
                break;
            }
        }
        if (unique is null) return null;

        var columns = new List<string>();
        await using var info = connection.CreateCommand();
        // index_info is looked up by index name alone and yields one row per key column, ordered
        // by position in the index.
        info.CommandText = $"PRAGMA index_info(\"{indexName}\");";
        await using var infoReader = await info.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await infoReader.ReadAsync(ct).ConfigureAwait(false))
            columns.Add(infoReader.GetString(2));
        return (unique.Value, columns.ToArray());
    }

    /// <summary>
    /// Takes and releases the write lock only to see whether it is free. Busy errors yield false,
    /// and other SQLite errors propagate to RunAsync.
    /// </summary>
    private static async Task<bool> CanAcquireImmediateAsync(
        SqliteConnection connection, CancellationToken ct)
    {
        try
        {
            await ExecuteAsync(connection, "BEGIN IMMEDIATE;", ct).ConfigureAwait(false);
            await ExecuteAsync(connection, "ROLLBACK;", ct).ConfigureAwait(false);
            return true;
        }
        catch (SqliteException ex) when (IsBusy(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the database file before the migration and returns its path, or null when there is
    /// nothing on disk to copy.
    /// </summary>
    private static async Task<string?> CreateBackupIfNeededAsync(
        SqliteConnection source, string? backupDirectory, CancellationToken ct)
    {
        string? sourcePath = source.DataSource;
        if (string.IsNullOrWhiteSpace(sourcePath) ||
            string.Equals(sourcePath, ":memory:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        sourcePath = Path.GetFullPath(sourcePath);
        // A missing or zero-length file has no content worth keeping, so no backup is made.
        if (!File.Exists(sourcePath) || new FileInfo(sourcePath).Length == 0)
            return null;

        // Without a backup directory, the backup is written next to the source file. The directory
        // is created if needed.
        string directory = string.IsNullOrWhiteSpace(backupDirectory)
            ? Path.GetDirectoryName(sourcePath)!
            : Path.GetFullPath(backupDirectory);
        Directory.CreateDirectory(directory);
        // The name is the source file name plus a UTC timestamp to milliseconds plus MigrationId,
        // so repeated runs on the same file get distinct names.
        string backupPath = Path.Combine(
            directory,
            $"{Path.GetFileName(sourcePath)}." +
            $"{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}.{MigrationId}.backup");
        await using var destination = new SqliteConnection(
            $"Data Source={backupPath};Mode=ReadWriteCreate");
        await destination.OpenAsync(ct).ConfigureAwait(false);
        // Uses the SQLite online backup API through the open source connection. The destination
        // connection is disposed when the method returns.
        source.BackupDatabase(destination);
        return backupPath;
    }

    private static async Task ExecuteAsync(
        SqliteConnection connection, string sql, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rollback failures are swallowed, so the caller's busy, corrupt or cancellation outcome is
    /// not replaced by a secondary error.
    /// </summary>
    private static async Task TryRollbackAsync(SqliteConnection connection)
    {
        try { await ExecuteAsync(connection, "ROLLBACK;", CancellationToken.None).ConfigureAwait(false); }
        catch { /* The busy/corrupt result is the actionable failure. */ }
    }

    /// <summary>
    /// Compares default expressions as SQLite reports them with the ones written in the arrays.
    /// Both sides are normalized: for example, actual "('baseline')" and expected "'baseline'" both
    /// become 'baseline', and "\"{}\"" becomes '{}'.
    /// </summary>
    private static bool DefaultsEqual(string? actual, string? expected)
    {
        static string Normalize(string value)
        {
            // Strips surrounding whitespace and then every leading and trailing parenthesis.
            // Double quotes become single quotes.
            string normalized = value.Trim().Trim('(', ')');
            return normalized.Replace("\"", "'");
        }
        // Normalization runs only when both sides have a default. A default on one side alone is a
        // mismatch.
        if (actual is not null && expected is not null)
            return string.Equals(
                Normalize(actual), Normalize(expected), StringComparison.Ordinal);
        return actual is null && expected is null;
    }

    /// <summary>
    /// Copies the embedded resource into an array, so the hash and the executed DDL come from
    /// identical bytes.
    /// </summary>
    private static byte[] LoadCanonicalDdlBytes()
    {
        using var stream = typeof(WorkflowCheckpointSchemaMigrationRunner).Assembly
            .GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded migration resource '{ResourceName}' was not found.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the form stored in the ledger and compared ordinally.
    /// </summary>
    private static string LowerSha256(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static ColumnShape C(string name, string type, bool notNull = true,
        string? defaultValue = null, bool primaryKey = false) =>
        new(name, type, notNull, defaultValue, primaryKey);

    private static ColumnShape Cn(string name, string type) => new(name, type, false, null, false);

    private static IndexShape I(string name, bool unique, params string[] columns) =>
        new(name, unique, columns);

    /// <summary>
    /// SQLite error codes 5 and 6 are treated as lock contention.
    /// </summary>
    private static bool IsBusy(SqliteException ex) =>
        ex.SqliteErrorCode is 5 or 6;

    /// <summary>
    /// Codes 11 and 26 are treated as corruption. A null exception is not corrupt.
    /// </summary>
    private static bool IsCorrupt(SqliteException? ex) =>
        ex?.SqliteErrorCode is 11 or 26;

    /// <summary>
    /// Pairs each capability with a fixed snake_case code string. A capability outside the five
    /// listed here throws.
    /// </summary>
    private static SharedSchemaMigrationResult Result(
        SharedSchemaCapability capability, string message, string? backupPath = null,
        Exception? exception = null) =>
        new(
            capability,
            capability switch
            {
                SharedSchemaCapability.Available => "available",
                SharedSchemaCapability.ReadOnlyNewerContract => "read_only_newer_contract",
                SharedSchemaCapability.RepairRequired => "repair_required",
                SharedSchemaCapability.DatabaseBusy => "database_busy",
                SharedSchemaCapability.DatabaseCorrupt => "database_corrupt",
                _ => throw new ArgumentOutOfRangeException(nameof(capability)),
            },
            message,
            backupPath,
            exception);

    private sealed record ColumnShape(
        string Name, string Type, bool NotNull, string? DefaultValue, bool PrimaryKey);
    private sealed record IndexShape(string Name, bool Unique, string[] Columns);
}
