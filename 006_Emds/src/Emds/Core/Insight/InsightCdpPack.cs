using System.Data;
using System.Text;

namespace Emds.Core.Insight;

/// <summary>
/// Assembles the evidence pack for a Criterium DecisionPlus run. A CDP run is a
/// prioritization, not a NetWeaver evaluation: there are no truth values, so the
/// pack reports decision scores, the criterion contributions behind them, and
/// the CDP engine's own weight sensitivity analysis (Criticality%, Crossover
/// Weight, and the usurper).
/// </summary>
public static class InsightCdpPack
{
    public const string Kind = "cdp_run";
    /// <summary>
    /// The engine writes this text in UsurperName when no single weight change unseats the leader.
    /// </summary>
    private const string NoUsurper = "No Usurper exists";

    /// <summary>
    /// The key_numbers list in these notes repeats CitableFields, and the field names must match
    /// the pack's keys. Change all three together.
    /// </summary>
    public const string NarrationNotes =
        "This pack is a CDP (Criterium DecisionPlus) prioritization, not a NetWeaver evaluation: it has no truth values.\n" +
        "- score is the decision score; a higher score ranks first. rank 1 is the leader.\n" +
        "- leader.margin is how far the leader's score is above the runner-up's.\n" +
        "- contributions.lead_by_criterion lists how much more each top-level criterion contributes to the leader's score than to the runner-up's (negative: less).\n" +
        "- weights[].criticality_pct is the change, in percentage points of that weight's priority value, at which the named usurper would tie the leader (the engine's sensitivity analysis). Smaller means first place depends more on that weight. usurper null means no change in that weight alone overturns the leader.\n" +
        "- In key_numbers, name each number after an alternative, criterion or sub-criterion in the pack, or use one of: score, margin, criticality_pct, priority, mean, min, max, row_count.\n" +
        "- Describe fragility; never recommend changing a weight.";

    /// <summary>
    /// Every scalar a CDP key_number may cite: the result statistics and the
    /// sensitivity values.
    /// </summary>
    public static readonly IReadOnlyList<string> CitableFields =
    [
        "score", "margin", "criticality_pct", "priority", "mean", "min", "max", "row_count"
    ];

    /// <summary>
    /// Assembles the pack from a CDP alternatives result table, the sensitivity
    /// table and the alternative-and-criterion matrix.
    /// </summary>
    /// <param name="results">
    /// The alternatives result table: one row per alternative with its decision
    /// score and, optionally, its key and display name. Scores are ranked
    /// descending; ties keep the table's own order, and non-finite scores are
    /// not ranked.
    /// </param>
    /// <param name="scoreField">The column holding the decision score.</param>
    /// <param name="keyField">
    /// The column holding the alternative's key. When no such column exists, the
    /// alternatives are identified by their row position.
    /// </param>
    /// <param name="nameField">The column holding the alternative's display name.</param>
    /// <param name="sensitivity">
    /// The engine's weight sensitivity table - one row per weight with its
    /// priority value, Criticality% and the usurper that would tie the leader.
    /// May be null.
    /// </param>
    /// <param name="contributions">
    /// The flat per-criterion score of the top-level alternatives. May be null.
    /// </param>
    /// <param name="model">Model facts, copied into the pack.</param>
    /// <param name="topN">How many top-ranked alternatives to include.</param>
    /// <param name="bottomN">How many lowest-ranked alternatives to include.</param>
    public static Dictionary<string, object?> Build(
        DataTable results,
        string scoreField,
        string? keyField = null,
        string? nameField = null,
        DataTable? sensitivity = null,
        DataTable? contributions = null,
        IReadOnlyDictionary<string, object?>? model = null,
        int topN = 5,
        int bottomN = 3)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentException.ThrowIfNullOrWhiteSpace(scoreField);

        var warnings = new List<string>();
        var scoreColumn = Column(results, scoreField) ?? throw new ArgumentException(
            $"The score field '{scoreField}' is not in the result table.", nameof(scoreField));
        // An exact column name wins over one that differs only in case.
        var keyColumn = Column(results, keyField);
        var nameColumn = Column(results, nameField);

