using System.Data;
using System.Globalization;
using System.Text;

namespace Emds.Core.Insight;

/// <summary>
/// The comparison grounding pack (contract <c>CONTRACT-insight-pack.md</c> §5) and its deterministic template
/// briefing (§6): how two runs' results differ, <b>together with</b> the provenance settings that differ between
/// them. The digest is the analysis engine's own two-run comparison — feature-by-feature value changes matched by
/// <c>OBJECTID</c> — and the settings are the recorded baseline/scenario configurations. Reasons stay with the
/// runs' reports (§9a) — the engine never proposes or applies a setting.
/// </summary>
public static class InsightComparisonPack
{
    public const string Kind = "result_compare";

    public const string NarrationNotes =
        "This pack compares one result field of a baseline run with the same field of a scenario run, " +
        "feature by feature (matched by OBJECTID).\n" +
        "- changes lists the settings that differ between the two runs (model, weights, ignored nodes, mappings, parameters). " +
        "An empty list means no recorded setting differs.\n" +
        "- rows counts the features whose value went up, went down, or stayed the same; difference is the scenario value minus the baseline value.\n" +
        "- largest_increases and largest_decreases name features by their OBJECTID key.\n" +
        "- class_changes, for truth values only (-1 no support ... +1 full support), counts the features that moved between classes.\n" +
        "- In key_numbers, name each number after a setting or a class in the pack, or use one of: " +
        CitableFieldList + ".\n" +
        "- You may say the results differ after the listed setting changes; do not attribute one feature's " +
        "change to one setting, and never recommend a setting.";

    public static readonly IReadOnlyList<string> CitableFields = ["matched", "no_data", "increased", "decreased", "unchanged",
        "mean", "min", "max", "mean_abs", "difference", "baseline", "scenario", "changed", "moved_up", "moved_down"];

    /// <summary>
    /// This list must match CitableFields word for word. NarrationNotes is a const, so it cannot be
    /// built from that array with string.Join.
    /// </summary>
    private const string CitableFieldList =
        "matched, no_data, increased, decreased, unchanged, mean, min, max, mean_abs, difference, baseline, scenario, changed, moved_up, moved_down";

    /// <summary>
    /// Any |difference| &lt;= 1e-9 counts as unchanged. For example, 5e-10 is unchanged and 2e-9 is
    /// an increase. The three comparisons split the matched rows exactly, so increased + decreased
    /// + unchanged = matched.
    /// </summary>
    private const double Unchanged = 1e-9;   // the "<= 1e-9" no-movement threshold
    private const int MaxSettingText = 160;  // settings are described as label: old → new in a fixed window

    /// <summary>One setting field whose value differs between the two runs, in the Insight contract's §5 shape.</summary>
    public sealed record SettingChange(string Category, string Setting, string? Baseline, string? Scenario);

