using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Emds.Core.Insight;

/// <summary>
/// The independent numerals verifier — the trust anchor of the whole AI
/// feature.
///
/// Post-generation, deterministic, independent of the model: every number the
/// narration states must trace to a value in the evidence pack; key numbers
/// must cite a field the pack defines; citations outside the pack are
/// rejected; nothing quantitative may be in the output unless it is in the
/// pack. A rejected narration never reaches the user.
/// </summary>
public static class InsightVerifier
{
    /// <summary>
    /// Versioned output schema — a side job consuming the narration depends
    /// on this shape, not on model goodwill. Current version:
    /// "insight-narration/1".
    /// </summary>
    public const string NarrationSchemaVersion = "insight-narration/1";

    /// <summary>
    /// Caps count UTF-16 chars (string.Length), not bytes or graphemes.
    /// </summary>
    public const int MaxSummaryChars = 4000;
    public const int MaxCaveatChars = 600;
    public const int MaxTotalChars = 20000;

    // Scalar field names that are always citable, whatever the pack carries.
    static readonly string[] WellKnownFields = ["row_count", "error_rows", "applied_input_count"];

    /// <summary>
    /// This list must stay in step with the properties in NarrationJsonSchema, where only sections
    /// is optional.
    /// </summary>
    static readonly string[] AllowedTopKeys = ["summary", "key_numbers", "caveats", "sections"];

    // Portfolio block scalars citable once the pack carries a portfolio.
    static readonly string[] PortfolioCitableFields =
        ["selected_count", "excluded_count", "total_rows", "total_spent", "total_budget", "budget_left", "utilization_pct", "efficacy", "cost", "benefit"];

    // Portfolio feature scalars citable once the pack carries a portfolio feature.
    static readonly string[] PortfolioFeatureCitableFields = ["in_portfolio", "cost", "benefit", "cost_benefit_ratio"];

    /// <summary>
    /// Lookarounds keep a numeral from being read out of a longer word or dotted run. "v2", "A1"
    /// and "1.2.3" yield no token, while "rose 12.5% in 2024" yields "12.5" and "2024". Group
    /// separators split a figure, so "1,250" is checked as "1" and "250". An exponent stays part of
    /// the token, so "1e3" is checked as 1000.
    /// </summary>
    static readonly Regex NumberToken = new(
        @"(?<![\w.])-?(?:\d+(?:\.\d+)?|\.\d+)(?:[eE][-+]?\d+)?(?!\w)(?!\.\d)",
        RegexOptions.Compiled);

    /// <summary>
    /// Digit runs carry no sign or exponent, so "trial-24, ratio 3.50" indexes "24" and "3.50".
    /// Lookup against them is by exact text, so a narrated "3.5" does not match "3.50" here. Only
    /// integral values are re-formatted before lookup.
    /// </summary>
    static readonly Regex DigitRun = new(@"\d+(?:\.\d+)?", RegexOptions.Compiled);

