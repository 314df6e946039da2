/*
 * Splits a NetWeaver result table into the rows whose object id was picked on the map and all
 * other rows, then builds a keyed dictionary pack that compares the two groups topic by topic.
 * Build partitions the rows and sorts topic columns into truth-valued and calculated ones by their
 * value range. It then computes per-group figures with Stats and, when a topic tree is given,
 * counts per feature which child of each parent scored lowest. BuildBriefingHtml reads that pack
 * back by the same keys and renders it as an HTML page, so the key names and value types Build
 * writes must match what it pattern-matches. LowestChildCounts repeats the lowest-child count over
 * all rows, without the selection split.
 */
using System.Data;
using System.Globalization;
using System.Text;

namespace Emds.Core.Insight;

/// <summary>
/// Compares a selection drawn on the map with the rest of the result: where the selection scores
/// low, and where NetWeaver lowered it as the weakest child of an AND parent. The second is what a
/// non-technical reader cannot see in a map and cannot get from a grouped mean.
///
/// Every topic is reported twice, because EMDS results come in two kinds. A truth value is -1..+1
/// and has classes, and the selections rank by relative truth. A calculated value is whatever the
/// model measured, in the model's own units, and no EMDS selection uses it; it is summarised as its
/// range and listed apart after the topics.
/// </summary>
public static class InsightSelectionPack
{
    /// <summary>
    /// Written into the pack's "kind" entry so a reader of the pack can tell which builder produced
    /// it.
    /// </summary>
    public const string Kind = "selection_compare";

    /// <summary>
    /// The field names a narrator may cite besides topic names; each one is also a key that Build
    /// or Stats writes into the pack.
    /// </summary>
    public static readonly IReadOnlyList<string> CitableFields = ["selection", "rest", "mean_difference", "mean", "min", "max", "count", "no_data", "row_count"];

    /// <summary>
    /// Its claim that topics are listed most-negative first holds only while Build keeps sorting
    /// topics by mean_difference ascending.
    /// </summary>
    public const string NarrationNotes =
        "This pack compares the features selected on the map with the rest of the same NetWeaver result.\n" +
        "- topics[].selection and topics[].rest give each group's truth-value statistics (-1 no support ... +1 full support) and class counts.\n" +
        "- topics[].mean_difference is the selection's mean minus the rest's; negative means the selection scores lower. Topics are listed most-negative first.\n" +
        "- lowest_children counts, per parent topic, how often each child topic was the lowest-scoring child of a feature, in the selection and in the rest. Under an AND parent that child limits the parent.\n" +
        "- calculated_topics are calculated values in the model's own units, not truth values: they have no classes and are not ranked.\n" +
        "- In key_numbers, name each number after a topic in the pack, or use one of: " + CitableFieldList + ".\n" +
        "- Compare the groups; do not claim causes.";

    /// <summary>
    /// A const, because NarrationNotes is a constant expression and can only concatenate other
    /// constants; it spells out the same names as CitableFields, so change both together.
    /// </summary>
    private const string CitableFieldList = "selection, rest, mean_difference, mean, min, max, count, no_data, row_count";

    /// <summary>
    /// topicColumns maps a topic name to a column name and, when empty, is replaced by column-name
    /// detection. maxListed caps only the "listed" sample, never the counts or statistics.
    /// </summary>
    public static Dictionary<string, object?> Build(
        DataTable results,
        IReadOnlyCollection<int> selectedObjectIds,
        IReadOnlyDictionary<string, string>? topicColumns = null,
        IReadOnlyList<InsightHierarchyNode>? topicTree = null,
        string objectIdField = "OBJECTID",
        string? nameField = null,
        int maxListed = 20)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(selectedObjectIds);

        // Collected through every step and stored under "warnings" on both return paths, so the
        // pack always has that key.
        List<string> warnings = [];
        Dictionary<string, object?> pack = new()
        {
            ["schema_version"] = "insight-pack/1",
            ["kind"] = Kind,
            ["row_count"] = (long)results.Rows.Count,
        };

