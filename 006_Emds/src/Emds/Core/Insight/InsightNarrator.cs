/*
 * Turns an analysis evidence pack into an HTML report, with an optional model-written narration
 * placed above a deterministic fact sheet. Each public entry point builds the fact sheet for its
 * pack kind and passes notes that explain the pack's fields. For CDP, selection and comparison
 * packs the notes are fixed text; for the other packs they come from the profile's topic
 * descriptions. The shared Narrate method returns the bare fact sheet when no runtime is
 * available. Otherwise it screens the pack's strings, calls the runtime, verifies the reply
 * against the same parsed pack, and wraps a banner or the verified narration around the fact body.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Emds.Core.Insight;

public static class InsightNarrator
{
    /// <summary>
    /// Status is one of "deterministic", "blocked_input", "runtime_error", "rejected" or
    /// "narrated", set by Narrate. Rejections is filled only for "rejected", Flagged only for
    /// "blocked_input", and NarrationJson only for "narrated".
    /// </summary>
    public sealed record InsightNarrationResult(
        string Status, string Html,
        IReadOnlyList<InsightRejection>? Rejections = null,
        IReadOnlyList<string>? Flagged = null,
        string? NarrationJson = null);

    /// <summary>
    /// Feature, model and run narrations differ only in which fact sheet is built. All three pass
    /// the profile on, so its topic descriptions become the model's notes through ProfileNotes.
    /// </summary>
    public static InsightNarrationResult NarrateFeature(
        Dictionary<string, object?> pack,
        Dictionary<string, object?>? profile = null, IInsightRuntime? runtime = null) =>
        Narrate(pack, profile, runtime, InsightBriefs.BuildFeatureFactSheetHtml(pack, profile));

    public static InsightNarrationResult NarrateModel(
        Dictionary<string, object?> pack,
        Dictionary<string, object?>? profile = null, IInsightRuntime? runtime = null) =>
        Narrate(pack, profile, runtime, InsightBriefs.BuildLogicModelHtml(pack, profile));

    public static InsightNarrationResult NarrateRun(
        Dictionary<string, object?> pack,
        Dictionary<string, object?>? profile = null, IInsightRuntime? runtime = null) =>
        Narrate(pack, profile, runtime, InsightBriefs.BuildRunBriefingHtml(pack, profile));

    // The notes below teach the model the CDP criterion tree and what each field means, so it can
    // explain a ranking and talk about fragility in the analyst's vocabulary instead of
    // inventing causes the engine never computed.
    public static InsightNarrationResult NarrateCdp(
        Dictionary<string, object?> pack, IInsightRuntime? runtime = null) =>
        Narrate(pack,
            "This pack is a CDP (Criterium DecisionPlus) prioritization, not a NetWeaver evaluation: it has no truth values.\n" +
            "- score is the decision score; a higher score ranks first. rank 1 is the leader.\n" +
            "- leader.margin is how far the leader's score is above the runner-up's.\n" +
            "- contributions.lead_by_criterion lists how much more each top-level criterion contributes to the leader's score than to the runner-up's (negative: less).\n" +
            "- weights[].criticality_pct is the change, in percentage points of that weight's priority value, at which the named usurper would tie the leader (the engine's sensitivity analysis). Smaller means first place depends more on that weight. usurper null means no change in that weight alone overturns the leader.\n" +
            "- In key_numbers, name each number after an alternative, criterion or sub-criterion in the pack, or use one of: score, margin, criticality_pct, priority, mean, min, max, row_count.\n" +
            "- Describe fragility; never recommend changing a weight.",
            runtime, InsightCdpPack.BuildBriefingHtml(pack));

    /// <summary>
    /// These notes describe the selection-versus-rest statistics, so the model reads
    /// mean_difference and lowest_children as comparisons between the groups.
    /// </summary>
    public static InsightNarrationResult NarrateSelection(
        Dictionary<string, object?> pack, IInsightRuntime? runtime = null) =>
        Narrate(pack,
            "This pack compares the features selected on the map with the rest of the same NetWeaver result.\n" +
            "- topics[].selection and topics[].rest give each group's truth-value statistics (-1 no support ... +1 full support) and class counts.\n" +
            "- topics[].mean_difference is the selection's mean minus the rest's; negative means the selection scores lower. Topics are listed most-negative first.\n" +
            "- lowest_children counts, per parent topic, how often each child topic was the lowest-scoring child of a feature, in the selection and in the rest. Under an AND parent that child limits the parent.\n" +
            "- calculated_topics are calculated values in the model's own units, not truth values: they have no classes and are not ranked.\n" +
            "- In key_numbers, name each number after a topic in the pack, or use one of: selection, rest, mean_difference, mean, min, max, count, no_data, row_count.\n" +
            "- Compare the groups; do not claim causes.",
            runtime, InsightSelectionPack.BuildBriefingHtml(pack));

    /// <summary>
    /// These notes let the model mention the listed setting changes without attributing any single
    /// feature's change to one setting.
    /// </summary>
    public static InsightNarrationResult NarrateComparison(
        Dictionary<string, object?> pack, IInsightRuntime? runtime = null) =>
        Narrate(pack,
            "This pack compares one result field of a baseline run with the same field of a scenario run, feature by feature (matched by OBJECTID).\n" +
            "- changes lists the settings that differ between the two runs (model, weights, ignored nodes, mappings, parameters). An empty list means no recorded setting differs.\n" +
            "- rows counts the features whose value went up, went down, or stayed the same; difference is the scenario value minus the baseline value.\n" +
            "- largest_increases and largest_decreases name features by their OBJECTID key.\n" +
            "- class_changes, for truth values only (-1 no support ... +1 full support), counts the features that moved between classes.\n" +
            "- In key_numbers, name each number after a setting or a class in the pack, or use one of: matched, no_data, increased, decreased, unchanged, mean, min, max, mean_abs, difference, baseline, scenario, changed, moved_up, moved_down.\n" +
            "- You may say the results differ after the listed setting changes; do not attribute one feature's change to one setting, and never recommend a setting.",
            runtime, InsightComparisonPack.BuildBriefingHtml(pack));

    /// <summary>
    /// Converts the profile into a notes string. When the profile has no usable topic descriptions,
    /// the notes are the empty string.
    /// </summary>
    private static InsightNarrationResult Narrate(
        Dictionary<string, object?> pack, Dictionary<string, object?>? profile,
        IInsightRuntime? runtime, string factHtml) =>
        Narrate(pack, ProfileNotes(profile), runtime, factHtml);

    private static InsightNarrationResult Narrate(
        Dictionary<string, object?> pack, string? notes, IInsightRuntime? runtime, string factHtml)
    {
        // Removes the page wrapper so Compose can re-wrap the body under a banner or narration.
        // The deterministic path returns factHtml untouched and does not use this.
        var body = StripChrome(factHtml);

        // With no runtime, or an unavailable one, the pack is never serialized or screened and the
        // original page is returned as is.
        if (runtime == null || !runtime.Available())
        {
            return new InsightNarrationResult("deterministic", factHtml);
        }

        // The pack is serialized once. That exact string goes to the runtime, and its parse feeds
        // both the screening and the verification, so every check runs on the text the model saw.
        var packJson = InsightCanonicalJson.Serialize(pack);
        using var doc = JsonDocument.Parse(packJson);
        var flaggedStrings = InsightVerifier.ScreenPackStrings(doc.RootElement);
        // Screening happens before generation, so a flagged pack never reaches the runtime. The
        // banner lists only the first five flagged strings, while Flagged carries all of them.
        if (flaggedStrings.Count > 0)
        {
            var blockedHtml = Compose(Banner(
                "AI narration was not attempted: data values in this run look like instructions to a model. Verify these field/topic names: " +
                string.Join("; ", flaggedStrings.Take(5)), blocked: true), body);
            return new InsightNarrationResult("blocked_input", blockedHtml, null, flaggedStrings, null);
        }

        // These fixed rules go with every call; only the notes vary by pack kind.
        var instructions =
            "You are helping a land-management analyst explain a completed DRALEREX analysis.\n" +
            "STRICT RULES — follow all of them:\n" +
            "1. Use ONLY the facts in the EVIDENCE PACK JSON below. No outside knowledge.\n" +
            "2. Copy every number verbatim from the pack. Never compute, extrapolate, or round.\n" +
            "3. Do not make causal claims; contributions and scores are associations computed by the engine.\n" +
            "4. Do not give legal, regulatory, engineering, or safety conclusions.\n" +
            "5. If something is not in the pack, say \"not in evidence\" rather than guessing.\n" +
            "6. Truth values run -1 (no support / false) to +1 (full support / true); *_dd values are\n" +
            "   data dissatisfaction (0..1, higher = less trustworthy).\n" +
            "7. In key_numbers, name each number after the pack field that holds it (e.g. row_count, a topic name, or a run field such as rows_processed) so a reviewer can verify each claim.\n";

        var narration = "";
        var responseText = "";
        Exception? runtimeError = null;
        // Exceptions are captured rather than rethrown so the GPU banner below can still be added
        // to the error page.
        try
        {
            var result = runtime.GenerateNarration(packJson, notes, instructions);
            narration = result.Item1;
            responseText = result.Item2;
        }
        catch (Exception ex)
        {
            runtimeError = ex;
        }

        // The fallback reason is read after the call, whether it succeeded or threw. Because it is
        // prepended to body, it appears on error, rejected and narrated pages, but not on blocked
        // or deterministic ones, which return earlier.
        var gpuReason = runtime.GpuFallbackReason;
        if (!string.IsNullOrEmpty(gpuReason))
        {
            body = Banner($"GPU was not used: {gpuReason}", blocked: true) + body;
        }

        if (runtimeError != null)
        {
            var errHtml = Compose(Banner(
                $"AI narration unavailable ({runtimeError.Message}); showing the deterministic trace.",
                blocked: true), body);
            return new InsightNarrationResult("runtime_error", errHtml, null, null, null);
        }

        // Verification receives the parsed narration text, the pack root and the raw response
        // text. Only an accepted verdict lets the narration reach the page.
        var verdict = InsightVerifier.VerifyNarration(narration, doc.RootElement, responseText);
        if (!verdict.Accepted)
        {
            // Check names are deduplicated and sorted ordinally so the banner is stable. For
            // example, rejections with checks "numbers", "numbers" and "claims" read "claims,
            // numbers".
            var checks = string.Join(", ", verdict.Rejections.Select(r => r.Check).Distinct().OrderBy(c => c, StringComparer.Ordinal));
            // blocked is false here, so this banner gets the other border colour from the one used
            // for blocked, error and GPU banners.
            var rejHtml = Compose(Banner(
                $"The AI narration failed verification and was discarded (checks: {checks}). The numeric trace below is authoritative.",
                blocked: false) + RejectionDetails(verdict.Rejections), body);
            // The full check and detail of every rejection go to the trace log, while the page
            // shows at most five distinct details.
            System.Diagnostics.Trace.TraceWarning(
                "DRALEREX narration rejected: {0}",
                string.Join(" | ", verdict.Rejections.Select(r => $"{r.Check}: {r.Detail}")));
            return new InsightNarrationResult("rejected", rejHtml, verdict.Rejections, null, null);
        }

        // The provenance stamp is keyed on a hash of the pack dictionary, not on the serialized
        // JSON.
        var stamp = runtime.ProvenanceStamp(InsightEvidencePack.PackHash(pack));
        // The narration is parsed only after verification has accepted it.
        using var narrDoc = JsonDocument.Parse(narration);
        var section = NarrationSection(narrDoc.RootElement, stamp);
        return new InsightNarrationResult("narrated", Compose(section, body), null, null, narration);
    }

    /// <summary>
    /// Removes the prefix and suffix only when they match exactly, with ordinal comparison. A brief
    /// built with any other header keeps it, and Compose would then nest a whole document inside
    /// the new one. The open string therefore has to stay identical to the one in Compose.
    /// </summary>
    private static string StripChrome(string briefHtml)
    {
        var html = briefHtml;
        const string open = "<!doctype html><html><head><meta charset='utf-8'><style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222;background:#ffffff}h1{font-size:18px}h2{font-size:15px;border-bottom:1px solid #ddd;padding-bottom:4px}h3{font-size:13px;margin-bottom:4px}.muted{color:#666;font-size:12px}</style></head><body>";
        const string close = "</body></html>";
        if (html.StartsWith(open, StringComparison.Ordinal))
        {
            html = html.Substring(open.Length);
        }
        if (html.EndsWith(close, StringComparison.Ordinal))
        {
            html = html.Substring(0, html.Length - close.Length);
        }
        return html;
    }

    private static string Compose(string topSection, string factBody) =>
        "<!doctype html><html><head><meta charset='utf-8'><style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222;background:#ffffff}h1{font-size:18px}h2{font-size:15px;border-bottom:1px solid #ddd;padding-bottom:4px}h3{font-size:13px;margin-bottom:4px}.muted{color:#666;font-size:12px}</style></head><body>" +
        topSection + factBody + "</body></html>";

    /// <summary>
    /// The text is HTML-encoded, so exception messages and flagged pack strings are shown literally
    /// rather than as markup.
    /// </summary>
    private static string Banner(string text, bool blocked)
    {
        var border = blocked ? "#b45309" : "#b91c1c";
        var enc = WebUtility.HtmlEncode(text);
        return $"<p style='border:1px solid {border};color:{border};padding:8px;" +
               $"border-radius:4px'>{enc}</p>";
    }

    /// <summary>
    /// Shows up to five distinct details. For example, eight distinct details give five items plus
    /// "… and 3 more". With no details it returns the empty string, so nothing is added under the
    /// banner.
    /// </summary>
    private static string RejectionDetails(IReadOnlyList<InsightRejection> rejections)
    {
        var details = rejections.Select(r => r.Detail).Distinct(StringComparer.Ordinal).ToList();
        if (details.Count == 0) return "";
        var sb = new StringBuilder("<p class='muted'>What the verification gate rejected:</p><ul>");
        foreach (var d in details.Take(5))
        {
            sb.Append("<li>").Append(WebUtility.HtmlEncode(d)).Append("</li>");
        }
        if (details.Count > 5)
        {
            sb.Append("<li>").Append(WebUtility.HtmlEncode($"… and {details.Count - 5} more")).Append("</li>");
        }
        return sb.Append("</ul>").ToString();
    }

    /// <summary>
    /// Renders the verified JSON. Missing properties render as empty text, and each part is
    /// HTML-encoded because the content is model-written.
    /// </summary>
    private static string NarrationSection(JsonElement narration, Dictionary<string, object?> stamp)
    {
        var sb = new StringBuilder("<h1>AI narration (verified)</h1>");
        sb.Append("<p class='muted'>Machine-generated from the Evidence Pack below and checked by the verification gate; every number was confirmed against the pack. The numeric trace remains the authoritative record.</p>");

        var summary = narration.TryGetProperty("summary", out var s) ? s.GetString() ?? "" : "";
        sb.Append("<p>").Append(WebUtility.HtmlEncode(summary)).Append("</p>");

        if (narration.TryGetProperty("key_numbers", out var keys) && keys.ValueKind == JsonValueKind.Array && keys.GetArrayLength() > 0)
        {
            sb.Append("<h3>Key numbers</h3><table>");
            foreach (var kv in keys.EnumerateArray())
            {
                var name = kv.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                // GetRawText keeps the value exactly as the model wrote it. A number appears with
                // its original digits, and a string value keeps its JSON quotes.
                var value = kv.TryGetProperty("value", out var v) ? v.GetRawText() : "";
                sb.Append("<tr><th style='text-align:left;padding:2px 12px 2px 0'>").Append(WebUtility.HtmlEncode(name))
                  .Append("</th><td>").Append(WebUtility.HtmlEncode(value)).Append("</td></tr>");
            }
            sb.Append("</table>");
        }

        if (narration.TryGetProperty("caveats", out var caveats) && caveats.ValueKind == JsonValueKind.Array && caveats.GetArrayLength() > 0)
        {
            sb.Append("<h3>Caveats</h3><ul>");
            foreach (var c in caveats.EnumerateArray())
            {
                sb.Append("<li>").Append(WebUtility.HtmlEncode(c.GetString() ?? "")).Append("</li>");
            }
            sb.Append("</ul>");
        }

        // Sections are rendered in array order after the key numbers and caveats. An empty array
        // adds nothing.
        if (narration.TryGetProperty("sections", out var sections) && sections.ValueKind == JsonValueKind.Array)
        {
            foreach (var section in sections.EnumerateArray())
            {
                var heading = section.TryGetProperty("heading", out var h) ? h.GetString() ?? "" : "";
                var text = section.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
                sb.Append("<h3>").Append(WebUtility.HtmlEncode(heading)).Append("</h3>");
                sb.Append("<p>").Append(WebUtility.HtmlEncode(text)).Append("</p>");
            }
        }

        // Stamp entries whose value is null or an empty string are left out. Other values are
        // formatted with their default string form, e.g. "model=x; device=y".
        var provenance = string.Join("; ",
            stamp.Where(p => p.Value != null && (p.Value as string) != "").Select(p => $"{p.Key}={p.Value}"));
        sb.Append("<p class='muted'>Generation provenance: ").Append(WebUtility.HtmlEncode(provenance)).Append("</p>");
        sb.Append("<hr/>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds one line per topic dictionary that has text, in the form "- name: text".
    /// Non-dictionary topic values are skipped. Documentation is used only when description is
    /// missing or not a string; an empty-string description is not null, so it blocks that fallback
    /// and is then dropped by the whitespace check.
    /// </summary>
    private static string ProfileNotes(Dictionary<string, object?>? profile)
    {
        if (profile?.GetValueOrDefault("topics") is not Dictionary<string, object?> topics)
        {
            return "";
        }
        var notes = new List<string>();
        foreach (var value in topics.Values.OfType<Dictionary<string, object?>>())
        {
            var desc = (value.GetValueOrDefault("description") as string) ??
                       (value.GetValueOrDefault("documentation") as string);
            if (!string.IsNullOrWhiteSpace(desc))
            {
                notes.Add($"- {value.GetValueOrDefault("name")}: {desc}");
            }
        }
        // With no notes, the header is omitted too and the empty string is returned.
        if (notes.Count <= 0)
        {
            return "";
        }
        return "Topic notes from the model author:\n" + string.Join("\n", notes);
    }
}