    /// <summary>Builds the comparison pack from the digest's <c>Output.comparison.differences</c> columns and the recorded configuration diff.</summary>
    public static Dictionary<string, object?> Build(DataTable differences, string baselineName, string baselineField,
        string scenarioName, string scenarioField, bool truthValues,
        IReadOnlyList<SettingChange>? changes = null, IReadOnlyList<string>? warnings = null, int topN = 5)
    {
        ArgumentNullException.ThrowIfNull(differences);
        // The warnings are copied so that the caller's list is never changed.
        var warningList = new List<string>(warnings ?? Array.Empty<string>());

        // One setting per row, in comparison-line order; an absent value stays null so the pack and the briefing
        // tell "not recorded" apart from a recorded zero (contract §7 second bullet).
        var pack = new Dictionary<string, object?>
        {
            ["schema_version"] = "insight-pack/1",
            ["kind"] = Kind,
            ["truth_values"] = truthValues,
            ["changes"] = (changes ?? Array.Empty<SettingChange>()).Select(change => (object?)new Dictionary<string, object?>
            {
                ["category"] = change.Category, ["setting"] = change.Setting,
                ["baseline"] = SettingValue(change.Baseline), ["scenario"] = SettingValue(change.Scenario),
            }).ToList(),
        };

        var key = Column(differences, "OBJECTID");
        var original = Column(differences, "OriginalValue");
        var changed = Column(differences, "ChangedValue");
        // Without the three columns the pack has no rows, difference or feature lists. The
        // briefing then shows only the runs, the settings and the warnings.
        if (key is null || original is null || changed is null)
        {
            warningList.Add("the comparison table is not a two-run comparison (OBJECTID, OriginalValue, ChangedValue)");
            pack["baseline"] = Run(baselineName, baselineField, mean: null);
            pack["scenario"] = Run(scenarioName, scenarioField, mean: null);
            pack["warnings"] = warningList;
            return pack;
        }

        // key, baseline, scenario, difference (= scenario − baseline). No-data rows drop out of the aggregates,
        // never entering them as a zero.
        var matched = new List<(long Key, double Baseline, double Scenario, double Difference)>();
        // All counts are long, so every count in the pack has one number type.
        var noData = 0L;
        foreach (DataRow row in differences.Rows)
        {
            if (Key(row[key]) is not { } objectId) { continue; }
            // Rows with no usable key, or a value that is null or not a number type, are skipped
            // without a count. no_data counts only the non-finite and truth-value no-data rows
            // below.
            if (Number(row[original]) is not { } before || Number(row[changed]) is not { } after) { continue; }
            if (!double.IsFinite(before) || !double.IsFinite(after)
                || (truthValues && (InsightTruthValues.IsNoData(before) || InsightTruthValues.IsNoData(after))))
            {
                noData++;
                continue;
            }

            // Difference is scenario minus baseline. For example, baseline 0.2 and scenario 0.5
            // give +0.3.
            matched.Add((objectId, before, after, after - before));
        }

        if (matched.Count == 0) { warningList.Add("no feature has a value in both runs"); }
        // This fires only for an explicitly empty list. A null changes argument means the diff was
        // not supplied, and it raises no warning.
        if (changes is { Count: 0 }) { warningList.Add("the two runs' provenance records no differing setting"); }

        // Both means use the matched rows only, so the two runs are averaged over the same
        // features.
        pack["baseline"] = Run(baselineName, baselineField, matched.Count > 0 ? matched.Average(f => f.Baseline) : null);
        pack["scenario"] = Run(scenarioName, scenarioField, matched.Count > 0 ? matched.Average(f => f.Scenario) : null);
        pack["rows"] = new Dictionary<string, object?>
        {
            ["matched"] = (long)matched.Count,
            ["no_data"] = noData,
            ["increased"] = (long)matched.Count(f => f.Difference > Unchanged),
            ["decreased"] = (long)matched.Count(f => f.Difference < -Unchanged),
            ["unchanged"] = (long)matched.Count(f => Math.Abs(f.Difference) <= Unchanged),
        };
        // Difference is null when no feature matched. The briefing then formats null for each
        // measure.
        pack["difference"] = matched.Count == 0 ? null : new Dictionary<string, object?>
        {
            ["mean"] = InsightEvidencePack.Round6(matched.Average(f => f.Difference)),
            ["min"] = InsightEvidencePack.Round6(matched.Min(f => f.Difference)),
            ["max"] = InsightEvidencePack.Round6(matched.Max(f => f.Difference)),
            ["mean_abs"] = InsightEvidencePack.Round6(matched.Average(f => Math.Abs(f.Difference))),
        };
        // Equal differences are ordered by ascending key so that the lists are stable between
        // runs. topN caps each list.
        pack["largest_increases"] = matched.Where(f => f.Difference > Unchanged)
            .OrderByDescending(f => f.Difference).ThenBy(f => f.Key).Take(topN).Select(Feature).ToList();
        pack["largest_decreases"] = matched.Where(f => f.Difference < -Unchanged)
            .OrderBy(f => f.Difference).ThenBy(f => f.Key).Take(topN).Select(Feature).ToList();
        // class_changes exists only for truth values. The briefing keys its section on this entry
        // being present.
        if (truthValues) { pack["class_changes"] = ClassChanges(matched); }

        pack["warnings"] = warningList;
        return pack;
    }