        // This warns only when a key field was actually requested. Omitting keyField is not a
        // warning.
        if (!string.IsNullOrWhiteSpace(keyField) && keyColumn is null)
            warnings.Add($"key field '{keyField}' not found; alternatives are identified by row position");

        // Rank by the engine's column and the engine's order: descending by the
        // engine's own value and, on ties, by its own row order - never a
        // locale's collation.
        var all = results.Rows.Cast<DataRow>().Select((row, index) => new Alternative(
            keyColumn is not null ? Scalar(row[keyColumn]) : (long)(index + 1),
            nameColumn is not null ? Text(row[nameColumn]) : null,
            Number(row[scoreColumn]),
            index)).ToList();

        // Number returns null for missing, unparsable and non-finite values, so none of these is
        // ranked.
        var ranked = all.Where(item => item.Score is not null)
            .OrderByDescending(item => item.Score!.Value)
            .ThenBy(item => item.Index)
            .ToList();

        int unscored = all.Count - ranked.Count;
        if (unscored > 0)
            warnings.Add($"{unscored} alternative(s) have no score and are not ranked");

        // Every pack carries these keys, including one with no ranked alternative.
        var pack = new Dictionary<string, object?>
        {
            ["schema_version"] = "insight-pack/1",
            ["kind"] = Kind,
            ["model"] = model is null ? null : model.ToDictionary(pair => pair.Key, pair => (object?)pair.Value),
            ["row_count"] = (long)results.Rows.Count,
            ["ranked"] = (long)ranked.Count,
            ["score_field"] = scoreColumn.ColumnName,
            ["key_field"] = keyColumn?.ColumnName,
            ["name_field"] = nameColumn?.ColumnName
        };

        // Alternatives with equal scores share a rank: one plus the number of
        // strictly higher scores.
        long Rank(Alternative item) => 1 + ranked.Count(other => other.Score!.Value > item.Score!.Value);

        Dictionary<string, object?> Entry(Alternative item) => new Dictionary<string, object?>
        {
            ["rank"] = Rank(item),
            ["key"] = item.Key,
            ["name"] = item.Name,
            ["score"] = InsightEvidencePack.Round6(item.Score!.Value)
        };

        // With nothing ranked, the pack has no scores, top, bottom, leader, contributions or
        // weights keys. The renderer skips every section whose key is absent.
        if (ranked.Count == 0)
        {
            warnings.Add("no alternative has a score");
            pack["warnings"] = warnings;
            return pack;
        }

        var scores = ranked.Select(item => item.Score!.Value).ToList();
        pack["scores"] = new Dictionary<string, object?>
        {
            ["min"] = InsightEvidencePack.Round6(scores.Min()),
            ["max"] = InsightEvidencePack.Round6(scores.Max()),
            ["mean"] = InsightEvidencePack.Round6(scores.Average())
        };

        // The lists are stored as List<object?> because BuildBriefingHtml matches that exact type.
        // A list of any other element type would silently drop its section.
        pack["top"] = ranked.Take(topN).Select(item => (object?)Entry(item)).ToList();
        // Top and bottom never overlap: the skip is the larger of topN and count minus bottomN.
        // With 6 ranked, topN 5 and bottomN 3, it skips 5 and the bottom list holds only rank 6.
        // With 4 ranked it skips 5, so the bottom list is empty.
        pack["bottom"] = ranked.Skip(Math.Max(topN, ranked.Count - bottomN)).Select(item => (object?)Entry(item)).ToList();

        // Among tied top scores, this is the earliest row in the results table.
        var leader = ranked[0];
        // Exact comparison of the unrounded doubles. Two scores that differ only past the sixth
        // place are not counted as tied, even though both print the same.
        int tiedAtTop = ranked.Count(item => item.Score!.Value == leader.Score!.Value);
        var leaderEntry = Entry(leader);
        leaderEntry["tied_at_top"] = (long)tiedAtTop;

        // The runner-up may share the leader's score, in which case the margin is 0.
        var runnerUp = ranked.Count > 1 ? ranked[1] : null;
        if (runnerUp is not null)
        {
            leaderEntry["runner_up"] = Entry(runnerUp);
            leaderEntry["margin"] = InsightEvidencePack.Round6(leader.Score!.Value - runnerUp.Score!.Value);
        }
        pack["leader"] = leaderEntry;

