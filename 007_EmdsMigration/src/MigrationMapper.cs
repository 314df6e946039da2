using System.Text.Json;
using Emds.Core.Domain;

namespace Emds.Migration;

/// <summary>
/// Maps legacy rows onto the modern domain model.
/// Tokenised string lists become JSON arrays; missing dates fall back to
/// the creation date or the current UTC time; legacy GUID-as-text values
/// are parsed to real Guid.
/// </summary>
public static class MigrationMapper
{
    /// <summary>
    /// A missing modification date falls back to the creation date, then to UtcNow. With both dates
    /// missing, UtcNow is read twice, so CreatedAt and UpdatedAt can differ slightly.
    /// </summary>
    public static Workspace ToWorkspace(LegacyProject p) => new()
    {
        WorkspaceId = ParseGuid(p.Id),
        Name = p.ProjectName,
        Description = p.Comments,
        ProjectFile = p.MapDocumentName ?? string.Empty,
        InputLayers = SerializeDelimitedList(p.BaseLayerNames),
        CreatedAt = p.CreationDateTime ?? System.DateTime.UtcNow,
        UpdatedAt = p.ModificationDate ?? (p.CreationDateTime ?? System.DateTime.UtcNow),
    };

    public static Study ToStudy(LegacySpatialReference s) => new()
    {
        StudyId = ParseGuid(s.Id),
        WorkspaceId = ParseGuid(s.ProjectId),
        Name = s.SpatialReferenceName,
        Comments = s.Comments,
        OutputLayerName = s.OverlayLayerName,
        ReferenceLayerName = s.RasterOverlayFileName,
        CreatedAt = s.CreationDateTime ?? System.DateTime.UtcNow,
        UpdatedAt = s.ModificationDate ?? (s.CreationDateTime ?? System.DateTime.UtcNow),
    };

    public static Analysis ToAnalysis(LegacyProvenance p) => new()
    {
        AnalysisId = ParseGuid(p.Id),
        StudyId = ParseGuid(p.SpatialReferenceId),
        WorkspaceId = ParseGuid(p.ProjectId),
        Name = p.ProvenanceName,
        Description = p.Comments,
        CreatedAt = p.CreationDateTime ?? System.DateTime.UtcNow,
        UpdatedAt = p.ModificationDate ?? (p.CreationDateTime ?? System.DateTime.UtcNow),
    };

    /// <summary>
    /// The parent ids come from the caller, not from the row.
    /// </summary>
    public static EmdsTask ToTask(LegacyTaskDetail t, System.Guid analysisId,
        System.Guid studyId, System.Guid workspaceId) => new()
    {
        TaskId = ParseGuid(t.Id),
        AnalysisId = analysisId,
        StudyId = studyId,
        WorkspaceId = workspaceId,
        ParentTaskId = string.IsNullOrEmpty(t.ParentTaskID) ? null : ParseGuid(t.ParentTaskID),
        Name = t.TaskDetailName,
        EngineType = t.EngineType ?? "GENERIC",
        ModelPath = t.ModelFilename,
        InputTables = SerializeDelimitedList(t.InputTables),
        ResultTables = SerializeDelimitedList(t.ResultsTables),
        CreatedAt = t.CreationDateTime ?? System.DateTime.UtcNow,
        UpdatedAt = t.ModificationDate ?? (t.CreationDateTime ?? System.DateTime.UtcNow),
    };

    /// <summary>
    /// Splits a legacy semicolon, pipe or comma delimited string into a
    /// trimmed JSON array without empty entries. Empty input yields an
    /// empty JSON array.
    /// </summary>
    public static string SerializeDelimitedList(string? legacy)
    {
        // Null, empty and whitespace-only input all give "[]", never null.
        if (string.IsNullOrWhiteSpace(legacy))
            return "[]";

        // One separator per string, chosen in the order semicolon, pipe, comma. For example,
        // "a;b,c" becomes ["a","b,c"].
        char sep = legacy.Contains(';') ? ';'
            : legacy.Contains('|') ? '|'
            : ',';

        // Trimming runs before empty entries are removed, so " a ; ;b " becomes ["a","b"].
        string[] items = legacy.Split(sep,
            System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);
        return JsonSerializer.Serialize(items);
    }

    /// <summary>
    /// Parses a legacy "Guid-as-text"; tolerates the 36-char hyphenated form
    /// as well as the 32-char non-hyphenated form.
    /// </summary>
    public static System.Guid ParseGuid(string s)
    {
        // Guid.TryParse accepts the standard text forms, both hyphenated and not.
        if (System.Guid.TryParse(s, out var g))
            return g;
        if (s.Length == 32 && System.Guid.TryParseExact(s, "N", out g))
            return g;
        // Unparseable ids throw rather than map to Guid.Empty.
        throw new System.FormatException($"Cannot parse '{s}' as a Guid (legacy id).");
    }
}
