/*
 * Checks that EmdsDbContextFactory.CreateAndEnsureSchema builds the full schema on a fresh SQLite
 * file and reports which schema contracts can be used. Each test owns a temporary directory, and
 * Cs points at one database file inside it. Rows reads raw query results through a separate
 * connection, so the assertions see what is stored in the file. The first test matches the live
 * tables and indexes against the EF model and shows that a second run changes nothing. The theory
 * alters the artifact contract between two runs and checks how the two capabilities that depend on
 * it degrade.
 */
using Emds.Data;
using Emds.Data.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Emds.Tests.Data;

public sealed class EmdsSchemaTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("emds-schema-").FullName;
    private string Cs => $"Data Source={Path.Combine(_dir, "emds.sqlite")}";

    public void Dispose()
    {
        // Pooled connections keep the database file open, so they are cleared first to let the
        // directory deletion succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    private List<string> Rows(string sql)
    {
        using var c = new SqliteConnection(Cs);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        var rows = new List<string>();
        while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r.GetValue(i))));
        return rows;
    }

    [Fact]
    public void CreateAndEnsureSchema_NewFile_HoldsEveryTableAndLedgerRow_AndASecondRunChangesNothing()
    {
        using (var db = EmdsDbContextFactory.CreateAndEnsureSchema(Cs))
        {
            Assert.All(new[] { db.ArtifactSchemaMigrationResult, db.CheckpointSchemaMigrationResult, db.ActivitySchemaMigrationResult },
                r => Assert.True(r!.IsAvailable, r.Message));
            foreach (var entity in db.Model.GetEntityTypes())
            {
                var table = entity.GetTableName()!;
                var columns = Rows($"SELECT name FROM pragma_table_info('{table}')");
                Assert.All(entity.GetProperties(), p => Assert.Contains(p.GetColumnName(StoreObjectIdentifier.Table(table)), columns));
                var indexes = Rows($"SELECT name FROM pragma_index_list('{table}')");
                Assert.All(entity.GetIndexes(), i => Assert.Contains(i.GetDatabaseName(), indexes));
            }
        }
        // Exactly the three runners' migration ids are recorded, each once. Both sides are sorted,
        // so the order in which the runners ran does not matter.
        Assert.Equal(
            new[] { SharedSchemaMigrationRunner.MigrationId, WorkflowCheckpointSchemaMigrationRunner.MigrationId, ActivityEventsSchemaMigrationRunner.MigrationId }.Order(),
            Rows("SELECT migration_id FROM emds_schema_migrations ORDER BY 1"));
        const string schema = "SELECT type, name, sql FROM sqlite_master", ledger = "SELECT * FROM emds_schema_migrations";
        // Records every schema object's DDL and the full ledger, so they can be compared after the
        // second run to show it rewrote nothing.
        var (firstSchema, firstLedger) = (Rows(schema), Rows(ledger));

        using (var again = EmdsDbContextFactory.CreateAndEnsureSchema(Cs))
            Assert.True(again.CheckpointSchemaMigrationResult!.IsAvailable && again.ArtifactSchemaMigrationResult!.IsAvailable);

        Assert.Equal(firstSchema, Rows(schema));
        Assert.Equal(firstLedger, Rows(ledger));
    }

    [Theory]
    [InlineData("UPDATE emds_schema_migrations SET ddl_sha256 = '00' WHERE contract_name = 'emds.workflow.artifacts'", SharedSchemaCapability.RepairRequired)]
    [InlineData("INSERT INTO emds_schema_migrations VALUES ('x', 'emds.workflow.artifacts', 2, 'now', 'other', '9', '00')", SharedSchemaCapability.ReadOnlyNewerContract)]
    [InlineData("DELETE FROM emds_schema_migrations WHERE contract_name = 'emds.workflow.artifacts'; DROP TABLE workflow_artifact_edges;" +
        "CREATE TABLE workflow_artifact_edges (run_id TEXT, artifact_id TEXT, PRIMARY KEY (run_id, artifact_id))", SharedSchemaCapability.RepairRequired)]
    public async Task ArtifactSchemaNotCanonical_DisablesArtifactsAndCheckpoints(string change, SharedSchemaCapability expected)
    {
        // The first run lays down the canonical schema and ledger, so the change below has
        // something to alter.
        EmdsDbContextFactory.CreateAndEnsureSchema(Cs).Dispose();
        Rows(change);

        using var db = EmdsDbContextFactory.CreateAndEnsureSchema(Cs);

        // For every change, the artifact and checkpoint capabilities are expected to come out the
        // same, while the activity contract stays available.
        Assert.Equal(expected, db.ArtifactSchemaMigrationResult!.Capability);
        Assert.Equal(expected, db.CheckpointSchemaMigrationResult!.Capability);
        Assert.True(db.ActivitySchemaMigrationResult!.IsAvailable);
        // A repository call made while the contract is unavailable fails, and its message names
        // the result's Code.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new WorkflowArtifactRepository(db).GetReadyAsync(Guid.NewGuid()));
        Assert.Contains(db.ArtifactSchemaMigrationResult.Code, error.Message);
    }
}
