/*
 * Immutable records for a provenance catalog, joined only by string ids: analyses point to studies
 * and definitions, tasks and results point to analyses, and runs and step runs link these
 * together. Nothing here checks that a referenced id exists.
 */
namespace Emds.Core.Provenance;

public sealed record CatalogAnalysis(
    string Id,
    string StudyId,
    string Name,
    string? ScenarioOf,
    string DefinitionId,
    IReadOnlyList<string> Made);

/// <summary>
/// ParentTaskId and ReplacedByTaskId are optional references to other task ids.
/// </summary>
public sealed record CatalogTask(
    string Id,
    string AnalysisId,
    string? ParentTaskId,
    string Name,
    IReadOnlyList<string> Made,
    IReadOnlyList<string> Uses,
    string? ReplacedByTaskId);

public sealed record CatalogResult(
    string Id,
    string TaskId,
    string AnalysisId,
    string Table,
    bool Raster,
    IReadOnlyList<string> Columns);

public sealed record CatalogDefinition(string Id, string Name, string Text);

public sealed record CatalogRun(
    string Id,
    string StudyId,
    string AnalysisId,
    string DefinitionId);

/// <summary>
/// Each step run joins one run, one task and one result id.
/// </summary>
public sealed record CatalogStepRun(
    string Id,
    string RunId,
    string TaskId,
    string ResultId);

/// <summary>
/// A study and the layer names it made (its overlay) and uses (its reference layer).
/// </summary>
public sealed record CatalogStudy(
    string Id,
    string Name,
    IReadOnlyList<string> Made,
    IReadOnlyList<string> Uses);
