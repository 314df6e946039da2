/*
 * Contract for moving project data in and out: whole-project export and import keyed by workspace,
 * table-to-spreadsheet export and load, and table export to a NetCDF file.
 */
namespace Emds.Data.Repositories;

public interface IImportExportRepository
{
    Task ExportProjectAsync(Guid workspaceId, string outputPath, CancellationToken ct = default);
    Task<Guid> ImportProjectAsync(string inputPath, CancellationToken ct = default);
    Task ExportTableToExcelAsync(string projectDbPath, string tableName, string outputXlsxPath, CancellationToken ct = default);
    Task<string> LoadExcelToTableAsync(string projectDbPath, string xlsxPath, string sheetName, CancellationToken ct = default);
    Task ExportTableToNetCdfAsync(string projectDbPath, string tableName, string outputPath, CancellationToken ct = default);
}
