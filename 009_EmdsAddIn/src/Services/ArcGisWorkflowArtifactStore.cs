/*
 * Declares the records that describe where workflow artifacts live in an ArcGIS file geodatabase
 * and what a commit carries. The JSON locator keeps only the relative, portable part of an
 * address, while the location adds the workspace directory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json.Serialization;
using Emds.Core.Domain;

namespace Emds.AddIn.Services;

/// <summary>
/// Exact ArcGIS File Geodatabase coordinate owned by one Emds workspace.
/// </summary>
public sealed record WorkflowArtifactStoreLocation(
    string WorkspaceDirectory,
    string ContainerRelativePath = "data.gdb");

/// <summary>
/// Versioned, portable artifact address persisted as JSON. Absolute paths remain
/// owned by <see cref="WorkflowArtifactStoreLocation"/> and host services.
/// </summary>
public sealed record WorkflowArtifactStoreLocator
{
    /// <summary>
    /// Property initializers act as defaults, so JSON that omits a key keeps values such as version
    /// 1 or "data.gdb".
    /// </summary>
    [JsonPropertyName("locator_schema_version")]
    public int LocatorSchemaVersion { get; init; } = 1;

    [JsonPropertyName("provider")]
    public string Provider { get; init; } = "arcgis_file_geodatabase";

    [JsonPropertyName("container_relative_path")]
    public string ContainerRelativePath { get; init; } = "data.gdb";

    [JsonPropertyName("object_name")]
    public string ObjectName { get; init; } = string.Empty;

    [JsonPropertyName("object_kind")]
    public string ObjectKind { get; init; } = "table";

    [JsonPropertyName("portability")]
    public string Portability { get; init; } = "workspace_owned";
}

public sealed record WorkflowArtifactStoreObject(
    string Name,
    DateTime? CreatedAtUtc = null);

/// <summary>
/// Pairs the checked table with its canonical schema JSON and separate schema and content SHA-256
/// digests.
/// </summary>
public sealed record WorkflowArtifactTableValidation(
    DataTable Table,
    string CanonicalSchemaJson,
    string SchemaSha256,
    string ContentSha256,
    long RowCount,
    int ColumnCount);

/// <summary>
/// Callers must supply the first five members; omitted ones leave input ids, result id and JSON
/// fields null and PersistenceRequired true.
/// </summary>
public sealed record WorkflowArtifactCommitRequest(
    WorkflowArtifact Artifact,
    DataTable Payload,
    WorkflowArtifactStoreLocation Location,
    IReadOnlyList<WorkflowArtifactBinding> Bindings,
    IReadOnlyList<WorkflowArtifactEdge> Edges,
    IReadOnlyCollection<Guid>? RequiredInputArtifactIds = null,
    bool PersistenceRequired = true,
    Guid? ResultId = null,
    string? MetadataJson = null,
    string? CompatibilityOutputSummaryJson = null);
