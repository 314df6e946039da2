/*
 * Converts legacy records into Emds.Core domain objects, one method per entity kind. Every string
 * id goes through ParseGuid, which throws FormatException when the text is not a Guid. Workspace
 * input layers and task table lists become JSON array strings through SerializeDelimitedList. A
 * missing timestamp falls back to the current UTC time. ToTask takes its analysis, study and
 * workspace ids from the caller rather than from the task record.
 */
using System.Text.Json;
using Emds.Core.Domain;

namespace Emds.Migration;

/// <summary>
/// Pure mapping functions from legacy entities to Emds.Core domain types. No file I/O — easy
/// to unit-test without a real legacy file.
/// </summary>
public static class MigrationMapper
{
    /// <summary>
    /// A missing map document becomes an empty string. UpdatedAt falls back first to the creation
    /// time, then to now, so a row with only a creation date gets equal CreatedAt and UpdatedAt.
    /// </summary>
    public static Workspace ToWorkspace(LegacyProject p) => new()
    {
        WorkspaceId = ParseGuid(p.Id),
        Name = p.ProjectName,
        Description = p.Comments,
        ProjectFile = p.MapDocumentName ?? string.Empty,
        InputLayers = SerializeDelimitedList(p.BaseLayerNames),
        CreatedAt = p.CreationDateTime ?? DateTime.UtcNow,
        UpdatedAt = p.ModificationDate ?? p.CreationDateTime ?? DateTime.UtcNow
    };

    public static Study ToStudy(LegacySpatialReference s) => new()
    {
        StudyId = ParseGuid(s.Id),
        WorkspaceId = ParseGuid(s.ProjectId),
        Name = s.SpatialReferenceName,
        Comments = s.Comments,
        OutputLayerName = s.OverlayLayerName,
        ReferenceLayerName = s.RasterOverlayFileName,
        CreatedAt = s.CreationDateTime ?? DateTime.UtcNow,
        UpdatedAt = s.ModificationDate ?? s.CreationDateTime ?? DateTime.UtcNow
    };

    public static Analysis ToAnalysis(LegacyProvenance p) => new()
    {
        AnalysisId = ParseGuid(p.Id),
        StudyId = ParseGuid(p.SpatialReferenceId),
        WorkspaceId = ParseGuid(p.ProjectId),
        Name = p.ProvenanceName,
        Description = p.Comments,
        CreatedAt = p.CreationDateTime ?? DateTime.UtcNow,
        UpdatedAt = p.ModificationDate ?? p.CreationDateTime ?? DateTime.UtcNow
    };

    /// <summary>
    /// A null or empty ParentTaskID gives a root task with a null ParentTaskId. A missing
    /// EngineType becomes "GENERIC".
    /// </summary>
    public static EmdsTask ToTask(LegacyTaskDetail t, Guid analysisId, Guid studyId, Guid workspaceId) => new()
    {
        TaskId = ParseGuid(t.Id),
        AnalysisId = analysisId,
        StudyId = studyId,
        WorkspaceId = workspaceId,
        ParentTaskId = string.IsNullOrEmpty(t.ParentTaskID) ? null : ParseGuid(t.ParentTaskID!),
        Name = t.TaskDetailName,
        EngineType = t.EngineType ?? "GENERIC",
        ModelPath = t.ModelFilename,
        // Legacy stored delimited lists; convert to JSON arrays.
        InputTables = SerializeDelimitedList(t.InputTables),
        ResultTables = SerializeDelimitedList(t.ResultsTables),
        CreatedAt = t.CreationDateTime ?? DateTime.UtcNow,
        UpdatedAt = t.ModificationDate ?? t.CreationDateTime ?? DateTime.UtcNow
    };

    /// <summary>Convert a delimited legacy field (',' / '|' / ';') into a JSON array string.</summary>
    public static string SerializeDelimitedList(string? legacy)
    {
        // Null, empty or whitespace-only input yields an empty JSON array rather than an array
        // holding one blank item.
        if (string.IsNullOrWhiteSpace(legacy)) return "[]";
        // Only one separator is used, with ';' taking precedence over '|' and '|' over ','. For
        // example, "a; b|c" splits on ';' and gives ["a","b|c"].
        var separator = legacy.Contains(';') ? ';' : legacy.Contains('|') ? '|' : ',';
        // Entries are trimmed and empty pieces are dropped, so "x,,y ," becomes ["x","y"].
        var items = legacy.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return JsonSerializer.Serialize(items);
    }

    /// <summary>Accepts both the hyphenated `8-4-4-4-12` Guid string and the 32-char N-format.</summary>
    public static Guid ParseGuid(string s)
    {
        // Guid.TryParse handles the usual string formats. The check that follows retries exact N
        // format only for 32-character input.
        if (Guid.TryParse(s, out var g)) return g;
        if (s.Length == 32 && Guid.TryParseExact(s, "N", out g)) return g;
        // The message includes the offending value so a bad legacy row can be traced.
        throw new FormatException($"Cannot parse '{s}' as a Guid (legacy id).");
    }
}
