using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Emds.Data
{
    /// <summary>
    /// Best-effort, additive schema up-leveler for Emds SQLite project databases.
    ///
    /// <para>EF's <c>EnsureCreated</c> only materializes the <b>current</b> model's structures when
    /// the database is <i>new</i> — it never alters a database that already exists. The Emds
    /// project database evolves between releases: new columns land on the model, and stamping
    /// the new build onto an <i>older / link-copied</i> project file therefore breaks
    /// any insert/query that names the new column with
    /// <c>SQLite Error 1: 'no such column: …'</c>.</para>
    ///
    /// <para>This runs after <c>EnsureCreated</c> and adds back only the columns that are missing
    /// from tables that already exist. Missing tables are skipped; non-nullable columns are added
    /// with a typed default so existing rows stay valid.</para>
    /// </summary>
    public static class EmdsSchemaMaintainer
    {
        public static void EnsureMissingColumns(EmdsDbContext ctx)
        {
            if (!ctx.Database.IsSqlite()) return;

            DbConnection conn = ctx.Database.GetDbConnection();
            // The connection is closed again only if it was opened here, so a caller's open
            // connection, such as an in-memory one, stays open.
            bool opened = conn.State != ConnectionState.Open;
            if (opened) conn.Open();
            try
            {
                foreach (var entity in ctx.Model.GetEntityTypes())
                {
                    string? table = entity.GetTableName();
                    if (string.IsNullOrEmpty(table)) continue; // owned / view types

                    // Missing tables are skipped rather than created; only EnsureCreated on a new
                    // file creates tables.
                    if (!TableExists(conn, table)) continue;
                    var present = ListColumns(conn, table);
                    // Column names can depend on the table they map to, so each name is looked up
                    // against this table's identifier.
                    var id      = StoreObjectIdentifier.Table(table, entity.GetSchema());

                    foreach (var prop in entity.GetProperties())
                    {
                        string? col = prop.GetColumnName(id);
                        // The comparison ignores case, like SQLite identifiers, so a column that
                        // differs only in case counts as present and is not added twice.
                        if (string.IsNullOrEmpty(col) || present.Contains(col)) continue;
                        // Each column is added in its own statement with no shared transaction, so
                        // a failure part way through leaves the earlier columns in place, and the
                        // next open adds only what is still missing.
                        AddColumn(conn, table, col, ResolveSqliteType(prop), prop.IsNullable);
                    }
                }
            }
            finally
            {
                if (opened) conn.Close();
            }
        }

        // ---- private ----

        private static bool TableExists(DbConnection conn, string table)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=$n";
            var p = cmd.CreateParameter();
            p.ParameterName = "$n";
            p.Value = table;
            cmd.Parameters.Add(p);
            return cmd.ExecuteScalar() != null;
        }

        private static HashSet<string> ListColumns(DbConnection conn, string table)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info(\"{table.Replace("\"", "\"\"")}\")";
            using var r = cmd.ExecuteReader();
            while (r.Read()) set.Add(r.GetString(1));   // column 1 = name
            return set;
        }

        private static void AddColumn(DbConnection conn, string table, string col, string sqlType, bool nullable)
        {
            using var cmd = conn.CreateCommand();
            // SQLite refuses to add a NOT NULL column without a default, so non-nullable columns
            // get a zero or empty value that existing rows take on.
            string notNull = nullable ? string.Empty : " NOT NULL DEFAULT " + SqliteDefaultLiteral(sqlType);
            // Double-quote identifiers; double any embedded quote.
            cmd.CommandText =
                $"ALTER TABLE \"{table.Replace("\"", "\"\"")}\" " +
                $"ADD COLUMN \"{col.Replace("\"", "\"\"")}\" {sqlType}{notNull}";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Prefer the explicit <c>column_type</c> from the entity configuration when present;
        /// otherwise derive from <c>Property.ClrType</c> (integers/bool/enums → INTEGER,
        /// floating point/decimal → REAL, byte[] → BLOB, everything else → TEXT).
        /// </summary>
        private static string ResolveSqliteType(Microsoft.EntityFrameworkCore.Metadata.IProperty prop)
        {
            // A configured type may be any text, such as "TEXT(50)"; it then misses every case of
            // the default switch and falls back to an empty string default.
            string? configured = prop.GetColumnType();
            if (!string.IsNullOrEmpty(configured)) return configured!;

            var clr = Nullable.GetUnderlyingType(prop.ClrType) ?? prop.ClrType;
            // Enums are stored as their number by default, so the default for a missing enum
            // column is 0, which is the member with value zero.
            if (clr.IsEnum)                                             return "INTEGER";
            if (clr == typeof(int)    || clr == typeof(long)
             || clr == typeof(short)  || clr == typeof(byte)
             || clr == typeof(uint)    || clr == typeof(ulong)
             || clr == typeof(ushort) || clr == typeof(sbyte)
             || clr == typeof(bool))                                   return "INTEGER";
            if (clr == typeof(double)  || clr == typeof(float)
             || clr == typeof(decimal))                                return "REAL";
            if (clr == typeof(byte[]))                                 return "BLOB";
            // An added non-nullable TEXT column in these types gets an empty string in old rows;
            // for Guid or DateTime properties that value may not read back as a valid value.
            return "TEXT";                                             // Guid/DateTime/DateTimeOffset/TimeSpan/string
        }

        /// <summary>
        /// A typed literal so the <c>NOT NULL DEFAULT</c> clause is valid SQLite. Values come from
        /// our own model (never user input) but are still kept literal rather than parameterized,
        /// because DDL cannot bind parameters.
        /// </summary>
        private static string SqliteDefaultLiteral(string sqlType)
        {
            // Matching ignores case, so "integer" and "INTEGER" both default to 0.
            return sqlType.ToUpperInvariant() switch
            {
                "INTEGER" => "0",
                "REAL"    => "0",
                "BLOB"    => "X''",
                _         => "''",  // TEXT (and unknown) — carries JSON payloads etc.
            };
        }
    }
}
