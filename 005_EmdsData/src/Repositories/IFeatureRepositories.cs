/*
 * Declares the data-access contracts for results, per-task metadata, spatial symbology, tables in
 * project databases, import/export and script execution. Results and metadata are keyed by Guid
 * ids. The table, raster-field, Excel, NetCDF and SQL members instead take a projectDbPath string
 * plus a table name, so they reach a database by its path rather than by a stored record. Every
 * member is asynchronous and takes an optional cancellation token, and System.Data is imported for
 * the DataTable that RetrieveTableAsync returns.
 */
using System.Data;
using Emds.Core.Domain;

namespace Emds.Data.Repositories;

/// <summary>
/// Basic create, read, update and delete for results, plus ListByTaskAsync, which narrows results
/// to the one task id given.
/// </summary>
public interface IResultRepository
{
    Task<Result> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Result>> ListByTaskAsync(Guid taskId, CancellationToken ct = default);
    Task<Result> CreateAsync(Result result, CancellationToken ct = default);
    Task UpdateAsync(Result result, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

/// <summary>
/// Each metadata kind has its own Get/Save pair keyed by task id, so adding a kind means adding
/// both methods here and in every implementation; activities instead belong to a workflow
/// definition id and are listed rather than fetched one at a time.
/// </summary>
public interface IMetadataRepository
{
    Task<MetadataCdp> GetCdpAsync(Guid taskId, CancellationToken ct = default);
    Task SaveCdpAsync(MetadataCdp metadata, CancellationToken ct = default);
    Task<MetadataNw> GetNetWeaverAsync(Guid taskId, CancellationToken ct = default);
    Task SaveNetWeaverAsync(MetadataNw metadata, CancellationToken ct = default);
    Task<MetadataZallevex> GetZallevexAsync(Guid taskId, CancellationToken ct = default);
    Task SaveZallevexAsync(MetadataZallevex metadata, CancellationToken ct = default);
    Task<MetadataScript> GetScriptAsync(Guid taskId, CancellationToken ct = default);
    Task SaveScriptAsync(MetadataScript metadata, CancellationToken ct = default);
    Task<MetadataBayesFusion> GetBayesFusionAsync(Guid taskId, CancellationToken ct = default);
    Task SaveBayesFusionAsync(MetadataBayesFusion metadata, CancellationToken ct = default);
    Task<MetadataGeneric> GetGenericAsync(Guid taskId, CancellationToken ct = default);
    Task SaveGenericAsync(MetadataGeneric metadata, CancellationToken ct = default);
    Task<IReadOnlyList<MetadataActivity>> ListActivitiesAsync(Guid workflowDefinitionId, CancellationToken ct = default);
    Task SaveActivityAsync(MetadataActivity activity, CancellationToken ct = default);
}

public interface ISpatialRepository
{
    Task<IReadOnlyList<LayerSymbology>> ListLayerSymbologiesAsync(Guid workspaceId, CancellationToken ct = default);
    Task SaveLayerSymbologyAsync(LayerSymbology symbology, CancellationToken ct = default);
    /// <summary>
    /// Unlike the symbology members, which are scoped by workspace id, this reads field names from
    /// a raster table found by database path and table name.
    /// </summary>
    Task<IReadOnlyList<string>> RetrieveRasterTableFieldsAsync(string projectDbPath, string tableName, CancellationToken ct = default);
}

public interface IDataTableRepository
{
    Task<DataTable> RetrieveTableAsync(string projectDbPath, string tableName, CancellationToken ct = default);
    Task<IReadOnlyList<string>> ListTablesAsync(string projectDbPath, CancellationToken ct = default);
    Task RenameTableAsync(string projectDbPath, string oldName, string newName, CancellationToken ct = default);
    Task DeleteTableAsync(string projectDbPath, string tableName, CancellationToken ct = default);
}

public interface IImportExportRepository
{
    Task ExportProjectAsync(Guid workspaceId, string outputPath, CancellationToken ct = default);
    Task<Guid> ImportProjectAsync(string inputPath, CancellationToken ct = default);
    Task ExportTableToExcelAsync(string projectDbPath, string tableName, string outputXlsxPath, CancellationToken ct = default);
    Task<string> LoadExcelToTableAsync(string projectDbPath, string xlsxPath, string sheetName, CancellationToken ct = default);
    Task ExportTableToNetCdfAsync(string projectDbPath, string tableName, string outputPath, CancellationToken ct = default);
}

public interface IScriptExecutionRepository
{
    /// <summary>
    /// SQL text runs against a project database found by path, while the Python, R and Prolog
    /// members take a script file path and a string-to-string parameter map; all four report back
    /// through ScriptResult.
    /// </summary>
    Task<ScriptResult> ExecuteSqlAsync(string projectDbPath, string sql, CancellationToken ct = default);
    Task<ScriptResult> ExecutePythonAsync(string scriptPath, IDictionary<string, string> parameters, CancellationToken ct = default);
    Task<ScriptResult> ExecuteRAsync(string scriptPath, IDictionary<string, string> parameters, CancellationToken ct = default);
    Task<ScriptResult> ExecutePrologAsync(string scriptPath, IDictionary<string, string> parameters, CancellationToken ct = default);
}
