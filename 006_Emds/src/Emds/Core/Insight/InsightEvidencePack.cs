/*
 * Builds versioned evidence packs as nested string-keyed dictionaries, for a result table (run
 * pack), one evaluated row (feature pack) or a logic model (model pack), and derives content
 * hashes from them. Each builder turns loosely typed input maps and DataTable cells into plain
 * scalars through shared helpers such as AsDouble, JsonScalar and Round6. It rounds floating
 * values to six digits and sorts lists by ordinal or name order, so that equal content yields
 * equal canonical JSON. SemanticCore then strips run identity, provenance, warnings and physical
 * column or field names from any pack, so CoreHash can compare analytic content across runs while
 * PackHash covers the whole pack.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Emds.Core.Insight;

/// <summary>
/// Evidence-pack builders: bound, validated, versioned payloads describing a
/// run, a feature, or the logic model (<c>insight-pack/1</c>), plus their
/// content hashes over the semantic core (<c>insight-core/1</c>).
/// </summary>
public static class InsightEvidencePack
{
    /// <summary>
    /// Written into every pack as schema_version, so it is part of what PackHash covers; changing
    /// it changes every pack hash.
    /// </summary>
    public const string PackSchemaVersion = "insight-pack/1";
    /// <summary>
    /// Written into every semantic core as core_version, so changing it changes every CoreHash even
    /// when the analytic content is the same.
    /// </summary>
    public const string CoreSchemaVersion = "insight-core/1";
    /// <summary>
    /// Maximum length of a documentation string, ellipsis included, used both for node hints and
    /// for the combined documentation attached to model topics.
    /// </summary>
    private const int DocTextLimit = 500;
    /// <summary>
    /// Shared label for empty cells: it is a fixed key in every ClassDistribution result and the
    /// class given to a null or DBNull trace value in feature packs.
    /// </summary>
    private const string NoDataLabel = "No data";

    /// <summary>
    /// Matches "nw", optional digits and one or two underscores at the start, ignoring case.
    /// "NW3_Habitat" and "nw1__Water_Quality" match, "network_x" does not. IsTopicResultColumn also
    /// rejects names ending "__dd", which hold the companion dd values. ColumnToTopicName removes
    /// the prefix and turns the remaining underscores into spaces, so "nw1__Water_Quality" becomes
    /// "Water Quality" and the original name cannot be recovered from it.
    /// </summary>
    private static readonly Regex TopicColumnPrefix =
        new(@"^nw\d*_{1,2}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Pack metadata paths that identify a run (never part of the semantic core).</summary>
    private static readonly string[] RunIdentityKeys =
    {
        "execution_id", "workflow_step_id", "workflow_name", "engine_type", "model_file",
        "output_table_name", "database_path", "status", "started", "completed", "duration_ms",
        "rows_processed",
    };

    /// <summary>
    /// Looked up with an exact, case-sensitive name match. Each column present with at least one
    /// valid value gets its own entry under priorities, keyed by that column name.
    /// </summary>
    private static readonly string[] CdpPriorityColumns =
    {
        "PriorityScores", "cdp_overall_score", "overall_score", "cdp_rank", "Rank",
    };

    /// <summary>
    /// Candidates for the portfolio flag column when no field is named. They are tried in this
    /// order and matched ignoring case and surrounding whitespace, so the first entry that exists
    /// in the table wins.
    /// </summary>
    private static readonly string[] InPortfolioColumns =
    {
        "InPortfolioSort", "InPortfolio", "PortfolioSort", "in_portfolio", "in_portfolio_sort",
    };

    // ---- topic column mapping ------------------------------------------------

    /// <summary>True when <paramref name="columnName"/> looks like a topic result column.</summary>
    public static bool IsTopicResultColumn(string columnName) =>
        TopicColumnPrefix.IsMatch(columnName) &&
        !columnName.EndsWith("__dd", StringComparison.OrdinalIgnoreCase);

    /// <summary>Derive the lossy display name from a result column name.</summary>
    public static string ColumnToTopicName(string columnName) =>
        TopicColumnPrefix.Replace(columnName, "", 1).Replace('_', ' ').Trim();

    // ---- run pack --------------------------------------------------------------

    /// <summary>
    /// Insight run pack: catalog metadata plus per-topic result statistics. Works
    /// without a logic model; <paramref name="topicTree"/> / <paramref name="provenance"/>
    /// enrich cross-product comparability.
    /// </summary>
    public static Dictionary<string, object?> BuildRunPack(
        DataTable results,
        IReadOnlyDictionary<string, object?>? run = null,
        IReadOnlyList<InsightHierarchyNode>? topicTree = null,
        IReadOnlyDictionary<string, object?>? provenance = null,
        string? rowKeyField = null,
        double ddThreshold = 0.5,
        int extremesN = 3,
        IReadOnlyDictionary<string, object?>? portfolioReport = null,
        string? inPortfolioField = null,
        string? costField = null,
        string? benefitField = null,
        string? strategy = null,
        IReadOnlyDictionary<string, string>? topicColumns = null)
    {
        // Only the table is required; every other argument may be null and simply leaves its
        // section out of the pack.
        ArgumentNullException.ThrowIfNull(results);

        // A named key field must match a column name exactly. If it is absent, the field is
        // cleared, the pack reports row_key_field as null with a warning, and the extreme rows are
        // identified by their zero-based row index.
        DataColumn? keyColumn = FindColumn(results, rowKeyField);
        var rowKeyIgnored = !string.IsNullOrEmpty(rowKeyField) && keyColumn is null;
        if (rowKeyIgnored)
        {
            rowKeyField = null;
        }

        // The run's own topic columns (topic name → column) when given, else the columns named like topic columns.
        var topics = InsightSelectionPack.TopicColumns(results, topicColumns)
            .Select(topic => TopicStats(results, topic.Column, topic.Name, keyColumn, ddThreshold, extremesN)).ToList();
        // Sorting by display name, then by physical column, makes topic order independent of table
        // column order, which keeps the canonical JSON and both hashes stable.
        topics = topics.OrderBy(t => (string)t["name"]!, StringComparer.Ordinal)
            .ThenBy(t => (string)t["column"]!, StringComparer.Ordinal).ToList();

        var warnings = new List<string>();
        if (rowKeyIgnored)
        {
            warnings.Add("row key field not found in the results table; using positional index");
        }

        // The semantic core drops each topic's column name, so two columns that map to one name
        // become indistinguishable there. For example "nw1_Water_Quality" and "nw2__Water_Quality"
        // both become "Water Quality".
        var duplicates = topics.GroupBy(t => (string)t["name"]!, StringComparer.Ordinal)
            .Where(g => g.Count() > 1).Select(g => g.Key).OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (duplicates.Count > 0)
        {
            warnings.Add("duplicate topic display names (cores may not be cross-product comparable for this run): " +
                         string.Join(", ", duplicates));
        }

        // A row counts as an error row only when RowErrorMessage holds a string with
        // non-whitespace text; DBNull, blank strings and non-string cells are not counted. The
        // column must be named exactly.
        long errorRows = 0;
        var errorColumn = FindColumn(results, "RowErrorMessage");
        if (errorColumn is not null)
        {
            errorRows = results.Rows.Cast<DataRow>()
                .Count(row => row[errorColumn] is string s && s.Trim().Length > 0);
            if (errorRows > 0)
            {
                warnings.Add($"{errorRows} row(s) carry a RowErrorMessage");
            }
        }

        // The warnings list is stored by reference, so the warning appended at the end of this
        // method still appears in the returned pack.
        var pack = new Dictionary<string, object?>
        {
            ["schema_version"] = PackSchemaVersion,
            ["kind"] = "run",
            ["run"] = RunIdentity(run),
            ["row_count"] = (long)results.Rows.Count,
            ["error_rows"] = errorRows,
            ["row_key_field"] = string.IsNullOrEmpty(rowKeyField) ? null : rowKeyField,
            ["topics"] = topics,
            ["warnings"] = warnings,
        };

        // The digest keeps topic-tree order and duplicates. A tree whose node names are all blank
        // yields an empty list, and no hierarchy key is written.
        var hierarchy = HierarchyDigest(topicTree);
        if (hierarchy is not null && hierarchy.Count > 0)
        {
            pack["hierarchy"] = hierarchy;
        }
        if (provenance is not null && provenance.Count > 0)
        {
            // Provenance values pass through JsonScalar, which turns DBNull into null, rounds
            // doubles, widens integers to long and turns other objects into invariant strings.
            // Provenance stays out of the semantic core, so it affects PackHash only.
            pack["provenance"] = provenance.ToDictionary(p => p.Key, p => JsonScalar(p.Value));
        }

        // Creates the priorities map on first use, so the key exists only when at least one
        // priority column was found. The final "no recognized columns" check depends on that.
        Dictionary<string, object?> Priorities()
        {
            if (pack.TryGetValue("priorities", out var existing) && existing is Dictionary<string, object?> map)
            {
                return map;
            }
            var created = new Dictionary<string, object?>();
            pack["priorities"] = created;
            return created;
        }

        // Optional per-row priority score/rank distributions.
        const string priorityScoreField = "priority_score";
        // The two per-row priority fields get an entry whenever the column exists, even with no
        // valid values; min, max and mean are then null. The score columns below are skipped
        // entirely when empty.
        const string priorityRankField = "priority_rank";
        foreach (var field in new[] { priorityScoreField, priorityRankField })
        {
            // Exact-case lookup, so a column named "Priority_Score" would not be picked up here.
            var column = FindColumn(results, field);
            if (column is null)
            {
                continue;
            }
            var values = ValidNumeric(results, column);
            Priorities()[field] = new Dictionary<string, object?>
            {
                ["valid"] = (long)values.Count,
                ["min"] = values.Count > 0 ? Round6(values.Min(v => v.value)) : null,
                ["max"] = values.Count > 0 ? Round6(values.Max(v => v.value)) : null,
                ["mean"] = values.Count > 0 ? Round6(values.Average(v => v.value)) : null,
            };
        }

        // Optional cdp-optimizer score columns with their extreme rows.
        foreach (var field in CdpPriorityColumns)
        {
            // Unlike the per-row priority fields, these entries also carry the lowest and highest
            // rows, ranked like topic values and keyed through the same row key column.
            var column = FindColumn(results, field);
            if (column is null)
            {
                continue;
            }
            var values = ValidNumeric(results, column);
            if (values.Count == 0)
            {
                continue;
            }
            // The extremes reuse the indices from ValidNumeric, so rows holding no-data values or
            // non-numeric text never appear among them.
            var (lowest, highest) = Extremes(results, keyColumn, values, extremesN);
            Priorities()[field] = new Dictionary<string, object?>
            {
                ["valid"] = (long)values.Count,
                ["min"] = Round6(values.Min(v => v.value)),
                ["max"] = Round6(values.Max(v => v.value)),
                ["mean"] = Round6(values.Average(v => v.value)),
                ["lowest"] = lowest,
                ["highest"] = highest,
            };
        }
        // Returns null when there is neither a non-empty portfolio report nor a flag column; the
        // pack then has no portfolio key.
        var portfolio = PortfolioRunSummary(
            results, portfolioReport, inPortfolioField, costField, benefitField, strategy);
        if (portfolio is not null)
        {
            pack!["portfolio"] = portfolio;
        }

        // This warning is added only when the pack carries nothing analytic: no topics, no
        // priorities and no portfolio.
        if (topics.Count == 0 && !pack!.ContainsKey("priorities") && portfolio is null)
        {
            warnings.Add("no recognized topic score columns in the results table");
        }
        return pack!;
    }

    /// <summary>Compact portfolio summary for the run pack.</summary>
    private static Dictionary<string, object?>? PortfolioRunSummary(
        DataTable results,
        IReadOnlyDictionary<string, object?>? report,
        string? inPortfolioField,
        string? costField,
        string? benefitField,
        string? strategy)
    {
        // A field name passed in is used verbatim and must then match a column exactly. Only when
        // no name is passed does the case-insensitive candidate search run, and that search finds
        // nothing in a table without rows.
        var inColumn = !string.IsNullOrEmpty(inPortfolioField)
            ? inPortfolioField
            : FindColumnIgnoringCase(results, InPortfolioColumns)?.ColumnName;
        var inPortfolio = FindColumn(results, inColumn);
        // Either source alone is enough: the table's flag column gives per-row selection, and the
        // report gives only aggregate figures.
        if ((report is null || report.Count == 0) && inPortfolio is null)
        {
            return null;
        }

        var selectedRows = new HashSet<int>();
        long selectedCount;
        // Per-row flags take precedence over the report's selected_count whenever the flag column
        // exists and the table has rows. selectedRows is only filled here; in the fallback it
        // stays empty, so the cost and benefit stats further down report a selected_sum of 0 and a
        // null selected_mean.
        if (inPortfolio is not null && results.Rows.Count > 0)
        {
            for (var i = 0; i < results.Rows.Count; i++)
            {
                if (IsPortfolioFlagSet(results.Rows[i][inPortfolio]))
                {
                    selectedRows.Add(i);
                }
            }
            selectedCount = selectedRows.Count;
        }
        else
        {
            // The report value may be a number, numeric text, or text with commas or a trailing
            // percent sign. "1,250" gives 1250, and the cast truncates toward zero, so 12.9 gives
            // 12; unparseable or missing values give 0.
            selectedCount = (long)(ParseFloatOrPercent(report?.GetValueOrDefault("selected_count")) ?? 0);
        }

        var totalRows = (long)results.Rows.Count;
        var summary = new Dictionary<string, object?>
        {
            ["selected_count"] = selectedCount,
            ["excluded_count"] = Math.Max(0, totalRows - selectedCount),
            ["total_rows"] = totalRows,
        };
        // The name is recorded even when it names no column in the table.
        if (!string.IsNullOrEmpty(inColumn))
        {
            summary["inportfolio_field"] = inColumn;
        }
        // A truthy strategy argument wins over the report's strategy. A string counts as truthy
        // when it is non-empty, so "0" is kept, while a numeric 0 or false falls through to the
        // report.
        var rawStrategy = IsTruthyWhenPresent(strategy) ? strategy : report?.GetValueOrDefault("strategy");
        var strategyText = IsTruthyWhenPresent(rawStrategy)
            ? (Convert.ToString(rawStrategy, CultureInfo.InvariantCulture) ?? "").Trim()
            : "";
        if (strategyText.Length > 0)
        {
            summary["strategy"] = strategyText;
        }
        if (!string.IsNullOrEmpty(costField))
        {
            summary["cost_field"] = costField;
        }
        if (!string.IsNullOrEmpty(benefitField))
        {
            summary["benefit_field"] = benefitField;
        }

        // A trailing percent sign is removed without dividing by 100, so an efficacy of "85%" is
        // stored as 85.
        foreach (var key in new[] { "total_spent", "total_budget", "budget_left", "efficacy" })
        {
            var number = ParseFloatOrPercent(report?.GetValueOrDefault(key));
            if (number.HasValue)
            {
                summary[key] = Round6(number.Value);
            }
        }
        {
            // Computed only when both totals parsed and the budget is positive. For example, spent
            // 750 and budget 1000 give 75, which avoids dividing by zero.
            if (summary.GetValueOrDefault("total_spent") is double spent &&
                summary.GetValueOrDefault("total_budget") is double budget && budget > 0)
            {
                summary["utilization_pct"] = Round6(spent / budget * 100);
            }

            // The silos map is written only when at least one of the three report keys parsed as a
            // finite number.
            var silos = new Dictionary<string, object?>();
            foreach (var key in new[] { "left_silo_a", "left_silo_b", "left_silo_c" })
            {
                var number = ParseFloatOrPercent(report?.GetValueOrDefault(key));
                if (number.HasValue)
                {
                    silos[key] = Round6(number.Value);
                }
            }
            if (silos.Count > 0)
            {
                summary["silos"] = silos;
            }

            // Cost and benefit columns are named by the caller and matched exactly. A missing
            // name, a missing column or a column with no valid numbers adds no stats object for
            // that side.
            foreach (var (prefix, fieldName) in new[] { ("cost", costField), ("benefit", benefitField) })
            {
                var column = FindColumn(results, fieldName);
                if (column is null)
                {
                    continue;
                }
                var allValues = ValidNumeric(results, column);
                if (allValues.Count == 0)
                {
                    continue;
                }
                // Example: cost values 10, 20 and 30 on rows 0 to 2, with only row 1 flagged, give
                // total_sum 60, selected_sum 20, selected_mean 20, min 10 and max 30.
                var selectedValues = allValues.Where(v => selectedRows.Contains(v.row)).ToList();
                summary[prefix + "_stats"] = new Dictionary<string, object?>
                {
                    ["total_sum"] = Round6(allValues.Sum(v => v.value)),
                    ["selected_sum"] = selectedValues.Count > 0 ? Round6(selectedValues.Sum(v => v.value)) : 0,
                    ["selected_mean"] = selectedValues.Count > 0 ? Round6(selectedValues.Average(v => v.value)) : null,
                    ["min"] = Round6(allValues.Min(v => v.value)),
                    ["max"] = Round6(allValues.Max(v => v.value)),
                };
            }
            return summary;
        }
    }

    /// <summary>Portfolio payload stamped onto a row's feature pack.</summary>
    private static Dictionary<string, object?> PortfolioFeature(IReadOnlyDictionary<string, object?> feature)
    {
        // A "selected" key takes precedence even when its value is null, which then reads as not
        // selected, and in_portfolio is not consulted. Flags accept booleans, numbers of 0.5 or
        // more, and words such as "yes" or "in".
        var selected = IsPortfolioFlagSet(
            feature.TryGetValue("selected", out var sel) ? sel : feature.GetValueOrDefault("in_portfolio"));
        var cost = ParseFloatOrPercent(feature.GetValueOrDefault("cost"));
        var benefit = ParseFloatOrPercent(feature.GetValueOrDefault("benefit"));
        var ratio = ParseFloatOrPercent(feature.GetValueOrDefault("cost_benefit_ratio"));
        // A ratio is derived only when none was given, cost is positive and benefit parsed. It is
        // benefit divided by cost, so cost 200 and benefit 50 give 0.25, and a zero cost leaves it
        // null.
        if (ratio is null && cost is > 0 && benefit is not null)
        {
            ratio = benefit / cost;
        }

        var payload = new Dictionary<string, object?>
        {
            ["selected"] = selected,
            ["in_portfolio"] = selected ? 1L : 0L,
            ["cost"] = cost is null ? null : Round6(cost.Value),
            ["benefit"] = benefit is null ? null : Round6(benefit.Value),
            ["cost_benefit_ratio"] = ratio is null ? null : Round6(ratio.Value),
        };
        // Text fields are copied as invariant strings only when truthy, so empty strings, false
        // and numeric zero are left out.
        foreach (var key in new[] { "strategy", "cost_field", "benefit_field" })
        {
            var value = feature.GetValueOrDefault(key);
            if (value is not null && IsTruthyWhenPresent(value))
            {
                payload[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
        return payload;
    }

    // ---- feature pack ----------------------------------------------------------

    /// <summary>
    /// Insight feature pack: per-node trace values and classes, resolved inputs,
    /// and optionally the network, provenance and portfolio feature payload.
    /// </summary>
    public static Dictionary<string, object?> BuildFeaturePack(
        object? rowKey,
        IReadOnlyDictionary<string, object?> evaluation,
        IReadOnlyDictionary<string, object?>? run = null,
        string rowKeyField = "",
        IReadOnlyDictionary<string, object?>? network = null,
        IReadOnlyDictionary<string, object?>? provenance = null,
        IReadOnlyDictionary<string, object?>? portfolioFeature = null)
    {
        // A null evaluation is tolerated and treated as empty, which produces empty maps and lists
        // and an applied_input_count of 0.
        evaluation ??= new Dictionary<string, object?>();
        var nodeValues = new Dictionary<string, object?>();
        var classes = new Dictionary<string, object?>();
        // Keys of the node table must be strings, or the cast throws. Each node gets a rounded
        // value (null for non-numeric or no-data values) and a class label from the same raw
        // value.
        if (evaluation.TryGetValue("node_values", out var rawValues)
            && rawValues is IDictionary nodeValuesTable)
        {
            foreach (DictionaryEntry entry in nodeValuesTable)
            {
                var nodeName = (string)entry.Key;
                nodeValues[nodeName] = TraceValue(entry.Value);
                classes[nodeName] = ClassifyTrace(entry.Value);
            }
        }

        long appliedCount = 0;
        var resolvedInputs = new Dictionary<string, object?>();
        // Resolved inputs are read first; applied inputs only fill in names that are not already
        // resolved, so the resolved value wins on a conflict.
        if (evaluation.TryGetValue("resolved_inputs", out var resolved)
            && resolved is IDictionary resolvedTable)
        {
            foreach (DictionaryEntry entry in resolvedTable)
            {
                resolvedInputs[(string)entry.Key] = InputScalar(entry.Value);
            }
        }
        if (evaluation.TryGetValue("applied_inputs", out var rawApplied))
        {
            if (rawApplied is IDictionary appliedTable)
            {
                foreach (DictionaryEntry entry in appliedTable)
                {
                    var name = (string)entry.Key;
                    // For a dictionary, the count is the number of applied entries; an empty
                    // dictionary leaves it at 0.
                    appliedCount = appliedTable.Count;
                    if (!resolvedInputs.ContainsKey(name))
                    {
                        resolvedInputs[name] = InputScalar(entry.Value);
                    }
                }
            }
            else
            {
                // A non-dictionary value is read as a count. "7" gives 7, a double is rounded to
                // the nearest integer by Convert, and text that is not a number or too large for a
                // long gives 0 instead of failing the pack.
                try
                {
                    appliedCount = Convert.ToInt64(rawApplied ?? 0L, CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    appliedCount = 0;
                }
            }
        }

        // row_key goes through JsonScalar, so a DBNull key becomes null and an ulong key beyond
        // the long range is written as a string.
        var pack = new Dictionary<string, object?>
        {
            ["schema_version"] = PackSchemaVersion,
            ["kind"] = "feature",
            ["run"] = RunIdentity(run),
            ["row_key_field"] = rowKeyField ?? "",
            ["row_key"] = JsonScalar(rowKey),
            ["evaluation"] = new Dictionary<string, object?>
            {
                ["node_values"] = nodeValues,
                ["classes"] = classes,
                ["no_data"] = SortedNames(evaluation, "no_data"),
                ["ignored"] = SortedNames(evaluation, "ignored_nodes"),
                ["unresolved_variables"] = SortedNames(evaluation, "unresolved_variables"),
                ["applied_input_count"] = appliedCount,
                ["resolved_inputs"] = resolvedInputs,
            },
        };

        // The portfolio payload is rebuilt from the raw feature map, so only the normalized keys
        // reach the pack and the semantic core.
        if (portfolioFeature is not null && portfolioFeature.Count > 0)
        {
            pack["portfolio_feature"] = PortfolioFeature(portfolioFeature);
        }

        if (network is not null && network.Count > 0)
        {
            // Only dictionary-shaped nodes are kept; anything else is skipped.
            var nodes = new List<Dictionary<string, object?>>();
            // Missing keys read as null through the non-generic indexer, giving "" for name and
            // type. Children must convert to long, or Convert throws and the whole pack build
            // fails.
            if (network.TryGetValue("nodes", out var rawNodes) && rawNodes is IEnumerable nodeList)
            {
                foreach (var node in nodeList)
                {
                    if (node is IDictionary target)
                    {
                        var entry = new Dictionary<string, object?>
                        {
                            ["id"] = JsonScalar(target["id"]),
                            ["name"] = target["name"] as string ?? "",
                            ["type"] = target["type"] as string ?? "",
                            ["children"] = target["children"] is IEnumerable kids
                                ? kids.Cast<object>().Select(c => Convert.ToInt64(c, CultureInfo.InvariantCulture)).ToList()
                                : new List<long>(),
                        };
                        if (target["label"] is string label && label.Length > 0)
                        {
                            entry["label"] = label;
                        }
                        if (target["db_field"] is string dbField && dbField.Length > 0)
                        {
                            entry["db_field"] = dbField;
                        }
                        nodes.Add(entry);
                    }
                }
            }
            // truncated is true only for a boolean true, so a string "true" or the number 1 reads
            // as false.
            pack["network"] = new Dictionary<string, object?>
            {
                ["topic"] = network.TryGetValue("topic", out var topic) ? topic as string ?? "" : "",
                ["nodes"] = nodes,
                ["truncated"] = network.TryGetValue("truncated", out var truncated) && truncated is bool flag && flag,
            };
        }
        if (provenance is not null && provenance.Count > 0)
        {
            pack["provenance"] = provenance.ToDictionary(p => p.Key, p => JsonScalar(p.Value));
        }
        return pack;
    }

    // ---- model pack ------------------------------------------------------------

    /// <summary>
    /// Insight logic-model pack: topic tree, documents and data links from a
    /// model summary payload.
    /// </summary>
    public static Dictionary<string, object?> BuildModelPack(
        string modelFile = "",
        IReadOnlyDictionary<string, object?>? modelSummary = null,
        IReadOnlyList<InsightHierarchyNode>? topicTree = null,
        IReadOnlyDictionary<string, object?>? documents = null,
        IReadOnlyList<IReadOnlyDictionary<string, object?>>? dataLinks = null,
        string engineVersion = "")
    {
        // Copies the summary so the reassignment below cannot change the caller's map. A non-empty
        // engineVersion argument always wins over versions found in the summary.
        var summary = ToMap(modelSummary);
        if (summary.GetValueOrDefault("engine_version") is { } engineVersionValue && string.IsNullOrEmpty(engineVersion))
        {
            engineVersion = Convert.ToString(engineVersionValue) ?? "";
        }
        // A nested model_summary map replaces the outer summary entirely, so later lookups of
        // topics, data links, name and schema versions read only the nested map.
        var nestedSummary = summary.GetValueOrDefault("model_summary") as IDictionary;
        if (nestedSummary is not null)
        {
            var flat = ToStringKeyed(nestedSummary).ToDictionary(p => p.Key, p => p.Value);
            if (string.IsNullOrEmpty(engineVersion) && flat.GetValueOrDefault("engine_version") is { } flatVersion)
            {
                engineVersion = Convert.ToString(flatVersion) ?? "";
            }
            summary = flat;
        }

        // A topic tree, when it yields any named nodes, overrides the summary's topic list; the
        // fallback marks every summary topic as a root and does not remove duplicate names.
        var hierarchy = NormalizeHierarchy(topicTree);
        if (hierarchy.Count == 0)
        {
            foreach (var entry in ExtractDictList(summary.GetValueOrDefault("topics")))
            {
                var name = Str(entry, "name", "Name");
                if (name.Length > 0)
                {
                    hierarchy.Add(new Dictionary<string, object?> { ["name"] = name, ["is_root"] = true });
                }
            }
            hierarchy.Sort(CompareName);
        }

        var docPack = NormalizeDocuments(documents);
        // Documentation nodes are matched to topics by name ignoring case; if two nodes differ
        // only in case, the later one in the list is used.
        var docNodes = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in ExtractDictList(docPack.GetValueOrDefault("nodes")))
        {
            var name = Convert.ToString(node.GetValueOrDefault("name")) ?? "";
            if (name.Length > 0)
            {
                docNodes[name] = node;
            }
        }
        // Only the matched topic entries are modified. Those entries are the same dictionaries
        // later placed under topics, so the documentation appears there and is counted as
        // documented.
        foreach (var entry in hierarchy)
        {
            var name = Convert.ToString(entry.GetValueOrDefault("name")) ?? "";
            if (!docNodes.TryGetValue(name, out var doc))
            {
                continue;
            }
            var hint = Convert.ToString(doc.GetValueOrDefault("hint")) ?? "";
            var firstItem = "";
            var items = ExtractDictList(doc.GetValueOrDefault("items"));
            if (items.Count > 0)
            {
                firstItem = Convert.ToString(items[0].GetValueOrDefault("text"))
                            ?? Convert.ToString(items[0].GetValueOrDefault("title")) ?? "";
            }
            // Hint and the first item's text are joined by one space, skipping empty parts, then
            // clipped again. A 300-character hint plus a 300-character text gives 499 characters
            // and an ellipsis.
            var combined = ClipText(string.Join(" ", new[] { hint, firstItem }.Where(s => s.Length > 0)), DocTextLimit);
            if (combined.Length > 0)
            {
                entry["documentation"] = combined;
            }
        }

        // Links from the summary come first, so on a duplicate name they win over the extra links
        // passed in.
        var links = NormalizeDataLinks(summary, dataLinks);
        var documentedCount = hierarchy.Count(t => t.ContainsKey("documentation"));
        // The knowledge-base items are counted from the normalized documents, so items with no
        // key, title or text are not counted.
        var kb = docPack.GetValueOrDefault("kb") as Dictionary<string, object?>;
        var kbItemCount = ExtractDictList(kb?.GetValueOrDefault("items")).Count;

        var warnings = new List<object>();
        if (hierarchy.Count == 0)
        {
            warnings.Add("No topic tree or summary topics were supplied.");
        }
        if (docPack.Count == 0)
        {
            warnings.Add("Authored documents were not available — documenting structure only.");
        }
        if (links.Count == 0)
        {
            warnings.Add("No data links were supplied.");
        }

        // Only the file name is kept, so the directory a model was loaded from does not enter the
        // pack or the core.
        var file = string.IsNullOrWhiteSpace(modelFile) ? "" : Path.GetFileName(modelFile);
        var modelName = Str(summary, "name", "Name");
        if (modelName.Length == 0)
        {
            modelName = file;
        }
        // The topics entries carry is_root and documentation; the hierarchy list reduces each
        // topic to name and parent, with "" for a topic without a parent.
        var pack = new Dictionary<string, object?>
        {
            ["schema_version"] = PackSchemaVersion,
            ["kind"] = "logic_model",
            ["model"] = new Dictionary<string, object?>
            {
                ["file"] = file,
                ["name"] = modelName,
                ["kind"] = FirstNonEmpty(Str(summary, "model_kind", "modelKind"), "netweaver"),
                ["schema_version"] = Str(summary, "schema_version", "schemaVersion"),
            },
            ["topics"] = hierarchy.Cast<object>().ToList(),
            ["data_links"] = links.Cast<object>().ToList(),
            ["documents"] = docPack,
            ["hierarchy"] = hierarchy.Select(t => (object)new Dictionary<string, object?>
            {
                ["name"] = t.GetValueOrDefault("name"),
                ["parent"] = t.GetValueOrDefault("parent") ?? "",
            }).ToList(),
            ["counts"] = new Dictionary<string, object?>
            {
                ["topics"] = (long)hierarchy.Count,
                ["data_links"] = (long)links.Count,
                ["documented_nodes"] = (long)documentedCount,
                ["kb_doc_items"] = (long)kbItemCount,
            },
            ["warnings"] = warnings,
        };
        // Optional model fields are added after construction so they are present only when known.
        if (summary.GetValueOrDefault("summary_schema_version") is { } summarySchema)
        {
            ((Dictionary<string, object?>)pack["model"]!)["summary_schema_version"] = JsonScalar(summarySchema);
        }
        // engine_version is written to the pack but removed again by SemanticCore, so a new engine
        // changes PackHash while leaving CoreHash the same.
        if (!string.IsNullOrEmpty(engineVersion))
        {
            ((Dictionary<string, object?>)pack["model"]!)["engine_version"] = engineVersion;
        }
        return pack;
    }

    /// <summary>
    /// Trims first, then keeps limit minus one characters and appends an ellipsis, so a clipped
    /// result is exactly limit characters long. The callers pass 500 or 120.
    /// </summary>
    private static string ClipText(string text, int limit = DocTextLimit)
    {
        text = (text ?? "").Trim();
        return text.Length <= limit ? text : text[..(limit - 1)] + "…";
    }

    /// <summary>
    /// Returns the first key whose value has non-blank text, trimmed. For {"name": "  ", "Name":
    /// "Flow"} the result is "Flow"; it returns "" when no key qualifies.
    /// </summary>
    private static string Str(Dictionary<string, object?> map, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (map.TryGetValue(key, out var value) && value is not null)
            {
                var text = Convert.ToString(value)?.Trim() ?? "";
                if (text.Length > 0)
                {
                    return text;
                }
            }
        }
        return "";
    }

    private static string FirstNonEmpty(string a, string b) => a.Length > 0 ? a : b;

    /// <summary>
    /// Compares names ignoring case, then uses ordinal order to break ties, so "Alpha" sorts before
    /// "alpha" and sorting is deterministic.
    /// </summary>
    private static int CompareName(Dictionary<string, object?> a, Dictionary<string, object?> b)
    {
        var an = Convert.ToString(a.GetValueOrDefault("name")) ?? "";
        var bn = Convert.ToString(b.GetValueOrDefault("name")) ?? "";
        var byName = string.Compare(an, bn, StringComparison.OrdinalIgnoreCase);
        return byName != 0 ? byName : string.Compare(an, bn, StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlike HierarchyDigest, this drops blank and duplicate names (the first occurrence wins,
    /// compared exactly) and sorts the result by name.
    /// </summary>
    private static List<Dictionary<string, object?>> NormalizeHierarchy(IReadOnlyList<InsightHierarchyNode>? topicTree)
    {
        var result = new List<Dictionary<string, object?>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in topicTree ?? Array.Empty<InsightHierarchyNode>())
        {
            var name = node.Name?.Trim() ?? "";
            if (name.Length == 0 || !seen.Add(name))
            {
                continue;
            }
            var parent = node.Parent?.Trim() ?? "";
            // A node named as its own parent is treated as parentless, so it becomes a root and
            // gets no parent key.
            if (parent == name)
            {
                parent = "";
            }
            var entry = new Dictionary<string, object?>
            {
                ["name"] = name,
                ["is_root"] = node.IsRoot || parent.Length == 0,
            };
            if (parent.Length > 0)
            {
                entry["parent"] = parent;
            }
            result.Add(entry);
        }
        result.Sort(CompareName);
        return result;
    }

    /// <summary>
    /// Reads links from both the snake_case and the PascalCase summary keys, then the extra links.
    /// Only name, expected_field and id are kept from each.
    /// </summary>
    private static List<Dictionary<string, object?>> NormalizeDataLinks(
        Dictionary<string, object?> summary,
        IReadOnlyList<IReadOnlyDictionary<string, object?>>? extra)
    {
        var raw = new List<Dictionary<string, object?>>();
        raw.AddRange(ExtractDictList(summary.GetValueOrDefault("data_links")));
        raw.AddRange(ExtractDictList(summary.GetValueOrDefault("DataLinks")));
        foreach (var link in extra ?? Array.Empty<IReadOnlyDictionary<string, object?>>())
        {
            raw.Add(link.ToDictionary(p => p.Key, p => p.Value));
        }

        var output = new List<Dictionary<string, object?>>();
        // Duplicate names are compared ignoring case and the first one wins; links without a
        // usable name are dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var link in raw)
        {
            var name = Str(link, "name", "Name");
            if (name.Length == 0 || !seen.Add(name))
            {
                continue;
            }
            var entry = new Dictionary<string, object?> { ["name"] = name };
            var expected = Str(link, "expected_field", "ExpectedField");
            if (expected.Length > 0)
            {
                entry["expected_field"] = expected;
            }
            var id = Str(link, "id", "ID");
            if (id.Length > 0)
            {
                entry["id"] = id;
            }
            output.Add(entry);
        }
        output.Sort(CompareName);
        return output;
    }

    /// <summary>
    /// A null input yields an empty map, which BuildModelPack reports as a missing-documents
    /// warning.
    /// </summary>
    private static Dictionary<string, object?> NormalizeDocuments(IReadOnlyDictionary<string, object?>? documents)
    {
        if (documents is null)
        {
            return new Dictionary<string, object?>();
        }
        var src = ToMap(documents);
        // Both the lowercase and the capitalized key are accepted for the knowledge base and its
        // nodes; the lowercase key wins when both are present.
        var kbRaw = src.GetValueOrDefault("kb") ?? src.GetValueOrDefault("Kb");
        var kb = new Dictionary<string, object?>();
        if (kbRaw is IDictionary kbDict)
        {
            var kbMap = ToStringKeyed(kbDict).ToDictionary(p => p.Key, p => p.Value);
            var name = Str(kbMap, "name", "Name");
            if (name.Length > 0)
            {
                kb["name"] = name;
            }
            var hyperlink = Str(kbMap, "hyperlink", "Hyperlink");
            if (hyperlink.Length > 0)
            {
                kb["hyperlink"] = hyperlink;
            }
            var items = DocItems(kbMap.GetValueOrDefault("items") ?? kbMap.GetValueOrDefault("Items"));
            if (items.Count > 0)
            {
                kb["items"] = items.Cast<object>().ToList();
            }
        }

        var nodes = new List<Dictionary<string, object?>>();
        foreach (var node in ExtractDictList(src.GetValueOrDefault("nodes") ?? src.GetValueOrDefault("Nodes")))
        {
            var name = Str(node, "name", "Name");
            if (name.Length == 0)
            {
                continue;
            }
            var entry = new Dictionary<string, object?> { ["name"] = name };
            var hint = ClipText(Str(node, "hint", "Hint"));
            if (hint.Length > 0)
            {
                entry["hint"] = hint;
            }
            var items = DocItems(node.GetValueOrDefault("items") ?? node.GetValueOrDefault("Items"));
            if (items.Count > 0)
            {
                entry["items"] = items.Cast<object>().ToList();
            }
            // Nodes with neither a hint nor any usable item are dropped, so they never supply
            // documentation to a topic.
            if (hint.Length > 0 || items.Count > 0)
            {
                nodes.Add(entry);
            }
        }
        nodes.Sort(CompareName);

        var result = new Dictionary<string, object?>();
        if (kb.Count > 0)
        {
            result["kb"] = kb;
        }
        if (nodes.Count > 0)
        {
            result["nodes"] = nodes.Cast<object>().ToList();
        }
        return result;
    }

    /// <summary>
    /// Items with no key, title or text are dropped. Titles are clipped to 120 characters and texts
    /// to DocTextLimit.
    /// </summary>
    private static List<Dictionary<string, object?>> DocItems(object? raw)
    {
        var items = new List<Dictionary<string, object?>>();
        foreach (var item in ExtractDictList(raw))
        {
            var text = ClipText(Str(item, "text", "Text"));
            var title = ClipText(Str(item, "title", "Title"), 120);
            var key = Str(item, "key", "Key");
            if (text.Length == 0 && title.Length == 0 && key.Length == 0)
            {
                continue;
            }
            var entry = new Dictionary<string, object?>();
            if (key.Length > 0)
            {
                entry["key"] = key;
            }
            if (title.Length > 0)
            {
                entry["title"] = title;
            }
            if (text.Length > 0)
            {
                entry["text"] = text;
            }
            items.Add(entry);
        }
        return items;
    }

    // ---- semantic core ---------------------------------------------------------

    /// <summary>
    /// The semantic core: the analytic content of a pack with run identity and
    /// provenance removed.
    /// </summary>
    public static Dictionary<string, object?> SemanticCore(Dictionary<string, object?> pack)
    {
        // Keys absent from the pack are simply absent from the core. kind is always written, null
        // when the pack has none.
        ArgumentNullException.ThrowIfNull(pack);
        var core = new Dictionary<string, object?>
        {
            ["core_version"] = CoreSchemaVersion,
            ["kind"] = pack.GetValueOrDefault("kind"),
        };
        if (pack.GetValueOrDefault("row_count") is { } rowCount)
        {
            core["row_count"] = rowCount;
        }
        if (pack.GetValueOrDefault("error_rows") is { } errorRows)
        {
            core["error_rows"] = errorRows;
        }

        // The topic entries are copied, and their column name and the dd column name are removed,
        // so renaming a physical column does not change CoreHash.
        var topics = ExtractDictList(pack.GetValueOrDefault("topics"));
        if (topics.Count > 0)
        {
            core["topics"] = topics.Select(t =>
            {
                var entry = t.Where(p => p.Key != "column").ToDictionary(p => p.Key, p => p.Value);
                if (entry.GetValueOrDefault("dd") is IDictionary dd)
                {
                    entry["dd"] = ToStringKeyed(dd).Where(p => p.Key != "column")
                        .ToDictionary(p => p.Key, p => p.Value);
                }
                return entry;
            }).ToList();
        }
        // These three values go into the core as the pack's own objects; they are not copied, and
        // an empty string, map or collection is omitted.
        foreach (var key in new[] { "hierarchy", "priorities", "portfolio" })
        {
            if (pack.GetValueOrDefault(key) is { } value && NotEmpty(value))
            {
                core[key] = value;
            }
        }

        // Feature-only fields: row_key is always written for feature packs, even when null, while
        // evaluation and the portfolio payload are written only when non-empty.
        if (Equals(pack.GetValueOrDefault("kind"), "feature"))
        {
            core["row_key"] = pack.GetValueOrDefault("row_key");
            if (pack.GetValueOrDefault("evaluation") is { } evaluation && NotEmpty(evaluation))
            {
                core["evaluation"] = evaluation;
            }
            if (pack.GetValueOrDefault("portfolio_feature") is { } portfolioFeature && NotEmpty(portfolioFeature))
            {
                core["portfolio_feature"] = portfolioFeature;
            }
            // The network map is copied and each node loses db_field, keeping the structure while
            // dropping the database field binding.
            if (pack.GetValueOrDefault("network") is IDictionary network && network.Count > 0)
            {
                var netCore = ToStringKeyed(network).ToDictionary(p => p.Key, p => p.Value);
                netCore["nodes"] = ExtractDictList(netCore.GetValueOrDefault("nodes"))
                    .Select(node => node.Where(p => p.Key != "db_field")
                        .ToDictionary(p => p.Key, p => p.Value))
                    .Cast<object>().ToList();
                core["network"] = netCore;
            }
        }

        // For model packs the core keeps the model description without engine_version, plus the
        // links, documents and counts. The topics and hierarchy were already copied above.
        if (Equals(pack.GetValueOrDefault("kind"), "logic_model"))
        {
            if (pack.GetValueOrDefault("model") is IDictionary model)
            {
                var modelCore = ToStringKeyed(model).ToDictionary(p => p.Key, p => p.Value);
                modelCore.Remove("engine_version");
                if (modelCore.Count > 0)
                {
                    core["model"] = modelCore;
                }
            }
            foreach (var key in new[] { "data_links", "documents", "counts" })
            {
                if (pack.GetValueOrDefault(key) is { } value && NotEmpty(value))
                {
                    core[key] = value;
                }
            }
        }
        return core;
    }

    // ---- canonical JSON + hashing ----------------------------------------------

    /// <summary>
    /// SHA-256 (hex) over the canonical form of the whole pack. Run-level
    /// identity: changes when provenance changes.
    /// </summary>
    public static string PackHash(Dictionary<string, object?> pack) => InsightCanonicalJson.Sha256(pack);

    /// <summary>The <c>insight-core/1</c> content hash over the semantic core.</summary>
    public static string CoreHash(Dictionary<string, object?> pack) => InsightCanonicalJson.Sha256(SemanticCore(pack));

    // ---- helpers ---------------------------------------------------------------

    /// <summary>Round to 6 fraction digits (banker's rounding); magnitudes of 1e15 and above pass through.</summary>
    public static double Round6(double value)
    {
        // NaN and infinities are returned unchanged; JsonScalar turns them into null, while the
        // statistics here pass them through.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return value;
        }
        // Rounds through the shortest round-trip decimal text, not the binary value. For example
        // 1.23456789 becomes 1.234568, and midpoints round to even. Magnitudes of 1e15 and more
        // are returned unchanged.
        var rounded = Math.Abs(value) >= 1e15
            ? value
            : (double)Math.Round(
                decimal.Parse(value.ToString("G17", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture),
                6, MidpointRounding.ToEven);
        // Returns positive zero when the result is zero, so negative zero and tiny values such as
        // -1e-9 all become 0 and serialize the same way.
        return rounded != 0 ? rounded : 0d;
    }

    /// <summary>
    /// Exact, case-sensitive name match; a null or empty name finds nothing, which lets callers
    /// pass optional field names directly.
    /// </summary>
    private static DataColumn? FindColumn(DataTable table, string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        foreach (DataColumn column in table.Columns)
        {
            if (string.Equals(column.ColumnName, name, StringComparison.Ordinal))
            {
                return column;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when the table has no rows, even if a matching column exists.
    /// </summary>
    private static DataColumn? FindColumnIgnoringCase(DataTable table, IEnumerable<string> candidates)
    {
        if (table.Rows.Count == 0 || table.Columns.Count == 0)
        {
            return null;
        }
        // Names are trimmed and lowercased. If two columns collapse to the same key, the later
        // column wins.
        var byName = new Dictionary<string, DataColumn>(StringComparer.Ordinal);
        foreach (DataColumn column in table.Columns)
        {
            byName[column.ColumnName.Trim().ToLowerInvariant()] = column;
        }
        // Candidate order decides the match, not column order.
        foreach (var candidate in candidates)
        {
            if (byName.TryGetValue(candidate.Trim().ToLowerInvariant(), out var match))
            {
                return match;
            }
        }
        return null;
    }

    /// <summary>
    /// Null and DBNull are not selected; booleans are used as they are.
    /// </summary>
    private static bool IsPortfolioFlagSet(object? value)
    {
        if (value is null || value is DBNull)
        {
            return false;
        }
        if (value is bool flag)
        {
            return flag;
        }
        if (value is string s)
        {
            switch (s.Trim().ToLowerInvariant())
            {
                case "1":
                case "1.0":
                case "true":
                case "yes":
                case "y":
                case "selected":
                case "in":
                    return true;
            }
            // Text outside the keyword list is parsed as a number, so "0.7" counts as selected and
            // "0.4", "no" or "nan" do not.
            var asNumber = AsDouble(s.Trim().ToLowerInvariant());
            return asNumber is not null && asNumber.Value >= 0.5;
        }
        // Other values are read as numbers: 0.5 or more means selected, NaN and non-numeric
        // objects mean not selected.
        var number = AsDouble(value);
        return number is not null && !double.IsNaN(number.Value) && number.Value >= 0.5;
    }

    /// <summary>
    /// Booleans are rejected so that true is not read as 1 in budget or cost fields.
    /// </summary>
    private static double? ParseFloatOrPercent(object? value)
    {
        if (value is null || value is DBNull || value is bool)
        {
            return null;
        }

        double? FromText(string raw)
        {
            var text = raw.Trim();
            // The percent sign is only removed, so "12.5%" gives 12.5. Commas are removed
            // everywhere, so "1,234.5" gives 1234.5.
            if (text.EndsWith('%'))
            {
                text = text[..^1].Trim();
            }
            return AsDouble(text.Replace(",", ""));
        }

        // Non-string values are first tried as numbers, then through their invariant text. The
        // result is null when it is not finite.
        var number = value is string s ? FromText(s) : AsDouble(value) ?? FromText(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
        return number is null || double.IsNaN(number.Value) || double.IsInfinity(number.Value) ? null : number.Value;
    }

    /// <summary>
    /// Any other value counts as truthy unless it reads as exactly 0. Non-numeric objects and NaN
    /// are therefore truthy.
    /// </summary>
    private static bool IsTruthyWhenPresent(object? value) => value switch
    {
        null or DBNull => false,
        string s => s.Length > 0,
        bool b => b,
        _ => AsDouble(value) is not 0d,
    };

    /// <summary>Canonical JSON-safe scalar (finite doubles rounded to 6 fraction digits).</summary>
    internal static object? JsonScalar(object? value) => value switch
    {
        null or DBNull => null,
        double raw => double.IsNaN(raw) || double.IsInfinity(raw) ? null : Round6(raw),
        float raw => JsonScalar((double)raw),
        decimal raw => Round6((double)raw),
        bool b => b,
        string s => s,
        sbyte or byte or short or ushort or int or uint or long =>
            Convert.ToInt64(value, CultureInfo.InvariantCulture),
        ulong raw => raw > long.MaxValue
            ? raw.ToString(CultureInfo.InvariantCulture)
            : (object)(long)raw,
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Returns null for non-numeric values and for values that InsightTruthValues treats as
    /// no-data; other values are rounded to six digits.
    /// </summary>
    private static object? TraceValue(object? value)
    {
        if (AsDouble(value) is not { } number)
        {
            return null;
        }
        return InsightTruthValues.IsNoData(number) ? null : Round6(number);
    }

    /// <summary>
    /// Null and DBNull get the no-data label, other non-numeric values are "Unclassified", and
    /// numbers take the InsightTruthValues class, or "Unclassified" when none applies.
    /// </summary>
    private static string ClassifyTrace(object? raw)
    {
        if (raw is null || raw is DBNull)
        {
            return NoDataLabel;
        }
        if (AsDouble(raw) is not { } number)
        {
            return "Unclassified";
        }
        return InsightTruthValues.Classify(number) ?? "Unclassified";
    }

    /// <summary>
    /// JsonScalar already maps NaN and infinities to null; this step also drops a double whose
    /// magnitude reaches double.MaxValue.
    /// </summary>
    private static object? InputScalar(object? value)
    {
        var scalar = JsonScalar(value);
        // Only double results are checked, so strings, booleans and longs pass through as they
        // are.
        return scalar is double d && (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) >= double.MaxValue)
            ? null
            : scalar;
    }

    /// <summary>
    /// Copies only the listed identity keys that hold a non-null value; everything else in the run
    /// map is ignored. SemanticCore leaves this section out.
    /// </summary>
    private static Dictionary<string, object?> RunIdentity(IReadOnlyDictionary<string, object?>? run)
    {
        var entry = new Dictionary<string, object?>();
        if (run is null)
        {
            return entry;
        }
        foreach (var key in RunIdentityKeys)
        {
            if (run.TryGetValue(key, out var value) && value is not null && value is not DBNull)
            {
                entry[key] = JsonScalar(value);
            }
        }
        return entry;
    }

    /// <summary>
    /// Strings are parsed with the invariant culture after trimming, and the spellings of infinity
    /// and NaN are also accepted. Any type not listed, such as DateTime, gives null.
    /// </summary>
    private static double? AsDouble(object? cell) => cell switch
    {
        null => null,
        DBNull => null,
        double raw => raw,
        float raw => raw,
        decimal raw => (double)raw,
        bool flag => flag ? 1d : 0d,
        sbyte or byte or short or ushort or int or uint or long or ulong =>
            Convert.ToDouble(cell, CultureInfo.InvariantCulture),
        string s => s.Trim() switch
        {
            var text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            var text => text.ToLowerInvariant() switch
            {
                "inf" or "+inf" or "infinity" or "+infinity" => double.PositiveInfinity,
                "-inf" or "-infinity" => double.NegativeInfinity,
                "nan" or "+nan" or "-nan" => double.NaN,
                _ => (double?)null,
            },
        },
        _ => null,
    };

    /// <summary>
    /// Keeps the row index next to each numeric value so the extremes can report row keys.
    /// Non-numeric cells and no-data values are skipped.
    /// </summary>
    private static List<(int row, double value)> ValidNumeric(DataTable table, DataColumn column)
    {
        var values = new List<(int row, double value)>();
        for (var i = 0; i < table.Rows.Count; i++)
        {
            var number = AsDouble(table.Rows[i][column]);
            if (number is double d && !InsightTruthValues.IsNoData(d))
            {
                values.Add((i, d));
            }
        }
        return values;
    }

    /// <summary>
    /// count is all rows. no_data is every row without a valid number, so non-numeric text counts
    /// here, while ClassDistribution files the same text under "Unclassified".
    /// </summary>
    private static Dictionary<string, object?> TopicStats(
        DataTable table,
        DataColumn column,
        string displayName,
        DataColumn? keyColumn,
        double ddThreshold,
        int extremesN)
    {
        var total = table.Rows.Count;
        var valid = ValidNumeric(table, column);
        var stats = new Dictionary<string, object?>
        {
            ["name"] = displayName,
            ["column"] = column.ColumnName,
            ["count"] = (long)total,
            ["valid"] = (long)valid.Count,
            ["no_data"] = (long)(total - valid.Count),
            ["classes"] = ClassDistribution(table, column),
        };
        // Statistics are written only for non-empty data; otherwise the lowest and highest keys
        // still exist as empty lists, so every topic entry has the same shape.
        if (valid.Count > 0)
        {
            stats["min"] = Round6(valid.Min(v => v.value));
            stats["max"] = Round6(valid.Max(v => v.value));
            stats["mean"] = Round6(valid.Average(v => v.value));
            var (lowest, highest) = Extremes(table, keyColumn, valid, extremesN);
            stats["lowest"] = lowest;
            stats["highest"] = highest;
        }
        else
        {
            stats["lowest"] = new List<Dictionary<string, object?>>();
            stats["highest"] = new List<Dictionary<string, object?>>();
        }

        // The companion column must be named exactly like the topic column plus "__dd".
        if (FindColumn(table, column.ColumnName + "__dd") is { } ddColumn)
        {
            var ddValues = ValidNumeric(table, ddColumn);
            // Comparison is strict and on rounded values. With threshold 0.5, values 0.5,
            // 0.5000004 and 0.6 count one row, because 0.5000004 rounds to 0.5.
            var roundedThreshold = Round6(ddThreshold);
            stats["dd"] = new Dictionary<string, object?>
            {
                ["column"] = ddColumn.ColumnName,
                ["mean"] = ddValues.Count > 0 ? Round6(ddValues.Average(v => v.value)) : null,
                ["max"] = ddValues.Count > 0 ? Round6(ddValues.Max(v => v.value)) : null,
                ["threshold"] = roundedThreshold,
                ["rows_over_threshold"] = (long)ddValues.Count(v => Round6(v.value) > roundedThreshold),
            };
        }
        return stats;
    }

    /// <summary>
    /// Every known class label and the no-data label start at 0, so the map always has the same
    /// keys. "Unclassified" is added only when it is non-zero.
    /// </summary>
    private static Dictionary<string, object?> ClassDistribution(DataTable table, DataColumn column)
    {
        var counts = new Dictionary<string, object?>();
        foreach (var label in InsightTruthValues.ClassLabels)
        {
            counts[label] = 0L;
        }
        counts[NoDataLabel] = 0L;
        long unclassified = 0;

        foreach (DataRow row in table.Rows)
        {
            var raw = row[column];
            var value = AsDouble(raw);
            // Empty cells count as no data, while non-numeric text counts as unclassified.
            if (value is null)
            {
                if (raw is null || raw is DBNull)
                {
                    counts[NoDataLabel] = (long)counts[NoDataLabel]! + 1;
                }
                else
                {
                    unclassified++;
                }
                continue;
            }
            var label = InsightTruthValues.Classify(value.Value);
            if (label is null)
            {
                unclassified++;
            }
            else
            {
                counts[label] = (long)counts[label]! + 1;
            }
        }
        if (unclassified > 0)
        {
            counts["Unclassified"] = unclassified;
        }
        return counts;
    }

    /// <summary>
    /// Returns two empty lists for no values or a non-positive n. When n exceeds the count, both
    /// lists contain every value.
    /// </summary>
    private static (List<Dictionary<string, object?>> lowest, List<Dictionary<string, object?>> highest) Extremes(
        DataTable table, DataColumn? keyColumn, List<(int row, double value)> valid, int n)
    {
        // Row identity comes from the key column through JsonScalar when there is one, otherwise
        // from the zero-based row index as a long.
        object? RowKey(int rowIndex) =>
            keyColumn is not null ? JsonScalar(table.Rows[rowIndex][keyColumn]) : (long)rowIndex;

        if (valid.Count == 0 || n <= 0)
        {
            return (new List<Dictionary<string, object?>>(), new List<Dictionary<string, object?>>());
        }
        // OrderBy is stable, so equal values keep their row order. Example: values 3, 1, 2, 5 with
        // n = 2 give lowest 1, 2 and highest 5, 3.
        var ordered = valid.OrderBy(v => v.value).ToList();
        var lowest = ordered.Take(n).Select(item => new Dictionary<string, object?>
        {
            ["row"] = RowKey(item.row),
            ["value"] = Round6(item.value),
        }).ToList();
        // The last n values are reversed so the highest list starts with the largest value.
        var highest = ordered.TakeLast(n).Reverse().Select(item => new Dictionary<string, object?>
        {
            ["row"] = RowKey(item.row),
            ["value"] = Round6(item.value),
        }).ToList();
        return (lowest, highest);
    }

    /// <summary>
    /// Unlike NormalizeHierarchy, this keeps input order and duplicates and writes a root flag only
    /// when the node itself is marked as a root.
    /// </summary>
    private static List<Dictionary<string, object?>>? HierarchyDigest(IReadOnlyList<InsightHierarchyNode>? topicTree)
    {
        if (topicTree is null || topicTree.Count == 0)
        {
            return null;
        }
        var entries = new List<Dictionary<string, object?>>();
        foreach (var node in topicTree)
        {
            var name = node.Name?.Trim() ?? "";
            if (name.Length == 0)
            {
                continue;
            }
            var entry = new Dictionary<string, object?> { ["name"] = name };
            var parent = node.Parent?.Trim() ?? "";
            if (parent.Length > 0 && parent != name)
            {
                entry["parent"] = parent;
            }
            if (node.IsRoot)
            {
                entry["root"] = true;
            }
            entries.Add(entry);
        }
        return entries;
    }

    /// <summary>
    /// Null entries are skipped and the rest are stored as their ToString text, sorted ordinally. A
    /// missing or non-enumerable value gives an empty list.
    /// </summary>
    private static List<object?> SortedNames(IReadOnlyDictionary<string, object?> evaluation, string key)
    {
        var names = new List<string>();
        if (evaluation.TryGetValue(key, out var raw) && raw is IEnumerable entries)
        {
            foreach (var entry in entries)
            {
                if (entry is not null)
                {
                    names.Add(entry.ToString() ?? "");
                }
            }
        }
        names.Sort(StringComparer.Ordinal);
        return names.Cast<object?>().ToList();
    }

    /// <summary>
    /// Strings are excluded even though they are enumerable. Non-dictionary items are skipped, and
    /// each dictionary is copied into a new string-keyed map.
    /// </summary>
    internal static List<Dictionary<string, object?>> ExtractDictList(object? value)
    {
        var entries = new List<Dictionary<string, object?>>();
        if (value is IEnumerable list and not string)
        {
            foreach (var item in list)
            {
                if (item is IDictionary dict)
                {
                    entries.Add(ToStringKeyed(dict).ToDictionary(p => p.Key, p => p.Value));
                }
            }
        }
        return entries;
    }

    /// <summary>
    /// Keys must be strings; any other key type makes the cast throw InvalidCastException during
    /// enumeration.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, object?>> ToStringKeyed(IDictionary map)
    {
        foreach (DictionaryEntry entry in map)
        {
            yield return new KeyValuePair<string, object?>((string)entry.Key, entry.Value);
        }
    }

    /// <summary>
    /// Shallow copy: nested maps and lists are shared with the source, not cloned.
    /// </summary>
    private static Dictionary<string, object?> ToMap(IReadOnlyDictionary<string, object?>? src)
    {
        var dest = new Dictionary<string, object?>();
        if (src is null)
        {
            return dest;
        }
        foreach (var pair in src)
        {
            dest[pair.Key] = pair.Value;
        }
        return dest;
    }

    /// <summary>
    /// The dictionary case is checked before the general collection case. Values of any other type,
    /// including numbers and booleans, always count as non-empty.
    /// </summary>
    private static bool NotEmpty(object value) => value switch
    {
        string s => s.Length > 0,
        IDictionary d => d.Count > 0,
        System.Collections.ICollection c => c.Count > 0,
        _ => true,
    };
}
