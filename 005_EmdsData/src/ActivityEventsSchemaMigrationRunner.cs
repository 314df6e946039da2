using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data;

/// <summary>
/// Idempotently installs the additive local <c>activity_events</c> log.
///
/// <para>The log is sensitive, append-only evidence of what changed, when, and by
/// whom. It never participates in domain invariants and must never remove or
/// weaken any earlier user action in the shared catalog. The embedded statement
/// is UTF-8 without a byte-order mark and intentionally contains no transaction
/// statements; this runner owns the transaction at both commit points.</para>
/// </summary>
public static class ActivityEventsSchemaMigrationRunner
{
    public const string MigrationId = "20261009_01_activity_events_v1";
    public const string ContractName = "emds.activity.events";
    public const int ContractVersion = 1;
    public const string ResourceName =
        "Emds.Data.Migrations.20261009_01_activity_events_v1.sql";

    /// <summary>
    /// A missing resource throws during type initialization, which makes every member of this class
    /// unusable.
    /// </summary>
    private static readonly byte[] DdlBytes = LoadCanonicalDdlBytes();

    public static string CanonicalDdlSha256 { get; } =
        Convert.ToHexString(SHA256.HashData(DdlBytes)).ToLowerInvariant();

    public static ReadOnlyMemory<byte> CanonicalDdlBytes => DdlBytes;

    /// <summary>Canonical DDL text, decoded as UTF-8.</summary>
    public static string CanonicalDdl => Encoding.UTF8.GetString(DdlBytes);

    public static readonly IReadOnlyList<string> RequiredColumns =
    [
        "id", "contract_version", "workspace_id", "study_id", "analysis_id", "task_id",
        "result_id", "run_id", "kind", "summary", "before_json", "after_json",
        "created_at", "created_by", "product", "emds_version",
    ];

    /// <summary>
    /// Applies the migration on a caller-owned connection. The caller owns file
    /// path policy; the connection must point at the catalog database. Failure
    /// returns a result rather than throwing so checkout/readiness can degrade.
    /// </summary>
    public static SharedSchemaMigrationResult Run(
        SqliteConnection connection,
        string appliedByProduct,
        string appliedByVersion)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The connection is closed only if it was opened here, so a caller's open connection stays
        // open.
        var openedHere = connection.State != ConnectionState.Open;
        try
        {
            if (openedHere) connection.Open();
            // The connection waits up to 1500 ms for a lock before SQLite reports busy.
            Execute(connection, "PRAGMA busy_timeout=1500;");
            Execute(connection,
                "CREATE TABLE IF NOT EXISTS emds_schema_migrations (" +
                "migration_id TEXT PRIMARY KEY, contract_name TEXT NOT NULL, " +
                "contract_version INTEGER NOT NULL, applied_at TEXT NOT NULL, " +
                "applied_by_product TEXT NOT NULL, applied_by_version TEXT NOT NULL, " +
                "ddl_sha256 TEXT NOT NULL);");

            // A newer contract version recorded by another writer takes precedence over everything
            // else. This build then neither checks nor alters the table and reports read-only.
            if (Scalar(connection,
                    "SELECT 1 FROM emds_schema_migrations WHERE contract_name=$name AND contract_version>$version LIMIT 1;",
                    ("$name", ContractName), ("$version", ContractVersion)) != null)
            {
                return Result(SharedSchemaCapability.ReadOnlyNewerContract,
                    "The catalog has a newer activity log contract; activity writes are off.");
            }

            if (Scalar(connection,
                    "SELECT ddl_sha256 FROM emds_schema_migrations WHERE migration_id=$id;",
                    ("$id", MigrationId)) is string applied)
            {
                // A stored checksum that differs means the installed table came from other DDL.
                // The shape is still checked on a match because the table may have changed since.
                if (!string.Equals(applied, CanonicalDdlSha256, StringComparison.Ordinal))
                    return Result(SharedSchemaCapability.RepairRequired,
                        $"Migration {MigrationId} has checksum {applied}, expected {CanonicalDdlSha256}.");
                var appliedError = ShapeError(connection);
                return appliedError is null
                    ? Result(SharedSchemaCapability.Available, "Activity log is available.")
                    : Result(SharedSchemaCapability.RepairRequired, appliedError);
            }

            // IMMEDIATE takes the write lock at the start, so a second runner waits up to the busy
            // timeout or fails as busy. The DDL and its marker row commit together, or neither
            // does.
            Execute(connection, "BEGIN IMMEDIATE;");
            try
            {
                // Another runner may have recorded the marker while this one waited for the lock.
                if (Scalar(connection,
                        "SELECT ddl_sha256 FROM emds_schema_migrations WHERE migration_id=$id;",
                        ("$id", MigrationId)) is string raced)
                {
                    Execute(connection, "ROLLBACK;");
                    var racedError = string.Equals(raced, CanonicalDdlSha256, StringComparison.Ordinal)
                        ? ShapeError(connection)
                        : $"Migration {MigrationId} has checksum {raced}, expected {CanonicalDdlSha256}.";
                    return racedError is null
                        ? Result(SharedSchemaCapability.Available, "Activity log is available.")
                        : Result(SharedSchemaCapability.RepairRequired, racedError);
                }
                Execute(connection, CanonicalDdl);
                var shapeError = ShapeError(connection);
                // CREATE TABLE IF NOT EXISTS leaves an existing table untouched even if it lacks
                // columns. The shape check catches that, and the rollback keeps the marker from
                // recording a table that cannot hold events.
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
                // The round-trip "O" format of a UTC time ends in "Z" and keeps seven fractional
                // digits.
                marker.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                marker.Parameters.AddWithValue("$product", appliedByProduct);
                marker.Parameters.AddWithValue("$productVersion", appliedByVersion);
                marker.Parameters.AddWithValue("$sha", CanonicalDdlSha256);
                marker.ExecuteNonQuery();
                Execute(connection, "COMMIT;");
                return Result(SharedSchemaCapability.Available,
                    $"Applied activity log migration {MigrationId}.");
            }
            catch
            {
                // ROLLBACK can fail when SQLite has already ended the transaction. That failure is
                // dropped so the original exception is rethrown.
                try { Execute(connection, "ROLLBACK;"); }
                catch (SqliteException) { }
                throw;
            }
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 5 or 6)
        {
            return Result(SharedSchemaCapability.DatabaseBusy,
                "The catalog is busy; activity writes are off for now.", ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result(SharedSchemaCapability.RepairRequired,
                "The activity log could not be prepared: " + ex.Message, ex);
        }
        finally { if (openedHere) connection.Close(); }
    }

