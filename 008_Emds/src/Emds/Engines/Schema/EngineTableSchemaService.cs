/*
 * Predicts the output table schema of an engine step before it runs, and compares a prediction
 * with a real table. DescribeAsync picks a describer by normalized engine type. Each describer
 * reads loosely typed configuration through ReadString and ReadStringList and finds key or display
 * columns in the input schema with ResolveInputColumn. Schemas leaving DescribeAsync and
 * FromDataTable, and the resolved schema inside Reconcile, carry a SHA-256 fingerprint of their
 * layout that ignores column order and name case. Reconcile turns a real DataTable into an Exact
 * schema and lists missing, added and retyped columns against the expected one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Emds.Engines.Contracts;

namespace Emds.Engines.Schema;

public sealed class EngineTableSchemaService : IEngineTableSchemaService
{
    /// <summary>
    /// Runs synchronously and returns a completed task; cancellation is checked once, before any
    /// work. The engine type is trimmed and upper-cased, so " nw " and "NetWeaver" both reach the
    /// NetWeaver describer, while a null type falls through to Unknown.
    /// </summary>
    public Task<EngineTableSchema> DescribeAsync(EngineSchemaRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ct.ThrowIfCancellationRequested();

        var engineType = (request.EngineType ?? string.Empty).Trim().ToUpperInvariant();
        var schema = engineType switch
        {
            "NETWEAVER" or "NW" => DescribeNetWeaver(request),
            "CDP" => DescribeCdp(request),
            _ => Unknown(request, $"Engine '{request.EngineType}' does not publish a design-time table schema.")
        };
        // The fingerprint is taken after the describer returns, so it covers the final columns;
        // the with-copy leaves the describer's instance unchanged.
        return Task.FromResult(schema with { Fingerprint = Fingerprint(schema) });
    }

    /// <summary>
    /// The resolved schema describes only the actual table, borrowing the expected key and display
    /// names just when the table has a column of that name.
    /// </summary>
    public EngineSchemaReconciliation Reconcile(EngineTableSchema expected, DataTable actual)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(actual);
        // A DataTable has no separate logical name, so the column name serves as both logical and
        // physical name.
        var actualColumns = actual.Columns.Cast<DataColumn>()
            .Select(c => new EngineSchemaColumn(c.ColumnName, c.ColumnName, c.DataType, c.AllowDBNull)).ToList();
        var resolved = new EngineTableSchema
        {
            TableName = actual.TableName,
            Confidence = EngineTableSchemaConfidence.Exact,
            Columns = actualColumns,
            KeyColumn = expected.KeyColumn != null && actual.Columns.Contains(expected.KeyColumn) ? expected.KeyColumn : null,
            DisplayColumn = expected.DisplayColumn != null && actual.Columns.Contains(expected.DisplayColumn) ? expected.DisplayColumn : null
        };
        resolved = resolved with { Fingerprint = Fingerprint(resolved) };
        var missing = expected.Columns.Where(c => !actual.Columns.Contains(c.PhysicalName)).Select(c => c.PhysicalName).ToList();
        var expectedNames = expected.Columns.Select(c => c.PhysicalName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Added columns are matched against the expected names ignoring case.
        var added = actualColumns.Where(c => !expectedNames.Contains(c.PhysicalName)).Select(c => c.PhysicalName).ToList();
        // Exact CLR types are compared, so Int32 versus Int64 is reported, and absent columns are
        // left to the missing list; e.g. expected Score as Double but held as String yields
        // "Score: expected Double, actual String".
        var typeChanges = expected.Columns
            .Where(c => actual.Columns.Contains(c.PhysicalName) && actual.Columns[c.PhysicalName].DataType != c.DataType)
            .Select(c => $"{c.PhysicalName}: expected {c.DataType.Name}, actual {actual.Columns[c.PhysicalName].DataType.Name}").ToList();
        return new EngineSchemaReconciliation(expected, resolved, missing, added, typeChanges);
    }

    /// <summary>
    /// Builds an Exact schema straight from a table and tags every column with the given source;
    /// key and display names are stored as given, without checking that the table has them.
    /// </summary>
    public static EngineTableSchema FromDataTable(DataTable table, string? keyColumn = null, string? displayColumn = null, string? source = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        var schema = new EngineTableSchema
        {
            TableName = table.TableName,
            Confidence = EngineTableSchemaConfidence.Exact,
            Columns = table.Columns.Cast<DataColumn>().Select(c =>
                new EngineSchemaColumn(c.ColumnName, c.ColumnName, c.DataType, c.AllowDBNull, Source: source)).ToList(),
            KeyColumn = keyColumn,
            DisplayColumn = displayColumn
        };
        return schema with { Fingerprint = Fingerprint(schema) };
    }

    /// <summary>
    /// Joins confidence, lower-cased key and display, every column sorted by physical name, then
    /// the topic and dissatisfaction maps sorted by key, with '|' separators, and returns the
    /// lower-case hex SHA-256 of the UTF-8 text, 64 characters. A null key or display appends
    /// nothing, so null and empty hash alike. Changing any appended part or its order changes every
    /// fingerprint.
    /// </summary>
    public static string Fingerprint(EngineTableSchema schema)
    {
        var material = new StringBuilder();
        material.Append(schema.Confidence).Append('|')
            .Append(schema.KeyColumn?.ToLowerInvariant()).Append('|')
            .Append(schema.DisplayColumn?.ToLowerInvariant());
        foreach (var c in schema.Columns.OrderBy(c => c.PhysicalName, StringComparer.OrdinalIgnoreCase))
            material.Append('|').Append(c.LogicalName.ToLowerInvariant()).Append('>')
                .Append(c.PhysicalName.ToLowerInvariant()).Append(':')
                .Append(c.DataType.FullName).Append(':').Append(c.SemanticRole);
        // The "topic:" and "dd:" labels keep a topic entry from hashing the same as a
        // dissatisfaction entry with equal names.
        foreach (var p in schema.TopicColumns.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            material.Append("|topic:").Append(p.Key.ToLowerInvariant()).Append('>')
                .Append(p.Value.ToLowerInvariant());
        foreach (var p in schema.TopicDissatisfactionColumns.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            material.Append("|dd:").Append(p.Key.ToLowerInvariant()).Append('>')
                .Append(p.Value.ToLowerInvariant());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// The NetWeaver output columns are functions of the configuration (selected topics
    /// + output prefix) and the input schema, all resolved at design time.
    /// </summary>
    private static EngineTableSchema DescribeNetWeaver(EngineSchemaRequest request)
    {
        // Problems are gathered as diagnostics instead of thrown, so a partly resolvable
        // configuration still yields a schema.
        var diagnostics = new List<EngineSchemaDiagnostic>();
        var topics = ReadStringList(request.Configuration, "selected_topics");
        var prefix = ReadString(request.Configuration, "output_column_prefix");
        // A "{{" or "}}" in the prefix or any topic marks names that change at run time, which
        // lowers confidence to Predicted.
        var parameterized = ContainsTemplate(prefix) || topics.Any(ContainsTemplate);
        // Resolution tries primary_key, then the input's key, then OBJECTID, then the first
        // column; the result is null when a configured or propagated name matches no column, or
        // when the input has no columns.
        var key = ResolveInputColumn(request.InputSchema, ReadString(request.Configuration, "primary_key"), "OBJECTID");
        if (key is null)
            diagnostics.Add(new EngineSchemaDiagnostic("NW_KEY_UNRESOLVED", "NetWeaver output key cannot be predicted because the input schema has no columns.", "error"));

        // Topics, prefix and the input column names go in; each returned field gives one topic's
        // score and dissatisfaction column names.
        var topicFields = EngineFieldNaming.NetWeaverTopicFieldsFor(
            topics, prefix,
            request.InputSchema.Columns.Select(c => c.PhysicalName));

        // Input columns pass through tagged "input"; only the resolved key gets role "key", the
        // rest keep their own role.
        var columns = new List<EngineSchemaColumn>(request.InputSchema.Columns.Select(c => c with
        {
            SemanticRole = key is not null && string.Equals(c.PhysicalName, key.PhysicalName, StringComparison.OrdinalIgnoreCase) ? "key" : c.SemanticRole,
            Source = "input"
        }));
        // Each topic appends two nullable double columns, score then dissatisfaction, after all
        // input columns.
        foreach (var f in topicFields)
        {
            columns.Add(new EngineSchemaColumn(f.Topic, f.ScoreColumn, typeof(double), true, Source: "netweaver", SemanticRole: "netweaver_score"));
            columns.Add(new EngineSchemaColumn(f.Topic + " data dissatisfaction", f.DissatisfactionColumn, typeof(double), true, Source: "netweaver", SemanticRole: "netweaver_dissatisfaction"));
        }
        if (topics.Count == 0) diagnostics.Add(new EngineSchemaDiagnostic("NW_TOPICS_EMPTY", "No NetWeaver output topics are selected.", "warning"));
        if (parameterized) diagnostics.Add(new EngineSchemaDiagnostic("SCHEMA_PARAMETERIZED", "One or more output names contain runtime template tokens; downstream mappings may vary by iteration.", "warning"));
        // Confidence is Unknown without a key, else Predicted when templated, else
        // DerivedFromConfiguration.
        return new EngineTableSchema
        {
            TableName = "nw_output",
            Confidence = key is null ? EngineTableSchemaConfidence.Unknown : parameterized ? EngineTableSchemaConfidence.Predicted : EngineTableSchemaConfidence.DerivedFromConfiguration,
            Columns = columns,
            KeyColumn = key?.PhysicalName,
            DisplayColumn = request.InputSchema.DisplayColumn,
            // Score and dissatisfaction columns keyed by the selected-topic names.
            TopicColumns = topicFields.ToDictionary(f => f.Topic, f => f.ScoreColumn, StringComparer.OrdinalIgnoreCase),
            TopicDissatisfactionColumns = topicFields.ToDictionary(f => f.Topic, f => f.DissatisfactionColumn, StringComparer.OrdinalIgnoreCase),
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// CDP output holds only the key, an optional display column and one priority-score column.
    /// </summary>
    private static EngineTableSchema DescribeCdp(EngineSchemaRequest request)
    {
        var diagnostics = new List<EngineSchemaDiagnostic>();
        var prefix = ReadString(request.Configuration, "output_column_prefix");
        var key = ResolveInputColumn(request.InputSchema, ReadString(request.Configuration, "primary_key"), "OBJECTID");
        var display = ResolveInputColumn(request.InputSchema, ReadString(request.Configuration, "display_field"));
        // Names already placed in the output, so key and display are not added twice and the score
        // name is chosen knowing them.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var columns = new List<EngineSchemaColumn>();
        // A missing key is recorded as an error, but the schema is still returned with a null
        // KeyColumn.
        if (key is not null && taken.Add(key.PhysicalName)) columns.Add(key with { SemanticRole = "key", Source = "input" });
        else diagnostics.Add(new EngineSchemaDiagnostic("CDP_KEY_UNRESOLVED", "CDP requires a primary key that exists in its input schema.", "error"));
        // Without display_field, resolution falls back to the input's key or first column, which
        // may equal the key; taken.Add then fails, and no diagnostic is raised because nothing was
        // configured.
        if (display is not null && taken.Add(display.PhysicalName)) columns.Add(display with { SemanticRole = "display", Source = "input" });
        else if (!string.IsNullOrWhiteSpace(ReadString(request.Configuration, "display_field"))) diagnostics.Add(new EngineSchemaDiagnostic("CDP_DISPLAY_UNRESOLVED", "The configured CDP display field is not available in the input schema.", "error"));
        // The score column name is derived from the prefix and the names in taken.
        var score = EngineFieldNaming.CdpPriorityScoreField(prefix, taken);
        columns.Add(new EngineSchemaColumn("PriorityScores", score, typeof(double), true, Source: "cdp", SemanticRole: "cdp_priority_score"));
        if (ContainsTemplate(prefix)) diagnostics.Add(new EngineSchemaDiagnostic("SCHEMA_PARAMETERIZED", "The CDP output prefix contains runtime template tokens; downstream mappings may vary by iteration.", "warning"));
        // Confidence is Predicted for a templated prefix and ConfiguredOnly otherwise; it never
        // becomes Unknown, even without a key.
        return new EngineTableSchema
        {
            TableName = "cdp_output",
            Confidence = ContainsTemplate(prefix) ? EngineTableSchemaConfidence.Predicted : EngineTableSchemaConfidence.ConfiguredOnly,
            Columns = columns,
            KeyColumn = key?.PhysicalName,
            DisplayColumn = display?.PhysicalName,
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// Has no columns, is named after the step id, and holds one warning; DescribeAsync still
    /// fingerprints it.
    /// </summary>
    private static EngineTableSchema Unknown(EngineSchemaRequest request, string message) =>
        new()
        {
            TableName = request.StepId ?? string.Empty,
            Confidence = EngineTableSchemaConfidence.Unknown,
            Diagnostics = new[] { new EngineSchemaDiagnostic("ENGINE_SCHEMA_UNKNOWN", message, "warning") }
        };
    /// <summary>
    /// A configured name, trimmed (" ID " becomes "ID"), matches a physical or logical name
    /// ignoring case and is final: no fallback runs when it matches nothing.
    /// </summary>
    private static EngineSchemaColumn? ResolveInputColumn(EngineTableSchema input, string configured, string? conventional = null)
    {
        var requested = string.IsNullOrWhiteSpace(configured) ? null : configured.Trim();
        if (requested is not null)
            return input.Columns.FirstOrDefault(c => string.Equals(c.PhysicalName, requested, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.LogicalName, requested, StringComparison.OrdinalIgnoreCase));
        // A propagated input key is likewise final when set, even if no column carries that name.
        if (!string.IsNullOrWhiteSpace(input.KeyColumn))
            return input.Columns.FirstOrDefault(c => string.Equals(c.PhysicalName, input.KeyColumn, StringComparison.OrdinalIgnoreCase));
        // When nothing is configured or propagated, fall back to the conventional key column.
        if (!string.IsNullOrWhiteSpace(conventional))
        {
            var match = input.Columns.FirstOrDefault(c => string.Equals(c.PhysicalName, conventional, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        // Last resort is the first column; null only for an input with no columns.
        return input.Columns.FirstOrDefault();
    }
    /// <summary>
    /// Either brace pair alone counts, so "a}}" is treated as templated.
    /// </summary>
    private static bool ContainsTemplate(string value) => value.Contains("{{", StringComparison.Ordinal) || value.Contains("}}", StringComparison.Ordinal);
    /// <summary>
    /// A missing key or null value gives an empty string, so callers never see null; JSON strings
    /// are unwrapped, and other values use invariant-culture conversion, so 1.5 becomes "1.5".
    /// </summary>
    private static string ReadString(IReadOnlyDictionary<string, object?> config, string key)
    {
        if (!config.TryGetValue(key, out var value) || value is null) return string.Empty;
        if (value is string s) return s;
        if (value is JsonElement { ValueKind: JsonValueKind.String } e) return e.GetString() ?? string.Empty;
        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }
    /// <summary>
    /// Accepts a JSON array, a JSON string, a string sequence, an object sequence or any scalar;
    /// missing or null gives an empty list. Scalar text is split on commas, semicolons and line
    /// breaks with entries trimmed, so "Safety; Cost,\nAccess" gives Safety, Cost, Access.
    /// </summary>
    private static IReadOnlyList<string> ReadStringList(IReadOnlyDictionary<string, object?> config, string key)
    {
        if (!config.TryGetValue(key, out var value) || value is null) return Array.Empty<string>();
        if (value is JsonElement { ValueKind: JsonValueKind.Array } array)
            return array.EnumerateArray().Select(v => v.ToString()).Where(v => v.Length > 0).ToList();
        if (value is JsonElement { ValueKind: JsonValueKind.String } scalar)
            value = scalar.GetString();
        if (value is IEnumerable<string> strings)
            return strings.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        if (value is IEnumerable<object?> objects)
            return objects.Select(v => v?.ToString() ?? string.Empty).Where(v => v.Length > 0).ToList();
        return (value?.ToString() ?? string.Empty)
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