        // Without the id column no row can be matched, so the pack returns with only row_count and
        // the warning, and has no groups or topics.
        DataColumn? oidColumn = Column(results, objectIdField);
        if (oidColumn is null)
        {
            warnings.Add($"the result has no {objectIdField} column, so the selection cannot be matched");
            pack["warnings"] = warnings;
            return pack;
        }
        DataColumn? nameColumn = Column(results, nameField);

        // The set drops duplicate selected ids. A row whose id cannot be read as an int can never
        // match, so it lands in the rest.
        HashSet<int> selected = [.. selectedObjectIds];
        List<DataRow> selection = [];
        List<DataRow> rest = [];
        foreach (DataRow row in results.Rows)
        {
            int? id = ObjectId(row[oidColumn]);
            (id is int value && selected.Contains(value) ? selection : rest).Add(row);
        }
        // Counts distinct ids, not rows: selected {5, 7, 9} against a result holding id 5 twice
        // and id 7 once gives 3 − 2 = 1 missing, while selection.Count is 3.
        int missing = selected.Count - selection.Select(row => ObjectId(row[oidColumn])).Distinct().Count();
        if (missing > 0)
            warnings.Add($"{missing} selected feature(s) are not rows of this result");
        // An empty group still gets statistics; its means are then null, so every mean_difference
        // is null as well.
        if (selection.Count == 0)
            warnings.Add("no selected feature is a row of this result");
        if (rest.Count == 0)
            warnings.Add("every feature is selected, so there is nothing to compare against");

        // Every selection row matched an int id, so "key" is never null here; the sample is the
        // lowest ids, for example ids 1..20 when maxListed is 20.
        pack["selection"] = new Dictionary<string, object?>
        {
            ["count"] = (long)selection.Count,
            ["listed"] = selection.OrderBy(row => ObjectId(row[oidColumn])).Take(maxListed).Select(row => (object?)new Dictionary<string, object?>
            {
                ["key"] = ObjectId(row[oidColumn]) is int id ? (long)id : null,
                ["name"] = nameColumn is null ? null : Text(row[nameColumn]),
            }).ToList(),
        };
        pack["rest"] = new Dictionary<string, object?> { ["count"] = (long)rest.Count };

        (List<(DataColumn Column, string Name)> truthValued, List<(DataColumn Column, string Name)> calculated)
            = SplitTruthValued(results, TopicColumns(results, topicColumns));
        // Both lists empty means no column was found, either by the given map or by the topic-name
        // test.
        if (truthValued.Count == 0 && calculated.Count == 0)
            warnings.Add("no NetWeaver topic columns in the result");

        pack["topics"] = truthValued
            .Select(topic =>
            {
                // Both groups are measured on the same column, so their counts add up to
                // row_count.
                var selectionStats = Stats(selection, topic.Column);
                var restStats = Stats(rest, topic.Column);
                return new Dictionary<string, object?>
                {
                    ["name"] = topic.Name,
                    ["column"] = topic.Column.ColumnName,
                    ["selection"] = selectionStats,
                    ["rest"] = restStats,
                    ["mean_difference"] = selectionStats["mean"] is double mean
                        && restStats["mean"] is double restMean
                        ? InsightEvidencePack.Round6(mean - restMean)
                        : null,
                };
            })
            .OrderBy(topic => topic["mean_difference"] is double difference ? difference : double.PositiveInfinity)
            .ThenBy(topic => (string)topic["name"]!, StringComparer.Ordinal)
            .ThenBy(topic => (string)topic["column"]!, StringComparer.Ordinal)
            .Cast<object?>()
            .ToList();

        if (calculated.Count > 0)
        {
            // A calculated value is in the model's own units, so it is reported without classes.
            pack["calculated_topics"] = calculated
                .OrderBy(topic => topic.Name, StringComparer.Ordinal)
                .ThenBy(topic => topic.Column.ColumnName, StringComparer.Ordinal)
                .Select(topic => (object?)new Dictionary<string, object?>
                {
                    ["name"] = topic.Name,
                    ["column"] = topic.Column.ColumnName,
                    ["selection"] = Stats(selection, topic.Column, truthValued: false),
                    ["rest"] = Stats(rest, topic.Column, truthValued: false),
                })
                .ToList();
        }

