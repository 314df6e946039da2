/*
 * Builds SQLite EmdsDbContext instances and, on the schema-ensuring paths, brings the database
 * schema up to date before returning the context. A private bootstrap context first runs
 * EnsureCreated. Its model leaves out the artifact, checkpoint and activity entity types. Next,
 * EmdsSchemaMaintainer adds any columns an older database is missing. Then three migration runners
 * handle the excluded tables on the context's own connection, and their results are stored on the
 * returned context. Every options builder applies snake-case naming, so table names match across
 * these steps.
 */
using System.Data.Common;
using Emds.Core.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Emds.Data;

public static class EmdsDbContextFactory
{
    public static DbContextOptions<EmdsDbContext> CreateOptions(string connectionString)
    {
        return new DbContextOptionsBuilder<EmdsDbContext>()
            .UseSqlite(connectionString)
            .UseSnakeCaseNamingConvention()
            .Options;
    }

    /// <summary>
    /// This only constructs the context and does no schema work; CreateAndEnsureSchema covers a
    /// file that is new or older than the model.
    /// </summary>
    public static EmdsDbContext Create(string connectionString)
    {
        return new EmdsDbContext(CreateOptions(connectionString));
    }

    /// <summary>Build a context wired to a pre-opened in-memory SQLite connection (tests).</summary>
    public static EmdsDbContext CreateInMemory(SqliteConnection connection)
    {
        // Uses the caller's connection rather than a connection string, so the bootstrap context
        // and the returned context see the same in-memory database, which lives only while that
        // connection stays open.
        DbContextOptions<EmdsDbContext> options = new DbContextOptionsBuilder<EmdsDbContext>()
            .UseSqlite(connection)
            .UseSnakeCaseNamingConvention()
            .Options;
        using (ArtifactFreeBootstrapDbContext bootstrap = CreateBootstrap(connection))
        {
            bootstrap.Database.EnsureCreated();
        }

        return new EmdsDbContext(options)
        {
            ArtifactSchemaMigrationResult = SharedSchemaMigrationRunner.Run(
                connection,
                "emds_arcgis_pro",
                "2026.11.0"),
            CheckpointSchemaMigrationResult = WorkflowCheckpointSchemaMigrationRunner.Run(
                connection,
                "emds_arcgis_pro",
                "2026.11.0"),
            ActivitySchemaMigrationResult = ActivityEventsSchemaMigrationRunner.Run(
                connection,
                "emds_arcgis_pro",
                "2026.11.0"),
        };
    }

    /// <summary>Create schema-relevant missing columns, then migrate the canonical shared schema.</summary>
    public static EmdsDbContext CreateAndEnsureSchema(string connectionString)
    {
        // EnsureCreated does nothing once the database has any tables, so this step only builds
        // tables for a new or empty file.
        using (ArtifactFreeBootstrapDbContext bootstrap = CreateBootstrap(connectionString))
        {
            bootstrap.Database.EnsureCreated();
        }

        EmdsDbContext ctx = Create(connectionString);
        // Adds model columns that older tables lack, opening and closing the connection itself if
        // it is closed. It skips the three workflow_artifact tables, which the shared runner below
        // owns.
        EmdsSchemaMaintainer.EnsureMissingColumns(ctx);
        // The cast holds because Create configures the SQLite provider. The runners use this same
        // connection so they change the database the context will read.
        SqliteConnection connection = (SqliteConnection)ctx.Database.GetDbConnection();
        ctx.ArtifactSchemaMigrationResult = SharedSchemaMigrationRunner.Run(
            connection,
            "emds_arcgis_pro",
            "2026.11.0");
        ctx.CheckpointSchemaMigrationResult = WorkflowCheckpointSchemaMigrationRunner.Run(
            connection,
            "emds_arcgis_pro",
            "2026.11.0");
        ctx.ActivitySchemaMigrationResult = ActivityEventsSchemaMigrationRunner.Run(
            connection,
            "emds_arcgis_pro",
            "2026.11.0");

        return ctx;
    }

    public static async Task<EmdsDbContext> CreateAndEnsureSchemaAsync(
        string connectionString,
        CancellationToken ct = default)
    {
        await using (ArtifactFreeBootstrapDbContext bootstrap = CreateBootstrap(connectionString))
        {
            await bootstrap.Database.EnsureCreatedAsync(ct);
        }

        EmdsDbContext ctx = Create(connectionString);
        EmdsSchemaMaintainer.EnsureMissingColumns(ctx);
        SqliteConnection connection = (SqliteConnection)ctx.Database.GetDbConnection();
        ctx.ArtifactSchemaMigrationResult = await SharedSchemaMigrationRunner.RunAsync(
            connection,
            "emds_arcgis_pro",
            "2026.11.0",
            null,
            ct);
        ctx.CheckpointSchemaMigrationResult = await WorkflowCheckpointSchemaMigrationRunner.RunAsync(
            connection,
            "emds_arcgis_pro",
            "2026.11.0",
            null,
            ct);
        // Unlike the two calls above, this runner is called synchronously and receives no
        // cancellation token.
        ctx.ActivitySchemaMigrationResult = ActivityEventsSchemaMigrationRunner.Run(
            connection,
            "emds_arcgis_pro",
            "2026.11.0");
        return ctx;
    }

    private static ArtifactFreeBootstrapDbContext CreateBootstrap(string connectionString)
    {
        return new ArtifactFreeBootstrapDbContext(new DbContextOptionsBuilder<ArtifactFreeBootstrapDbContext>()
            .UseSqlite(connectionString)
            .UseSnakeCaseNamingConvention()
            .Options);
    }

    private static ArtifactFreeBootstrapDbContext CreateBootstrap(SqliteConnection connection)
    {
        return new ArtifactFreeBootstrapDbContext(new DbContextOptionsBuilder<ArtifactFreeBootstrapDbContext>()
            .UseSqlite(connection)
            .UseSnakeCaseNamingConvention()
            .Options);
    }

    /// <summary>
    /// Reuses EmdsDbContext's model, then ignores six entity types so that EnsureCreated never
    /// builds their tables; only the migration runners create that storage.
    /// </summary>
    private sealed class ArtifactFreeBootstrapDbContext(DbContextOptions<ArtifactFreeBootstrapDbContext> options)
        : EmdsDbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Ignore<WorkflowArtifact>();
            modelBuilder.Ignore<WorkflowArtifactBinding>();
            modelBuilder.Ignore<WorkflowArtifactEdge>();
            modelBuilder.Ignore<WorkflowIterationCheckpoint>();
            modelBuilder.Ignore<WorkflowRunResumeSource>();
            modelBuilder.Ignore<ActivityEvent>();
        }
    }
}
