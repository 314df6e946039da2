/*
 * Keeps the output of workflow step executions in a per-session SQLite file named after the
 * session id inside the sessions folder. The constructor fixes the id and path and creates the
 * tables, so every later call can open its own short-lived connection. SaveExecution writes one
 * executions row and one results row per cell in a single transaction, and LoadExecutionTable
 * pivots those cells back into a string-typed DataTable. Clear deletes the file, and Dispose only
 * sets a flag.
 */
namespace Emds.AddIn.Services;

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

using Emds.Core;

using Microsoft.Data.Sqlite;

public sealed class StagingResultsStore : IDisposable
{
    private bool _disposed;

    public StagingResultsStore(Guid? sessionId = null, string? sessionsRootOverride = null)
    {
        // The "D" format gives the hyphenated 36-character GUID, which also becomes the database
        // file name.
        this.SessionId = (sessionId ?? Guid.NewGuid()).ToString("D");
        this.SessionsRoot = string.IsNullOrWhiteSpace(sessionsRootOverride)
            ? AppPaths.SessionsFolder
            : sessionsRootOverride;

        Directory.CreateDirectory(this.SessionsRoot);
        this.DbPath = Path.Combine(this.SessionsRoot, $"{this.SessionId}.db");
        // This must run after DbPath is set, because OpenConnection reads it. The IF NOT EXISTS
        // tables let an existing session file be reopened without losing data.
        this.EnsureSchema();
    }

    public string SessionId { get; }

    public string SessionsRoot { get; }

    public string DbPath { get; }

    public void SaveExecution(
        string executionId,
        Guid workflowStepId,
        string status,
        DataTable? outputTable,
        string? errorMessage = null,
        DateTime? startTimeUtc = null,
        DateTime? endTimeUtc = null)
    {
        if (string.IsNullOrWhiteSpace(executionId))
        {
            throw new ArgumentException("Execution id is required.", nameof(executionId));
        }

        var effectiveStart = startTimeUtc ?? DateTime.UtcNow;
        var effectiveEnd = endTimeUtc ?? DateTime.UtcNow;
        // Worked example: a start of 10:00:00.000 and an end of 10:00:01.250 give 1250. An end
        // before the start is clamped to 0, and the int cast drops fractional milliseconds. When
        // both times are omitted, the two UtcNow reads give close to 0.
        var durationMs = Math.Max(0, (int)(effectiveEnd - effectiveStart).TotalMilliseconds);
        var rowsProcessed = outputTable?.Rows.Count ?? 0;

        using var connection = this.OpenConnection();
        // The execution row and its cells commit together. If an insert throws, for example on a
        // duplicate execution id against the primary key, the transaction is disposed without
        // Commit and nothing is kept.
        using var transaction = connection.BeginTransaction();

        InsertExecution(
            connection,
            transaction,
            executionId,
            workflowStepId,
            status,
            effectiveStart,
            effectiveEnd,
            durationMs,
            rowsProcessed,
            errorMessage);

        // A null or empty table stores only the execution row, so LoadExecutionTable later returns
        // null for it.
        if (outputTable is not null && outputTable.Rows.Count > 0)
        {
            InsertResultRows(connection, transaction, executionId, outputTable);
        }

        transaction.Commit();
    }

    public DataTable? LoadExecutionTable(string executionId)
    {
        if (string.IsNullOrWhiteSpace(executionId))
        {
            return null;
        }

        using var connection = this.OpenConnection();

        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT row_id, column_name, value
FROM results
WHERE execution_id = $execution_id
ORDER BY row_id, column_name";
        command.Parameters.AddWithValue("$execution_id", executionId);

        // Columns come back sorted case-insensitively, not in their saved order: "Name, ID" is
        // loaded as "ID, Name". Names that differ only in case merge into one column.
        var columns = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keying by row_id keeps rows in their saved order.
        var rows = new SortedDictionary<int, Dictionary<string, object?>>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var rowId = reader.GetInt32(0);
            var columnName = reader.GetString(1);
            // Every value is read back as text, so the original column types are not restored.
            var value = reader.IsDBNull(2) ? null : reader.GetString(2);
            columns.Add(columnName);

            if (!rows.TryGetValue(rowId, out var rowValues))
            {
                rowValues = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                rows[rowId] = rowValues;
            }

            rowValues[columnName] = value;
        }

        // Returns null both for an unknown execution id and for an execution saved without rows.
        if (rows.Count == 0)
        {
            return null;
        }

        var result = new DataTable("StagingResult");
        foreach (var columnName in columns)
        {
            result.Columns.Add(columnName, typeof(string));
        }

