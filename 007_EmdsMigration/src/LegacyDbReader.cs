/*
 * Reads rows from a legacy SQLite database into immutable records, with one lazily enumerated
 * sequence per kind of entity. A single connection is opened in the constructor and shared by
 * every read method and by TableExists. Keep the reader undisposed until each returned sequence
 * has been fully enumerated. Three read methods first check sqlite_master to choose between a
 * plural and a singular table name, while task details always come from one fixed table. Nullable
 * columns become null properties.
 */
using Microsoft.Data.Sqlite;

namespace Emds.Migration;

public sealed class LegacyDbReader : IDisposable
{
    /// <summary>
    /// Stays open for the object's whole lifetime and is closed only by Dispose.
    /// </summary>
    private readonly SqliteConnection _conn;

    public LegacyDbReader(string connectionString)
    {
        _conn = new SqliteConnection(connectionString);
        // Opening here means a bad connection string or missing file throws during construction
        // rather than at the first read.
        _conn.Open();
    }

    /// <summary>
    /// As an iterator, nothing here runs when the method is called: the table check and the query
    /// run only when enumeration begins.
    /// </summary>
    public IEnumerable<LegacyProject> ReadProjects()
    {
        // Handle both "Projects"/"Project" table names
        var table = TableExists("Projects") ? "Projects" : "Project";

        // If neither table exists, "Project" is chosen and the query fails when ExecuteReader
        // runs.
        using var cmd = _conn.CreateCommand();
        // The table name is interpolated because SQLite parameters cannot stand for identifiers;
        // it can only be one of the two literals above.
        cmd.CommandText = $"""
            SELECT Id, ProjectName, Comments, MapDocumentName, BaseLayerNames,
                   CreationDateTime, ModificationDate
            FROM {table}
            """;

        // Disposed when enumeration ends or the caller stops early, because an iterator's using
        // blocks run when its enumerator is disposed.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Id and ProjectName are read as required strings; the other five columns turn SQL
            // NULL into null.
            yield return new LegacyProject(
                Id:                 reader.GetString(0),
                ProjectName:        reader.GetString(1),
                Comments:           reader.IsDBNull(2) ? null : reader.GetString(2),
                MapDocumentName:    reader.IsDBNull(3) ? null : reader.GetString(3),
                BaseLayerNames:     reader.IsDBNull(4) ? null : reader.GetString(4),
                CreationDateTime:   reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                ModificationDate:   reader.IsDBNull(6) ? null : reader.GetDateTime(6)
            );
        }
    }

    public IEnumerable<LegacySpatialReference> ReadSpatialReferences()
    {
        // Same plural-or-singular choice as ReadProjects, with the same fallback to the singular
        // name.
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
            // Id, ProjectId and SpatialReferenceName are read as required strings.
            yield return new LegacySpatialReference(
                Id:                     reader.GetString(0),
                ProjectId:              reader.GetString(1),
                SpatialReferenceName:   reader.GetString(2),
                Comments:               reader.IsDBNull(3) ? null : reader.GetString(3),
                OverlayLayerName:       reader.IsDBNull(4) ? null : reader.GetString(4),
                RasterOverlayFileName:  reader.IsDBNull(5) ? null : reader.GetString(5),
                CreationDateTime:       reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                ModificationDate:       reader.IsDBNull(7) ? null : reader.GetDateTime(7)
            );
        }
    }

    public IEnumerable<LegacyProvenance> ReadProvenances()
    {
        // Same plural-or-singular table choice as the methods above.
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
            // Each row carries both a SpatialReferenceId and a ProjectId as required strings.
            yield return new LegacyProvenance(
                Id:                     reader.GetString(0),
                SpatialReferenceId:     reader.GetString(1),
                ProjectId:              reader.GetString(2),
                ProvenanceName:         reader.GetString(3),
                Comments:               reader.IsDBNull(4) ? null : reader.GetString(4),
                CreationDateTime:       reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                ModificationDate:       reader.IsDBNull(6) ? null : reader.GetDateTime(6)
            );
        }
    }

    public IEnumerable<LegacyTaskDetail> ReadTaskDetails()
    {
        using var cmd = _conn.CreateCommand();
        // No name check here: the query always targets TaskDetails.
        cmd.CommandText = """
            SELECT Id, ProvenanceId, ParentTaskID, TaskDetailName, EngineType,
                   ModelFilename, InputTables, ResultsTables,
                   CreationDateTime, ModificationDate
            FROM TaskDetails
            """;

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // ParentTaskID is nullable, so top-level rows are returned with a null parent.
            yield return new LegacyTaskDetail(
                Id:                 reader.GetString(0),
                ProvenanceId:       reader.GetString(1),
                ParentTaskID:       reader.IsDBNull(2) ? null : reader.GetString(2),
                TaskDetailName:     reader.GetString(3),
                EngineType:         reader.IsDBNull(4) ? null : reader.GetString(4),
                ModelFilename:      reader.IsDBNull(5) ? null : reader.GetString(5),
                InputTables:        reader.IsDBNull(6) ? null : reader.GetString(6),
                ResultsTables:      reader.IsDBNull(7) ? null : reader.GetString(7),
                CreationDateTime:   reader.IsDBNull(8) ? null : reader.GetDateTime(8),
                ModificationDate:   reader.IsDBNull(9) ? null : reader.GetDateTime(9)
            );
        }
    }

    /// <summary>
    /// Called on the shared connection, so it can run while another method's reader is still open.
    /// </summary>
    public bool TableExists(string name)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n";
        cmd.Parameters.AddWithValue("$n", name);
        // ExecuteScalar returns null when the query yields no row, so a match gives true.
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Closing the connection ends all further reads, including any sequence not yet fully
    /// enumerated.
    /// </summary>
    public void Dispose() => _conn.Dispose();
}

/// <summary>
/// Record type, so two instances are equal when all seven properties match.
/// </summary>
public sealed record LegacyProject(
    string Id,
    string ProjectName,
    string? Comments,
    string? MapDocumentName,
    string? BaseLayerNames,
    DateTime? CreationDateTime,
    DateTime? ModificationDate
);