    public static string? ShapeError(SqliteConnection connection)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(\"activity_events\");";
            using var reader = command.ExecuteReader();
            while (reader.Read()) columns.Add(reader.GetString(1));
        }
        if (columns.Count == 0) return "Table 'activity_events' is missing.";
        var missing = RequiredColumns.Where(column => !columns.Contains(column)).ToArray();
        return missing.Length == 0 ? null :
            "Table 'activity_events' lacks: " + string.Join(", ", missing) + ".";
    }

    private static SharedSchemaMigrationResult Result(SharedSchemaCapability capability, string message,
        Exception? exception = null) =>
        new(capability, capability.ToString(), message, null, exception);

    internal static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    internal static object? Scalar(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command.ExecuteScalar();
    }

    private static byte[] LoadCanonicalDdlBytes()
    {
        using var stream = typeof(ActivityEventsSchemaMigrationRunner).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded migration {ResourceName} is missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}

/// <summary>
/// Append-only, redacted activity event log. Every write is best-effort
/// (errors swallowed silently); a logging fault never breaks a user action.
/// Callers that already write during <c>SaveChangesAsync</c> use
/// <see cref="TryRecordAsync(EmdsDbContext, Core.Domain.ActivityEvent, CancellationToken)"/>;
/// callers with no pending work use
/// <see cref="TryRecordAsync(Func{EmdsDbContext}, Core.Domain.ActivityEvent, CancellationToken)"/>
/// to control the lifetime of a separate context.
/// </summary>
public static class ActivityLog
{
    public const string ArcGisProduct = "emds_arcgis_pro";

