/*
 * Declares asynchronous data-access contracts for studies, tasks, results, per-kind task metadata,
 * spatial symbology and script execution, with no implementation here. Every method takes a
 * CancellationToken that defaults to none. Single lookups return nullable entities, lists come
 * back read-only, and create methods hand back an entity while update and delete return only a
 * Task.
 */
using Emds.Core.Domain;

namespace Emds.Data.Repositories;

/// <summary>
/// Studies are fetched singly by id or listed for one workspace id.
/// </summary>
public interface IStudyRepository
{
    Task<Study?> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Study>> ListByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);
    Task<Study> CreateAsync(Study study, CancellationToken ct = default);
    Task UpdateAsync(Study study, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

/// <summary>
/// Tasks are reached three ways: by their own id, by the analysis id they belong to, or as children
/// of a parent task id.
/// </summary>
public interface ITaskRepository
{
    Task<EmdsTask?> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<EmdsTask>> ListByAnalysisAsync(Guid analysisId, CancellationToken ct = default);
    Task<IReadOnlyList<EmdsTask>> ListChildrenAsync(Guid parentTaskId, CancellationToken ct = default);
    Task<EmdsTask> CreateAsync(EmdsTask task, CancellationToken ct = default);
    Task UpdateAsync(EmdsTask task, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

/// <summary>
/// Results are listed per task id, mirroring how tasks are listed per analysis.
/// </summary>
public interface IResultRepository
{
    Task<Result?> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Result>> ListByTaskAsync(Guid taskId, CancellationToken ct = default);
    Task<Result> CreateAsync(Result result, CancellationToken ct = default);
    Task UpdateAsync(Result result, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

/// <summary>
/// Each Get and Save pair covers one metadata kind, and every Get is keyed by task id.
/// </summary>
public interface IMetadataRepository
{
    Task<MetadataCdp?> GetCdpAsync(Guid taskId, CancellationToken ct = default);
    Task SaveCdpAsync(MetadataCdp metadata, CancellationToken ct = default);

    Task<MetadataNw?> GetNetWeaverAsync(Guid taskId, CancellationToken ct = default);
    Task SaveNetWeaverAsync(MetadataNw metadata, CancellationToken ct = default);

    Task<MetadataZallevex?> GetZallevexAsync(Guid taskId, CancellationToken ct = default);
    Task SaveZallevexAsync(MetadataZallevex metadata, CancellationToken ct = default);

    Task<MetadataScript?> GetScriptAsync(Guid taskId, CancellationToken ct = default);
    Task SaveScriptAsync(MetadataScript metadata, CancellationToken ct = default);

    Task<MetadataBayesFusion?> GetBayesFusionAsync(Guid taskId, CancellationToken ct = default);
    Task SaveBayesFusionAsync(MetadataBayesFusion metadata, CancellationToken ct = default);

    Task<MetadataGeneric?> GetGenericAsync(Guid taskId, CancellationToken ct = default);
    Task SaveGenericAsync(MetadataGeneric metadata, CancellationToken ct = default);

    /// <summary>
    /// Activities differ from the other metadata: they are keyed by workflow definition id and come
    /// back as a list.
    /// </summary>
    Task<IReadOnlyList<MetadataActivity>> ListActivitiesAsync(Guid workflowDefinitionId, CancellationToken ct = default);
    Task SaveActivityAsync(MetadataActivity activity, CancellationToken ct = default);
}

public interface ISpatialRepository
{
    Task<IReadOnlyList<LayerSymbology>> ListLayerSymbologiesAsync(Guid workspaceId, CancellationToken ct = default);
    Task SaveLayerSymbologyAsync(LayerSymbology symbology, CancellationToken ct = default);

    /// <summary>
    /// Works from a project database path and table name instead of a workspace id, and yields
    /// field names as plain strings.
    /// </summary>
    Task<IReadOnlyList<string>> RetrieveRasterTableFieldsAsync(string projectDbPath, string tableName, CancellationToken ct = default);
}

public interface IScriptExecutionRepository
{
    /// <summary>
    /// SQL runs against a project database path, while the other three run a script file with
    /// string name-value parameters; all four report through ScriptResult.
    /// </summary>
    Task<ScriptResult> ExecuteSqlAsync(string projectDbPath, string sql, CancellationToken ct = default);
    Task<ScriptResult> ExecutePythonAsync(string scriptPath, IDictionary<string, string> parameters, CancellationToken ct = default);
    Task<ScriptResult> ExecuteRAsync(string scriptPath, IDictionary<string, string> parameters, CancellationToken ct = default);
    Task<ScriptResult> ExecutePrologAsync(string scriptPath, IDictionary<string, string> parameters, CancellationToken ct = default);
}
