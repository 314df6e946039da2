namespace Emds.Migration;

/// <summary>
/// Legacy entity shapes as plain record types. They are what the migration engine reads
/// from the legacy data store.
/// </summary>
public sealed record LegacyProject(
    string Id,
    string? ProjectName,
    string? Comments,
    string? CreatorHost,
    bool? CreatedByServer,
    DateTime? CreationDateTime,
    DateTime? ModificationDate,
    string? AutoUpdate,
    string? MapDocumentName,
    string? BaseLayerNames);

/// <summary>
/// Spatial reference rows belong to a project through ProjectId; ToStudy parses that value, so a
/// null or malformed ProjectId throws instead of yielding a study.
/// </summary>
public sealed record LegacySpatialReference(
    string Id,
    string? SpatialReferenceName,
    string? ProjectId,
    string? Comments,
    string? CreatorHost,
    bool? CreatedByServer,
    DateTime? CreationDateTime,
    DateTime? ModificationDate,
    string? AutoUpdate,
    string? OverlayLayerName,
    string? RasterOverlayFileName);

/// <summary>
/// Provenance rows carry both SpatialReferenceId and ProjectId, and each is parsed as a Guid when
/// mapped, so a null in either throws.
/// </summary>
public sealed record LegacyProvenance(
    string Id,
    string? SpatialReferenceId,
    string? ProjectId,
    string? ProvenanceName,
    string? Comments,
    DateTime? CreationDateTime,
    DateTime? ModificationDate);

/// <summary>
/// Task rows carry no project or spatial reference id, so ToTask takes those ids from the caller.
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
