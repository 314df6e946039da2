/*
 * Reads rows from four tables of a legacy Sqlite database and turns each row into an immutable
 * record. One connection is opened when the reader is built, used by every read method, and closed
 * by Dispose. Each read method first asks TableExists whether the plural table name is present and
 * otherwise reads the singular name. The rows are then streamed lazily, so the query runs only
 * when the caller starts to enumerate.
 */
namespace Emds.Migration;

using Microsoft.Data.Sqlite;

/// <summary>
/// Reads the legacy eMDS Sqlite database.
///
/// Table names may be plural ('Projects') or singular ('Project');
/// the variant present is detected by querying sqlite_master.
/// </summary>
public sealed class LegacyDbReader : IDisposable
{
    /// <summary>
    /// Opened in the constructor and kept open for the reader's whole lifetime; every query in this
    /// class assumes it is already open.
    /// </summary>
    private readonly SqliteConnection _conn;

    public LegacyDbReader(string connectionString)
    {
        _conn = new SqliteConnection(connectionString);
        // Opening here makes a bad connection string or missing file fail at construction rather
        // than at the first read.
        _conn.Open();
    }

    public void Dispose() => _conn.Dispose();

    /// <summary>
    /// Iterator method: neither the table check nor the query runs until enumeration begins, so the
    /// reader must not be disposed before enumeration ends.
    /// </summary>
    public IEnumerable<LegacyProject> ReadProjects()
    {
        // If the database holds only "Project", TableExists("Projects") is false and "Project" is
        // read; if neither exists, ExecuteReader fails on the missing table.
        var table = TableExists("Projects") ? "Projects" : "Project";
        using var cmd = _conn.CreateCommand();
        // Table names cannot be bound as parameters, so the name is interpolated; it is always one
        // of the two literals chosen above.
        cmd.CommandText = $"""
            SELECT Id, ProjectName, Comments, MapDocumentName, BaseLayerNames,
                   CreationDateTime, ModificationDate
            FROM {table}
            """;
        // The command and reader stay open while the caller enumerates and are disposed when the
        // loop finishes or the enumerator is disposed, for example on a break.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Columns are read by ordinal and must match the SELECT order; the required text
            // columns use GetString without a null check, so a NULL there throws.
            yield return new LegacyProject(
                Id: reader.GetString(0),
                ProjectName: reader.GetString(1),
                Comments: reader.IsDBNull(2) ? null : reader.GetString(2),
                MapDocumentName: reader.IsDBNull(3) ? null : reader.GetString(3),
                BaseLayerNames: reader.IsDBNull(4) ? null : reader.GetString(4),
                CreationDateTime: reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                ModificationDate: reader.IsDBNull(6) ? null : reader.GetDateTime(6));
        }
    }

    public IEnumerable<LegacySpatialReference> ReadSpatialReferences()
    {
        // Same fallback as for projects; each row carries the ProjectId it belongs to.
        var table = TableExists("SpatialReferences") ? "SpatialReferences" : "SpatialReference";
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT Id, ProjectId, SpatialReferenceName, Comments,
                   OverlayLayerName, RasterOverlayFileName,
                   CreationDateTime, ModificationDate
            FROM {table}
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            yield return new LegacySpatialReference(
                Id: reader.GetString(0),
                ProjectId: reader.GetString(1),
                SpatialReferenceName: reader.GetString(2),
                Comments: reader.IsDBNull(3) ? null : reader.GetString(3),
                OverlayLayerName: reader.IsDBNull(4) ? null : reader.GetString(4),
                RasterOverlayFileName: reader.IsDBNull(5) ? null : reader.GetString(5),
                CreationDateTime: reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                ModificationDate: reader.IsDBNull(7) ? null : reader.GetDateTime(7));
        }
    }

    public IEnumerable<LegacyProvenance> ReadProvenances()
    {
        // Provenance rows carry both a SpatialReferenceId and a ProjectId, read as required
        // strings.
        var table = TableExists("Provenances") ? "Provenances" : "Provenance";
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT Id, SpatialReferenceId, ProjectId, ProvenanceName, Comments,
                   CreationDateTime, ModificationDate
            FROM {table}
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            yield return new LegacyProvenance(
                Id: reader.GetString(0),
                SpatialReferenceId: reader.GetString(1),
                ProjectId: reader.GetString(2),
                ProvenanceName: reader.GetString(3),
                Comments: reader.IsDBNull(4) ? null : reader.GetString(4),
                CreationDateTime: reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                ModificationDate: reader.IsDBNull(6) ? null : reader.GetDateTime(6));
        }
    }

    public IEnumerable<LegacyTaskDetail> ReadTaskDetails()
    {
        var table = TableExists("TaskDetails") ? "TaskDetails" : "TaskDetail";
        using var cmd = _conn.CreateCommand();
        // The plural table name is preferred; a database holding just the singular variant is read from it.
        cmd.CommandText = $"""
            SELECT Id, ProvenanceId, ParentTaskID, TaskDetailName, EngineType,
                   ModelFilename, InputTables, ResultsTables,
                   CreationDateTime, ModificationDate
            FROM {table}
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // ParentTaskID is optional and becomes null when the column holds NULL.
            yield return new LegacyTaskDetail(
                Id: reader.GetString(0),
                ProvenanceId: reader.GetString(1),
                ParentTaskID: reader.IsDBNull(2) ? null : reader.GetString(2),
                TaskDetailName: reader.GetString(3),
                EngineType: reader.IsDBNull(4) ? null : reader.GetString(4),
                ModelFilename: reader.IsDBNull(5) ? null : reader.GetString(5),
                InputTables: reader.IsDBNull(6) ? null : reader.GetString(6),
                ResultsTables: reader.IsDBNull(7) ? null : reader.GetString(7),
                CreationDateTime: reader.IsDBNull(8) ? null : reader.GetDateTime(8),
                ModificationDate: reader.IsDBNull(9) ? null : reader.GetDateTime(9));
        }
    }

    /// <summary>
    /// Returns true only when sqlite_master has a row of type 'table' with exactly this name; views
    /// and indexes with the name are ignored.
    /// </summary>
    public bool TableExists(string name)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n";
        cmd.Parameters.AddWithValue("$n", name);
        // ExecuteScalar yields null when the query returns no row, so a non-null result means at
        // least one match.
        return cmd.ExecuteScalar() is not null;
    }
}

#pragma warning disable CS1591
/// <summary>
/// Positional records whose property order mirrors the constructor calls above; nullable members
/// correspond to columns checked with IsDBNull.
/// </summary>
public sealed record LegacyProject(
    string Id, string ProjectName, string? Comments,
    string? MapDocumentName, string? BaseLayerNames,
    DateTime? CreationDateTime, DateTime? ModificationDate);

public sealed record LegacySpatialReference(
    string Id, string ProjectId, string SpatialReferenceName,
    string? Comments, string? OverlayLayerName,
    string? RasterOverlayFileName,
    DateTime? CreationDateTime, DateTime? ModificationDate);
#pragma warning restore CS1591