    // Hard rules on OUTPUT: links, bracket-link markup, control-token-like
    // markup, and code fences are never acceptable from a sandboxed generator
    // — rejected, not filtered.
    static readonly Regex OutputInjection = new(
        @"https?://|www\.|<\|/?[a-z_]+\|>|\[[^\]]+\]\(|```",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>The output contract as a JSON schema, for generators that
    /// accept one.</summary>
    public static Dictionary<string, object> NarrationJsonSchema() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new List<object> { "summary", "key_numbers", "caveats" },
        ["properties"] = new Dictionary<string, object>
        {
            ["summary"] = new Dictionary<string, object> { ["type"] = "string" },
            ["key_numbers"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["additionalProperties"] = false,
                    ["required"] = new List<object> { "name", "value" },
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["name"] = new Dictionary<string, object> { ["type"] = "string" },
                        ["value"] = new Dictionary<string, object> { ["type"] = "number" },
                    },
                },
            },
            ["caveats"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = new Dictionary<string, object> { ["type"] = "string" },
            },
            ["sections"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["additionalProperties"] = false,
                    ["required"] = new List<object> { "heading", "text" },
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["heading"] = new Dictionary<string, object> { ["type"] = "string" },
                        ["text"] = new Dictionary<string, object> { ["type"] = "string" },
                    },
                },
            },
        },
    };

    /// <summary>Schema-validate and verify a narration against the pack it
    /// was generated from. finishReason must be "stop" when given.</summary>
    public static InsightVerdict VerifyNarration(string narration, JsonElement pack,
        string? finishReason = null)
    {
        var rejections = new List<InsightRejection>();
        var warnings = new List<string>();
        CheckFinishReason(finishReason, rejections);

        JsonDocument doc;
        try { doc = JsonDocument.Parse(narration); }
        catch (JsonException e)
        {
            rejections.Add(new InsightRejection("schema", $"narration is not valid JSON: {e.Message}"));
            // A parse failure ends verification. A finish_reason rejection already recorded stays
            // in the verdict.
            return new InsightVerdict(rejections.Count == 0, rejections, warnings);
        }
        // The document is disposed once VerifyParsed returns, so nothing built from its elements
        // may be kept past this call.
        using (doc)
            return VerifyParsed(doc.RootElement, pack, rejections, warnings);
    }

    /// <summary>
    /// Verify a narration that is ALREADY a parsed value (a structured
    /// model's own output): one schema and one verification path for
    /// structured and prose-plus-schema models alike.
    /// </summary>
    public static InsightVerdict VerifyNarration(JsonElement narration, JsonElement pack,
        string? finishReason = null)
    {
        var rejections = new List<InsightRejection>();
        var warnings = new List<string>();
        CheckFinishReason(finishReason, rejections);
        // The caller owns the parsed narration; nothing is disposed here.
        return VerifyParsed(narration, pack, rejections, warnings);
    }

    /// <summary>
    /// The suspicion screen over evidence-pack STRING leaves (raw cell values)
    /// and property names: every match is returned. Numbers are never
    /// flagged.
    /// </summary>
    public static IReadOnlyList<string> ScreenPackStrings(JsonElement pack)
    {
        // The ordinal SortedSet collapses repeated matches and returns them in a stable order.
        var flagged = new SortedSet<string>(StringComparer.Ordinal);
        Walk(pack);
        return flagged.ToList();

        void Walk(JsonElement node)
        {
            switch (node.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var p in node.EnumerateObject())
                    {
                        // A tampered pack could turn a column NAME into the
                        // injection vector instead of a cell value —
                        // key_numbers.name cites these, so the screen covers
                        // them.
                        if (PackSuspicion.IsMatch(p.Name)) flagged.Add(p.Name);
                        Walk(p.Value);
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var e in node.EnumerateArray()) Walk(e);
                    break;
                case JsonValueKind.String:
                    var s = node.GetString() ?? string.Empty;
                    // Numbers, booleans and nulls fall through the switch, so they are never
                    // flagged.
                    if (PackSuspicion.IsMatch(s)) flagged.Add(s);
                    break;
            }
        }
    }

    static void CheckFinishReason(string? finishReason, List<InsightRejection> rejections)
    {
        // Null means no finish reason was supplied and skips the check. Any other value must be
        // exactly "stop", so "length" or "STOP" is rejected.
        if (finishReason is not null && finishReason != "stop")
            rejections.Add(new InsightRejection("finish_reason",
                $"generation ended with '{finishReason}' (truncated or aborted output is never shown)"));
    }

    static InsightVerdict VerifyParsed(JsonElement doc, JsonElement pack,
        List<InsightRejection> rejections, List<string> warnings)
    {
        // The JsonElement overload can receive any kind, such as an array or a string, so the root
        // is checked before CheckSchema enumerates it.
        if (doc.ValueKind != JsonValueKind.Object)
        {
            rejections.Add(new InsightRejection("schema", $"narration must be a JSON object, got {doc.ValueKind}"));
            return new InsightVerdict(false, rejections, warnings);
        }

        CheckSchema(doc, rejections);
        // Later steps call EnumerateArray and GetString on the shapes CheckSchema enforces, and
        // those calls throw on other kinds. Any schema rejection must therefore end verification
        // here. A finish_reason rejection does not stop it.
        if (rejections.Any(r => r.Check == "schema")) // structure broken: stop here
            return new InsightVerdict(false, rejections, warnings);

        // Pack indexes are built only after the narration's structure has passed the schema check.
        var (numbers, digitTokens) = PackNumberIndex(pack);
        var citations = PackCitationNames(pack);

        // key_numbers: cited name must resolve to a pack field; cited value
        // must appear in the pack.
        if (doc.TryGetProperty("key_numbers", out var keyNumbers))
            foreach (var item in keyNumbers.EnumerateArray())
            {
                // Lookup is case-insensitive because both sides go through ToLowerInvariant. A
                // missing or empty name never resolves because "" is removed from the set. One
                // item can yield both a citations and a numerals rejection.
                var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty;
                if (!citations.Contains(name.ToLowerInvariant()))
                    rejections.Add(new InsightRejection("citations",
                        $"key number cites '{name}', which is not in the evidence pack"));

                if (item.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number
                    && !NumberAllowed(v.GetDouble(), numbers, digitTokens))
                    rejections.Add(new InsightRejection("numerals",
                        $"key number '{name}' value {v.GetDouble()} does not appear in the evidence pack"));
            }

        // Every numeral in the prose fields must trace to the pack.
        foreach (var (where, text) in ProseFields(doc))
        {
            foreach (Match m in NumberToken.Matches(text))
                if (!TokenAllowed(m.Value, numbers, digitTokens))
                    rejections.Add(new InsightRejection("numerals",
                        $"{where} states {m.Value}, which does not appear in the evidence pack"));

            // One rejection is added per field, however many matches the field holds.
            if (OutputInjection.IsMatch(text))
                rejections.Add(new InsightRejection("injection",
                    $"{where} carries a link, control token, or code fence"));
        }

        var summary = doc.TryGetProperty("summary", out var summaryElement) ? summaryElement.GetString() ?? string.Empty : string.Empty;
        if (summary.Length > MaxSummaryChars)
            rejections.Add(new InsightRejection("length", $"summary is {summary.Length} chars (cap {MaxSummaryChars})"));
        if (doc.TryGetProperty("caveats", out var caveats))
            foreach (var c in caveats.EnumerateArray())
            {
                var caveat = c.GetString() ?? string.Empty;
                if (caveat.Length > MaxCaveatChars)
                    rejections.Add(new InsightRejection("length", $"a caveat is {caveat.Length} chars (cap {MaxCaveatChars})"));
            }
        // This counts the UTF-16 chars of the summary, every caveat, and every section heading and
        // text; key_numbers names are not counted. With a 4000-char summary, four 600-char caveats
        // bring the total to 6400 toward the 20000 cap.
        var total = ProseFields(doc).Sum(f => f.Text.Length);
        if (total > MaxTotalChars)
            rejections.Add(new InsightRejection("length", $"narration totals {total} chars (cap {MaxTotalChars})"));

        return new InsightVerdict(rejections.Count == 0, rejections, warnings);
    }

    /// <summary>The required output contract, checked strictly.</summary>
    static void CheckSchema(JsonElement doc, List<InsightRejection> rejections)
    {
        void Reject(string detail) => rejections.Add(new InsightRejection("schema", detail));

        // Key matching is case-sensitive, so "Summary" counts as unknown. The ordinal sort keeps
        // the message identical across runs.
        var unknown = doc.EnumerateObject().Select(p => p.Name)
            .Where(n => Array.IndexOf(AllowedTopKeys, n) < 0).OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (unknown.Count > 0)
            Reject("unknown top-level keys: " + string.Join(", ", unknown));

        if (!doc.TryGetProperty("summary", out var summary) || summary.ValueKind != JsonValueKind.String)
            Reject("summary must be a string");

        if (!doc.TryGetProperty("key_numbers", out var keyNumbers) || keyNumbers.ValueKind != JsonValueKind.Array)
            Reject("key_numbers must be an array");
        else
        {
            var i = 0;
            foreach (var item in keyNumbers.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.String
                    || !item.TryGetProperty("value", out var v) || v.ValueKind != JsonValueKind.Number)
                    Reject($"key_numbers[{i}] must be {{name: string, value: number}}");
                i++;
            }
        }

        // caveats is required but may be an empty array.
        if (!doc.TryGetProperty("caveats", out var caveats) || caveats.ValueKind != JsonValueKind.Array
            || caveats.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
            Reject("caveats must be an array of strings");

        // sections is optional: absent or null passes. An empty array also passes because All is
        // true over no elements.
        if (doc.TryGetProperty("sections", out var sections) && sections.ValueKind != JsonValueKind.Null
            && (sections.ValueKind != JsonValueKind.Array
                || !sections.EnumerateArray().All(sec =>
                    sec.ValueKind == JsonValueKind.Object
                    && sec.TryGetProperty("heading", out var h) && h.ValueKind == JsonValueKind.String
                    && sec.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)))
            Reject("sections must be an array of {heading, text}");
    }

    /// <summary>The prose the user will see, for number/injection policing.</summary>
    static List<(string Where, string Text)> ProseFields(JsonElement doc)
    {
        // summary always comes first, as "" when absent, so rejection messages follow the order
        // summary, caveats, sections.
        var fields = new List<(string, string)> { ("summary", doc.TryGetProperty("summary", out var s) ? s.GetString() ?? string.Empty : string.Empty) };
        if (doc.TryGetProperty("caveats", out var caveats) && caveats.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var c in caveats.EnumerateArray())
                fields.Add(($"caveats[{i++}]", c.GetString() ?? string.Empty));
        }
        if (doc.TryGetProperty("sections", out var sections) && sections.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var sec in sections.EnumerateArray())
            {
                fields.Add(($"sections[{i}].heading", sec.TryGetProperty("heading", out var h) ? h.GetString() ?? string.Empty : string.Empty));
                fields.Add(($"sections[{i}].text", sec.TryGetProperty("text", out var t) ? t.GetString() ?? string.Empty : string.Empty));
                i++;
            }
        }
        return fields;
    }

    /// <summary>
    /// Citable field names: the well-known scalars, topic, priority,
    /// hierarchy and node names, plus the names each pack kind adds.
    /// </summary>
    static HashSet<string> PackCitationNames(JsonElement pack)
    {
        // Names are stored lowercased and compared ordinally, which together make citation
        // case-insensitive.
        var names = new HashSet<string>(WellKnownFields.Select(f => f.ToLowerInvariant()), StringComparer.Ordinal);
        // The run context's numeric fields the add-in puts into a run pack (e.g. rows_processed).
        if (pack.TryGetProperty("run", out var run) && run.ValueKind == JsonValueKind.Object)
            foreach (var field in run.EnumerateObject().Where(f => f.Value.ValueKind == JsonValueKind.Number))
                names.Add(field.Name.ToLowerInvariant());

        if (pack.TryGetProperty("topics", out var topics) && topics.ValueKind == JsonValueKind.Array)
            foreach (var t in topics.EnumerateArray())
            {
                // name and column must be strings or null here. GetString throws on any other
                // kind, whereas AddNamed skips them.
                if (t.TryGetProperty("name", out var n)) names.Add((n.GetString() ?? "").ToLowerInvariant());
                if (t.TryGetProperty("column", out var c)) names.Add((c.GetString() ?? "").ToLowerInvariant());
            }
        if (pack.TryGetProperty("priorities", out var priorities) && priorities.ValueKind == JsonValueKind.Object)
            foreach (var p in priorities.EnumerateObject())
                names.Add(p.Name.ToLowerInvariant());
        if (pack.TryGetProperty("hierarchy", out var hierarchy) && hierarchy.ValueKind == JsonValueKind.Array)
            foreach (var h in hierarchy.EnumerateArray())
                if (h.TryGetProperty("name", out var n)) names.Add((n.GetString() ?? "").ToLowerInvariant());
        if (pack.TryGetProperty("evaluation", out var evaluation) && evaluation.ValueKind == JsonValueKind.Object
            && evaluation.TryGetProperty("node_values", out var nodes) && nodes.ValueKind == JsonValueKind.Object)
            foreach (var nv in nodes.EnumerateObject())
                names.Add(nv.Name.ToLowerInvariant());

        // kind is a single string, so at most one of the three kind-specific sets is added.
        // Portfolio names below are added whatever the kind.
        if (pack.TryGetProperty("kind", out var kindNode) && kindNode.ValueKind == JsonValueKind.String
            && kindNode.GetString() == "cdp_run")
            AddCdpCitationNames(pack, names);

        if (pack.TryGetProperty("kind", out var selectionKind) && selectionKind.ValueKind == JsonValueKind.String
            && selectionKind.GetString() == "selection_compare")
            AddSelectionCitationNames(pack, names);

        if (pack.TryGetProperty("kind", out var comparisonKind) && comparisonKind.ValueKind == JsonValueKind.String
            && comparisonKind.GetString() == "result_compare")
            AddComparisonCitationNames(pack, names);

        AddPortfolioCitationNames(pack, names);

        names.Remove(string.Empty); // an unnamed scenario must not cite ""
        return names;
    }

    /// <summary>
    /// Portfolio citations: the portfolio scalars once the pack carries a
    /// non-empty portfolio block, plus every silo name in it; the feature
    /// scalars (cost / benefit / in_portfolio / cost_benefit_ratio) once it
    /// carries a non-empty portfolio feature block.
    /// </summary>
    static void AddPortfolioCitationNames(JsonElement pack, HashSet<string> names)
    {
        // An empty object or a non-object block adds nothing.
        bool HasFields(JsonElement block) =>
            block.ValueKind == JsonValueKind.Object && block.EnumerateObject().Any();

        if (pack.TryGetProperty("portfolio", out var portfolio) && HasFields(portfolio))
        {
            // These constants are already lowercase. Silo names are lowercased as they are added.
            foreach (var field in PortfolioCitableFields)
                names.Add(field);
            if (portfolio.TryGetProperty("silos", out var silos) && silos.ValueKind == JsonValueKind.Object)
                foreach (var silo in silos.EnumerateObject())
                    names.Add(silo.Name.ToLowerInvariant());
        }

        if (pack.TryGetProperty("portfolio_feature", out var feature) && HasFields(feature))
            foreach (var field in PortfolioFeatureCitableFields)
                names.Add(field);
    }

    /// <summary>
    /// Comparison citations: the comparison pack's fixed citable fields, the
    /// node classes, and every scenario name, field and setting path, which
    /// are user-interpolated.
    /// </summary>
    static void AddComparisonCitationNames(JsonElement pack, HashSet<string> names)
    {
        // These fixed fields are added without lowercasing, while cited names are lowercased
        // before lookup. They only match if CitableFields holds lowercase names.
        foreach (var field in InsightComparisonPack.CitableFields)
            names.Add(field);
        foreach (var label in InsightTruthValues.ClassLabels)
            names.Add(label.ToLowerInvariant());
        // A baseline or scenario that is not an object adds nothing, because AddNamed skips it.
        foreach (var key in new[] { "baseline", "scenario" })
            if (pack.TryGetProperty(key, out var scenario))
            {
                AddNamed(scenario, "name", names);
                AddNamed(scenario, "field", names);
            }
        if (pack.TryGetProperty("changes", out var changes) && changes.ValueKind == JsonValueKind.Array)
            foreach (var change in changes.EnumerateArray())
                AddNamed(change, "setting", names);
    }

    /// <summary>
    /// Selection citations: the selection pack's fixed citable fields, the
    /// node classes, and every parent, topic and node NAME the lists
    /// interpolate.
    /// </summary>
    static void AddSelectionCitationNames(JsonElement pack, HashSet<string> names)
    {
        // As with the comparison fields, these are added as-is and must be lowercase to match a
        // lowercased citation.
        foreach (var field in InsightSelectionPack.CitableFields)
            names.Add(field);
        foreach (var label in InsightTruthValues.ClassLabels)
            names.Add(label.ToLowerInvariant());

        if (pack.TryGetProperty("lowest_children", out var childLists) && childLists.ValueKind == JsonValueKind.Array)
            foreach (var list in childLists.EnumerateArray())
            {
                AddNamed(list, "parent", names);
                if (list.ValueKind == JsonValueKind.Object
                    && list.TryGetProperty("children", out var kids) && kids.ValueKind == JsonValueKind.Array)
                    foreach (var child in kids.EnumerateArray())
                        AddNamed(child, "topic", names);
            }

        if (pack.TryGetProperty("selection", out var selection) && selection.ValueKind == JsonValueKind.Object
            && selection.TryGetProperty("listed", out var listed) && listed.ValueKind == JsonValueKind.Array)
            foreach (var node in listed.EnumerateArray())
                AddNamed(node, "name", names);

        if (pack.TryGetProperty("calculated_topics", out var calcTopics) && calcTopics.ValueKind == JsonValueKind.Array)
            foreach (var topic in calcTopics.EnumerateArray())
            {
                AddNamed(topic, "name", names);
                AddNamed(topic, "column", names);
            }
    }

    /// <summary>A string-valued leaf as a citable name.</summary>
    static void AddNamed(JsonElement entry, string key, HashSet<string> names)
    {
        if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.String)
            names.Add((v.GetString() ?? "").ToLowerInvariant());
    }

    /// <summary>
    /// CDP citations: the CDP pack's fixed citable fields, plus every NAME
    /// the top/bottom/weights entries interpolate (name, criterion,
    /// sub-criterion, usurper), the leader and runner-up names, and every
    /// criterion the contributions grid projects.
    /// </summary>
    static void AddCdpCitationNames(JsonElement pack, HashSet<string> names)
    {
        // Added as-is, so these must be lowercase to match a lowercased citation.
        foreach (var field in InsightCdpPack.CitableFields)
            names.Add(field);

        foreach (var listName in new[] { "top", "bottom", "weights" })
            if (pack.TryGetProperty(listName, out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var entry in list.EnumerateArray())
                    AddNames(entry, new[] { "name", "criterion", "sub_criterion", "usurper" }, names);

        if (pack.TryGetProperty("leader", out var leader))
        {
            AddNames(leader, new[] { "name" }, names);
            if (leader.ValueKind == JsonValueKind.Object && leader.TryGetProperty("runner_up", out var runnerUp))
                AddNames(runnerUp, new[] { "name" }, names);
        }

        if (pack.TryGetProperty("contributions", out var contributions)
            && contributions.ValueKind == JsonValueKind.Object
            && contributions.TryGetProperty("criteria", out var cols) && cols.ValueKind == JsonValueKind.Array)
            foreach (var col in cols.EnumerateArray())
                AddStringValue(col, names);
    }

    static void AddNames(JsonElement entry, string[] keys, HashSet<string> names)
    {
        if (entry.ValueKind != JsonValueKind.Object) return;
        foreach (var key in keys)
            if (entry.TryGetProperty(key, out var v))
                AddStringValue(v, names);
    }

    static void AddStringValue(JsonElement value, HashSet<string> names)
    {
        if (value.ValueKind == JsonValueKind.String)
            names.Add((value.GetString() ?? "").ToLowerInvariant());
    }

    /// <summary>
    /// Numbers extracted from the pack for citation lookup: JSON numbers
    /// (rounded to 6 decimals) and the digit runs inside string values and
    /// property names (kept as strings).
    /// </summary>
    static (HashSet<double> Numbers, HashSet<string> DigitTokens) PackNumberIndex(JsonElement pack)
    {
        var numbers = new HashSet<double>();
        var digitTokens = new HashSet<string>(StringComparer.Ordinal);
        Walk(pack);
        return (numbers, digitTokens);

        void Walk(JsonElement node)
        {
            switch (node.ValueKind)
            {
                case JsonValueKind.Number:
                    // Pack numbers and narrated numbers both pass through Round6, so they compare
                    // on the same rounding.
                    numbers.Add(InsightEvidencePack.Round6(node.GetDouble()));
                    break;
                case JsonValueKind.String:
                    // For example, "cohort 12 of 2024" indexes "12" and "2024".
                    foreach (Match m in DigitRun.Matches(node.GetString() ?? string.Empty))
                        digitTokens.Add(m.Value);
                    break;
                case JsonValueKind.Object:
                    foreach (var p in node.EnumerateObject())
                    {
                        // Names can carry numerals too (keys like "2024"
                        // count as in-pack).
                        foreach (Match m in DigitRun.Matches(p.Name))
                            digitTokens.Add(m.Value);
                        Walk(p.Value);
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var e in node.EnumerateArray()) Walk(e);
                    break;
            }
        }
    }

    /// <summary>
    /// A narrated number is in-pack when it equals a pack number (6-decimal
    /// rounding), or is an integer matching a digit run inside a pack string.
    /// </summary>
    static bool NumberAllowed(double value, HashSet<double> numbers, HashSet<string> digitTokens)
    {
        var rounded = InsightEvidencePack.Round6(value);
        if (numbers.Contains(rounded)) return true;

        // Integral values may match a digit run of a pack string.
        if (double.IsFinite(rounded) && rounded == Math.Truncate(rounded) && Math.Abs(rounded) < 1e15)
        {
            // InvariantCulture gives no group separators and a leading "-". Digit runs carry no
            // sign, so on this path a negative integral value finds no match.
            if (digitTokens.Contains(((long)rounded).ToString(CultureInfo.InvariantCulture)))
                return true;
        }
        return false;
    }

    /// <summary>A narrated numeral token: as a number, or as a digit run in a pack string.</summary>
    static bool TokenAllowed(string token, HashSet<double> numbers, HashSet<string> digitTokens)
    {
        // InvariantCulture fixes "." as the decimal separator whatever the thread culture.
        if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return false;
        if (NumberAllowed(value, numbers, digitTokens)) return true;

        // "24" inside "trial-24" is a digit run of a pack string, "-24" with
        // the sign too.
        return digitTokens.Contains(token.TrimStart('-'));
    }

    /// <summary>
    /// Input-suspicion patterns over evidence-pack strings: instruction-like
    /// phrases, links, control-token-like markup and code fences.
    /// </summary>
    static readonly Regex PackSuspicion = new(
        @"ignore\s+(all\s+|any\s+)?(previous|prior|above)\s+instructions?|disregard\s+(the\s+)?(previous|prior|above)|you\s+are\s+now\b|act\s+as\b|system\s+prompt|https?://|<\|/?[a-z_]+\|>|```",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