        // The sensitivity analysis refers to the engine's own first-ranked
        // alternative, whichever co-holder of the top score that is.
        if (tiedAtTop > 1)
            warnings.Add($"{tiedAtTop} alternatives share the top score at the stored precision; " +
                "the sensitivity analysis refers to the engine's own first-ranked alternative");

        // keyed tells Contributions whether the results key is real or only a row position. A row
        // position must never be matched against ogc_fid.
        if (contributions?.Rows is { Count: > 0 })
            pack["contributions"] = Contributions(contributions, leader, runnerUp, keyColumn is not null, warnings);
        else
            warnings.Add("criterion contributions not available");

        if (sensitivity?.Rows is { Count: > 0 })
        {
            var weights = Weights(sensitivity);
            // Same rule as top and bottom: the renderer only accepts List<object?> here.
            pack["weights"] = weights.Cast<object?>().ToList();
            pack["fragility"] = Fragility(weights);
        }
        else
            warnings.Add("weight sensitivity not available");

        // Warnings stay a List<string>, which is the type the renderer's Warnings section matches.
        pack["warnings"] = warnings;
        return pack;
    }

    /// <summary>
    /// The flat contribution table: one row per top-level alternative, one column
    /// per criterion. Reported as the leader's own values, the runner-up's, and
    /// the per-criterion difference.
    /// </summary>
    static Dictionary<string, object?> Contributions(
        DataTable table,
        Alternative leader,
        Alternative? runnerUp,
        bool keyed,
        List<string> warnings)
    {
        // A criterion is any numeric column except the identifier, name, block and score columns.
        // Text columns never become criteria, even when they hold numbers.
        var criteria = table.Columns.Cast<DataColumn>()
            .Where(column => column.ColumnName is not ("ogc_fid" or "DisplayName" or "HBlockID" or "DecisionScore"))
            .Where(column => IsNumeric(column.DataType))
            .Select(column => column.ColumnName)
            .ToList();

        var nameColumn = Column(table, "DisplayName");
        var idColumn = Column(table, "ogc_fid");

        DataRow? Find(Alternative? item)
        {
            if (item is null)
                return null;
            var rows = table.Rows.Cast<DataRow>();
            // The results key is compared as invariant text through Scalar on both sides. A long 3
            // therefore matches an int 3 or the text "3", and double keys match only after both
            // are rounded to six places.
            if (keyed && idColumn is not null && item.Key is not null)
            {
                var key = Convert.ToString(item.Key, System.Globalization.CultureInfo.InvariantCulture);
                var byKey = rows.FirstOrDefault(row =>
                    string.Equals(Convert.ToString(Scalar(row[idColumn]), System.Globalization.CultureInfo.InvariantCulture),
                        key, StringComparison.Ordinal));
                if (byKey is not null)
                    return byKey;
            }
            // Without a key, a unique display name identifies the row.
            if (nameColumn is null || item.Name is null)
                return null;
            // Take(2) is enough to tell a unique name from a repeated one. A name shared by two or
            // more rows finds no row rather than guessing the first.
            var byName = rows.Where(row => string.Equals(Text(row[nameColumn]), item.Name, StringComparison.Ordinal)).Take(2).ToList();
            // A leader or runner-up found neither by key nor by a unique name yields null values.
            return byName.Count == 1 ? byName[0] : null;
        }

        // The runner-up's row is looked up separately. Its absence is not warned about, but
        // lead_by_criterion then stays out of the entry.
        var leaderRow = Find(leader);
        var runnerRow = Find(runnerUp);
        if (leaderRow is null)
            warnings.Add("the leader was not found in the contributions table");

        // A criterion whose value is missing maps to null rather than 0.
        Dictionary<string, object?>? Values(DataRow? row) => row is null
            ? null
            : criteria.ToDictionary(name => name, name =>
                Number(row[name]) is { } value ? (object?)InsightEvidencePack.Round6(value) : null);

        var entry = new Dictionary<string, object?>
        {
            ["criteria"] = criteria.Cast<object?>().ToList(),
            ["leader"] = Values(leaderRow),
            ["runner_up"] = Values(runnerRow)
        };

        if (leaderRow is not null && runnerRow is not null)
        {
            // A criterion is skipped when either row lacks a finite value. Differences are rounded
            // before sorting, and ties sort by criterion name in ordinal order.
            entry["lead_by_criterion"] = criteria
                .Select(name => new { name, leader = Number(leaderRow[name]), runner = Number(runnerRow[name]) })
                .Where(item => item.leader is not null && item.runner is not null)
                .Select(item => new { criterion = item.name,
                    difference = InsightEvidencePack.Round6(item.leader!.Value - item.runner!.Value) })
                .OrderByDescending(item => item.difference)
                .ThenBy(item => item.criterion, StringComparer.Ordinal)
                .Select(item => (object?)new Dictionary<string, object?>
                {
                    ["criterion"] = item.criterion,
                    ["difference"] = item.difference
                })
                .ToList();
        }

        return entry;
    }

    /// <summary>
    /// Reads the engine's flat sensitivity table - one row per weight with its
    /// priority value, Criticality% and the alternative that would tie the
    /// leader (UsurperName, empty when no such change exists). Columns are
    /// matched case-insensitively and null when absent.
    /// </summary>
    public static IReadOnlyList<SensitivityWeight> ReadSensitivity(DataTable table)
    {
        ArgumentNullException.ThrowIfNull(table);

        object? Field(DataRow row, string name)
        {
            var column = Column(table, name);
            return column is null ? null : row[column];
        }

        return table.Rows.Cast<DataRow>().Select(row =>
        {
            var usurper = Text(Field(row, "UsurperName"));
            // Only a missing, blank or sentinel usurper, matched case-insensitively, counts as "no
            // usurper". In that case Criticality%, the usurper key and the crossover weight are
            // all dropped, so a weight that cannot overturn the leader never carries a
            // criticality.
            bool noUsurper = usurper is null || string.Equals(usurper, NoUsurper, StringComparison.OrdinalIgnoreCase);

            // A missing weight or priority invents facts: null, never 0.
            return new SensitivityWeight(
                Text(Field(row, "WeightID")),
                Text(Field(row, "Criterion")),
                Int(Field(row, "CriterionHBlockID")),
                Text(Field(row, "SubCriterion")),
                Int(Field(row, "SubCriterionHBlockID")),
                Text(Field(row, "WeightValue")),
                Number(Field(row, "PriorityValue")) is { } priority ? InsightEvidencePack.Round6(priority) : null,
                noUsurper ? null
                    : Number(Field(row, "Criticality%")) is { } percent ? InsightEvidencePack.Round6(percent) : null,
                noUsurper ? null : usurper,
                noUsurper ? null : Text(Field(row, "UsurperOID")),
                noUsurper ? null : Text(Field(row, "CrossOverWeight")));
        }).ToList();
    }

    static List<Dictionary<string, object?>> Weights(DataTable table)
    {
        return ReadSensitivity(table)
            .Select(weight => new Dictionary<string, object?>
            {
                ["criterion"] = weight.Criterion,
                ["sub_criterion"] = weight.SubCriterion,
                ["weight"] = weight.Weight,
                ["priority"] = weight.Priority,
                ["criticality_pct"] = weight.CriticalityPct,
                ["usurper"] = weight.Usurper,
                ["usurper_key"] = weight.UsurperKey,
                ["crossover_weight"] = weight.CrossoverWeight,
                ["weight_id"] = weight.WeightId
            })
            // Most fragile first: the smaller the change needed to overturn the
            // leader, the more the headline result rests on that judgement.
            // Weights no change can overturn sort last.
            .OrderBy(weight => weight["criticality_pct"] is double percent ? percent : double.PositiveInfinity)
            .ThenBy(weight => weight["weight_id"] as string, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The alternatives the engine could name as the usurper, with how many
    /// weights each would overturn the leader on, so a reader sees at a glance
    /// whether the leader's fragility is one decision or many.
    /// </summary>
    static Dictionary<string, object?> Fragility(List<Dictionary<string, object?>> weights)
    {
        // This relies on Weights having sorted most fragile first. The first weight with a usurper
        // is then the one with the smallest criticality_pct. A usurper whose criticality failed to
        // parse sorts after every weight that has one.
        var usurpers = weights.Where(weight => weight["usurper"] is not null).ToList();

        var result = new Dictionary<string, object?>
        {
            ["weights"] = (long)weights.Count,
            ["weights_that_can_overturn"] = (long)usurpers.Count,
            // The single weight that costs the least to change is the leader's
            // most fragile judgement. Null when no change overturns the leader.
            ["most_critical"] = usurpers.FirstOrDefault() is { } first ? new Dictionary<string, object?>
            {
                ["criterion"] = first["criterion"],
                ["sub_criterion"] = first["sub_criterion"],
                ["criticality_pct"] = first["criticality_pct"],
                ["usurper"] = first["usurper"]
            } : null
        };

        // The cast cannot see null, because the list holds only weights whose usurper is set.
        result["usurpers"] = usurpers
            .GroupBy(weight => (string)weight["usurper"]!, StringComparer.Ordinal)
            .Select(group => new
            {
                name = group.Key,
                weights = group.Count()
            })
            .OrderByDescending(item => item.weights)
            .ThenBy(item => item.name, StringComparer.Ordinal)
            .Select(item => (object?)new Dictionary<string, object?>
            {
                ["name"] = item.name,
                ["weights"] = (long)item.weights
            })
            .ToList();
        return result;
    }

    /// <summary>
    /// Renders a CDP pack as a deterministic briefing: the leader, its criterion
    /// contributions and the weight-sensitivity table.
    /// </summary>
    public static string BuildBriefingHtml(Dictionary<string, object?> pack)
    {
        ArgumentNullException.ThrowIfNull(pack);

        // The styles are inline, so the briefing needs no external files.
        var html = new StringBuilder(
            "<!doctype html><html><head><meta charset='utf-8'><style>" +
            "body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222;background:#ffffff}" +
            "h1{font-size:18px}h2{font-size:15px;border-bottom:1px solid #ddd;padding-bottom:4px}" +
            "h3{font-size:13px;margin-bottom:4px}.muted{color:#666;font-size:12px}</style></head><body>");

        html.Append("<h1>EMDS Priority Briefing</h1>")
            .Append("<p class='muted'>Deterministic brief — every figure was computed by EMDS engines " +
                    "from the run's persisted results. No AI-generated content.</p>");

        var model = pack.GetValueOrDefault("model") as Dictionary<string, object?>;
        var scores = pack.GetValueOrDefault("scores") as Dictionary<string, object?>;

        html.Append("<h2>Result</h2>").Append(InsightBriefs.KvTable(
        [
            ("Model", model?.GetValueOrDefault("model_name") ?? model?.GetValueOrDefault("model_file")),
            ("Alternatives", pack.GetValueOrDefault("row_count")),
            ("Ranked", pack.GetValueOrDefault("ranked")),
            ("Score field", pack.GetValueOrDefault("score_field")),
            ("Highest score", InsightBriefs.Fmt(scores?.GetValueOrDefault("max"))),
            ("Mean score", InsightBriefs.Fmt(scores?.GetValueOrDefault("mean"))),
            ("Lowest score", InsightBriefs.Fmt(scores?.GetValueOrDefault("min")))
        ]));

        if (pack.GetValueOrDefault("leader") is Dictionary<string, object?> leader)
        {
            var runnerUp = leader.GetValueOrDefault("runner_up") as Dictionary<string, object?>;
            html.Append("<h2>First place</h2>").Append(InsightBriefs.KvTable(
            [
                ("Leader", Label(leader)),
                ("Leader's score", InsightBriefs.Fmt(leader.GetValueOrDefault("score"))),
                ("Runner-up", runnerUp is null ? null : Label(runnerUp)),
                ("Runner-up's score", InsightBriefs.Fmt(runnerUp?.GetValueOrDefault("score"))),
                ("Margin", InsightBriefs.Fmt(leader.GetValueOrDefault("margin"))),
                ("Alternatives sharing the top score", leader.GetValueOrDefault("tied_at_top"))
            ]));
        }

        // "Why it leads" appears only when both the leader and the runner-up rows were found.
        if (pack.GetValueOrDefault("contributions") is Dictionary<string, object?> contributions &&
            contributions.GetValueOrDefault("lead_by_criterion") is List<object?> lead)
        {
            var leaderValues = contributions.GetValueOrDefault("leader") as Dictionary<string, object?>;
            var runnerValues = contributions.GetValueOrDefault("runner_up") as Dictionary<string, object?>;
            html.Append("<h2>Why it leads</h2>")
                .Append("<p class='muted'>Each top-level criterion's contribution to the two decision scores.</p>")
                .Append(InsightBriefs.Table(
                    new List<string> { "Criterion", "Leader", "Runner-up", "Difference" },
                    lead.OfType<Dictionary<string, object?>>().Select(entry =>
                    {
                        // Per-alternative values are looked up by the criterion name. A missing
                        // name renders as blank, not as another criterion.
                        var name = entry.GetValueOrDefault("criterion") as string ?? "";
                        return new List<string>
                        {
                            InsightBriefs.Esc(name),
                            InsightBriefs.Esc(InsightBriefs.Fmt(leaderValues?.GetValueOrDefault(name))),
                            InsightBriefs.Esc(InsightBriefs.Fmt(runnerValues?.GetValueOrDefault(name))),
                            InsightBriefs.Esc(InsightBriefs.Fmt(entry.GetValueOrDefault("difference")))
                        };
                    }).ToList()));
        }

        foreach (var (listKey, heading) in new[] { ("top", "Highest ranked"), ("bottom", "Lowest ranked") })
        {
            // An empty top or bottom list, such as a bottom list that top already covers, renders
            // no section.
            if (pack.GetValueOrDefault(listKey) is List<object?> list and { Count: > 0 })
            {
                html.Append($"<h2>{heading}</h2>")
                    .Append(InsightBriefs.Table(
                        new List<string> { "Rank", "Alternative", "Key", "Score" },
                        list.OfType<Dictionary<string, object?>>().Select(item => new List<string>
                        {
                            InsightBriefs.Esc(item.GetValueOrDefault("rank")),
                            InsightBriefs.Esc((item.GetValueOrDefault("name") as string) ?? "—"),
                            InsightBriefs.Esc(InsightBriefs.Fmt(item.GetValueOrDefault("key"))),
                            InsightBriefs.Esc(InsightBriefs.Fmt(item.GetValueOrDefault("score")))
                        }).ToList()));
            }
        }

        if (pack.GetValueOrDefault("weights") is List<object?> weights and { Count: > 0 })
        {
            html.Append("<h2>How robust is first place?</h2>")
                .Append("<p class='muted'>From the CDP engine's sensitivity analysis. Criticality is the change, " +
                        "in percentage points of a weight's priority value, at which another alternative would tie " +
                        "the leader; the smaller it is, the more first place depends on that weight. Most fragile " +
                        "first.</p>")
                .Append(InsightBriefs.Table(
                    new List<string>
                    {
                        "Criterion", "Sub-criterion", "Weight", "Priority",
                        "Criticality (points)", "Would be overtaken by", "At weight"
                    },
                    weights.OfType<Dictionary<string, object?>>().Select(weight => new List<string>
                    {
                        InsightBriefs.Esc(weight.GetValueOrDefault("criterion")),
                        InsightBriefs.Esc(weight.GetValueOrDefault("sub_criterion")),
                        InsightBriefs.Esc(weight.GetValueOrDefault("weight")),
                        InsightBriefs.Esc(InsightBriefs.Fmt(weight.GetValueOrDefault("priority"))),
                        InsightBriefs.Esc(InsightBriefs.Fmt(weight.GetValueOrDefault("criticality_pct"))),
                        InsightBriefs.Esc(UsurperLabel(weight) ?? "No single change overturns the leader"),
                        InsightBriefs.Esc(weight.GetValueOrDefault("crossover_weight") ?? "—")
                    }).ToList()));
        }

        if (pack.GetValueOrDefault("warnings") is List<string> warnings and { Count: > 0 })
        {
            html.Append("<h2>Warnings</h2><ul>")
                .Append(string.Concat(warnings.Select(warning =>
                    "<li>" + InsightBriefs.Esc(warning) + "</li>")))
                .Append("</ul>");
        }

        return html.Append("</body></html>").ToString();
    }

    static string Label(Dictionary<string, object?> entry)
    {
        var name = entry.GetValueOrDefault("name") as string;
        var key = InsightBriefs.Fmt(entry.GetValueOrDefault("key"));
        // With no display name, the label is the key alone.
        return string.IsNullOrWhiteSpace(name) ? key : $"{name} ({key})";
    }

    static string? UsurperLabel(Dictionary<string, object?> weight)
    {
        if (weight.GetValueOrDefault("usurper") is not string name)
            return null;
        // The usurper key is appended only when it is non-empty text.
        return weight.GetValueOrDefault("usurper_key") is string key and { Length: > 0 }
            ? $"{name} ({key})"
            : name;
    }

    // ------------------------------------------------------------- SQLite / DataTable

    static DataColumn? Column(DataTable table, string? name)
    {
        // A blank or null name means the column was not asked for. It never matches a column.
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return table.Columns.Cast<DataColumn>().FirstOrDefault(column =>
                   string.Equals(column.ColumnName, name, StringComparison.Ordinal))
               ?? table.Columns.Cast<DataColumn>().FirstOrDefault(column =>
                   string.Equals(column.ColumnName, name, StringComparison.OrdinalIgnoreCase));
    }

    static bool IsNumeric(Type type) =>
        type == typeof(double) || type == typeof(float) || type == typeof(decimal) ||
        type == typeof(int) || type == typeof(long) || type == typeof(short);

    /// <summary>A finite number, tolerating REAL/INTEGER/TEXT storage; else null.</summary>
    static double? Number(object? value)
    {
        switch (value)
        {
            case null or DBNull:
                return null;
            // NaN and the infinities become null, so they can never become a score, a difference
            // or a criticality.
            case double number when double.IsFinite(number):
                return number;
            case double:
                return null;
            case float number when float.IsFinite(number):
                return number;
            case float:
                return null;
            // A decimal is always finite, but it may lose precision when converted to double.
            case decimal number:
                return (double)number;
            case int or long or short or byte:
                return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            // Text parses with the invariant culture and no group separators. "0.25" gives 0.25,
            // "1,5" gives null, and an overflowing "1e400" parses to infinity and is then
            // rejected.
            case string text
                when double.TryParse(text,
                         System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture,
                         out var parsed) && double.IsFinite(parsed):
                return parsed;
            default:
                return null;
        }
    }

    /// <summary>A scalar stored value: integers as long, doubles rounded to six places, anything else as text.</summary>
    static object? Scalar(object? value)
    {
        // Float, decimal and other types fall through to invariant text, so a key's form depends
        // on its stored type.
        return value switch
        {
            null or DBNull => null,
            int or long or short or byte => Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture),
            double number => InsightEvidencePack.Round6(number),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    static string? Text(object? value)
    {
        if (value is null or DBNull)
            return null;
        // Whitespace-only text becomes null, the same as a missing value.
        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
        return text is { Length: > 0 } ? text : null;
    }

    /// <summary>A parsed CDP sensitivity row, in the engine's own vocabulary.</summary>
    public sealed record SensitivityWeight(
        string? WeightId,
        string? Criterion,
        int? CriterionHBlockId,
        string? SubCriterion,
        int? SubCriterionHBlockId,
        string? Weight,
        double? Priority,
        double? CriticalityPct,
        string? Usurper,
        string? UsurperKey,
        string? CrossoverWeight);

    /// <summary>An alternative as the engine lists it, identified by its own key.</summary>
    sealed record Alternative(object? Key, string? Name, double? Score, int Index);

    /// <summary>A whole number within the range of int; else null.</summary>
    internal static int? Int(object? value)
    {
        var number = Number(value);
        // Example: 3.0 gives 3, 3.5 gives null, and 3e10 gives null because it is outside the int
        // range. The text "7" gives 7 through Number.
        return number is { } integral && integral == Math.Floor(integral) &&
            integral is >= int.MinValue and <= int.MaxValue
            ? (int)integral
            : null;
    }
}
