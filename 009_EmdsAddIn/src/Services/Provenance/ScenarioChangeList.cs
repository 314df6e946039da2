/*
 * Turns a comparison of two runs into a flat list of named setting changes. From copies each
 * differing row, renaming the model-hash and inputs rows and dropping bookkeeping rows. Expand
 * then replaces the Parameters and Field mappings rows with per-key changes parsed from each run's
 * JSON, or falls back to the single summary row. Parameter keys come from
 * ScenarioTaskConfigComparer, while weight overrides and ignored nodes get their own per-item
 * diffs. Key and label matching is case-insensitive throughout.
 */
using System.Globalization;
using System.Text.Json;
using static Emds.Core.Insight.InsightComparisonPack;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Follow-up comparison that expands differing governed settings into named scenario changes.
/// </summary>
public static class ScenarioChangeList
{
    /// <summary>
    /// Labels the main loop skips. Parameters and Field mappings are listed here so their summary
    /// rows are not added twice, because Expand adds them back either in detail or as the original
    /// row.
    /// </summary>
    private static readonly HashSet<string> Bookkeeping = new(StringComparer.OrdinalIgnoreCase)
    {
        "Run kind", "Parent run", "Workflow definition", "Workflow revision", "Workflow revision id",
        "Model snapshot", "Model canonical hash", "Model registry id", "Model registry version",
        "Model summary", "Parameters", "Field mappings"
    };

    /// <summary>
    /// A null comparison yields an empty list. The result holds plain differences in comparison
    /// order, then parameter changes, then mapping changes.
    /// </summary>
    public static IReadOnlyList<SettingChange> From(RunComparisonSummary? comparison)
    {
        var changes = new List<SettingChange>();
        if (comparison is null) return changes;
        foreach (var difference in comparison.Differences.Where(d => d.IsDifferent))
        {
            // Hash values are cut to their first 12 characters by ShortHash so the row stays
            // short.
            if (string.Equals(difference.Label, "Model hash", StringComparison.OrdinalIgnoreCase))
                changes.Add(new SettingChange("Model", "Model file", ShortHash(difference.Left), ShortHash(difference.Right)));
            else if (string.Equals(difference.Label, "Inputs", StringComparison.OrdinalIgnoreCase))
                changes.Add(new SettingChange("Input", "Inputs", difference.Left, difference.Right));
            else if (!Bookkeeping.Contains(difference.Label))
                changes.Add(new SettingChange(difference.Category, difference.Label, difference.Left, difference.Right));
        }
        Expand(changes, comparison, "Parameters", "Parameters", s => s.ParametersJson, ParameterChanges);
        Expand(changes, comparison, "Field mappings", "Field mappings", s => s.FieldMappingsJson, MappingChanges);
        return changes;
    }

    private static void Expand(List<SettingChange> changes, RunComparisonSummary comparison, string label, string category,
        Func<ProvenanceSummary, string?> json,
        Func<IReadOnlyDictionary<string, object?>?, IReadOnlyDictionary<string, object?>?, IEnumerable<SettingChange>> expand)
    {
        // Only the first row with the label is used. If there is no such row, or its sides are
        // equal, nothing is added.
        var difference = comparison.Differences.FirstOrDefault(d =>
            string.Equals(d.Label, label, StringComparison.OrdinalIgnoreCase));
        if (difference is null || !difference.IsDifferent) return;
        var left = Object(json(comparison.Left));
        var right = Object(json(comparison.Right));
        // If either side has non-blank JSON that Object cannot read as a JSON object, such as
        // invalid text or an array like "[1]", the detailed list stays empty and the summary row
        // is used instead.
        var detailed = left is null && !string.IsNullOrWhiteSpace(json(comparison.Left))
                       || right is null && !string.IsNullOrWhiteSpace(json(comparison.Right))
            ? new List<SettingChange>()
            : expand(left, right).ToList();
        // The summary row is also the fallback when the expander yields nothing, for example when
        // only skipped keys such as scenario_model_edits differ.
        if (detailed.Count > 0) changes.AddRange(detailed);
        else changes.Add(new SettingChange(category, label, difference.Left, difference.Right));
    }

