/*
 * Moves tabular artifacts between ADO.NET DataTables and tables in a file geodatabase, and can
 * also test for, list, rename and delete those tables. Schema changes (create, add field, rename,
 * delete) run as ArcGIS geoprocessing tools, while rows are read and written through the Core data
 * API inside QueuedTask.Run. Each call opens and disposes its own Geodatabase from the path, so
 * calls share no state. A failed tool result becomes an InvalidOperationException carrying the
 * tool's error messages.
 */
using System.Data;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using SystemPath = System.IO.Path;

namespace Emds.AddIn.Services;

internal sealed class ArcGisSdkArtifactTableProvider : IArcGisArtifactTableProvider
{
    /// <summary>
    /// Runs in a fixed order: create the empty table, add one field per column, then insert rows.
    /// Rows are set by column name, so every field must exist first; a failure partway leaves the
    /// steps already done in place.
    /// </summary>
    public async Task WriteAsync(string geodatabasePath, string tableName, DataTable physicalTable, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The tool is given only the geodatabase path and table name, so the new table starts
        // without the DataTable's columns.
        IReadOnlyList<string> createValues = await QueuedTask.Run(() =>
            Geoprocessing.MakeValueArray(geodatabasePath, tableName),
            System.Threading.Tasks.TaskCreationOptions.None).ConfigureAwait(false);
        IGPResult createResult = await Geoprocessing.ExecuteToolAsync(
            "management.CreateTable",
            createValues).ConfigureAwait(false);
        if (createResult.IsFailed) throw GpFailure("CreateTable", createResult);

        // Each column becomes one AddField call on the joined path, e.g. "C:\data\a.gdb" plus
        // "Runs" gives "C:\data\a.gdb\Runs".
        foreach (DataColumn column in physicalTable.Columns)
        {
            ct.ThrowIfCancellationRequested();
            IReadOnlyList<string> fieldValues = await QueuedTask.Run(() =>
                Geoprocessing.MakeValueArray(SystemPath.Combine(geodatabasePath, tableName), column.ColumnName, MapFieldType(column.DataType)),
                System.Threading.Tasks.TaskCreationOptions.None).ConfigureAwait(false);
            IGPResult fieldResult = await Geoprocessing.ExecuteToolAsync(
                "management.AddField",
                fieldValues).ConfigureAwait(false);
            if (fieldResult.IsFailed) throw GpFailure("AddField", fieldResult);
        }

        // Opens the table by name inside one QueuedTask and writes a new row buffer for each
        // DataRow, turning DBNull into null for the geodatabase API.
        await QueuedTask.Run(() =>
        {
            using Geodatabase geodatabase = new(new FileGeodatabaseConnectionPath(new Uri(geodatabasePath)));
            using Table table = geodatabase.OpenDataset<Table>(tableName);
            foreach (DataRow source in physicalTable.Rows)
            {
                // Cancellation is checked per row; rows already created are not removed.
                ct.ThrowIfCancellationRequested();
                using RowBuffer buffer = table.CreateRowBuffer();
                foreach (DataColumn column in physicalTable.Columns)
                    buffer[column.ColumnName] = source[column] is DBNull ? null! : source[column]!;
                using Row _ = table.CreateRow(buffer);
            }
        }, System.Threading.Tasks.TaskCreationOptions.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Clone copies columns but no rows, so the result's columns and types follow physicalSchema,
    /// and each of its column names must exist in the stored table.
    /// </summary>
    public Task<DataTable> ReadAsync(string geodatabasePath, string tableName, DataTable physicalSchema, CancellationToken ct = default)
        => QueuedTask.Run(() =>
        {
            DataTable table = physicalSchema.Clone();
            using Geodatabase geodatabase = new(new FileGeodatabaseConnectionPath(new Uri(geodatabasePath)));
            using Table sourceTable = geodatabase.OpenDataset<Table>(tableName);
            using RowCursor cursor = sourceTable.Search(null, false);
            while (cursor.MoveNext())
            {
                ct.ThrowIfCancellationRequested();
                using Row row = cursor.Current;
                DataRow destination = table.NewRow();
                foreach (DataColumn column in table.Columns)
                    destination[column] = row[column.ColumnName] ?? DBNull.Value;
                table.Rows.Add(destination);
            }
            return table;
        }, System.Threading.Tasks.TaskCreationOptions.None);

    public Task<bool> ExistsAsync(string geodatabasePath, string tableName, CancellationToken ct = default)
        => QueuedTask.Run(() =>
        {
            using Geodatabase geodatabase = new(new FileGeodatabaseConnectionPath(new Uri(geodatabasePath)));
            // Names are compared ignoring case, so "runs" matches a table named "Runs".
            return geodatabase.GetDefinitions<TableDefinition>()
                .Any(definition => string.Equals(definition.GetName(), tableName, StringComparison.OrdinalIgnoreCase));
        }, System.Threading.Tasks.TaskCreationOptions.None);

    public async Task RenameAsync(string geodatabasePath, string oldName, string newName, CancellationToken ct = default)
    {
        // Old and new names are both joined to the geodatabase path, and the data type is given as
        // "Table".
        IReadOnlyList<string> values = await QueuedTask.Run(() =>
            Geoprocessing.MakeValueArray(SystemPath.Combine(geodatabasePath, oldName), SystemPath.Combine(geodatabasePath, newName), "Table"),
            System.Threading.Tasks.TaskCreationOptions.None).ConfigureAwait(false);
        IGPResult result = await Geoprocessing.ExecuteToolAsync(
            "management.Rename",
            values).ConfigureAwait(false);
        if (result.IsFailed) throw GpFailure("Rename", result);
    }

    public async Task DeleteAsync(string geodatabasePath, string tableName, CancellationToken ct = default)
    {
        IReadOnlyList<string> values = await QueuedTask.Run(() =>
            Geoprocessing.MakeValueArray(SystemPath.Combine(geodatabasePath, tableName)),
            System.Threading.Tasks.TaskCreationOptions.None).ConfigureAwait(false);
        IGPResult result = await Geoprocessing.ExecuteToolAsync(
            "management.Delete",
            values).ConfigureAwait(false);
        if (result.IsFailed) throw GpFailure("Delete", result);
    }

    public Task<IReadOnlyList<WorkflowArtifactStoreObject>> ListAsync(string geodatabasePath, CancellationToken ct = default)
        => QueuedTask.Run(() =>
        {
            using Geodatabase geodatabase = new(new FileGeodatabaseConnectionPath(new Uri(geodatabasePath)));
            // Each entry carries only the table name; its second value is always null.
            return (IReadOnlyList<WorkflowArtifactStoreObject>)geodatabase.GetDefinitions<TableDefinition>()
                .Select(definition => new WorkflowArtifactStoreObject(definition.GetName(), null))
                .ToArray();
        }, System.Threading.Tasks.TaskCreationOptions.None);

    /// <summary>
    /// Joins the tool's error message texts with "; " into one message.
    /// </summary>
    private static Exception GpFailure(string operation, IGPResult result)
        => new InvalidOperationException($"ArcGIS {operation} failed: {string.Join("; ", result.ErrorMessages.Select(message => message.Text))}");

    /// <summary>
    /// Boolean is stored as SHORT and Decimal as DOUBLE. Guid and byte[] are matched by type
    /// because their TypeCode is Object, and every other type, such as string, falls to TEXT. For
    /// example, typeof(long) gives Int64 and so "BIGINTEGER".
    /// </summary>
    private static string MapFieldType(Type type) => Type.GetTypeCode(type) switch
    {
        TypeCode.Boolean => "SHORT",
        TypeCode.Int16 => "SHORT",
        TypeCode.Int32 => "LONG",
        TypeCode.Int64 => "BIGINTEGER",
        TypeCode.Single => "FLOAT",
        TypeCode.Double => "DOUBLE",
        TypeCode.Decimal => "DOUBLE",
        TypeCode.DateTime => "DATE",
        _ when type == typeof(Guid) => "GUID",
        _ when type == typeof(byte[]) => "BLOB",
        _ => "TEXT"
    };
}
