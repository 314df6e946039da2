using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Emds.Data;

/// <summary>
/// Storage-level schema helpers. Currently contains a "missing column" auto-add to paper
/// over the gap between “DB file was created before a column was introduced” and “code now
/// expects that column”. This is a forward-only auto-add for SQLite.
/// </summary>
public static class EmdsSchemaMaintainer
{
    /// <summary>
    /// For every entity present in <paramref name="ctx"/>'s model whose table already
    /// exists in the connected SQLite DB, issue <c>ALTER TABLE ... ADD COLUMN</c> for each
    /// model column missing from the existing table. Columns added inherit their nullability
    /// from the model; non-nullable columns get a type-appropriate default.
    /// </summary>
    public static void EnsureMissingColumns(EmdsDbContext ctx)
    {
        if (!ctx.Database.IsSqlite())
        {
            return;
        }

        DbConnection conn = ctx.Database.GetDbConnection();
        // Close only a connection opened here. A connection the caller opened, such as an
        // in-memory test database, must stay open or its data is lost.
        bool openedHere = conn.State != ConnectionState.Open;
        if (openedHere)
        {
            conn.Open();
        }

        try
        {
            foreach (IEntityType entity in ctx.Model.GetEntityTypes())
            {
                string? tableName = entity.GetTableName();
                if (string.IsNullOrEmpty(tableName))
                {
                    continue;
                }

                // Artifact storage is owned by SharedSchemaMigrationRunner. Even in the
                // old v2 shape, artifact_id is part of the composite primary key; an
                // isolated ADD COLUMN would create a table the v3 coordinator cannot read.
                if (tableName is "workflow_artifacts" or "workflow_artifact_bindings" or "workflow_artifact_edges")
                {
                    continue;
                }

                // Tables missing from the file are left alone. Only tables that already exist gain
                // columns.
                if (!TableExists(conn, tableName))
                {
                    continue;
                }

                HashSet<string> existingCols = ListColumns(conn, tableName);
                StoreObjectIdentifier tableId = StoreObjectIdentifier.Table(
                    tableName,
                    entity.GetSchema());

                foreach (IProperty prop in entity.GetProperties())
                {
                    string? sqliteCol = prop.GetColumnName(tableId);
                    // ListColumns compares names case-insensitively, so a column that differs only
                    // in case counts as present.
                    if (string.IsNullOrEmpty(sqliteCol) || existingCols.Contains(sqliteCol))
                    {
                        continue;
                    }

                    // The default applies whether or not the column is nullable. Rows that already
                    // exist get 'stop_partial' instead of an empty string or NULL.
                    string? defaultLiteral = string.Equals(tableName, "workflow_definitions", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(sqliteCol, "failure_mode", StringComparison.OrdinalIgnoreCase)
                        ? "'stop_partial'"
                        : null;
                    // SQLite rejects ADD COLUMN ... NOT NULL without a non-null default, which is
                    // why AddColumn always supplies one for non-nullable columns.
                    AddColumn(conn, tableName, sqliteCol, ResolveSqliteType(prop), prop.IsNullable, defaultLiteral);
                }
            }
        }
        finally
        {
            if (openedHere)
            {
                conn.Close();
            }
        }
    }

    /// <summary>
    /// Snapshot recovery requires model_snapshots plus cumulative step/run evidence.
    /// Missing sibling tables mean a partial provenance DB should be reset/recovered
    /// instead of surfacing an infrastructure failure on an ordinary lookup.
    /// </summary>
    public static ProvenanceCompatibilityStatus CheckProvenanceCompatibility(EmdsDbContext ctx)
    {
        if (!ctx.Database.IsSqlite())
        {
            // Non-SQLite providers never report a reset.
            return new ProvenanceCompatibilityStatus(false, Array.Empty<string>());
        }

        DbConnection conn = ctx.Database.GetDbConnection();
        bool openedHere = conn.State != ConnectionState.Open;
        if (openedHere)
        {
            conn.Open();
        }

        try
        {
            // Example: if only model_snapshots exists, missing is [workflow_runs,
            // workflow_step_runs] and ResetRequired is true.
            var missing = new[] { "model_snapshots", "workflow_runs", "workflow_step_runs" }
                .Where(t => !TableExists(conn, t)).ToArray();
            return new ProvenanceCompatibilityStatus(missing.Length > 0, missing);
        }
        finally
        {
            if (openedHere)
            {
                conn.Close();
            }
        }
    }

    private static bool TableExists(DbConnection conn, string table)
    {
        using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=$n";
        DbParameter p = cmd.CreateParameter();
        p.ParameterName = "$n";
        p.Value = table;
        cmd.Parameters.Add(p);
        // ExecuteScalar returns null when no row matches.
        return cmd.ExecuteScalar() is not null;
    }

    private static HashSet<string> ListColumns(DbConnection conn, string table)
    {
        // Double-quote the table name so identifiers that would otherwise be reserved
        // keywords (e.g. "order", "index") are still produced.
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info(\"{table.Replace("\"", "\"\"")}\")";
        using DbDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // PRAGMA table_info row: (cid, name, type, notnull, dflt_value, pk)
            cols.Add(reader.GetString(1));
        }