    private static Dictionary<string, object?> Run(string name, string field, double? mean) => new()
    {
        ["name"] = name, ["field"] = field, ["mean"] = mean is { } value ? InsightEvidencePack.Round6(value) : null,
    };

    private static object Feature((long Key, double Baseline, double Scenario, double Difference) feature) => new Dictionary<string, object?>
    {
        ["key"] = feature.Key, ["baseline"] = InsightEvidencePack.Round6(feature.Baseline),
        ["scenario"] = InsightEvidencePack.Round6(feature.Scenario), ["difference"] = InsightEvidencePack.Round6(feature.Difference),
    };

    private static Dictionary<string, object?> ClassChanges(
        IReadOnlyList<(long Key, double Baseline, double Scenario, double Difference)> features)
    {
        // Features whose baseline or scenario value Classify leaves without a class are left out.
        // Staying in the same class is not a move.
        var moves = features.Select(f => (from: InsightTruthValues.Classify(f.Baseline), to: InsightTruthValues.Classify(f.Scenario)))
            .Where(move => move.from is not null && move.to is not null && move.from != move.to)
            .Select(move => (from: move.from!, to: move.to!)).ToList();
        return new Dictionary<string, object?>
        {
            ["changed"] = (long)moves.Count,
            ["moved_up"] = (long)moves.Count(move => Rank(move.to) > Rank(move.from)),
            ["moved_down"] = (long)moves.Count(move => Rank(move.to) < Rank(move.from)),
            // count-descending, anchored at the class vocabulary — a deterministic tie-break.
            ["transitions"] = moves.GroupBy(move => move).Select(group => (group.Key.from, group.Key.to, count: (long)group.Count()))
                .OrderByDescending(item => item.count).ThenBy(item => Rank(item.from)).ThenBy(item => Rank(item.to))
                .Select(item => (object)new Dictionary<string, object?> { ["from"] = item.from, ["to"] = item.to, ["count"] = item.count })
                .ToList(),
        };
    }