    /// <summary>
    /// Walks each key the comparer reports. Weight and ignore overrides expand into item-level
    /// changes. Model-edit keys and keys classed as field mappings are skipped. Other values are
    /// normalized by the comparer, then unwrapped by Text.
    /// </summary>
    internal static IEnumerable<SettingChange> ParameterChanges(IReadOnlyDictionary<string, object?>? baseline, IReadOnlyDictionary<string, object?>? scenario)
    {
        if (baseline is null && scenario is null) yield break;
        foreach (var key in ScenarioTaskConfigComparer.Compare(baseline, scenario).Keys)
        {
            var before = Value(baseline, key); var after = Value(scenario, key);
            if (string.Equals(key, "cdp_weight_overrides", StringComparison.OrdinalIgnoreCase))
            { foreach (var change in WeightChanges(before, after)) yield return change; continue; }
            if (string.Equals(key, "netweaver_ignore_overrides", StringComparison.OrdinalIgnoreCase))
            { foreach (var change in IgnoreChanges(before, after)) yield return change; continue; }
            if (string.Equals(key, "scenario_model_edits", StringComparison.OrdinalIgnoreCase)) continue;
            var category = ScenarioTaskConfigComparer.Category(key);
            if (category == ScenarioEditCategory.FieldMappings) continue;
            yield return new SettingChange(CategoryName(category), key,
                Text(ScenarioTaskConfigComparer.Normalize(key, before)),
                Text(ScenarioTaskConfigComparer.Normalize(key, after)));
        }
    }

    /// <summary>
    /// Compares overrides per block id in ascending id order. A side without an override falls back
    /// to the other side's OriginalWeight. Example: the baseline has no entry for id 3, and the
    /// scenario has Weight 0.4 with OriginalWeight 0.25, so the change reads 0.25 to 0.4.
    /// Differences of 1e-9 or less are not reported.
    /// </summary>
    private static IEnumerable<SettingChange> WeightChanges(object? baseline, object? scenario)
    {
        var left = WeightOverrides(baseline);
        var right = WeightOverrides(scenario);
        foreach (var id in left.Keys.Union(right.Keys).Order())
        {
            left.TryGetValue(id, out var before); right.TryGetValue(id, out var after);
            var beforeWeight = before?.Weight ?? after?.OriginalWeight;
            var afterWeight = after?.Weight ?? before?.OriginalWeight;
            if (beforeWeight.HasValue && afterWeight.HasValue && Math.Abs(beforeWeight.Value - afterWeight.Value) <= 1.0e-9) continue;
            var criterion = NonEmpty(after?.CriterionName) ?? NonEmpty(before?.CriterionName) ?? $"Criterion {id}";
            // Number uses G6 with the invariant culture, so 0.333333333 prints as "0.333333".
            yield return new SettingChange("Model edits", $"Weight: {criterion}", Number(beforeWeight), Number(afterWeight));
        }
    }

