/*
 * Contract for tables inside a project database file: each call names that file by path, then
 * retrieves, lists, renames or deletes tables.
 */
using System.Data;

namespace Emds.Data.Repositories;

public interface IDataTableRepository
{
    Task<DataTable> RetrieveTableAsync(string projectDbPath, string tableName, CancellationToken ct = default);
    Task<IReadOnlyList<string>> ListTablesAsync(string projectDbPath, CancellationToken ct = default);
    Task RenameTableAsync(string projectDbPath, string oldName, string newName, CancellationToken ct = default);
    Task DeleteTableAsync(string projectDbPath, string tableName, CancellationToken ct = default);
}
