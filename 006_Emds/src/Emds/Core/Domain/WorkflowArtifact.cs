/*
 * Describes one stored output of a workflow run, tied to its workspace and run and optionally to a
 * study, analysis, task, producing step run and published result. A new instance starts as a
 * version-1 table artifact in the allocated state. It is addressed by the provider-locator scheme,
 * on attempt one, with an empty iteration-variables object.
 */
namespace Emds.Core.Domain;

/// <summary>
/// Identity and user-facing metadata for one produced workflow artifact.
/// </summary>
public class WorkflowArtifact
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int ContractVersion { get; set; } = 1;
    /// <summary>Version of the artifact's schema/locator layout; allocation writes 1.</summary>
    public int SchemaVersion { get; set; } = 1;
    /// <summary>How LocatorJson addresses the stored data; see WorkflowArtifactStorageSchemes.</summary>
    public string StorageScheme { get; set; } = WorkflowArtifactStorageSchemes.ProviderLocator;
    public Guid WorkspaceId { get; set; }
    public Guid? StudyId { get; set; }
    public Guid? AnalysisId { get; set; }
    public Guid? TaskId { get; set; }
    public Guid RunId { get; set; }
    public Guid? ProducerStepRunId { get; set; }
    public Guid? ResultId { get; set; }
    public string ArtifactKind { get; set; } = WorkflowArtifactKinds.Table;
    public string Role { get; set; } = string.Empty;
    public string BindingName { get; set; } = string.Empty;
    public string LogicalName { get; set; } = string.Empty;
    public string MediaType { get; set; } = "application/vnd.emds.table";
    public int IterationIndex { get; set; }
    /// <summary>
    /// Defaults to "{}", an empty JSON object, which is the only root shape
    /// CanonicalizeVariablesJson accepts.
    /// </summary>
    public string IterationVariablesJson { get; set; } = "{}";
    public Guid? ScenarioId { get; set; }
    public string SchemaJson { get; set; } = string.Empty;
    /// <summary>
    /// ComputeArtifactSetSha256 trims and lowercases this value together with ContentSha256 and
    /// ChecksumAlgorithm; an empty value still adds an empty field.
    /// </summary>
    public string SchemaSha256 { get; set; } = string.Empty;
    public long? RowCount { get; set; }
    public int? ColumnCount { get; set; }
    public long? ByteSize { get; set; }
    public string? ContentSha256 { get; set; }
    public string? ChecksumAlgorithm { get; set; }
    public string LocatorJson { get; set; } = string.Empty;
    /// <summary>
    /// Starts as allocated; only ready counts as consumable under
    /// WorkflowArtifactStates.IsConsumable.
    /// </summary>
    public string State { get; set; } = WorkflowArtifactStates.Allocated;
    public int AttemptNumber { get; set; } = 1;
    public string IdempotencyKey { get; set; } = string.Empty;
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? MetadataJson { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ReadyAt { get; set; }
    public string? CreatedBy { get; set; }
}
