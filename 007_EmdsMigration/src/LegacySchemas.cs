/*
 * Legacy rows are held as positional records whose string Id and parent-id fields (ProjectId,
 * SpatialReferenceId, ProvenanceId) link a project to spatial references, provenances and task
 * details. MigrationMapper parses these ids as Guids, so each must be hyphenated or 32-character
 * text. MigrationReport is a mutable tally for one run: counts and lists are filled in as rows are
 * processed, then ToString renders them as a summary.
 */
namespace Emds.Migration;

/// <summary>
/// Record types that hold legacy rows.
/// Kept intentionally close to the physical layout so the adapter is thin.
/// </summary>
public sealed record LegacyProject(
    string Id,
    string ProjectId,
    string? ProjectName,
    string? Comments,
    string? EnvFolder,
    string? ProjectFolder,
    string? ProjectFile,
    string? MapDocumentName,
    string? DatabaseConnection,
    string? SqliteFolder,
    string? SqliteFileName,
    System.DateTime? CreationDateTime,
    System.DateTime? ModificationDate,
    string? BaseLayerNames,
    double MinimumX, double MaximumX,
    double MinimumY, double MaximumY,
    double MinimumRaster, double MaximumRaster,
    double MinimumDEMRaster, double MaximumDEMRaster,
    string? RasterDictionary,
    double CellSize,
    double SpatialAnalystCellSize,
    double SpatialAnalystMaxDEM,
    bool SaveInMemory,
    string? EmdsXmlFilename);

/// <summary>
/// Belongs to a LegacyProject through ProjectId.
/// </summary>
public sealed record LegacySpatialReference(
    string Id,
    string ProjectId,
    string? SpatialReferenceName,
    string? Comments,
    string? OverlayLayerName,
    string? RasterOverlayFileName,
    System.DateTime? CreationDateTime,
    System.DateTime? ModificationDate);

/// <summary>
/// Carries both its spatial reference id and its project id, so no lookup is needed to reach the
/// workspace.
/// </summary>
public sealed record LegacyProvenance(
    string Id,
    string SpatialReferenceId,
    string ProjectId,
    string? ProvenanceName,
    string? Comments,
    System.DateTime? CreationDateTime,
    System.DateTime? ModificationDate);

/// <summary>
/// Only ProvenanceId links upward; the mapper is handed study and workspace ids separately, and a
/// null or empty ParentTaskID maps to no parent.
/// </summary>
public sealed record LegacyTaskDetail(
    string Id,
    string ProvenanceId,
    string? ParentTaskID,
    string? TaskDetailName,
    string EngineType,
    string? ModelFilename,
    string? InputTables,
    string? ResultsTables,
    System.DateTime? CreationDateTime,
    System.DateTime? ModificationDate);

/// <summary>
/// Flat result object for a migration run.
/// </summary>
public sealed class MigrationReport
{
    public int WorkspacesMigrated { get; set; }
    public int StudiesMigrated { get; set; }
    public int AnalysesMigrated { get; set; }
    public int TasksMigrated { get; set; }
    public int OrphanedRowsSkipped { get; set; }
    public System.TimeSpan Duration { get; set; }
    /// <summary>
    /// Depends only on Errors, so a run with warnings but no errors still reports success.
    /// </summary>
    public bool Success => Errors.Count == 0;
    public System.Collections.Generic.List<string> Warnings { get; } = new();
    public System.Collections.Generic.List<string> Errors { get; } = new();

    public override string ToString()
    {
        // Seconds use two decimals, so a Duration of 1.236 seconds prints as "1.24s".
        var lines = new System.Collections.Generic.List<string>
        {
            $"Migration {(Success ? "SUCCEEDED" : "FAILED")} in {Duration.TotalSeconds:F2}s",
            $"  Workspaces : {WorkspacesMigrated}",
            $"  Studies    : {StudiesMigrated}",
            $"  Analyses   : {AnalysesMigrated}",
            $"  Tasks      : {TasksMigrated}",
            $"  Skipped    : {OrphanedRowsSkipped} (orphaned legacy rows)",
        };
        // The warning and error sections appear only when their lists are non-empty.
        if (Warnings.Count > 0)
        {
            lines.Add($"  Warnings   : {Warnings.Count}");
            foreach (var w in Warnings) lines.Add("    - " + w);
        }
        if (Errors.Count > 0)
        {
            lines.Add($"  Errors     : {Errors.Count}");
            foreach (var e in Errors) lines.Add("    - " + e);
        }
        // Lines are joined with the platform newline, with no trailing newline.
        return string.Join(System.Environment.NewLine, lines);
    }
}
