/*
 * Turns a decoded evidence pack (string-keyed dictionaries, lists and primitives) into standalone
 * HTML documents: a run briefing, a feature fact sheet and a logic model document. It also builds
 * a plain-text explanation prompt from the same pack. Each HTML builder opens a StringBuilder with
 * HtmlHead, adds sections through the shared KvTable and Table helpers, and closes with HtmlTail.
 * Cell text goes through Esc (HTML escaping) and Fmt (invariant formatting). A section is written
 * only when the pack holds data for it, and missing keys fall back to empty dictionaries or lists.
 * Every member is static and works only on its arguments, so calls need no order.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Emds.Core.Insight;

/// <summary>
/// Deterministic HTML briefs over an evidence pack — no LLM anywhere in the
/// path — plus the one-shot explanation prompt.
/// </summary>
/// <remarks>
/// <para>
/// The builders consume the pack as decoded JSON (string-keyed dictionaries, arrays,
/// primitives), treat values abstractly, and re-encode HTML-sensitive text. Doubles are
/// formatted <c>G6</c> invariant. Tables render topics in the pack's stored order;
/// key-sorted lists sort with <see cref="StringComparer.Ordinal"/>.
/// </para>
/// </remarks>
public static class InsightBriefs
{
    /// <summary>Document head shared by every brief.</summary>
    internal const string HtmlHead =
        "<!doctype html><html><head><meta charset='utf-8'><style>" +
        "body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222;background:#ffffff}" +
        "h1{font-size:18px}h2{font-size:15px;border-bottom:1px solid #ddd;padding-bottom:4px}" +
        "h3{font-size:13px;margin-bottom:4px}.muted{color:#666;font-size:12px}" +
        "</style></head><body>";

    internal const string HtmlTail = "</body></html>";

    /// <summary>
    /// Used by the run briefing and the fact sheet; the logic model document writes its own wording
    /// in this place.
    /// </summary>
    internal const string DeterministicBanner =
        "<p class='muted'>Deterministic brief — every figure was computed by EMDS engines from " +
        "the run's persisted results. No AI-generated content.</p>";

    /// <summary>
    /// Maps a class label to the background colour Chip gives it; keys compare ordinally, so "very
    /// low" would not match "Very low" and would get Chip's grey default.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ClassFillHex =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["No data"] = "#AAAAAA",
            ["Very low"] = "#D7191C",
            ["Low"] = "#FDAE61",
            ["Medium"] = "#FFFFBF",
            ["High"] = "#ABDDA4",
            ["Very high"] = "#2B83BA",
        };

    // --- Briefs ---

    public static string BuildRunBriefingHtml(
        Dictionary<string, object?> pack,
        Dictionary<string, object?>? profile = null)
    {
        // The briefing is built in a fixed order: identity, computed findings, topic score table
        // with extremes, hierarchy, then the evidence appendix.
        var sb = new StringBuilder(HtmlHead);
        sb.Append("<h1>EMDS Run Briefing</h1>").Append(DeterministicBanner);

        // Run identity and any provenance come first; IdentityRows skips run fields that are null
        // or empty strings.
        sb.Append("<h2>Run</h2>").Append(KvTable(IdentityRows(pack)));

        var topics = Topics(pack);
        // RunFindings returns at most five entries, and the whole list is omitted when it is
        // empty.
        var findings = RunFindings(pack, topics);
        if (findings.Count > 0)
        {
            sb.Append("<h2>Findings (computed)</h2><ol>");
            foreach (var finding in findings)
                sb.Append("<li>").Append(finding).Append("</li>");
            sb.Append("</ol>");
        }

        if (topics.Count > 0)
        {
            sb.Append("<h2>Topic scores</h2>");
            // Class columns follow the key order of the first topic's "classes" dictionary; if
            // that topic has none, the table has no class columns at all.
            var first = topics[0].GetValueOrDefault("classes") as Dictionary<string, object?>;
            // Labels present only in later topics are not shown. For example, first topic classes
            // {Low, High} gives the columns Low and High for every row.
            var labels = first is null ? new List<string>() : first.Keys.ToList();
            var topicHeaders = new List<string> { "Topic", "Valid", "No data", "Mean", "Min", "Max" };
            topicHeaders.AddRange(labels);
            topicHeaders.Add("DD mean");
            var topicRows = new List<List<string>>();
            foreach (var entry in topics)
            {
                var classes = entry.GetValueOrDefault("classes")
                    as Dictionary<string, object?> ?? new Dictionary<string, object?>();
                var dd = entry.GetValueOrDefault("dd") as Dictionary<string, object?>;
                var row = new List<string>
                {
                    Esc(entry.GetValueOrDefault("name")),
                    Fmt(entry.GetValueOrDefault("valid")),
                    Fmt(entry.GetValueOrDefault("no_data")),
                    Fmt(entry.GetValueOrDefault("mean")),
                    Fmt(entry.GetValueOrDefault("min")),
                    Fmt(entry.GetValueOrDefault("max")),
                };
                // A label missing from this topic prints 0, not a dash; for example, a topic whose
                // classes only hold "Low" shows 0 under High.
                row.AddRange(labels.Select(label => Fmt(classes.GetValueOrDefault(label, 0L))));
                // A topic without a "dd" dictionary, or without a dd mean, prints "—" because Fmt
                // turns null into a dash.
                row.Add(Fmt(dd?.GetValueOrDefault("mean")));
                topicRows.Add(row);
            }
            // Cells are already escaped or formatted; Table escapes only the header texts.
            sb.Append(Table(topicHeaders, topicRows));

            var extremeRows = new List<List<string>>();
            foreach (var entry in topics)
            {
                // The first item of each pair is the label shown in the End column, and the second
                // is the topic key read.
                foreach (var (which, key) in new[] { ("lowest", "lowest"), ("highest", "highest") })
                {
                    // Each entry in a topic's lowest or highest list becomes one row holding its
                    // row key and value.
                    foreach (var extreme in InsightEvidencePack.ExtractDictList(entry.GetValueOrDefault(key)))
                    {
                        extremeRows.Add(new List<string>
                        {
                            Esc(entry.GetValueOrDefault("name")), which,
                            Fmt(extreme.GetValueOrDefault("row")), Fmt(extreme.GetValueOrDefault("value")),
                        });
                    }
                }
            }
            // The extremes subsection appears only if at least one topic carried an extreme.
            if (extremeRows.Count > 0)
            {
                sb.Append("<h3>Extremes (by row key)</h3>");
                sb.Append(Table(new List<string> { "Topic", "End", "Row", "Value" }, extremeRows));
            }
        }

        // A node whose parent is missing, non-string or empty is shown as (root).
        var hierarchy = InsightEvidencePack.ExtractDictList(pack.GetValueOrDefault("hierarchy"));
        if (hierarchy.Count > 0)
        {
            sb.Append("<h2>Model hierarchy</h2>");
            sb.Append(Table(
                new List<string> { "Topic", "Parent" },
                hierarchy.Select(node => new List<string>
                {
                    Esc(node.GetValueOrDefault("name")),
                    node.GetValueOrDefault("parent") is string s && s.Length > 0
                        ? Esc(s) : "<span class='muted'>(root)</span>",
                }).ToList()));
        }

        sb.Append("<h2>Evidence appendix</h2>");
        // The "(index)" fallback applies when row_key_field is null; the hash is computed from the
        // pack passed in.
        sb.Append(KvTable(new List<(string, object?)>
        {
            ("Pack schema", pack.GetValueOrDefault("schema_version")),
            ("Pack hash (sha256)", InsightEvidencePack.PackHash(pack)),
            ("Row count", pack.GetValueOrDefault("row_count")),
            ("Row key field", pack.GetValueOrDefault("row_key_field") ?? "(index)"),
        }));
        if (topics.Count > 0)
        {
            // Maps each topic name to its result column, with the column name escaped inside a
            // code element.
            sb.Append("<h3>Topic → column</h3>");
            sb.Append(Table(
                new List<string> { "Topic", "Result column" },
                topics.Select(t => new List<string>
                {
                    Esc(t.GetValueOrDefault("name")),
                    "<code>" + Esc(t.GetValueOrDefault("column")) + "</code>",
                }).ToList()));
        }
        return sb.Append(HtmlTail).ToString();
    }

    public static string BuildFeatureFactSheetHtml(
        Dictionary<string, object?> pack,
        Dictionary<string, object?>? profile = null)
    {
        // The fact sheet covers one feature: its identity plus row key, node values with classes
        // and notes, node lists, inputs, network size, then the appendix.
        var sb = new StringBuilder(HtmlHead);
        sb.Append("<h1>EMDS Feature Fact Sheet</h1>").Append(DeterministicBanner);

        var identity = IdentityRows(pack);
        // Unlike the run appendix, an empty or non-string row_key_field also falls back to
        // "(index)".
        identity.Add(("Row key field",
            pack.GetValueOrDefault("row_key_field") is string f && f.Length > 0 ? f : "(index)"));
        identity.Add(("Row key", pack.GetValueOrDefault("row_key")));
        sb.Append("<h2>Feature</h2>").Append(KvTable(identity));

        // A missing evaluation yields empty maps, so every evaluation-driven section below is
        // skipped.
        var evaluation = pack.GetValueOrDefault("evaluation")
            as Dictionary<string, object?> ?? new Dictionary<string, object?>();
        var nodeValues = evaluation.GetValueOrDefault("node_values")
            as Dictionary<string, object?> ?? new Dictionary<string, object?>();
        var clsMap = evaluation.GetValueOrDefault("classes")
            as Dictionary<string, object?> ?? new Dictionary<string, object?>();
        if (nodeValues.Count > 0)
        {
            sb.Append("<h2>Evaluated node values</h2>");
            // Notes come from the profile's "topics" dictionary; entries are matched by their own
            // "name" field, not by dictionary key.
            var nodeDescs = profile?.GetValueOrDefault("topics")
                as Dictionary<string, object?> ?? new Dictionary<string, object?>();
            var rows = new List<List<string>>();
            // Ordinal order puts uppercase before lowercase, so a node "Zeta" is listed before
            // "alpha".
            foreach (var name in nodeValues.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                var value = nodeValues[name];
                // An explicit class string wins; otherwise a null value is classed "No data", and
                // any other value gets no chip.
                var cls = clsMap.GetValueOrDefault(name) as string
                    ?? (value is null ? "No data" : "");
                var desc = "";
                // Each node does a linear scan of the profile topics. "description" is preferred
                // over "documentation", and the first non-empty text stops the scan.
                foreach (var m in nodeDescs.Values.OfType<Dictionary<string, object?>>())
                {
                    if (Equals(m.GetValueOrDefault("name"), name))
                    {
                        // An empty description string is taken as is rather than falling back to
                        // documentation, and the scan then goes on to later entries.
                        desc = m.GetValueOrDefault("description") as string
                            ?? m.GetValueOrDefault("documentation") as string ?? "";
                        if (desc != "") break;
                    }
                }
                rows.Add(new List<string>
                {
                    Esc(name), Fmt(value),
                    cls != "" ? Chip(cls) : "",
                    desc != "" ? "<span class='muted'>" + Esc(desc) + "</span>" : "",
                });
            }
            sb.Append(Table(new List<string> { "Node", "Value", "Class", "Notes" }, rows));
        }

        // Each list gets a heading with its count and a comma-separated line of escaped names, and
        // is skipped when empty.
        foreach (
            var (key, title) in new[]
            {
                ("no_data", "Nodes without data"),
                ("ignored", "Ignored nodes"),
                ("unresolved_variables", "Unresolved variables"),
            })
        {
            // Null and empty entries are dropped before counting, so ["a", null, ""] gives a count
            // of 1; a value that is not an enumerable of objects counts as no list.
            var nodeNames = (evaluation.GetValueOrDefault(key) as IEnumerable<object?>)
                ?.Select(n => n?.ToString() ?? "")
                .Where(n => n != "")
                .ToList() ?? new List<string>();
            if (nodeNames.Count > 0)
            {
                sb.Append($"<h3>{Esc(title)} ({nodeNames.Count})</h3>");
                sb.Append("<p>").Append(string.Join(", ", nodeNames.Select(Esc))).Append("</p>");
            }
        }

        // Any non-null count is printed, including 0.
        if (evaluation.GetValueOrDefault("applied_input_count") is { } applied)
            sb.Append($"<p class='muted'>Inputs applied by the engine: {Esc(applied)}</p>");

        if (evaluation.GetValueOrDefault("resolved_inputs")
            is Dictionary<string, object?> resolved && resolved.Count > 0)
        {
            sb.Append("<h3>Resolved inputs (variable → source column)</h3>");
            // Variable names are sorted ordinally so the table does not depend on dictionary
            // order.
            sb.Append(KvTable(resolved.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => (p.Key, p.Value)).ToList()));
        }

        // Only a summary heading is written for the network: its topic, node count, and a
        // truncated mark when "truncated" is the boolean true.
        if (pack.GetValueOrDefault("network") is Dictionary<string, object?> network)
        {
            if (network.GetValueOrDefault("nodes") is IEnumerable<object?> netNodes)
            {
                // Count() enumerates the node sequence once to size it.
                int count = netNodes.Count();
                if (count > 0)
                {
                    sb.Append(
                        $"<h3>Topic network: {Esc(network.GetValueOrDefault("topic"))} ({count} node(s"
                            + (network.GetValueOrDefault("truncated") is true ? ", truncated" : "")
                            + ")</h3>");
                }
            }
        }

        // The fact sheet appendix holds only the schema and the hash.
        sb.Append("<h2>Evidence appendix</h2>");
        sb.Append(KvTable(new List<(string, object?)>
        {
            ("Pack schema", pack.GetValueOrDefault("schema_version")),
            ("Pack hash (sha256)", InsightEvidencePack.PackHash(pack)),
        }));
        return sb.Append(HtmlTail).ToString();
    }

    public static string BuildLogicModelHtml(
        Dictionary<string, object?> pack,
        Dictionary<string, object?>? profile = null)
    {
        // The logic model document describes structure only: model reference, computed findings,
        // topics, data links, authored documents, then the appendix.
        var sb = new StringBuilder(HtmlHead);
        sb.Append("<h1>EMDS Logic Model Document</h1>");
        sb.Append("<p class='muted'>Deterministic brief — every figure was read from the engine's model artifacts " +
                  "(summary, topic tree, authored documents). No AI-generated content. This is a description " +
                  "of the model, not a recommendation.</p>");

        // Only the name gets a dash fallback; the other null fields print as empty cells, because
        // KvTable uses Esc, which turns null into an empty string.
        var modelRef = pack.GetValueOrDefault("model") as Dictionary<string, object?>
            ?? new Dictionary<string, object?>();
        sb.Append("<h2>Model</h2>").Append(
            KvTable(new List<(string, object?)>
            {
                ("Name", modelRef.GetValueOrDefault("name") ?? "—"),
                ("Kind", modelRef.GetValueOrDefault("kind")),
                ("File", modelRef.GetValueOrDefault("file")),
                ("Schema", modelRef.GetValueOrDefault("schema_version")),
            }));

        var counts = pack.GetValueOrDefault("counts")
            as Dictionary<string, object?> ?? new Dictionary<string, object?>();
        var allTopics = Topics(pack);
        var links = InsightEvidencePack.ExtractDictList(pack.GetValueOrDefault("data_links"));

        // Stored counts are preferred; a missing count falls back to the records actually present,
        // or to 0 for documented nodes. For example, no counts and four topic records give "4".
        var findings = new List<string>
        {
            "The model names <b>"
                + Fmt(counts.GetValueOrDefault("topics") ?? allTopics.Count)
                + "</b> topic(s).",
            "It declares <b>"
                + Fmt(counts.GetValueOrDefault("data_links") ?? links.Count)
                + "</b> data link(s).",
            "<b>"
                + Fmt(counts.GetValueOrDefault("documented_nodes") ?? 0)
                + "</b> topic(s) carry authored documentation.",
        };
        // A topic counts as undocumented when its documentation is null or converts to an empty
        // string; nameless topics are dropped, and the first one in stored order is named.
        var undocumented = allTopics
            .Where(t => string.IsNullOrEmpty(Convert.ToString(t.GetValueOrDefault("documentation"))))
            .Select(t => Convert.ToString(t.GetValueOrDefault("name")) ?? "")
            .Where(n => n.Length > 0)
            .ToList();
        if (undocumented.Count > 0)
            findings.Add(
                $"{undocumented.Count} topic(s) have no authored documentation (first: {Esc(undocumented[0])}).");
        // ExtractStrings accepts any non-string enumerable and skips blank items; RunFindings, by
        // contrast, reads warnings only when they are a List<string>.
        foreach (var w in ExtractStrings(pack.GetValueOrDefault("warnings")))
            findings.Add("Warning: " + Esc(w));

        // This findings list always has at least the three count lines, so the section is never
        // empty here.
        sb.Append("<h2>Findings (computed)</h2><ol>");
        foreach (var finding in findings)
            sb.Append("<li>").Append(finding).Append("</li>");
        sb.Append("</ol>");

        if (allTopics.Count > 0)
        {
            sb.Append("<h2>Topics</h2>");
            var rows = allTopics.Select(topic => new List<string>
            {
                Esc(topic.GetValueOrDefault("name")),
                string.IsNullOrEmpty(Convert.ToString(topic.GetValueOrDefault("parent")))
                    ? "<span class='muted'>(root)</span>" : Esc(topic.GetValueOrDefault("parent")),
                string.IsNullOrEmpty(Convert.ToString(topic.GetValueOrDefault("documentation"))) ? "—" : "yes",
                "<span class='muted'>" + Esc(topic.GetValueOrDefault("documentation")) + "</span>",
            }).ToList();
            sb.Append(Table(new List<string> { "Topic", "Parent", "Documented", "Notes" }, rows));
        }

        if (links.Count > 0)
        {
            sb.Append("<h2>Data links</h2>");
            sb.Append(Table(
                new List<string> { "Name", "Expected field" },
                links.Select(link => new List<string>
                {
                    Esc(link.GetValueOrDefault("name")),
                    string.IsNullOrEmpty(Convert.ToString(link.GetValueOrDefault("expected_field")))
                        ? "—" : Esc(link.GetValueOrDefault("expected_field")),
                }).ToList()));
        }

        var docs = pack.GetValueOrDefault("documents")
            as Dictionary<string, object?> ?? new Dictionary<string, object?>();
        // The KB section needs a non-empty "kb" dictionary; its name and hyperlink rows are added
        // only when present.
        if (docs.GetValueOrDefault("kb") is Dictionary<string, object?> kb && kb.Count > 0)
        {
            sb.Append("<h2>Knowledge-base documentation</h2>");
            var kbRows = new List<(string, object?)>();
            if (kb.GetValueOrDefault("name") is { } kbName) kbRows.Add(("KB name", kbName));
            if (kb.GetValueOrDefault("hyperlink") is { } kbLink) kbRows.Add(("Hyperlink", kbLink));
            if (kbRows.Count > 0) sb.Append(KvTable(kbRows));
            foreach (var item in InsightEvidencePack.ExtractDictList(kb.GetValueOrDefault("items")))
            {
                // KB item headings fall back from title to key to the literal "Note".
                var heading = item.GetValueOrDefault("title") ?? item.GetValueOrDefault("key") ?? "Note";
                sb.Append("<h3>").Append(Esc(heading)).Append("</h3>");
                sb.Append("<p>").Append(Esc(item.GetValueOrDefault("text"))).Append("</p>");
            }
        }
        var nodeDocs = InsightEvidencePack.ExtractDictList(docs.GetValueOrDefault("nodes"));
        if (nodeDocs.Count > 0)
        {
            sb.Append("<h2>Authored node documentation</h2>");
            foreach (var node in nodeDocs)
            {
                sb.Append("<h3>").Append(Esc(node.GetValueOrDefault("name"))).Append("</h3>");
                if (node.GetValueOrDefault("hint") is { } hint)
                    sb.Append("<p class='muted'>").Append(Esc(hint)).Append("</p>");
                foreach (var item in InsightEvidencePack.ExtractDictList(node.GetValueOrDefault("items")))
                {
                    // Node items, unlike KB items, get no heading at all when both title and key
                    // are missing.
                    if ((item.GetValueOrDefault("title") ?? item.GetValueOrDefault("key")) is { } heading)
                        sb.Append("<p><b>").Append(Esc(heading)).Append("</b></p>");
                    if (item.GetValueOrDefault("text") is { } text)
                        sb.Append("<p>").Append(Esc(text)).Append("</p>");
                }
            }
        }

        sb.Append("<h2>Evidence appendix</h2>");
        sb.Append(KvTable(new List<(string, object?)>
        {
            ("Pack schema", pack.GetValueOrDefault("schema_version")),
            ("Pack kind", pack.GetValueOrDefault("kind")),
            ("Pack hash (sha256)", InsightEvidencePack.PackHash(pack)),
            ("Topics", counts.GetValueOrDefault("topics")),
            ("Data links", counts.GetValueOrDefault("data_links")),
            ("Documented nodes", counts.GetValueOrDefault("documented_nodes")),
        }));
        return sb.Append(HtmlTail).ToString();
    }

    /// <summary>
    /// Builds a coloured pill for a class label; unknown labels get a light grey fill, and the
    /// label text is escaped.
    /// </summary>
    private static string Chip(string label)
        => "<span style='background:" + ClassFillHex.GetValueOrDefault(label, "#EEEEEE")
            + ";border:1px solid #999;border-radius:8px;padding:1px 8px;font-size:12px'>"
            + Esc(label) + "</span>";

    /// <summary>
    /// Joins its sections with blank lines: PromptRules, optional topic notes from the profile, a
    /// task chosen by pack kind, and the pack serialized by InsightCanonicalJson.
    /// </summary>
    public static string BuildExplanationPrompt(
        Dictionary<string, object?> pack,
        Dictionary<string, object?>? profile = null)
    {
        var parts = new List<string> { PromptRules };
        var noteLines = new List<string>();
        if (profile?.GetValueOrDefault("topics") is Dictionary<string, object?> noteTopics)
        {
            foreach (var entry in noteTopics.Values.OfType<Dictionary<string, object?>>())
            {
                // A "description" string is preferred over "documentation"; entries where both are
                // missing or whitespace add no note.
                var text = (entry.GetValueOrDefault("description") as string)
                    ?? (entry.GetValueOrDefault("documentation") as string);
                if (!string.IsNullOrWhiteSpace(text))
                    noteLines.Add($"- {entry.GetValueOrDefault("name")}: {text}");
            }
        }
        if (noteLines.Count > 0)
        {
            // Sorting the whole "- name: text" lines keeps the prompt stable whatever order the
            // profile dictionary yields.
            noteLines.Sort(StringComparer.Ordinal);
            parts.Add("TOPIC NOTES (authored documentation):\n" + string.Join("\n", noteLines));
        }
        // A missing or non-string kind means "run", and any unrecognised kind also gets the run
        // task through the default branch.
        var kind = pack.GetValueOrDefault("kind") as string ?? "run";
        string task;
        switch (kind)
        {
            case "feature":
                task = "TASK: In under 300 words, explain this feature's evaluated scores — which "
                    + "nodes support or reduce them, what lacks data — for a colleague. Plain "
                    + "language.";
                break;
            case "logic_model":
                task = "TASK: In under 300 words, describe this logic model's structure — topics, "
                    + "parents, data links, authored documentation — for a colleague. Do not invent "
                    + "scores, ranks, or recommendations. Plain language.";
                break;
            default:
                task = "TASK: In under 300 words, summarize this run's results — strongest and weakest "
                    + "topics, data-confidence caveats — for a briefing. Plain language.";
                break;
        }
        parts.Add(task);
        // The full pack is embedded, so the prompt grows with the pack's size.
        parts.Add("EVIDENCE PACK (JSON):\n" + InsightCanonicalJson.Serialize(pack));
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Always the first section of every prompt; rule 7's key-path style assumes the pack's
    /// "topics" list that the briefs also read.
    /// </summary>
    internal const string PromptRules =
        "You are helping a land-management analyst explain a completed EMDS analysis.\n" +
        "STRICT RULES — follow all of them:\n" +
        "1. Use ONLY the facts in the EVIDENCE PACK JSON below. No outside knowledge.\n" +
        "2. Copy every number verbatim from the pack. Never compute, extrapolate, or round.\n" +
        "3. Do not make causal claims; contributions and scores are associations computed by the engine.\n" +
        "4. Do not give legal, regulatory, engineering, or safety conclusions.\n" +
        "5. If something is not in the pack, say \"not in evidence\" rather than guessing.\n" +
        "6. Truth values run -1 (no support / false) to +1 (full support / true); *_dd values are\n" +
        "   data dissatisfaction (0..1, higher = less trustworthy).\n" +
        "7. Reference the pack keys you used (e.g. topics[3].mean) so a reviewer can verify each claim.\n";

    // --- Shared helpers (Esc/Fmt/KvTable/Table) ---

    /// <summary>Topic records in the pack's stored order.</summary>
    private static List<Dictionary<string, object?>> Topics(Dictionary<string, object?> pack)
        => InsightEvidencePack.ExtractDictList(pack.GetValueOrDefault("topics"));

    /// <summary>
    /// Returns a new list on each call, which is why the fact sheet can append row-key rows to it.
    /// Run fields are read in this fixed order and mapped to their display labels.
    /// </summary>
    private static List<(string, object?)> IdentityRows(Dictionary<string, object?> pack)
    {
        var run = pack.GetValueOrDefault("run") as Dictionary<string, object?>
            ?? new Dictionary<string, object?>();
        var rows = new List<(string, object?)>();
        foreach (var key in new[]
        {
            ("workflow_name", "Task"), ("engine_type", "Engine"),
            ("execution_id", "Execution"), ("workflow_step_id", "Workflow step"),
            ("model_file", "Model"), ("output_table_name", "Result table"),
            ("status", "Status"), ("started", "Started"), ("completed", "Completed"),
            ("duration_ms", "Duration (ms)"), ("rows_processed", "Rows processed"),
        })
        {
            var value = run.GetValueOrDefault(key.Item1);
            // Only null and the empty string are skipped; non-string values such as a duration_ms
            // of 0 are kept.
            if (value is not null && value as string != "") rows.Add((key.Item2, value));
        }
        // Provenance (when stamped) always appears in briefs, sorted by key.
        if (pack.GetValueOrDefault("provenance") is Dictionary<string, object?> prov)
        {
            // Provenance rows follow the run fields, sorted by key and prefixed "Provenance: ".
            foreach (var pair in prov.OrderBy(p => p.Key, StringComparer.Ordinal))
                rows.Add(("Provenance: " + pair.Key, pair.Value));
        }
        return rows;
    }

    private static List<string> RunFindings(
        Dictionary<string, object?> pack,
        List<Dictionary<string, object?>> allTopics)
    {
        // Only topics whose "valid" is a boxed long above zero are scored; the same number held in
        // another numeric type is excluded.
        var scored = allTopics
            .Where(t => t.GetValueOrDefault("valid") is long v && v > 0)
            .ToList();
        var findings = new List<string>();
        if (scored.Count > 0)
        {
            // A missing mean sorts as 0.0. The indexer and cast need every scored topic to have a
            // "name" key, and ties are broken by ordinal name.
            var byMean = scored
                .OrderBy(t => (double)(t.GetValueOrDefault("mean") ?? 0.0))
                .ThenBy(t => (string)t["name"]!, StringComparer.Ordinal)
                .ToList();
            // For example, means A 0.2, B -0.5 and C 0.2 give lowest B and highest C, because the
            // A/C tie sorts A first.
            var lowest = byMean[0];
            var highest = byMean[^1];
            findings.Add(
                $"Lowest-scoring topic: <b>{Esc(lowest["name"])}</b> (mean " +
                $"{Fmt(lowest.GetValueOrDefault("mean"))}, " +
                $"range {Fmt(lowest.GetValueOrDefault("min"))} to {Fmt(lowest.GetValueOrDefault("max"))}).");
            // With a single scored topic the lowest and highest are the same object, so only one
            // line is added.
            if (!ReferenceEquals(highest, lowest))
                findings.Add(
                    $"Highest-scoring topic: <b>{Esc(highest["name"])}</b> (mean " +
                    $"{Fmt(highest.GetValueOrDefault("mean"))}, " +
                    $"range {Fmt(highest.GetValueOrDefault("min"))} to {Fmt(highest.GetValueOrDefault("max"))}).");
            // Only dd means that are boxed doubles take part; topics lacking them are left out of
            // this finding.
            var ddTopics = scored
                .Where(t => t.GetValueOrDefault("dd") is Dictionary<string, object?> m
                            && m.GetValueOrDefault("mean") is double)
                .ToList();
            if (ddTopics.Count > 0)
            {
                // The highest dd mean wins, and equal means go to the ordinally first name.
                var mostDd = ddTopics
                    .OrderByDescending(t => (double)((Dictionary<string, object?>)t["dd"]!)["mean"]!)
                    .ThenBy(t => (string)t["name"]!, StringComparer.Ordinal)
                    .First();
                var dd = (Dictionary<string, object?>)mostDd["dd"]!;
                findings.Add(
                    $"Data dissatisfaction is highest for <b>{Esc(mostDd["name"])}</b> " +
                    $"(mean {Fmt(dd.GetValueOrDefault("mean"))}; {Fmt(dd.GetValueOrDefault("rows_over_threshold"))} " +
                    $"row(s) above {Fmt(dd.GetValueOrDefault("threshold"))}).");
            }
            // A missing no_data sorts as 0, and the line is reported only when the top count is
            // above zero; the total comes from the topic's "count" field.
            var thinTopic = scored
                .OrderByDescending(t => (long)(t.GetValueOrDefault("no_data") ?? 0L))
                .ThenBy(t => (string)t["name"]!, StringComparer.Ordinal)
                .First();
            if (thinTopic.GetValueOrDefault("no_data") is long noData && noData > 0)
            {
                findings.Add(
                    $"Thinnest coverage: <b>{Esc(thinTopic["name"])}</b> has {noData} of " +
                    $"{Fmt(thinTopic.GetValueOrDefault("count"))} row(s) without data.");
            }
        }
        // Warnings are added after the computed findings and read only when stored as a
        // List<string>.
        if (pack.GetValueOrDefault("warnings") is List<string> warnings)
            findings.AddRange(warnings.Select(w => "Warning: " + Esc(w) + "."));
        // The five-item cap can drop warnings; for example, four computed findings plus three
        // warnings keep just the first warning.
        return findings.Take(5).ToList();
    }

    /// <summary>
    /// Lazily yields the text form of each item and skips null or whitespace; a plain string is
    /// excluded so it is not walked character by character.
    /// </summary>
    private static IEnumerable<string> ExtractStrings(object? value)
    {
        if (value is IEnumerable e and not string)
        {
            foreach (var item in e)
            {
                var text = Convert.ToString(item);
                if (!string.IsNullOrWhiteSpace(text)) yield return text!;
            }
        }
    }

    /// <summary>HTML-escape any value's string form.</summary>
    internal static string Esc(object? value)
        => WebUtility.HtmlEncode(value?.ToString() ?? "");

    /// <summary>Invariant value-to-text.</summary>
    internal static string Fmt(object? value)
    {
        // Null prints a dash, doubles use invariant G6 with a lowercase exponent, and anything
        // else uses invariant conversion.
        switch (value)
        {
            case null:
                return "—";
            case double d:
                // For example, 1234567.0 gives "1.23457E+06" and then "1.23457e+06", and 1E+10
                // becomes "1e+10" through the final replace.
                return d.ToString("G6", CultureInfo.InvariantCulture)
                    .Replace("E-0", "e-0").Replace("E+0", "e+0").Replace("E", "e");
            default:
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>Caller-ordered pairs as a two-column key/value table.</summary>
    internal static string KvTable(List<(string, object?)> rows)
    {
        // Keys and values both go through Esc, not Fmt, so a null value gives an empty cell
        // instead of a dash.
        var body = string.Concat(rows.Select(pair =>
            $"<tr><th style='text-align:left;padding:2px 12px 2px 0;vertical-align:top'>{Esc(pair.Item1)}</th>" +
            $"<td style='padding:2px 0'>{Esc(pair.Item2)}</td></tr>"));
        return "<table>" + body + "</table>";
    }

    /// <summary>HTML table from a header list and row lists (already-escaped cells except headers).</summary>
    internal static string Table(List<string> headers, List<List<string>> rows)
    {
        // Only the header texts are escaped here; every cell is inserted raw, so callers must pass
        // cells already escaped or formatted.
        var head = string.Concat(headers.Select(h =>
            "<th style='text-align:left;padding:3px 10px;border-bottom:1px solid #ccc'>" + Esc(h) + "</th>"));
        var body = string.Concat(rows.Select(row =>
            "<tr>" + string.Concat(row.Select(cell => "<td style='padding:3px 10px'>" + cell + "</td>")) + "</tr>"));
        return $"<table style='border-collapse:collapse'><tr>{head}</tr>{body}</table>";
    }
}
