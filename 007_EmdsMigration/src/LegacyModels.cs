/*
 * Immutable records that carry legacy project rows into MigrationMapper. Ids and parent links stay
 * as strings until MigrationMapper.ParseGuid converts them, and missing timestamps get defaults
 * there.
 */
namespace Emds.Migration;

public sealed record LegacyProvenance(
    string Id,
    string? SpatialReferenceId,
    string? ProjectId,
    string? ProvenanceName,
    string? Comments,
    DateTime? CreationDateTime,
    DateTime? ModificationDate);

/// <summary>
/// ParentTaskID, InputTables and ResultsTables stay raw here. The mapper turns a null or empty
/// ParentTaskID into no parent, and turns the two table fields into JSON arrays.
/// </summary>
public sealed record LegacyTaskDetail(
    string Id,
    string? ProvenanceId,
    string? ParentTaskID,
    string? TaskDetailName,
    string? EngineType,
    string? ModelFilename,
    string? InputTables,
    string? ResultsTables,
    DateTime? CreationDateTime,
    DateTime? ModificationDate);
