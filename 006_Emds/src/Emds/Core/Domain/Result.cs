/*
 * Keeps the stored metadata and lineage for an analysis output. Result links a task, analysis,
 * study and workspace to a named layer and holds a free-form Metadata string. ResultMetadataDto is
 * the typed JSON shape of that string, read through TryDeserialize, which yields null instead of
 * throwing on blank or malformed JSON. ResultLineage ties one result to the run, step run, model
 * snapshot and upstream or derived results it came from, each link optional.
 */
namespace Emds.Core.Domain;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Metadata for a tabular analysis output.
/// Rows live in geodatabase / GeoPackage layers — not in this entity.
/// </summary>
public class Result
{
    public Guid ResultId { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public EmdsTask? Task { get; set; }
    public Guid AnalysisId { get; set; }
    public Guid StudyId { get; set; }
    public Guid WorkspaceId { get; set; }
    public string LayerName { get; set; } = null!;
    public string? TableName { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? Metadata { get; set; }
}

/// <summary>
/// Typed result metadata contract persisted in <see cref="Result.Metadata"/>.
/// Deserialized with <see cref="JsonSerializerOptions"/> using case-insensitive property matching.
/// Add new properties as nullable so older result rows remain readable.
/// </summary>
public sealed class ResultMetadataDto
{
    /// <summary>
    /// The serializer matches on these snake_case names: with case-insensitive matching,
    /// "PRIMARY_SCORE_FIELD" still binds, but "PrimaryScoreField" does not, because the attribute
    /// replaces the property name.
    /// </summary>
    [JsonPropertyName("primary_score_field")]
    public string PrimaryScoreField { get; set; } = null!;

    [JsonPropertyName("row_count")]
    public int RowCount { get; set; }

    [JsonPropertyName("column_count")]
    public int ColumnCount { get; set; }

    [JsonPropertyName("engine_kind")]
    public string EngineKind { get; set; } = null!;

    [JsonPropertyName("created_utc")]
    public DateTime CreatedUtc { get; set; }

    [JsonPropertyName("model_path")]
    public string? ModelPath { get; set; }

    [JsonPropertyName("display_field")]
    public string? DisplayField { get; set; }

    [JsonPropertyName("primary_key")]
    public string? PrimaryKey { get; set; }

    /// <summary>
    /// The null! initializers mean a key missing from the JSON leaves this property null, so
    /// readers must check it before use.
    /// </summary>
    [JsonPropertyName("field_mappings")]
    public Dictionary<string, string> FieldMappings { get; set; } = null!;

    [JsonPropertyName("topic_columns")]
    public Dictionary<string, string> TopicColumns { get; set; } = null!;

    [JsonPropertyName("topic_dissatisfaction_columns")]
    public Dictionary<string, string> TopicDissatisfactionColumns { get; set; } = null!;

    [JsonPropertyName("engine_version")]
    public string? EngineVersion { get; set; }

    [JsonPropertyName("workflow_run_id")]
    public Guid? WorkflowRunId { get; set; }

    [JsonPropertyName("workflow_step_run_id")]
    public Guid? WorkflowStepRunId { get; set; }

    [JsonPropertyName("workflow_definition_revision_id")]
    public Guid? WorkflowDefinitionRevisionId { get; set; }

    [JsonPropertyName("model_snapshot_id")]
    public Guid? ModelSnapshotId { get; set; }

    [JsonPropertyName("upstream_result_id")]
    public Guid? UpstreamResultId { get; set; }

    [JsonPropertyName("derived_from_result_id")]
    public Guid? DerivedFromResultId { get; set; }

    [JsonPropertyName("data_kind")]
    public string? DataKind { get; set; }

    [JsonPropertyName("result_columns")]
    public List<string> ResultColumns { get; set; } = null!;

    /// <summary>
    /// The check ignores case, so "raster" and "RASTER" both count, while a null or absent
    /// data_kind gives false; JsonIgnore keeps it out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsRaster => string.Equals(DataKind, "Raster", StringComparison.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Deserializes metadata JSON; returns null when missing or unparsable.</summary>
    public static ResultMetadataDto? TryDeserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            // A JSON literal null also returns null here; a valid object that lacks some keys
            // returns an instance holding the defaults.
            return JsonSerializer.Deserialize<ResultMetadataDto>(json, _options);
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so malformed text or a mistyped value such as
            // "row_count":"x" ends here as null.
            return null;
        }
    }
}

/// <summary>
/// Every link besides the result itself is nullable, so a lineage row may record just a run, just a
/// snapshot or any mix of them.
/// </summary>
public class ResultLineage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ResultId { get; set; }
    public Result Result { get; set; } = null!;
    public Guid? StepRunId { get; set; }
    public WorkflowStepRun? StepRun { get; set; }
    public Guid? RunId { get; set; }
    public WorkflowRun? Run { get; set; }
    public Guid? ModelSnapshotId { get; set; }
    public ModelSnapshot? ModelSnapshot { get; set; }
    public Guid? UpstreamResultId { get; set; }
    public Result? UpstreamResult { get; set; }
    public Guid? DerivedFromResultId { get; set; }
    public Result? DerivedFromResult { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