    /// <summary>Append on an existing context; its pending work is saved together with the event.</summary>
    public static async Task TryRecordAsync(
        EmdsDbContext ctx,
        Core.Domain.ActivityEvent activity,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(activity);
        // Writes are skipped only when a migration result exists and is unavailable. A context
        // with no result still attempts the insert.
        if (ctx.ActivitySchemaMigrationResult is { IsAvailable: false }) return;
        // Defaults and redaction are applied before the entity is tracked.
        Complete(activity);
        try
        {
            ctx.ActivityEvents.Add(activity);
            // This save also flushes every change already pending on ctx. If it fails, those
            // changes are saved again without the event, and their own failure reaches the caller.
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The failed event is detached so a later SaveChanges on the same context does not try
            // to insert it again.
            ctx.Entry(activity).State = EntityState.Detached;
            if (ctx.ChangeTracker.HasChanges())
                await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Append on an isolated context produced by the caller's factory. The event
    /// can never flush unrelated entities already tracked by a caller context.
    /// </summary>
    public static async Task TryRecordAsync(
        Func<EmdsDbContext> dbFactory,
        Core.Domain.ActivityEvent activity,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(dbFactory);
        try
        {
            // A context is created and disposed per call. Exceptions from the factory are
            // swallowed like write faults.
            await using var ctx = dbFactory();
            await TryRecordAsync(ctx, activity, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Best-effort like the context overload: a logging fault never
            // breaks the user action this log describes.
        }
    }

    /// <summary>
    /// True when the event belongs in the user-facing activity list (not hidden
    /// internal plumbing). Hidden plumbing is flagged in metadata rather than in
    /// a column so the wire contract v1 shape stays fixed for foreign readers.
    ///
    /// Two markers are recognised, both probed structurally (never substring-
    /// matched, so a breadcrumb merely *mentioning* a phrase stays visible). New
    /// breadcrumb writers stamp <c>pipeline_step</c>; the internal startup
    /// plumbing still stamps <c>workspace.hidden</c>.
    /// </summary>
    public static bool IsUserRow(string? metadata)
    {
        // Blank metadata, malformed JSON and non-object JSON all count as user rows.
        if (string.IsNullOrWhiteSpace(metadata)) return true;
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(metadata) is not System.Text.Json.Nodes.JsonObject root)
                return true;
            // Only an object under pipeline_step hides the row. A string or number there leaves it
            // visible.
            if (root["pipeline_step"] is System.Text.Json.Nodes.JsonObject) return false;
            // A nested {"workspace":{"hidden":true}} hides the row. A string "true" does not,
            // because only a JSON boolean true counts.
            if (root["workspace"] is System.Text.Json.Nodes.JsonObject ws
                && ws["hidden"] is System.Text.Json.Nodes.JsonValue wh
                && wh.TryGetValue<bool>(out var hiddenNested) && hiddenNested)
                return false;
            // This is the flat key literally named "workspace.hidden". It is distinct from the
            // nested form above.
            return !(root["workspace.hidden"] is System.Text.Json.Nodes.JsonValue h
                     && h.TryGetValue<bool>(out var hidden) && hidden);
        }
        catch (System.Text.Json.JsonException) { return true; }
    }

    /// <summary>
    /// Redacted, clipped JSON of an arbitrary value for before/after snapshots.
    /// A <c>null</c> value yields <c>null</c>.
    /// </summary>
    public static string? Json(object? value)
    {
        if (value is null) return null;
        return Core.Domain.ActivityEventKinds.Clip(
            Core.Domain.ActivityRedaction.RedactJson(System.Text.Json.JsonSerializer.Serialize(value)));
    }

    internal static void Complete(Core.Domain.ActivityEvent activity)
    {
        // Guid.Empty is treated as unset, and a new id is assigned.
        if (activity.Id == Guid.Empty) activity.Id = Guid.NewGuid();
        if (string.IsNullOrWhiteSpace(activity.Product)) activity.Product = ArcGisProduct;
        if (string.IsNullOrWhiteSpace(activity.EmdsVersion)) activity.EmdsVersion = "2026.11.0";
        if (string.IsNullOrWhiteSpace(activity.CreatedBy))
        {
            try { activity.CreatedBy = Environment.UserName; }
            catch (InvalidOperationException) { activity.CreatedBy = null; }
        }
        // default(DateTime) is treated as unset and replaced with the current UTC time.
        if (activity.CreatedAt == default) activity.CreatedAt = DateTime.UtcNow;
        // Snapshots are redacted before clipping, so the clip limit applies to the redacted text
        // that is stored.
        activity.BeforeJson = Core.Domain.ActivityEventKinds.Clip(Core.Domain.ActivityRedaction.RedactJson(activity.BeforeJson));
        activity.AfterJson = Core.Domain.ActivityEventKinds.Clip(Core.Domain.ActivityRedaction.RedactJson(activity.AfterJson));
        // The empty-string fallback keeps Summary non-null even when redaction yields null.
        activity.Summary = Core.Domain.ActivityRedaction.RedactText(activity.Summary) ?? string.Empty;
    }
}