        foreach (var (_, rowValues) in rows)
        {
            var row = result.NewRow();
            foreach (DataColumn column in result.Columns)
            {
                // A cell that was missing or stored as NULL becomes DBNull.
                row[column.ColumnName] = rowValues.TryGetValue(column.ColumnName, out var value) && value is not null
                    ? value
                    : DBNull.Value;
            }

            result.Rows.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Any failure to delete, such as the file being held open elsewhere, is swallowed and the file
    /// stays.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(this.DbPath))
            {
                File.Delete(this.DbPath);
            }
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// No connection is held between calls, so there is nothing to release here.
    /// </summary>
    public void Dispose()
    {
        if (this._disposed)
        {
            return;
        }

        this._disposed = true;
    }

    public override string ToString()
    {
        return $"{nameof(StagingResultsStore)}(session_id={this.SessionId}, db_path={this.DbPath})";
    }

    private void EnsureSchema()
    {
        using var connection = this.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"CREATE TABLE IF NOT EXISTS executions (
    execution_id TEXT PRIMARY KEY,
    workflow_step_id TEXT NOT NULL,
    status TEXT NOT NULL,
    start_time TEXT NOT NULL,
    end_time TEXT,
    duration_ms INTEGER DEFAULT 0,
    rows_processed INTEGER DEFAULT 0,
    error_message TEXT,
    created_at TEXT DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS results (
    result_id INTEGER PRIMARY KEY AUTOINCREMENT,
    execution_id TEXT NOT NULL,
    row_id INTEGER NOT NULL,
    column_name TEXT NOT NULL,
    value TEXT,
    FOREIGN KEY (execution_id) REFERENCES executions(execution_id)
);

CREATE TABLE IF NOT EXISTS metadata (
    metadata_id INTEGER PRIMARY KEY AUTOINCREMENT,
    execution_id TEXT NOT NULL,
    key TEXT NOT NULL,
    value TEXT,
    FOREIGN KEY (execution_id) REFERENCES executions(execution_id)
);";
        command.ExecuteNonQuery();
    }

    private SqliteConnection OpenConnection()
    {
        // With pooling off, disposed connections are not kept open in a pool, so they do not keep
        // holding the file that Clear deletes.
        var connection = new SqliteConnection($"Data Source={this.DbPath};Pooling=False");
        connection.Open();
        return connection;
    }

    private static void InsertExecution(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string executionId,
        Guid workflowStepId,
        string status,
        DateTime startTimeUtc,
        DateTime endTimeUtc,
        int durationMs,
        int rowsProcessed,
        string? errorMessage)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"INSERT INTO executions (
    execution_id, workflow_step_id, status, start_time, end_time,
    duration_ms, rows_processed, error_message)
VALUES (
    $execution_id, $workflow_step_id, $status, $start_time, $end_time,
    $duration_ms, $rows_processed, $error_message)";

        command.Parameters.AddWithValue("$execution_id", executionId);
        command.Parameters.AddWithValue("$workflow_step_id", workflowStepId.ToString("D"));
        command.Parameters.AddWithValue("$status", status);
        // The round-trip "o" format keeps ticks and the DateTime kind as ISO 8601 text.
        command.Parameters.AddWithValue("$start_time", startTimeUtc.ToString("o", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$end_time", endTimeUtc.ToString("o", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$duration_ms", durationMs);
        command.Parameters.AddWithValue("$rows_processed", rowsProcessed);
        // A null error message is stored as SQL NULL rather than as an empty string.
        command.Parameters.AddWithValue("$error_message", errorMessage ?? (object)DBNull.Value);

        command.ExecuteNonQuery();
    }

    private static void InsertResultRows(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string executionId,
        DataTable outputTable)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"INSERT INTO results (execution_id, row_id, column_name, value)
VALUES ($execution_id, $row_id, $column_name, $value)";

        // The parameters are created once and only their values change per cell, so one prepared
        // command serves every insert.
        var executionIdParameter = command.Parameters.Add("$execution_id", SqliteType.Text);
        var rowIdParameter = command.Parameters.Add("$row_id", SqliteType.Integer);
        var columnNameParameter = command.Parameters.Add("$column_name", SqliteType.Text);
        var valueParameter = command.Parameters.Add("$value", SqliteType.Text);

        for (var rowIndex = 0; rowIndex < outputTable.Rows.Count; rowIndex++)
        {
            var row = outputTable.Rows[rowIndex];
            foreach (DataColumn column in outputTable.Columns)
            {
                executionIdParameter.Value = executionId;
                // row_id is the zero-based row index. A 3-row, 4-column table produces 12 results
                // rows with row_id 0 to 2.
                rowIdParameter.Value = rowIndex;
                columnNameParameter.Value = column.ColumnName;
                // Conversion uses the invariant culture, so a double 1.5 is stored as "1.5"
                // whatever the user's locale. Null cells become SQL NULL, which stays distinct
                // from an empty string.
                valueParameter.Value = row.IsNull(column)
                    ? DBNull.Value
                    : Convert.ToString(row[column], CultureInfo.InvariantCulture) ?? string.Empty;

                command.ExecuteNonQuery();
            }
        }
    }
}
