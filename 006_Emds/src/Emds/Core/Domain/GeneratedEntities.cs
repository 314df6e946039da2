using System;
using System.Collections.Generic;

namespace Emds.Core.Domain;

/// <summary>
/// StudyId and WorkspaceId are both stored here, so moving an analysis means updating both, and its
/// tasks carry copies of them too.
/// </summary>
public class Analysis
{
    /// <summary>
    /// Ids are generated on construction, so a new object has its key before it is saved.
    /// </summary>
    public Guid AnalysisId { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public Guid StudyId { get; set; }

    public Guid WorkspaceId { get; set; }

    public string? Description { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// CreatedAt and UpdatedAt read the clock separately and can differ by a few ticks on a new
    /// row. Do not compare them for equality to detect an unedited row.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public string? Metadata { get; set; }

    public string? OutputLayerName { get; set; }

    /// <summary>
    /// null! only silences the nullable warning: a new instance holds null here until the reference
    /// is assigned or loaded.
    /// </summary>
    public Study Study { get; set; } = null!;

    public List<EmdsTask> Tasks { get; set; } = new List<EmdsTask>();

    public Workspace Workspace { get; set; } = null!;
}

/// <summary>
/// These defaults apply only to a new instance: guided mode, major editions only, no dev editions.
/// </summary>
public class AppSetting
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string? Misc { get; set; }

    public string? GeneralSymbology { get; set; }

    public bool DownloadDevEditions { get; set; } = false;

    public bool DownloadMajorEditionsOnly { get; set; } = true;

    public string? DefaultDataProjectDirectory { get; set; }

    public string? CurrentVersionNumber { get; set; }

    public string? EmdsProjectTree { get; set; }

    public string UserMode { get; set; } = "Guided";
}

/// <summary>
/// Tasks form a tree through ParentTaskId, and a null parent marks a top-level task. AnalysisId,
/// StudyId and WorkspaceId must agree with the owning analysis.
/// </summary>
public class EmdsTask
{
    public Guid TaskId { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string EngineType { get; set; } = string.Empty;

    public Guid AnalysisId { get; set; }

    public Guid StudyId { get; set; }

    public Guid WorkspaceId { get; set; }

    /// <summary>
    /// Keep the parent chain acyclic. A task that reaches itself through its parents would make any
    /// walk of ChildTasks never end.
    /// </summary>
    public Guid? ParentTaskId { get; set; }

    public string? ModelPath { get; set; }

    /// <summary>
    /// FK -> <c>fw_model_snapshot.id</c>. Preferred consumption handle over
    /// <see cref="ModelPath"/>; NULL = legacy path worklist (OL-000b fallback).
    /// Nullable + ON DELETE SET NULL so a snapshot GC never deletes task history.
    /// </summary>
    public Guid? ModelSnapshotId { get; set; }

    public string? InputTables { get; set; }

    public string? ResultTables { get; set; }

    public string? OutputLayerName { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public string? Metadata { get; set; }

    public Guid? WorkflowDefinitionId { get; set; }

    /// <summary>The workflow run (orchestrator task) this task belongs to, when it is one of its hidden children.</summary>
    public Guid? LinkedRunId { get; set; }

    /// <summary>Root task of the sequence this task runs in.</summary>
    public Guid? SequenceGroupId { get; set; }

    public string? WorkingDirectory { get; set; }

    public Analysis Analysis { get; set; } = null!;

    public List<EmdsTask> ChildTasks { get; set; } = new List<EmdsTask>();

    public ModelSnapshot? ModelSnapshot { get; set; }

    public List<Result> Results { get; set; } = new List<Result>();

    public EmdsTask? ParentTask { get; set; }

    public WorkflowDefinition? WorkflowDefinition { get; set; }
}

/// <summary>
/// Payload starts as "[]", an empty JSON array, so a new preset holds parseable JSON rather than an
/// empty string.
/// </summary>
public class FieldMappingPreset
{
    public Guid PresetId { get; set; } = Guid.NewGuid();

    public Guid WorkspaceId { get; set; }

    public string EngineType { get; set; } = string.Empty;

    public string ModelIdentifier { get; set; } = string.Empty;

    public string InputTableName { get; set; } = string.Empty;

    public string Payload { get; set; } = "[]";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public Workspace Workspace { get; set; } = null!;
}

public class LayerSymbology
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid WorkspaceId { get; set; }

    public string LayerName { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty array, never null, on a new instance.
    /// </summary>
    public byte[] LayerSerialized { get; set; } = Array.Empty<byte>();

    public Workspace Workspace { get; set; } = null!;
}

/// <summary>
/// Belongs to a workflow definition, not to a task. SourceActivityId and ParentActivityId are plain
/// ids with no navigation here.
/// </summary>
public class MetadataActivity
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid WorkflowDefinitionId { get; set; }

    public string? ActivityName { get; set; }

    public Guid? SourceActivityId { get; set; }

    public string? CreationUserNames { get; set; }

    public DateTime? CreationDateTime { get; set; }

    public string? InputParameters { get; set; }

    public string? OutputParameters { get; set; }

    public string? ExecutionUserName { get; set; }

    public DateTime? ExecutionStartDateTime { get; set; }

    public DateTime? ExecutionEndDateTime { get; set; }

    public Guid? ParentActivityId { get; set; }

    public string? Comments { get; set; }

    public string? Misc { get; set; }

    public WorkflowDefinition WorkflowDefinition { get; set; } = null!;
}

/// <summary>
/// Each engine metadata row hangs off one task through TaskId, and its Task reference is
/// non-nullable.
/// </summary>
public class MetadataBayesFusion
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid TaskId { get; set; }