    /// <summary>
    /// The deterministic HTML template briefing (§6) for a result-comparison pack: the two runs' names, fields and
    /// means side by side; the settings that differ between them; how the results moved (counts and the difference
    /// measures); the largest increases and decreases; and, for truth values, the class moves. No LLM text.
    /// </summary>
    public static string BuildBriefingHtml(Dictionary<string, object?> pack)
    {
        ArgumentNullException.ThrowIfNull(pack);

        var html = new StringBuilder("<!doctype html><html><head><meta charset='utf-8'><style>" +
            "body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222;background:#ffffff}" +
            "h1{font-size:18px}h2{font-size:15px;border-bottom:1px solid #ddd;padding-bottom:4px}" +
            "h3{font-size:13px;margin-bottom:4px}.muted{color:#666;font-size:12px}" +
            "</style></head><body>");

        html.Append("<h1>EMDS Scenario Comparison</h1>")
            .Append("<p class='muted'>Deterministic brief — every figure was computed by EMDS engines from the run's persisted results. No AI-generated content.</p>");

        var baseline = pack.GetValueOrDefault("baseline") as Dictionary<string, object?>;
        var scenario = pack.GetValueOrDefault("scenario") as Dictionary<string, object?>;
        html.Append("<h2>Runs</h2>").Append(InsightBriefs.Table(
            ["", "Result", "Field", "Mean"],
            [RunRow("Baseline", baseline), RunRow("Scenario", scenario)]));

        // Setting changes, exactly as the runs' provenance records them. EMDS never infers one of these from a
        // result difference — it has no such inference to make.
        html.Append("<h2>What differs between the runs</h2>");
        // A changes entry that is missing, empty, or not a List<object?> shows the
        // no-differing-setting sentence.
        if (pack.GetValueOrDefault("changes") is List<object?> changes && changes.Count > 0)
        {
            html.Append(InsightBriefs.Table(["Category", "Setting", "Baseline", "Scenario"],
                changes.OfType<Dictionary<string, object?>>().Select(change => new List<string>
                {
                    InsightBriefs.Esc(change.GetValueOrDefault("category")), InsightBriefs.Esc(change.GetValueOrDefault("setting")),
                    InsightBriefs.Esc(InsightBriefs.Fmt(change.GetValueOrDefault("baseline"))),
                    InsightBriefs.Esc(InsightBriefs.Fmt(change.GetValueOrDefault("scenario"))),
                }).ToList()));
        }
        else { html.Append("<p class='muted'>The two runs' provenance records no differing setting.</p>"); }

        // Rows is missing when the comparison table lacked its columns, and then this whole
        // section is skipped.
        if (pack.GetValueOrDefault("rows") is Dictionary<string, object?> rows)
        {
            var difference = pack.GetValueOrDefault("difference") as Dictionary<string, object?>;
            html.Append("<h2>How the results moved</h2>").Append(InsightBriefs.KvTable(
            [
                ("Features in both runs", rows.GetValueOrDefault("matched")),
                ("Went up", rows.GetValueOrDefault("increased")),
                ("Went down", rows.GetValueOrDefault("decreased")),
                ("Unchanged", rows.GetValueOrDefault("unchanged")),
                ("No data in either run", rows.GetValueOrDefault("no_data")),
                ("Mean change (scenario − baseline)", InsightBriefs.Fmt(difference?.GetValueOrDefault("mean"))),
                ("Smallest change", InsightBriefs.Fmt(difference?.GetValueOrDefault("min"))),
                ("Largest change", InsightBriefs.Fmt(difference?.GetValueOrDefault("max"))),
                ("Mean size of a change", InsightBriefs.Fmt(difference?.GetValueOrDefault("mean_abs"))),
            ]));
        }

        FeatureTable(html, "Largest increases", pack.GetValueOrDefault("largest_increases"));
        FeatureTable(html, "Largest decreases", pack.GetValueOrDefault("largest_decreases"));

        if (pack.GetValueOrDefault("class_changes") is Dictionary<string, object?> classChanges)
        {
            html.Append("<h2>Truth-value classes</h2>").Append(InsightBriefs.KvTable(
            [
                ("Features that changed class", classChanges.GetValueOrDefault("changed")),
                ("Moved up a class or more", classChanges.GetValueOrDefault("moved_up")),
                ("Moved down a class or more", classChanges.GetValueOrDefault("moved_down")),
            ]));
            if (classChanges.GetValueOrDefault("transitions") is List<object?> transitions && transitions.Count > 0)
            {
                html.Append(InsightBriefs.Table(["From", "To", "Features"],
                    transitions.OfType<Dictionary<string, object?>>().Select(move => new List<string>
                    {
                        InsightBriefs.Esc(move.GetValueOrDefault("from")), InsightBriefs.Esc(move.GetValueOrDefault("to")),
                        InsightBriefs.Esc(move.GetValueOrDefault("count")),
                    }).ToList()));
            }
        }

        // Warnings are rendered only when the entry is a List<string>, which is what Build stores.
        if (pack.GetValueOrDefault("warnings") is List<string> warnings && warnings.Count > 0)
        {
            html.Append("<h2>Warnings</h2><ul>")
                .Append(string.Concat(warnings.Select(warning => "<li>" + InsightBriefs.Esc(warning) + "</li>")))
                .Append("</ul>");
        }

        return html.Append("</body></html>").ToString();
    }

    /// <summary>One side's row of the Runs table; the pack values are already rounded, so the briefing's figures are the pack's own.</summary>
    private static List<string> RunRow(string label, Dictionary<string, object?>? run) => new()
    {
        InsightBriefs.Esc(label), InsightBriefs.Esc(run?.GetValueOrDefault("name")),
        InsightBriefs.Esc(run?.GetValueOrDefault("field")), InsightBriefs.Esc(InsightBriefs.Fmt(run?.GetValueOrDefault("mean"))),
    };