    /// <summary>
    /// A node is reported only when it is ignored on exactly one side. Its label prefers the
    /// scenario's node name, then the baseline's name, then the id.
    /// </summary>
    private static IEnumerable<SettingChange> IgnoreChanges(object? baseline, object? scenario)
    {
        var left = IgnoredNodes(baseline);
        var right = IgnoredNodes(scenario);
        foreach (var id in left.Keys.Union(right.Keys, StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            if (left.ContainsKey(id) != right.ContainsKey(id))
                yield return new SettingChange("Model edits", $"Node: {right.GetValueOrDefault(id) ?? left.GetValueOrDefault(id) ?? id}",
                    left.ContainsKey(id) ? "ignored" : "used", right.ContainsKey(id) ? "ignored" : "used");
    }

    /// <summary>
    /// Values are compared case-insensitively, so "Col" and "col" are not a change. A role missing
    /// on one side shows as null.
    /// </summary>
    internal static IEnumerable<SettingChange> MappingChanges(IReadOnlyDictionary<string, object?>? baseline, IReadOnlyDictionary<string, object?>? scenario)
    {
        if (baseline is null && scenario is null) yield break;
        var left = Columns(baseline); var right = Columns(scenario);
        foreach (var key in left.Keys.Union(right.Keys, StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
        {
            var before = left.GetValueOrDefault(key); var after = right.GetValueOrDefault(key);
            if (!string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
                yield return new SettingChange("Field mappings", $"Mapping: {key}", before, after);
        }
    }

    /// <summary>
    /// Role keys are trimmed, and a later role that trims to the same key overwrites an earlier
    /// one. JSON strings are unwrapped, other JSON kinds keep their raw text, and blank values
    /// become null.
    /// </summary>
    private static Dictionary<string, string?> Columns(IReadOnlyDictionary<string, object?>? mappings)
    {
        var columns = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (role, value) in mappings ?? new Dictionary<string, object?>())
            columns[role.Trim()] = value is JsonElement je
                ? (je.ValueKind == JsonValueKind.String ? NonEmpty(je.GetString()) : NonEmpty(je.GetRawText()))
                : NonEmpty(Convert.ToString(value, CultureInfo.InvariantCulture));
        return columns;
    }

    /// <summary>
    /// Returns null for blank text, unparsable JSON or a root that is not an object. Among property
    /// names that differ only in case, the first one wins. Values are cloned because the document
    /// is disposed when the method returns.
    /// </summary>
    private static IReadOnlyDictionary<string, object?>? Object(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.EnumerateObject().GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(g => g.Key, g => (object?)g.First().Value.Clone(), StringComparer.OrdinalIgnoreCase)
                : null;
        }
        catch (JsonException) { return null; }
    }

    private static object? Value(IReadOnlyDictionary<string, object?>? config, string key) =>
        config is not null && config.TryGetValue(key, out var value) ? value : null;
    private static string CategoryName(ScenarioEditCategory category) => category switch
    { ScenarioEditCategory.ModelEdits => "Model edits", ScenarioEditCategory.FieldMappings => "Field mappings", _ => category.ToString() };
    /// <summary>
    /// "null" becomes null. A quoted JSON string is decoded, so "\"abc\"" becomes abc. Anything
    /// else, or a string that fails to decode, is returned unchanged.
    /// </summary>
    private static string? Text(string canonical)
    {
        if (canonical == "null") return null;
        if (canonical.Length >= 2 && canonical[0] == '"' && canonical[^1] == '"')
            try { return JsonSerializer.Deserialize<string>(canonical); } catch (JsonException) { }
        return canonical;
    }
    private static string? Number(double? value) => value?.ToString("G6", CultureInfo.InvariantCulture);
    /// <summary>
    /// Trims the hash, then keeps at most 12 characters. A blank hash becomes null.
    /// </summary>
    private static string? ShortHash(string? hash) => NonEmpty(hash) is { } value ? value[..Math.Min(12, value.Length)] : null;
    /// <summary>
    /// When a block id appears more than once, the last override wins.
    /// </summary>
    internal static Dictionary<int, CdpWeightOverride> WeightOverrides(object? raw) =>
        (raw is null ? Array.Empty<CdpWeightOverride>() : CompositeTaskRunner.ParseCdpWeightOverrides(raw))
        .GroupBy(o => o.HBlockId).ToDictionary(g => g.Key, g => g.Last());

    /// <summary>
    /// Keeps only ignored entries. For each node id, the name of the first entry is used, falling
    /// back to the id when the name is blank.
    /// </summary>
    internal static Dictionary<string, string> IgnoredNodes(object? raw) =>
        (raw is null ? Array.Empty<NetWeaverIgnoreOverride>() : CompositeTaskRunner.ParseNetWeaverIgnoreOverrides(raw))
        .Where(node => node.IsIgnored)
        .GroupBy(node => node.NodeId, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(
            group => group.Key,
            group => NonEmpty(group.First().NodeName) ?? group.Key,
            StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the trimmed value, or null when it is null or whitespace.
    /// </summary>
    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
