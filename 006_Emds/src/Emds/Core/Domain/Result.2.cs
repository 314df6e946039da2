/*
 * Result records one task's output: ids tying it to its task, analysis, study and workspace, the
 * names of the result layer and table, and a metadata JSON string. ResultMetadataDto gives a typed
 * reading of that string, and TryDeserialize returns null rather than throwing on blank or
 * malformed JSON, so callers must check for null.
 */
using System;
using System.Collections.Generic;

namespace Emds.Core.Domain
{
    public class Result
    {
        public Guid ResultId { get; set; } = Guid.NewGuid();
        public Guid TaskId { get; set; }
        /// <summary>
        /// The null! only silences the nullable warning; a newly constructed Result holds null here
        /// until something assigns it.
        /// </summary>
        public EmdsTask Task { get; set; } = null!;
        public Guid AnalysisId { get; set; }
        public Guid StudyId { get; set; }
        public Guid WorkspaceId { get; set; }

        /// <summary>
        /// Name of the result layer (e.g. "result_CA_concentration").
        /// </summary>
        public string? LayerName { get; set; }

        /// <summary>
        /// Physical table name in the workspace .duckdb (e.g. "result_CA_concentration").
        /// </summary>
        public string? TableName { get; set; }

        /// <summary>
        /// Serialized <see cref="ResultMetadataDto"/> JSON.
        /// </summary>
        public string? Metadata { get; set; }

        /// <summary>
        /// Set once at construction, so it records when the object was created, not when it was
        /// saved.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Strongly-typed view over the free-form JSON stored in <see cref="Result.Metadata"/>.
    /// </summary>
    public sealed class ResultMetadataDto
    {
        /// <summary>
        /// Attributes map each property to a snake_case JSON key; the case-insensitive options also
        /// accept those keys in other casing.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("primary_score_field")]
        public string? PrimaryScoreField { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("row_count")]
        public int RowCount { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("column_count")]
        public int ColumnCount { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("engine_kind")]
        public string? EngineKind { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("created_utc")]
        public DateTime CreatedUtc { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("model_path")]
        public string? ModelPath { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("display_field")]
        public string? DisplayField { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("primary_key")]
        public string? PrimaryKey { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("field_mappings")]
        public Dictionary<string, string>? FieldMappings { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("topic_columns")]
        public Dictionary<string, string>? TopicColumns { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("data_kind")]
        public string? DataKind { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("result_columns")]
        public List<string>? ResultColumns { get; set; }

        /// <summary>
        /// JsonIgnore keeps this computed flag out of the JSON; "raster" or "RASTER" both count,
        /// and a null DataKind gives false.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsRaster => string.Equals(DataKind, "Raster", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// One options instance is shared by every call.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _options = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>Parse JSON into the DTO; returns null if input is null or invalid.</summary>
        public static ResultMetadataDto? TryDeserialize(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // A JSON literal null also yields null, a wrongly typed value such as text in
            // row_count throws JsonException and yields null, and absent keys leave defaults (0,
            // null, DateTime.MinValue).
            try { return System.Text.Json.JsonSerializer.Deserialize<ResultMetadataDto>(json, _options); }
            catch (System.Text.Json.JsonException) { return null; }
        }
    }
}