    public string? ModelFileNames { get; set; }

    public string? Descriptions { get; set; }

    public string? AnswerTableNames { get; set; }

    public string? Symbology { get; set; }

    public string? Comments { get; set; }

    public string? Misc { get; set; }

    public EmdsTask Task { get; set; } = null!;
}

public class MetadataCdp
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid TaskId { get; set; }

    public string? PrioritizationName { get; set; }

    public int? ValidationUnratedCount { get; set; }

    public int? ValidationUnrated { get; set; }

    public int? ValidationUnknownCount { get; set; }

    public int? ValidationUnknown { get; set; }

    public int? ValidationOffScaleCount { get; set; }

    public int? ValidationOffScale { get; set; }

    public int? RecordCount { get; set; }

    public int? OffScaleCount { get; set; }

    public int? UnratedCount { get; set; }

    public int? FieldsCount { get; set; }

    public int? NumberOfRules { get; set; }

    public string? PaDatabaseConnectionType { get; set; }

    /// <summary>
    /// When this value lands in audit JSON under its own name, ActivityRedaction replaces it:
    /// "PaDatabaseConnectionString" squashes to a string containing "connectionstring".
    /// </summary>
    public string? PaDatabaseConnectionString { get; set; }

    public string? OriginalInputTableName { get; set; }

    public string? InputTableUpdated { get; set; }

    public string? DisplayField { get; set; }

    public string? Symbology { get; set; }

    public string? Comments { get; set; }

    public string? Misc { get; set; }

    public EmdsTask Task { get; set; } = null!;
}

public class MetadataGeneric
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid TaskId { get; set; }

    public string? StepName { get; set; }

    public string? StepDetails { get; set; }

    public string? StepDescription { get; set; }

    public string? Comments { get; set; }

    public string? Misc { get; set; }

    public EmdsTask Task { get; set; } = null!;
}

public class MetadataZallevex
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid TaskId { get; set; }

    public string? PrologFileNames { get; set; }

    public string? KslFileNames { get; set; }

    public string? Symbology { get; set; }

    public string? Comments { get; set; }

    public string? Misc { get; set; }

    public EmdsTask Task { get; set; } = null!;
}

public class MetadataNw
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid TaskId { get; set; }

    public string? InfluenceTableName { get; set; }

    public string? InfluenceRankTableName { get; set; }

    public string? InfluenceRankSummaryTableName { get; set; }

    public string? Symbology { get; set; }

    public string? Comments { get; set; }

    public string? Misc { get; set; }

    public EmdsTask Task { get; set; } = null!;
}