        // Only truth-valued topics take part, so a calculated child is never a candidate for the
        // lowest child; without a tree the key is absent.
        if (topicTree is not null && topicTree.Count > 0)
            pack["lowest_children"] = LowestChildren(topicTree, truthValued, selection, rest);

        pack["warnings"] = warnings;
        return pack;
    }

    /// <summary>A NetWeaver result carries two kinds of topic column: the truth-valued ones, on a
    /// -1..+1 scale with class codes, and the calculated ones, in the model's own units. A column
    /// that is not on the truth scale is a calculated value whatever the study calls it.</summary>
    private static (List<(DataColumn Column, string Name)> TruthValued, List<(DataColumn Column, string Name)> Calculated)
        SplitTruthValued(DataTable results, IReadOnlyList<(DataColumn Column, string Name)> topics)
    {
        // A topic lands in exactly one list; the truth-valued list keeps the order TopicColumns
        // gave.
        List<(DataColumn Column, string Name)> truthValued = [];
        List<(DataColumn Column, string Name)> calculated = [];
        foreach (var topic in topics)
        {
            // Scans every row of the whole table, not just one group. A column whose cells are all
            // empty or no-data still counts as truth-valued because All on no values is true;
            // values 0.3, -0.8 and 12 make it calculated.
            bool isTruthValued = results.Rows.Cast<DataRow>()
                .Select(row => Number(row[topic.Column]))
                .OfType<double>()
                .Where(value => !InsightTruthValues.IsNoData(value))
                .All(value => value >= -1.0 && value <= 1.0);
            (isTruthValued ? truthValued : calculated).Add(topic);
        }
        return (truthValued, calculated);
    }

    /// <summary>
    /// Returns (column, topic name) pairs, the list that Build and LowestChildCounts both split
    /// into truth-valued and calculated topics.
    /// </summary>
    internal static List<(DataColumn Column, string Name)> TopicColumns(DataTable results, IReadOnlyDictionary<string, string>? topicColumns)
    {
        if (topicColumns is { Count: > 0 })
        {
            // With an explicit map, pairs are ordered by topic name. A pair is dropped when its
            // column is not in the table or its trimmed name is blank.
            return topicColumns
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => (Column: Column(results, pair.Value), Name: pair.Key.Trim()))
                .Where(topic => topic.Column is not null && topic.Name.Length > 0)
                .Select(topic => (topic.Column!, topic.Name))
                .ToList();
        }

        // Without a map, every column that InsightEvidencePack accepts as a topic result column is
        // used, in table order.
        return results.Columns.Cast<DataColumn>()
            .Where(column => InsightEvidencePack.IsTopicResultColumn(column.ColumnName))
            .Select(column => (column, TopicName(column.ColumnName)))
            .ToList();
    }

    /// <summary>
    /// Values that are not numbers, are null or are no-data codes are left out of count, mean, min
    /// and max.
    /// </summary>
    private static Dictionary<string, object?> Stats(IReadOnlyList<DataRow> rows, DataColumn column, bool truthValued = true)
    {
        List<double> values = rows.Select(row => Number(row[column]))
            .OfType<double>()
            .Where(value => !InsightTruthValues.IsNoData(value))
            .ToList();
        Dictionary<string, object?> stats = new()
        {
            ["count"] = (long)values.Count,
            ["no_data"] = (long)(rows.Count - values.Count),
            ["mean"] = values.Count > 0 ? InsightEvidencePack.Round6(values.Average()) : null,
            ["min"] = values.Count > 0 ? InsightEvidencePack.Round6(values.Min()) : null,
            ["max"] = values.Count > 0 ? InsightEvidencePack.Round6(values.Max()) : null,
        };
        if (!truthValued)
            return stats;

        // Seeding every label with 0 makes each class appear in the pack even when no value falls
        // in it.
        SortedDictionary<string, object?> classes = new(StringComparer.Ordinal);
        foreach (string label in InsightTruthValues.ClassLabels)
            classes[label] = 0L;
        foreach (double value in values)
        {
            // A value whose class is null, or not one of ClassLabels, adds to count but to no
            // class.
            if (InsightTruthValues.Classify(value) is { } label && classes.ContainsKey(label))
                classes[label] = (long)classes[label]! + 1L;
        }
        // Copied into a plain Dictionary<string, object?> of boxed longs, the exact type and value
        // type ClassMix pattern-matches.
        stats["classes"] = classes.ToDictionary(pair => pair.Key, pair => pair.Value);
        return stats;
    }

    /// <summary>
    /// One row of LowestChildCounts: how many features had Child as the lowest-scoring child of
    /// Parent.
    /// </summary>
    public sealed record LowestChildCount(string Parent, string Child, long Count);

    /// <summary>How often each child was its parent's lowest-scoring child, per feature rather than
    /// per class count, so a count of 40 means 40 features and not 40 classes.</summary>
    public static IReadOnlyList<LowestChildCount> LowestChildCounts(
        DataTable results,
        IReadOnlyDictionary<string, string>? topicColumns,
        IReadOnlyList<InsightHierarchyNode> topicTree)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(topicTree);
        // Every row of the table is counted; there is no selection split here.
        List<DataRow> rows = results.Rows.Cast<DataRow>().ToList();
        List<(DataColumn Column, string Name)> truthValued = SplitTruthValued(results, TopicColumns(results, topicColumns)).TruthValued;
        (List<(string Parent, List<string> Children)> parents, Dictionary<string, DataColumn> columnByTopic)
            = ParentsWithScoredChildren(topicTree, truthValued);
        // Children that were never lowest are kept with a count of 0. Ordering is by parent, then
        // highest count first, then child name.
        return [.. parents
            .SelectMany(item => CountLowest(rows, item.Children, columnByTopic)
                .Select(pair => new LowestChildCount(item.Parent, pair.Key, pair.Value)))
            .OrderBy(count => count.Parent, StringComparer.Ordinal)
            .ThenByDescending(count => count.Count)
            .ThenBy(count => count.Child, StringComparer.Ordinal)];
    }

    /// <summary>Every parent with more than one scoring child, named by its exact casing and its
    /// children in sorted order.</summary>
    private static (List<(string Parent, List<string> Children)> Parents, Dictionary<string, DataColumn> ColumnByTopic)
        ParentsWithScoredChildren(
            IReadOnlyList<InsightHierarchyNode> tree,
            IReadOnlyList<(DataColumn Column, string Name)> topicColumns)
    {
        // Lookup ignores case, so a tree name "soil" finds the column for topic "Soil"; when two
        // topic names differ only in case, the first one kept wins.
        Dictionary<string, DataColumn> columnByTopic = new(StringComparer.OrdinalIgnoreCase);
        foreach ((DataColumn column, string name) in topicColumns)
            columnByTopic.TryAdd(name, column);

        // Parents group by trimmed name with case intact, so "Soil" and "soil" are two parents.
        // Children without a truth-valued column are dropped. Case-only duplicates keep the first
        // occurrence. A parent with fewer than two children left has nothing to compare and is
        // dropped.
        List<(string Parent, List<string> Children)> parents = tree
            .Where(node => !string.IsNullOrWhiteSpace(node.Parent))
            .GroupBy(node => node.Parent!.Trim(), StringComparer.Ordinal)
            .Select(group => (group.Key, Children: group
                .Select(node => node.Name.Trim())
                .Where(child => columnByTopic.ContainsKey(child))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(child => child, StringComparer.Ordinal)
                .ToList()))
            .Where(item => item.Children.Count >= 2)
            .OrderBy(item => item.Key, StringComparer.Ordinal)
            .ToList();
        return (parents, columnByTopic);
    }

    private static Dictionary<string, long> CountLowest(
        IReadOnlyList<DataRow> rows,
        List<string> children,
        Dictionary<string, DataColumn> columnByTopic)
    {
        // Seeded at zero so every child shows up even if it is never lowest; columnByTopic[child]
        // cannot miss because the children were filtered against it.
        Dictionary<string, long> counts = children.ToDictionary(child => child, _ => 0L, StringComparer.Ordinal);
        foreach (DataRow row in rows)
        {
            // Reset for each feature, so each row adds at most one to one child.
            string? lowest = null;
            double lowestValue = double.PositiveInfinity;
            foreach (string child in children)
            {
                // Empty or no-data cells are skipped, so a child without a score cannot be lowest.
                if (Number(row[columnByTopic[child]]) is not { } value || InsightTruthValues.IsNoData(value))
                    continue;
                // With children A=0.2, B=-0.4 and C=-0.4 in sorted order, B is counted, because
                // C's -0.4 is not below B's.
                if (value >= lowestValue)
                    continue;
                lowest = child;
                lowestValue = value;
            }
            // Strict comparison keeps the first child on a tie.
            if (lowest is not null)
                counts[lowest]++;
        }
        return counts;
    }

    /// <summary>
    /// Counts the same parents and children separately for the selection and the rest, so the two
    /// counts per child can be compared.
    /// </summary>
    private static List<object?> LowestChildren(
        IReadOnlyList<InsightHierarchyNode> tree,
        IReadOnlyList<(DataColumn Column, string Name)> topicColumns,
        IReadOnlyList<DataRow> selection,
        IReadOnlyList<DataRow> rest)
    {
        (List<(string Parent, List<string> Children)> parents, Dictionary<string, DataColumn> columnByTopic)
            = ParentsWithScoredChildren(tree, topicColumns);

        return [.. parents.Select(item =>
        {
            Dictionary<string, long> inSelection = CountLowest(selection, item.Children, columnByTopic);
            Dictionary<string, long> inRest = CountLowest(rest, item.Children, columnByTopic);
            return (object)new Dictionary<string, object?>
            {
                ["parent"] = item.Parent,
                ["children"] = item.Children
                    .Select(child => (Child: child, Selection: inSelection[child], InRest: inRest[child]))
                    .OrderByDescending(entry => entry.Selection)
                    .ThenBy(entry => entry.Child, StringComparer.Ordinal)
                    .Select(entry => (object?)new Dictionary<string, object?>
                    {
                        ["topic"] = entry.Child,
                        ["selection"] = entry.Selection,
                        ["rest"] = entry.InRest,
                    })
                    .ToList(),
            };
        })];
    }

    /// <summary>The selection and the rest as two lists, then each NetWeaver topic's mean under
    /// each, the topics where the selection scored lowest relative to the rest, and how often each
    /// child topic was a feature's lowest-scoring child.</summary>
    public static string BuildBriefingHtml(Dictionary<string, object?> pack)
    {
        // Reads the pack only through its keys and type tests, so a pack from the early return,
        // which has no groups or topics, still renders.
        ArgumentNullException.ThrowIfNull(pack);
        StringBuilder html = new("<!doctype html><html><head><meta charset='utf-8'><style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222;background:#ffffff}h1{font-size:18px}h2{font-size:15px;border-bottom:1px solid #ddd;padding-bottom:4px}h3{font-size:13px;margin-bottom:4px}.muted{color:#666;font-size:12px}</style></head><body>");
        html.Append("<h1>EMDS Selection Comparison</h1>")
            .Append("<p class='muted'>Deterministic brief — every figure was computed by EMDS engines from the run's persisted results. No AI-generated content.</p>");

        // The `as` casts give null when a key is absent, and KvTable is then handed null for that
        // count.
        var selection = pack.GetValueOrDefault("selection") as Dictionary<string, object?>;
        var rest = pack.GetValueOrDefault("rest") as Dictionary<string, object?>;
        html.Append("<h2>Groups</h2>").Append(InsightBriefs.KvTable(
        [
            ("Features in the result", pack.GetValueOrDefault("row_count")),
            ("Selected on the map", selection is null ? null : selection.GetValueOrDefault("count")),
            ("The rest", rest is null ? null : rest.GetValueOrDefault("count")),
        ]));
        if (selection?.GetValueOrDefault("listed") is List<object?> listed && listed.Count > 0)
        {
            // Names and keys are joined first and the whole string is escaped once; an ellipsis is
            // added when the count exceeds the sample, for example 35 selected with 20 listed.
            html.Append($"<p class='muted'>Selected: {InsightBriefs.Esc(string.Join(", ", listed.OfType<Dictionary<string, object?>>().Select(Label)))}" +
                (selection.GetValueOrDefault("count") is long totalSelected && totalSelected > listed.Count ? ", …" : "") + "</p>");
        }

        // Rows render in the pack's order, so the table follows Build's sort by mean_difference.
        if (pack.GetValueOrDefault("topics") is List<object?> topics && topics.Count > 0)
        {
            html.Append("<h2>Topics, the selection's lowest relative scores first</h2>");
            html.Append(InsightBriefs.Table(
                ["Topic", "Selected mean", "Rest mean", "Difference", "Selected classes", "Rest classes"],
                topics.OfType<Dictionary<string, object?>>().Select(topic =>
                {
                    var inSelection = topic.GetValueOrDefault("selection") as Dictionary<string, object?>;
                    var inRest = topic.GetValueOrDefault("rest") as Dictionary<string, object?>;
                    return new List<string>
                    {
                        InsightBriefs.Esc(topic.GetValueOrDefault("name")),
                        InsightBriefs.Esc(InsightBriefs.Fmt(inSelection is null ? null : inSelection.GetValueOrDefault("mean"))),
                        InsightBriefs.Esc(InsightBriefs.Fmt(inRest is null ? null : inRest.GetValueOrDefault("mean"))),
                        InsightBriefs.Esc(InsightBriefs.Fmt(topic.GetValueOrDefault("mean_difference"))),
                        ClassMix(inSelection),
                        ClassMix(inRest),
                    };
                }).ToList()));
        }

        if (pack.GetValueOrDefault("calculated_topics") is List<object?> calculated && calculated.Count > 0)
        {
            html.Append("<h2>Calculated topics</h2>")
                .Append("<p class='muted'>Calculated values in the model's own units, not truth values: no classes, not ranked.</p>");
            // Shows range instead of class counts because calculated values have no classes.
            html.Append(InsightBriefs.Table(
                ["Topic", "Selected mean", "Rest mean", "Selected range", "Rest range"],
                calculated.OfType<Dictionary<string, object?>>().Select(topic =>
                {
                    var inSelection = topic.GetValueOrDefault("selection") as Dictionary<string, object?>;
                    var inRest = topic.GetValueOrDefault("rest") as Dictionary<string, object?>;
                    return new List<string>
                    {
                        InsightBriefs.Esc(topic.GetValueOrDefault("name")),
                        InsightBriefs.Esc(InsightBriefs.Fmt(inSelection is null ? null : inSelection.GetValueOrDefault("mean"))),
                        InsightBriefs.Esc(InsightBriefs.Fmt(inRest is null ? null : inRest.GetValueOrDefault("mean"))),
                        Range(inSelection),
                        Range(inRest),
                    };
                }).ToList()));
        }

        if (pack.GetValueOrDefault("lowest_children") is List<object?> lowest && lowest.Count > 0)
        {
            html.Append("<h2>Lowest-scoring child topic</h2>")
                .Append("<p class='muted'>How often each child topic was a feature's lowest child. Under an AND parent, that child limits the parent.</p>");
            foreach (Dictionary<string, object?> item in lowest.OfType<Dictionary<string, object?>>())
            {
                html.Append($"<h3>{InsightBriefs.Esc(item.GetValueOrDefault("parent"))}</h3>");
                // A missing or mistyped "children" entry renders as an empty table rather than
                // failing.
                html.Append(InsightBriefs.Table(
                    ["Child topic", "Selected features", "Other features"],
                    ((item.GetValueOrDefault("children") as List<object?>) ?? [])
                        .OfType<Dictionary<string, object?>>()
                        .Select(child => new List<string>
                        {
                            InsightBriefs.Esc(child.GetValueOrDefault("topic")),
                            InsightBriefs.Esc(child.GetValueOrDefault("selection")),
                            InsightBriefs.Esc(child.GetValueOrDefault("rest")),
                        }).ToList()));
            }
        }

        // The type test matches the List<string> Build stores; a warnings entry of any other type
        // is not rendered.
        if (pack.GetValueOrDefault("warnings") is List<string> warnings && warnings.Count > 0)
            html.Append("<h2>Warnings</h2><ul>").Append(string.Concat(warnings.Select(warning => "<li>" + InsightBriefs.Esc(warning) + "</li>"))).Append("</ul>");

        return html.Append("</body></html>").ToString();
    }

    private static string ClassMix(Dictionary<string, object?>? stats)
    {
        // Calculated topics carry no "classes" entry, so they render as a dash here.
        if (stats?.GetValueOrDefault("classes") is not Dictionary<string, object?> classes)
            return "—";
        // Follows ClassLabels order and shows only classes with a count above zero, for example
        // "High 4, Low 1"; if none are above zero the result is a dash.
        string mix = string.Join(", ", InsightTruthValues.ClassLabels
            .Where(label => classes.GetValueOrDefault(label) is long count && count > 0)
            .Select(label => $"{InsightBriefs.Esc(label)} {classes[label]}"));
        return mix.Length == 0 ? "—" : mix;
    }

    private static string Range(Dictionary<string, object?>? stats)
    {
        // min is null only when the group had no valid values, so then a dash is shown in place of
        // a range.
        return stats?.GetValueOrDefault("min") is null
            ? "—"
            : InsightBriefs.Esc(InsightBriefs.Fmt(stats["min"]) + " to " + InsightBriefs.Fmt(stats.GetValueOrDefault("max")));
    }

    private static string Label(Dictionary<string, object?> entry)
    {
        // A feature with name "North" and key 12 renders as "North (12)"; without a name it is
        // just "12".
        string? name = entry.GetValueOrDefault("name") as string;
        string key = InsightBriefs.Fmt(entry.GetValueOrDefault("key"));
        return string.IsNullOrWhiteSpace(name) ? key : $"{name} ({key})";
    }

    /// <summary>The addressing EMDS topic columns use, shared with InsightEvidencePack which turns
    /// a column name back into a topic name. Falls back to the column name when it is not one.</summary>
    private static string TopicName(string columnName)
    {
        string? topicName = InsightEvidencePack.ColumnToTopicName(columnName);
        // Falls back to the raw column name when InsightEvidencePack returns null or an empty
        // name.
        return string.IsNullOrEmpty(topicName) ? columnName : topicName;
    }

    private static DataColumn? Column(DataTable table, string? name)
    {
        // An exact match comes first, so when two columns differ only in case the one with the
        // given casing wins; a blank name gives null.
        return string.IsNullOrWhiteSpace(name)
            ? null
            : table.Columns.Cast<DataColumn>().FirstOrDefault(column => string.Equals(column.ColumnName, name, StringComparison.Ordinal))
              ?? table.Columns.Cast<DataColumn>().FirstOrDefault(column => string.Equals(column.ColumnName, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 12L and 12.0 give 12; 12.5, an out-of-range long, a decimal or a string give null, and such
    /// a row cannot be selected.
    /// </summary>
    private static int? ObjectId(object value) => value switch
    {
        int i => i,
        long l when l >= int.MinValue && l <= int.MaxValue => (int)l,
        short s => s,
        double d when d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue => (int)d,
        _ => null,
    };

    /// <summary>
    /// Text cells such as "0.5" give null, so they count as no_data and never decide whether a
    /// column is truth-valued.
    /// </summary>
    private static double? Number(object? value)
    {
        return value switch
        {
            null or DBNull => null,
            double d => d,
            float f => f,
            decimal m => (double)m,
            int or long or short or byte => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            _ => null,
        };
    }

    private static string? Text(object? value)
    {
        // Whitespace-only text becomes null, so the listed entry then has no name and Label shows
        // only the key.
        return value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() is { Length: > 0 } text ? text : null;
    }
}