    private static void FeatureTable(StringBuilder html, string title, object? value)
    {
        // An empty or missing list renders no heading at all.
        if (value is not List<object?> features || features.Count == 0) { return; }

        html.Append($"<h2>{InsightBriefs.Esc(title)}</h2>").Append(InsightBriefs.Table(
            ["OBJECTID", "Baseline", "Scenario", "Change"],
            features.OfType<Dictionary<string, object?>>().Select(feature => new List<string>
            {
                InsightBriefs.Esc(feature.GetValueOrDefault("key")),
                InsightBriefs.Esc(InsightBriefs.Fmt(feature.GetValueOrDefault("baseline"))),
                InsightBriefs.Esc(InsightBriefs.Fmt(feature.GetValueOrDefault("scenario"))),
                InsightBriefs.Esc(InsightBriefs.Fmt(feature.GetValueOrDefault("difference"))),
            }).ToList()));
    }

    /// <summary>
    /// A setting value as a typed JSON value: an integer stays an integer, a decimal rounds to six the way every
    /// other pack value does, and anything else stays its text — shortened, because the contract
    /// describes a changed mapping as "label: old → new in a fixed window, not in full" (§5, decision C item 6).
    /// </summary>
    private static object? SettingValue(string? value)
    {
        // Shortening runs before parsing, so an over-long numeric string gets an ellipsis and
        // stays text.
        if (Shorten(value) is not { } text) { return null; }
        // Integers are tried before doubles so that "3" stays the integer 3. Exponent text such as
        // "1e3" fails this parse and is read as the double 1000 below.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)) { return whole; }
        // The IsFinite check keeps "NaN" and "Infinity", which double.TryParse accepts, as text.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
        {
            return InsightEvidencePack.Round6(number);
        }

        return text;
    }

    /// <summary>Collapses a setting's text to a fixed window, marking the cut with an ellipsis character rather than <c>...</c>.</summary>
    private static string? Shorten(string? value)
    {
        // Whitespace-only text counts as not recorded and becomes null, not an empty string.
        if (string.IsNullOrWhiteSpace(value)) { return null; }

        var text = value.Replace("\r", " ").Replace("\n", " ").Trim();
        // Keeps 159 characters and adds one ellipsis, so a shortened value is exactly
        // MaxSettingText long. A 200-character mapping becomes 159 characters plus "…".
        return text.Length <= MaxSettingText ? text : text[..(MaxSettingText - 1)] + "…";
    }

    /// <summary>
    /// An exact-case column name wins. A case-insensitive match is the fallback, so "objectid" is
    /// still found.
    /// </summary>
    private static DataColumn? Column(DataTable table, string name) =>
        table.Columns.Cast<DataColumn>().FirstOrDefault(column => string.Equals(column.ColumnName, name, StringComparison.Ordinal))
        ?? table.Columns.Cast<DataColumn>().FirstOrDefault(column => string.Equals(column.ColumnName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A whole-valued double key such as 12.0 becomes 12. A fractional key such as 12.5, or any
    /// other type, gives null, and that row is dropped.
    /// </summary>
    private static long? Key(object? value) => value switch
    {
        long v => v, int v => v, short v => v,
        double v when v == Math.Floor(v) && v >= long.MinValue && v <= long.MaxValue => (long)v,
        _ => null,
    };

    private static double? Number(object? value) => value switch
    {
        null or DBNull => null,
        double v => v, float v => v, decimal v => (double)v,
        int or long or short or byte => Convert.ToDouble(value, CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// Rank is the label's position in ClassLabels, or -1 when the label is absent. moved_up and
    /// moved_down compare these positions.
    /// </summary>
    internal static int Rank(string label) => InsightTruthValues.ClassLabels.ToList().IndexOf(label);
}