public class MetadataScript
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid TaskId { get; set; }

    public string? ScriptName { get; set; }

    /// <summary>
    /// ScriptCode is not secret-named, so audit redaction only strips recognizable secrets inside
    /// its text, such as bearer tokens or password assignments.
    /// </summary>
    public string? ScriptCode { get; set; }

    public string? ScriptFileName { get; set; }

    public string? ScriptEngineType { get; set; }

    public string? Symbology { get; set; }

    public string? Comments { get; set; }

    public string? Misc { get; set; }

    public EmdsTask Task { get; set; } = null!;
}

/// <summary>
/// ContentSha256 is unique, so importing identical bytes again must find the existing row by hash
/// rather than insert a second one.
/// </summary>
public class ModelSnapshot
{
    /// <summary>PK. Uuid text.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>FK -> <c>fw_missing_product_effect_model.model_kind</c>. One of
    /// <c>cdp|nw|bayes|dt|zallevex|script</c>. Invalid value fails closed at the write seam.</summary>
    public string ModelKind { get; set; } = string.Empty;

    /// <summary>Operator-chosen name at creation / import.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Stable content identifier (SHA-256). UNIQUE.
    /// Threat model: this is IDENTITY / DEDUPLICATION, not an integrity guarantee against a
    /// deliberate forger -- SHA-256 has no key, so whoever can write the content can also write
    /// the matching hash. This value is only how two snapshots of the same model are recognized
    /// as the same one.</summary>
    public string ContentSha256 { get; set; } = string.Empty;

    /// <summary>Native model bytes.</summary>
    public byte[] ContentBlob { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// UTC on a new instance.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // ---------- Add-time enrichment (all nullable = legacy rows, pragma-guarded adds) -----

    /// <summary>Original resolved absolute path at import. Provenance only; never a live
    /// consumption route.</summary>
    public string? SourcePath { get; set; }

    /// <summary>Recognized source extension, lowercase incl. dot.</summary>
    public string? SourceFormat { get; set; }

    /// <summary>Exact canonical native bytes (XML model files are LF-newline-normalized; XPSM5
    /// bytes are preserved exactly). Equals <see cref="ContentBlob"/> today;
    /// populated from the first enrichment build.</summary>
    public byte[]? CanonicalBlob { get; set; }

    /// <summary>SHA-256 of the exact canonical bytes (64 lowercase hex). Equals
    /// <see cref="ContentSha256"/> today.</summary>
    public string? CanonicalSha256 { get; set; }

    /// <summary>Canonical content length in bytes.</summary>
    public long ByteSize { get; set; }

    /// <summary>Exact schema namespace for XML families.</summary>
    public string? SchemaVersion { get; set; }

    /// <summary>File Header Authoringtool value for XML families.</summary>
    public string? AuthoringTool { get; set; }

    /// <summary>File Header AuthoringtoolVersion value for XML families.</summary>
    public string? AuthoringToolVersion { get; set; }

    /// <summary>XPSM5 engine version string.</summary>
    public string? EngineVersion { get; set; }

    /// <summary>Bounded 11-counter structural summary JSON.</summary>
    public string? ModelSummaryJson { get; set; }

    /// <summary>SMRL registry identifier, nullable.</summary>
    public string? RegistryId { get; set; }

    /// <summary>SMRL registry version, nullable.</summary>
    public string? RegistryVersion { get; set; }

    /// <summary>Source file last-write UTC at hash time (provenance only).</summary>
    public DateTime? FileMtime { get; set; }

    /// <summary>Actor identity stamp supplied by OL-012 at the write seam.</summary>
    public string? CreatedBy { get; set; }

    /// <summary>
    /// Tasks whose ModelSnapshotId points here. A task on the legacy path-only route never appears
    /// in any snapshot's list.
    /// </summary>
    public List<EmdsTask> Tasks { get; set; } = new List<EmdsTask>();

    /// <summary>Reverse navigation only; the nullable snapshot column on this row is owned by
    /// OL-060. Exists so snapshot referral checks (delete-blocker, inspector counts) traverse the
    /// model instead of scanning the repository-owned persistence.</summary>
    public List<WorkflowStepRun> StepRuns { get; set; } = new List<WorkflowStepRun>();

    /// <summary>Reverse navigation only; owned by OL-062. Lets snapshot GC require
    /// that no Result still points at the snapshot.</summary>
    public List<ResultLineage> ResultLineages { get; set; } = new List<ResultLineage>();
}
