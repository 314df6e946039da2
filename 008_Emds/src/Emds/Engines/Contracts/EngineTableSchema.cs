/*
 * Describes the resolved input schema of one table snapshot: its columns, key and display columns,
 * topic column maps, diagnostics and fingerprint. ToDataTable turns the column list into an empty
 * DataTable that rows can be loaded into.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Emds.Engines.Contracts;

/// <summary>Resolved engine-input schema for one table snapshot.</summary>
public sealed record EngineTableSchema
{
    public string TableName { get; init; } = string.Empty;
    public EngineTableSchemaConfidence Confidence { get; init; }
    public IReadOnlyList<EngineSchemaColumn> Columns { get; init; } = System.Array.Empty<EngineSchemaColumn>();
    public string? KeyColumn { get; init; }
    public string? DisplayColumn { get; init; }
    /// <summary>
    /// Both topic maps default to case-insensitive keys; a value supplied through init keeps
    /// whatever comparer it was built with.
    /// </summary>
    public IReadOnlyDictionary<string, string> TopicColumns { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, string> TopicDissatisfactionColumns { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<EngineSchemaDiagnostic> Diagnostics { get; init; } = System.Array.Empty<EngineSchemaDiagnostic>();
    public string Fingerprint { get; init; } = string.Empty;

    /// <summary>
    /// Matches only physical names, ignoring case, so a logical name never matches here.
    /// </summary>
    public bool ContainsPhysicalColumn(string name)
        => Columns.Any(c => string.Equals(c.PhysicalName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Fresh empty table with the resolved physical column names.</summary>
    public DataTable ToDataTable()
    {
        var table = new DataTable(TableName);
        foreach (EngineSchemaColumn column in Columns)
            if (!table.Columns.Contains(column.PhysicalName))
                table.Columns.Add(column.PhysicalName, column.DataType);
        return table;
    }
}