        return cols;
    }

    private static void AddColumn(DbConnection conn, string table, string col, string sqlType,
        bool nullable, string? explicitDefaultLiteral)
    {
        using DbCommand cmd = conn.CreateCommand();
        string nullClause = nullable ? string.Empty : " NOT NULL";
        // An explicit default always wins. A nullable column without one gets no DEFAULT clause,
        // so existing rows read NULL.
        string defClause = explicitDefaultLiteral is not null
            ? $" DEFAULT {explicitDefaultLiteral}"
            : nullable
                ? string.Empty
                : $" DEFAULT {SqliteDefaultLiteral(sqlType)}";
        cmd.CommandText = $"ALTER TABLE \"{table.Replace("\"", "\"\"")}\" " +
                          $"ADD COLUMN \"{col.Replace("\"", "\"\"")}\" {sqlType}{nullClause}{defClause}";
        cmd.ExecuteNonQuery();
    }

    private static string ResolveSqliteType(IProperty prop)
    {
        // Prefer an explicit column type declared on the model (e.g. `TEXT`).
        string? explicitType = prop.GetColumnType();
        if (!string.IsNullOrEmpty(explicitType))
        {
            return explicitType;
        }

        // Unwrapping Nullable<T> lets int? map to INTEGER. Nullability comes separately from
        // prop.IsNullable.
        Type clrType = Nullable.GetUnderlyingType(prop.ClrType) ?? prop.ClrType;
        if (clrType.IsEnum)
        {
            // EF stores enums as INTEGER for SQLite.
            return "INTEGER";
        }

        // bool is stored as INTEGER 0 or 1.
        if (clrType == typeof(int) || clrType == typeof(long) || clrType == typeof(short) ||
            clrType == typeof(byte) || clrType == typeof(uint) || clrType == typeof(ulong) ||
            clrType == typeof(ushort) || clrType == typeof(sbyte) || clrType == typeof(bool))
        {
            return "INTEGER";
        }

        if (clrType == typeof(double) || clrType == typeof(float) || clrType == typeof(decimal))
        {
            return "REAL";
        }

        if (clrType == typeof(byte[]))
        {
            return "BLOB";
        }

        // Every other type, including string, Guid and DateTime, falls back to TEXT.
        return "TEXT";
    }

    /// <summary>
    /// The type match ignores case. Any unlisted type, such as a declared NUMERIC, gets the
    /// empty-string default. X'' is an empty blob.
    /// </summary>
    private static string SqliteDefaultLiteral(string sqlType) => sqlType.ToUpperInvariant() switch
    {
        "INTEGER" => "0",
        "REAL" => "0",
        "BLOB" => "X''",
        _ => "''",
    };
}

/// <summary>
/// ResetRequired is true exactly when MissingTables is non-empty.
/// </summary>
public sealed record ProvenanceCompatibilityStatus(
    bool ResetRequired,
    IReadOnlyList<string> MissingTables);

/// <summary>
/// Value converter mapping <see cref="Guid"/> &lt;-&gt; lower-case hyphenated string.
/// </summary>
public sealed class GuidToLowerCaseStringConverter : ValueConverter<Guid, string>
{
    public GuidToLowerCaseStringConverter()
        : base(
            // SQLite stores TEXT in UTF-8. `ToString("D")` guarantees the same canonical
            // form as Python's `UUID.__str__()` (lowercase hex + hyphens).
            guid => guid.ToString("D"),
            text => string.IsNullOrWhiteSpace(text) ? Guid.Empty : Guid.Parse(text))
    {
    }
}
