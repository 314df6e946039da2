/*
 * Wraps a NetWeaver knowledge base for two jobs: listing its input variables, output topics and
 * topic tree, and evaluating it row by row over a DataTable. Both public methods check their
 * arguments on the caller's thread. They then load a fresh engine from the compressed model file
 * inside Task.Run, so no engine state is shared between calls. ListMetadataAsync passes the output
 * topic names to BuildTopicTree, which walks antecedents recursively. RunAsync binds mapped input
 * columns and selected topics as parameters, builds output tables whose column names come from
 * PrefixedColumnName, and then processes each input row into them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using EMDS.API;

using Emds.Engines.Contracts;

namespace Emds.Engines.Adapters;

public sealed class NetWeaverEngineAdapter : INetWeaverEngine
{
    /// <summary>
    /// Path checks throw synchronously, before any task exists; cancellation is checked once before
    /// loading and not during the engine calls.
    /// </summary>
    public Task<NetWeaverModelMetadata> ListMetadataAsync(string modelFxPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelFxPath))
            throw new ArgumentException("Model path is required.", nameof(modelFxPath));
        if (!File.Exists(modelFxPath))
            throw new FileNotFoundException("NetWeaver model not found: " + modelFxPath, modelFxPath);

        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            var engine = new NetWeaver2.Engine.NetWeaverEngine();

            // The model file is read through an inflating stream, and the using block limits that
            // read to the knowledge base load call.
            using (var stream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(File.OpenRead(modelFxPath)))
                engine.KB.LoadKbFromStream(stream, modelFxPath);

            var inputParams = engine.RetrieveParameters(1001, null);

            // Blank topic names are dropped, names differing only in case collapse to the first
            // spelling seen, and the rest are sorted case-insensitively; for example Slope, slope,
            // Aspect gives Aspect, Slope.
            var inputVariables = inputParams
                .Where(p => !string.IsNullOrWhiteSpace(p.modelTopicName))
                .Select(p => p.modelTopicName!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new NetWeaverInputVariable(n))
                .ToList();

            // The same filtering, de-duplication and ordering, applied to the parameter set
            // requested with 1006, yields the output topics.
            var outputParams = engine.RetrieveParameters(1006, null);
            var outputTopics = outputParams
                .Where(p => !string.IsNullOrWhiteSpace(p.modelTopicName))
                .Select(p => p.modelTopicName!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new NetWeaverTopic(n))
                .ToList();

            // Tree nodes are flagged as outputs by a case-insensitive name match against this set.
            var tree = BuildTopicTree(engine.KB, outputTopics.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));

            return new NetWeaverModelMetadata(inputVariables, outputTopics, tree);
        }, ct);
    }

    /// <summary>
    /// Roots come from exactly one source: groups if the knowledge base has any, otherwise goals,
    /// otherwise calcs; with none of the three the list is empty. Each root starts with its own
    /// empty visited set, so a topic shared by two roots is expanded under both.
    /// </summary>
    private static IReadOnlyList<NetWeaverTopicNode> BuildTopicTree(NetWeaver2.Engine.DKnowledgeBase kb, HashSet<string> outputTopicNames)
    {
        var topLevel = new List<NetWeaverTopicNode>();

        if (kb.GroupCount() > 0)
        {
            for (int gi = 0; gi < kb.GroupCount(); gi++)
            {
                var group = kb.GetGroup(gi);
                topLevel.Add(BuildTopicNode(group, outputTopicNames, new HashSet<int>()));
            }
        }
        else if (kb.GoalCount() > 0)
        {
            for (int gi = 0; gi < kb.GoalCount(); gi++)
            {
                var goal = kb.GetGoal(gi);
                topLevel.Add(BuildTopicNode(goal, outputTopicNames, new HashSet<int>()));
            }
        }
        else if (kb.CalcCount() > 0)
        {
            for (int ci = 0; ci < kb.CalcCount(); ci++)
            {
                var calc = kb.GetCalc(ci);
                topLevel.Add(BuildTopicNode(calc, outputTopicNames, new HashSet<int>()));
            }
        }

        return topLevel;
    }

    /// <summary>
    /// Builds a node and its antecedent subtree. visited holds the IDs on the path from the root to
    /// this node; meeting one of them again means a cycle, so a childless, non-output stub is
    /// returned instead of recursing forever.
    /// </summary>
    private static NetWeaverTopicNode BuildTopicNode(NetWeaver2.Engine.DBossNode topic, HashSet<string> outputTopicNames, HashSet<int> visited)
    {
        if (!visited.Add(topic.ID))
            return new NetWeaverTopicNode(topic.GetName(), FriendlyTopicName(topic), Array.Empty<NetWeaverTopicNode>(), false);

        var antecedents = new NetWeaver2.Engine.DBossNodeList();
        topic.CollectAntecedents(antecedents, 2, true);
        // Removes the topic from its own antecedent list so that it does not show up as a stub
        // child of itself.
        antecedents.Remove(topic);

        var childNodes = new List<NetWeaverTopicNode>();
        // Each child gets a copy of visited, so siblings do not see each other's IDs: a topic
        // reachable through two branches is expanded in both, and only a repeat of a true ancestor
        // is cut.
        foreach (var antecedent in antecedents)
            childNodes.Add(BuildTopicNode(antecedent, outputTopicNames, new HashSet<int>(visited)));

        // Group nodes are never marked as outputs, even when their name matches an output topic.
        var isOutput = topic is not NetWeaver2.Engine.DGoalGroupNode
            && outputTopicNames.Contains(topic.GetName());

        // Children are ordered by display name, case-insensitively, whatever order the antecedents
        // came in.
        return new NetWeaverTopicNode(
            topic.GetName(),
            FriendlyTopicName(topic),
            childNodes.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
            isOutput);
    }

    /// <summary>
    /// Falls back to the internal name when the display name is null, empty or whitespace.
    /// </summary>
    private static string FriendlyTopicName(NetWeaver2.Engine.DBossNode topic)
        => string.IsNullOrWhiteSpace(topic.GetDisplayName()) ? topic.GetName() : topic.GetDisplayName()!;

    /// <summary>
    /// Arguments are validated on the caller's thread, and a null prefix is passed on as an empty
    /// string.
    /// </summary>
    public Task<NetWeaverRunResult> RunAsync(
        string modelFxPath,
        DataTable inputTable,
        IReadOnlyList<string> selectedTopics,
        IReadOnlyDictionary<string, string> fieldMappings,
        string outputColumnPrefix = "",
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelFxPath))
            throw new ArgumentException("Model path is required.", nameof(modelFxPath));
        if (inputTable == null) throw new ArgumentNullException(nameof(inputTable));
        if (selectedTopics == null) throw new ArgumentNullException(nameof(selectedTopics));
        if (fieldMappings == null) throw new ArgumentNullException(nameof(fieldMappings));

        if (!File.Exists(modelFxPath))
            throw new FileNotFoundException("NetWeaver model not found: " + modelFxPath, modelFxPath);

        return Task.Run(() => RunCore(modelFxPath, inputTable, selectedTopics, fieldMappings, outputColumnPrefix ?? string.Empty, ct), ct);
    }

    /// <summary>
    /// The order of steps matters: parameters are updated, output tables are shaped, rows are
    /// created, bindings are initialized, and then rows are processed; the DataRows handed to
    /// ProcessRow must already exist.
    /// </summary>
    private static NetWeaverRunResult RunCore(
        string modelFxPath,
        DataTable inputTable,
        IReadOnlyList<string> selectedTopics,
        IReadOnlyDictionary<string, string> fieldMappings,
        string outputColumnPrefix,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var engine = new NetWeaver2.Engine.NetWeaverEngine();

        using (var stream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(File.OpenRead(modelFxPath)))
            engine.KB.LoadKbFromStream(stream, modelFxPath);

        var availableParams = engine.RetrieveParameters(1001, null);

        // fieldMappings maps column to topic, and this inverts it to topic to column,
        // case-insensitively. When several columns map to one topic, the first in enumeration
        // order wins, so {ELEV: Elevation, elev_m: elevation} becomes {Elevation: ELEV}.
        var columnByTopic = fieldMappings
            .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);

        var configuredParams = new EMDSParameters();
        // An available parameter is bound only if it has a topic name, that topic is mapped, and
        // the mapped column exists in the input table; the engine's own parameter objects are
        // changed in place and reused.
        foreach (var p in availableParams)
        {
            if (p.modelTopicName == null) continue;
            if (!columnByTopic.TryGetValue(p.modelTopicName, out var column)) continue;
            if (!inputTable.Columns.Contains(column)) continue;
            p.ColumnName = column;
            p.IsInput = true;
            p.IsOutput = false;
            configuredParams.Add(p);
        }

        var outputParams = new EMDSParameters();
        // Creates one output parameter per distinct topic, named through PrefixedColumnName so
        // that it matches the table columns created below.
        foreach (var topic in selectedTopics.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var columnName = PrefixedColumnName(outputColumnPrefix, topic);
            outputParams.Add(new EMDSParameter
            {
                modelTopicName = topic,
                ColumnName = columnName,
                IsInput = false,
                IsOutput = true,
            });
        }

        // Inputs come before outputs in the merged set handed to the engine.
        var mergedParams = new EMDSParameters();
        foreach (var p in configuredParams) mergedParams.Add(p);
        foreach (var p in outputParams) mergedParams.Add(p);

        // A false return aborts the run before any table is built.
        var updateResult = engine.UpdateEMDSParameters(mergedParams);
        if (!updateResult)
            throw new InvalidOperationException("NetWeaver UpdateEMDSParameters failed.");

        var outputTable = new DataTable("nw_output");
        var ddTable = new DataTable("nw_dd");
        var dqTable = new DataTable("nw_dq");
        var inputDqTable = new DataTable("nw_input_dq");

        // The key column is OBJECTID when present and otherwise the input's first column; the
        // output key column takes that column's data type.
        var primaryKeyColumnName = inputTable.Columns.Contains("OBJECTID") ? "OBJECTID" : inputTable.Columns[0]?.ColumnName ?? "Id";
        outputTable.Columns.Add(primaryKeyColumnName, inputTable.Columns[primaryKeyColumnName]?.DataType ?? typeof(int));

        // Each topic adds a double column to the output table, and a double column plus a string
        // companion column (suffix __ddD or __dqD) to the dd and dq tables. Two topics that
        // normalize to the same name, such as Soil Moisture and soil_moisture, make Columns.Add
        // throw.
        foreach (var topic in selectedTopics.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var outName = PrefixedColumnName(outputColumnPrefix, topic);
            outputTable.Columns.Add(outName, typeof(double));
            ddTable.Columns.Add(outName, typeof(double));
            ddTable.Columns.Add(outName + "__ddD", typeof(string));
            dqTable.Columns.Add(outName, typeof(double));
            dqTable.Columns.Add(outName + "__dqD", typeof(string));
        }

        // Every table gets one row per input row in the same order, so row index i means the same
        // record everywhere; each output row carries the input key value.
        for (int i = 0; i < inputTable.Rows.Count; i++)
        {
            var outRow = outputTable.NewRow();
            outRow[primaryKeyColumnName] = inputTable.Rows[i][primaryKeyColumnName] ?? i;
            outputTable.Rows.Add(outRow);

            ddTable.Rows.Add(ddTable.NewRow());
            dqTable.Rows.Add(dqTable.NewRow());
            inputDqTable.Rows.Add(inputDqTable.NewRow());
        }

        // Bindings are initialized after the tables have their columns, and a non-zero error
        // number aborts the run with the engine's description.
        var initError = engine.InitDataBindings(mergedParams);
        if (initError != null && initError.ErrorNumber != 0)
            throw new InvalidOperationException("NetWeaver InitDataBindings failed: " + initError.ErrorDescription);

        for (int rowIndex = 0; rowIndex < inputTable.Rows.Count; rowIndex++)
        {
            ct.ThrowIfCancellationRequested();

            // The five rows for this record are passed to the engine under fixed numeric slots.
            var rowDict = new DataRowDictionary
            {
                [1101] = inputTable.Rows[rowIndex],
                [1102] = inputDqTable.Rows[rowIndex],
                [1105] = outputTable.Rows[rowIndex],
                [1106] = ddTable.Rows[rowIndex],
                [1107] = dqTable.Rows[rowIndex],
            };

            // A per-row error does not stop the run: the key is written again and the loop moves
            // on to the next row.
            var error = engine.ProcessRow(rowDict, 1.0);
            if (error != null && error.ErrorNumber != 0)
            {
                outputTable.Rows[rowIndex].SetField(primaryKeyColumnName, inputTable.Rows[rowIndex][primaryKeyColumnName] ?? rowIndex);
            }
        }

        // selected_topic_count counts the raw list, duplicates included, while output_columns
        // lists the de-duplicated prefixed names.
        var diagnostics = new Dictionary<string, string>
        {
            ["model_path"] = modelFxPath,
            ["model_name"] = Path.GetFileNameWithoutExtension(modelFxPath),
            ["kb_name"] = engine.KB.GetName() ?? string.Empty,
            ["record_count"] = inputTable.Rows.Count.ToString(),
            ["selected_topic_count"] = selectedTopics.Count.ToString(),
            ["bound_input_count"] = configuredParams.Count.ToString(),
            ["available_input_count"] = availableParams.Count.ToString(),
            ["output_columns"] = string.Join(",", outputParams.Select(p => p.ColumnName)),
        };

        return new NetWeaverRunResult(outputTable, diagnostics);
    }

    /// <summary>
    /// Trims, lower-cases with invariant rules, turns spaces (not tabs) into underscores and strips
    /// the listed characters; for example ' Fire Risk [2.0] ' becomes 'fire_risk_20'. A null topic
    /// throws NullReferenceException.
    /// </summary>
    public static string NormalizeColumnName(string topic)
    {
        var normalized = topic.Trim().ToLowerInvariant().Replace(' ', '_');
        var invalidChars = new[] { '/', '\\', '?', '*', '[', ']', '"', '\'', '.' };
        foreach (var ch in invalidChars)
            normalized = normalized.Replace(ch.ToString(), string.Empty);
        return normalized;
    }

    /// <summary>
    /// The prefix is prepended as given and is not normalized: prefix nw_ and topic Fire Risk give
    /// nw_fire_risk.
    /// </summary>
    internal static string PrefixedColumnName(string prefix, string topic) => prefix + NormalizeColumnName(topic);
}
