/*
 * Detects which parts of a scenario's task configuration differ from a baseline configuration and
 * groups the differing keys into edit categories. Compare gathers the keys from both dictionaries,
 * drops bookkeeping keys through Counts, and renders each side's value with Normalize into a
 * canonical JSON-like string. Write, WriteElement and WriteObject build that string recursively
 * over CLR values and JsonElement trees, sorting object keys and, for some keys, folding case and
 * array order. Keys whose strings differ are reported, and Category maps them to the categories
 * returned in a ScenarioEditSet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Result of one comparison: the distinct categories touched and the configuration keys that
/// differed.
/// </summary>
public sealed record ScenarioEditSet(
    IReadOnlyList<ScenarioEditCategory> Categories,
    IReadOnlyList<string> Keys)
{
    /// <summary>
    /// Shared empty result that Compare returns whenever no counted key differs.
    /// </summary>
    public static readonly ScenarioEditSet None = new(
        Array.Empty<ScenarioEditCategory>(),
        Array.Empty<string>());
    /// <summary>
    /// Compare only builds a non-empty set when at least one key differs, so a non-empty Categories
    /// list always comes with a non-empty Keys list.
    /// </summary>
    public bool IsEdited => Categories.Count > 0;
}

public static class ScenarioTaskConfigComparer
{
    // These keys identify the run, link it to project state, or describe how it
    // was configured. They do not change what the model is asked to compute.
    private static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "description", "comments", "comments_html", "task_id", "parent_task_id",
        "configured_via_wizard", "input_table_json", "output_column_prefix",
        "mapping_mapped_count", "mapping_total_count", "workflow_definition_id", "model_snapshot_id"
    };

    /// <summary>
    /// Keys missing from this map fall into ScenarioEditCategory.Other through Category.
    /// </summary>
    private static readonly Dictionary<string, ScenarioEditCategory> Categories = new(StringComparer.OrdinalIgnoreCase)
    {
        ["engine_type"] = ScenarioEditCategory.Model,
        ["model_path"] = ScenarioEditCategory.Model,
        ["cdp_weight_overrides"] = ScenarioEditCategory.ModelEdits,
        ["netweaver_ignore_overrides"] = ScenarioEditCategory.ModelEdits,
        ["scenario_model_edits"] = ScenarioEditCategory.ModelEdits,
        ["field_mappings"] = ScenarioEditCategory.FieldMappings,
        ["mapping_lines"] = ScenarioEditCategory.FieldMappings,
        ["primary_key"] = ScenarioEditCategory.FieldMappings,
        ["display_field"] = ScenarioEditCategory.FieldMappings,
        ["selected_topics"] = ScenarioEditCategory.Topics,
        ["portfolio_parameters"] = ScenarioEditCategory.Parameters,
        ["parameters"] = ScenarioEditCategory.Parameters,
        ["offscale"] = ScenarioEditCategory.Parameters,
        ["unknown"] = ScenarioEditCategory.Parameters,
        ["unrated"] = ScenarioEditCategory.Parameters,
        ["validation_settings"] = ScenarioEditCategory.Parameters,
        ["input_source"] = ScenarioEditCategory.Input,
        ["input_table_name"] = ScenarioEditCategory.Input,
        ["named_result_variable"] = ScenarioEditCategory.Input,
        ["artifact_inputs"] = ScenarioEditCategory.Input
    };

    /// <summary>
    /// Values under these keys compare with strings trimmed and lower-cased and with array items
    /// sorted, so ["B","a"] and [" a","b "] count as equal.
    /// </summary>
    private static readonly HashSet<string> CaseAndOrderFree = new(StringComparer.OrdinalIgnoreCase)
    {
        "field_mappings", "mapping_lines", "primary_key", "display_field", "selected_topics"
    };

    // Absent optional editor properties and empty wizard sidecars should not
    // outweigh a real scalar or table edit.
    private static readonly HashSet<string> CountOnlyWhenNonEmpty = new(StringComparer.OrdinalIgnoreCase)
    {
        "cdp_weight_overrides", "netweaver_ignore_overrides", "scenario_model_edits"
    };

    /// <summary>
    /// Only removed at the top level of portfolio_parameters, because nested Write calls pass no
    /// ignored keys.
    /// </summary>
    private static readonly HashSet<string> PortfolioIgnored = new(StringComparer.OrdinalIgnoreCase)
    {
        "PortfolioName", "PortfolioDescription"
    };

    /// <summary>
    /// Either argument may be null, which behaves like an empty configuration; two nulls give None.
    /// </summary>
    public static ScenarioEditSet Compare(
        IReadOnlyDictionary<string, object?>? baseline,
        IReadOnlyDictionary<string, object?>? scenario)
    {
        // Case-insensitive set, so "Model_Path" and "model_path" count as one key; baseline keys
        // are added first, so the baseline's spelling is the one kept and reported.
        var allKeys = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in (baseline?.Keys ?? Enumerable.Empty<string>())
                 .Concat(scenario?.Keys ?? Enumerable.Empty<string>()))
        {
            if (Counts(key)) allKeys.Add(key);
        }

        var edited = new List<string>();
        foreach (var key in allKeys)
        {
            // A key absent on one side normalizes as null, so adding or removing a key counts as
            // an edit unless both forms normalize the same.
            var before = Normalize(key, Value(baseline, key));
            var after = Normalize(key, Value(scenario, key));
            if (!string.Equals(before, after, StringComparison.Ordinal)) edited.Add(key);
        }

        // Categories are de-duplicated and ordered by enum value, while edited keys keep the
        // sorted key order.
        var categories = edited
            .Select(Category)
            .Distinct()
            .OrderBy(category => category)
            .ToArray();
        return categories.Length == 0
            ? ScenarioEditSet.None
            : new ScenarioEditSet(categories, edited);
    }

    /// <summary>
    /// Drops keys that label, link or preview the run; any other scenario_ prefixed key is dropped
    /// too, but scenario_model_edits is kept because it carries real model edits.
    /// </summary>
    private static bool Counts(string key)
    {
        if (Excluded.Contains(key)) return false;
        if (key.StartsWith("preview", StringComparison.OrdinalIgnoreCase)) return false;
        if (key.StartsWith("model_registry_", StringComparison.OrdinalIgnoreCase)) return false;
        if (key.EndsWith("_schema_fingerprint", StringComparison.OrdinalIgnoreCase)) return false;
        return !key.StartsWith("scenario_", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "scenario_model_edits", StringComparison.OrdinalIgnoreCase);
    }

    internal static ScenarioEditCategory Category(string key) =>
        Categories.TryGetValue(key, out var category)
            ? category
            : ScenarioEditCategory.Other;

    /// <summary>
    /// Tries an exact lookup first, then scans for a case-insensitive match, because allKeys may
    /// hold a spelling that differs from this dictionary's.
    /// </summary>
    private static object? Value(IReadOnlyDictionary<string, object?>? config, string key)
    {
        if (config == null) return null;
        if (config.TryGetValue(key, out var value)) return value;
        foreach (var entry in config)
        {
            if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                return entry.Value;
        }
        return null;
    }

    /// <summary>
    /// Returns the canonical text of one value; Compare treats two values as equal only when these
    /// strings match exactly.
    /// </summary>
    internal static string Normalize(string key, object? value)
    {
        var portfolio = string.Equals(key, "portfolio_parameters", StringComparison.OrdinalIgnoreCase);
        // Portfolio and validation settings can arrive as JSON text or as structured values; a
        // string that looks like an object is parsed so both forms render the same, e.g.
        // "{\"a\":1}" and a dictionary holding a = 1.0 both give {"a":1}.
        if (value is string text &&
            (portfolio || string.Equals(key, "validation_settings", StringComparison.OrdinalIgnoreCase)) &&
            text.TrimStart().StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                // Clone is needed because the document and its buffers are disposed when the using
                // scope ends.
                value = document.RootElement.Clone();
            }
            catch (JsonException) { }
        }
        var builder = new StringBuilder();
        Write(builder, value, CaseAndOrderFree.Contains(key),
            portfolio ? PortfolioIgnored : null, 0);
        var normalized = builder.ToString();
        // For these keys a missing value and an empty object, array or string all become "null",
        // so a scenario that only adds an empty {} is not counted as edited.
        return CountOnlyWhenNonEmpty.Contains(key) &&
               normalized is "null" or "[]" or "{}" or "\"\""
            ? "null" : normalized;
    }

    private static void Write(
        StringBuilder builder,
        object? value,
        bool caseAndOrderFree,
        HashSet<string>? ignoredKeys,
        int depth)
    {
        // Values nested more than 32 levels deep are replaced by one shared placeholder, which
        // bounds the recursion.
        if (depth > 32) { builder.Append("\"…\""); return; }
        switch (value)
        {
            case null:
                builder.Append("null");
                return;
            case JsonElement element:
                WriteElement(builder, element, caseAndOrderFree, ignoredKeys, depth);
                return;
            // Strings are matched before IEnumerable because a string is itself enumerable and
            // would otherwise render as a list of characters.
            case string text:
                builder.Append(JsonSerializer.Serialize(
                    caseAndOrderFree ? text.Trim().ToLowerInvariant() : text));
                return;
            case bool flag:
                builder.Append(flag ? "true" : "false");
                return;
            // Every numeric type goes through double, so int 7, 7.0 and 7m all render as "7".
            case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                builder.Append(Number(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                return;
            // Dictionaries are matched before IEnumerable because they also enumerate; keys become
            // invariant strings.
            case System.Collections.IDictionary dictionary:
            {
                var entries = new List<(string Key, string Value)>();
                foreach (System.Collections.DictionaryEntry entry in dictionary)
                {
                    var key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? string.Empty;
                    if (ignoredKeys?.Contains(key) == true) continue;
                    var nested = new StringBuilder();
                    // Nested values get no ignored keys, so the portfolio filter applies to the
                    // outer level only.
                    Write(nested, entry.Value, caseAndOrderFree, null, depth + 1);
                    entries.Add((caseAndOrderFree ? key.Trim().ToLowerInvariant() : key, nested.ToString()));
                }
                WriteObject(builder, entries);
                return;
            }
            case System.Collections.IEnumerable enumerable:
            {
                var entries = new List<string>();
                foreach (var item in enumerable)
                {
                    var nested = new StringBuilder();
                    Write(nested, item, caseAndOrderFree, null, depth + 1);
                    entries.Add(nested.ToString());
                }
                // Item order matters unless the key is case-and-order-free; sorting the rendered
                // items makes [2,1] equal [1,2].
                if (caseAndOrderFree) entries.Sort(StringComparer.Ordinal);
                builder.Append('[').Append(string.Join(",", entries)).Append(']');
                return;
            }
            // Any other type, such as an enum or date, is compared through its invariant ToString,
            // written as a JSON string.
            default:
                builder.Append(JsonSerializer.Serialize(Convert.ToString(value, CultureInfo.InvariantCulture)));
                return;
        }
    }

    /// <summary>
    /// Renders a parsed JSON value with the same rules Write applies to CLR values, so JSON text
    /// and an equivalent dictionary give identical output.
    /// </summary>
    private static void WriteElement(
        StringBuilder builder,
        JsonElement element,
        bool caseAndOrderFree,
        HashSet<string>? ignoredKeys,
        int depth)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var entries = new List<(string Key, string Value)>();
                foreach (var property in element.EnumerateObject())
                {
                    if (ignoredKeys?.Contains(property.Name) == true) continue;
                    var nested = new StringBuilder();
                    Write(nested, property.Value, caseAndOrderFree, null, depth + 1);
                    entries.Add((caseAndOrderFree ? property.Name.Trim().ToLowerInvariant() : property.Name,
                        nested.ToString()));
                }
                WriteObject(builder, entries);
                return;
            }
            case JsonValueKind.Array:
            {
                var entries = element.EnumerateArray()
                    .Select(item =>
                    {
                        var nested = new StringBuilder();
                        Write(nested, item, caseAndOrderFree, null, depth + 1);
                        return nested.ToString();
                    })
                    .ToList();
                if (caseAndOrderFree) entries.Sort(StringComparer.Ordinal);
                builder.Append('[').Append(string.Join(",", entries)).Append(']');
                return;
            }
            // String elements go back through Write so trimming and lower-casing apply to them as
            // well; depth is unchanged since no nesting is added.
            case JsonValueKind.String:
                Write(builder, element.GetString(), caseAndOrderFree, null, depth);
                return;
            // Numbers are read as double, matching the CLR numeric branch, so 1 and 1.0 compare
            // equal.
            case JsonValueKind.Number:
                builder.Append(Number(element.GetDouble()));
                return;
            case JsonValueKind.True:
                builder.Append("true");
                return;
            case JsonValueKind.False:
                builder.Append("false");
                return;
            // JSON null and undefined both render as null, matching a CLR null.
            default:
                builder.Append("null");
                return;
        }
    }

    /// <summary>
    /// Object keys are always sorted ordinally, so property order never counts as an edit, whatever
    /// the key.
    /// </summary>
    private static void WriteObject(
        StringBuilder builder,
        List<(string Key, string Value)> entries)
    {
        builder.Append('{');
        builder.Append(string.Join(",", entries
            .OrderBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => JsonSerializer.Serialize(entry.Key) + ":" + entry.Value)));
        builder.Append('}');
    }

    /// <summary>
    /// The round-trip "R" format keeps enough digits that distinct doubles give distinct text, e.g.
    /// 0.1 renders as "0.1".
    /// </summary>
    private static string Number(double value) =>
        value.ToString("R", CultureInfo.InvariantCulture);
}
