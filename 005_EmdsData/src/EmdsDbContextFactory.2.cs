using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace Emds.Data
{
    /// <summary>
    /// Factory for creating EmdsDbContext instances per Emds.
    /// Supports both file-based (.emds) and in-memory scenarios.
    /// </summary>
    public static class EmdsDbContextFactory
    {
        public static DbContextOptions<EmdsDbContext> CreateOptions(string connectionString)
        {
            // The snake case convention must match in every place that builds options, or the
            // model's column names differ from the ones already stored in project files.
            return new DbContextOptionsBuilder<EmdsDbContext>()
                .UseSqlite(connectionString)
                .UseSnakeCaseNamingConvention()
                .Options;
        }

        public static EmdsDbContext Create(string connectionString)
            => new EmdsDbContext(CreateOptions(connectionString));

        // Build a context over an existing SQLite connection and create the schema
        public static EmdsDbContext CreateInMemory(SqliteConnection connection)
        {
            // The caller owns the connection and must keep it open, because an in-memory SQLite
            // database exists only while its connection is open.
            var options = new DbContextOptionsBuilder<EmdsDbContext>()
                .UseSqlite(connection)
                .UseSnakeCaseNamingConvention()
                .Options;
            var ctx = new EmdsDbContext(options);
            // No column pass runs here, because a database built just now from the current model
            // cannot lack any column.
            ctx.Database.EnsureCreated();
            return ctx;
        }

        // Create a file-based context and apply the schema if the file is new.
        //
        // EF's EnsureCreated only runs CREATE TABLE structures from the current model when the
        // database is *new* — it never alters a database that already exists. The E&MDS project
        // database evolves (new columns land on the engine metadata tables), so opening an
        // existing older project must also ADD whatever is missing, or queries/seeds against a
        // new column fail. This wraps EnsureCreated with per-column "missing column? add it" so
        // the first connection to an older or link-copied database up-levels it. Safe because
        // every schema change is additive (new columns with defaults / NULLable).
        public static EmdsDbContext CreateAndEnsureSchema(string connectionString)
        {
            var ctx = Create(connectionString);
            // Order matters: tables must exist first, since the column pass skips any table it
            // does not find.
            ctx.Database.EnsureCreated();
            EmdsSchemaMaintainer.EnsureMissingColumns(ctx);
            return ctx;
        }

        // Async twin of CreateAndEnsureSchema.
        public static async System.Threading.Tasks.Task<EmdsDbContext> CreateAndEnsureSchemaAsync(
            string connectionString, System.Threading.CancellationToken ct = default)
        {
            var ctx = Create(connectionString);
            await ctx.Database.EnsureCreatedAsync(ct);
            // Only the table creation is awaited; the column pass runs synchronously on the
            // calling thread and ignores the token.
            EmdsSchemaMaintainer.EnsureMissingColumns(ctx);
            return ctx;
        }
    }
}
