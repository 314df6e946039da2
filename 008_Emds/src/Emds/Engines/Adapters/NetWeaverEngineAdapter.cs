/*
 * Wraps a NetWeaver knowledge base behind the engine contract. Each public async method
 * decompresses the model file through an inflater stream into a fresh NetWeaverEngine on a worker
 * task, so calls share no state and reread the file each time. ListMetadataAsync reads input
 * variables, output topics, a topic tree and summary topics. ReadInputCurvesAsync walks the node
 * graph for curve breakpoints. RunAsync binds mapped input columns and one output column per
 * selected topic, and builds overlay tables with one row per input record. It calls ProcessRow for
 * each record, then copies the data dissatisfaction values into the returned output table.
 */
using System.Data;
using System.Collections;
using System.Xml.Linq;

namespace Emds.Engines.Adapters;

/// <summary>
/// NetWeaver model adapter. Loads a .fx/.fxb knowledge base into
/// <c>NetWeaver2.Engine.NetWeaverEngine</c>, enumerates RetrieveParameters(1006)
/// topics, and runs the system with ProcessRow against per-record overlay tables.
/// </summary>
public sealed class NetWeaverEngineAdapter : Emds.Engines.Contracts.INetWeaverEngine
{
    public const string DataDissatisfactionColumnSuffix = "__dd";

    /// <summary>
    /// Load a NetWeaver KB and enumerate RetrieveParameters(1006) for the
    /// topic targets.
    /// </summary>
    public Task<Emds.Engines.Contracts.NetWeaverModelMetadata> ListMetadataAsync(
        string modelFxPath,
        CancellationToken ct = default)
    {
        // Validation runs synchronously before Task.Run, so a blank or missing path throws
        // straight to the caller instead of faulting the returned task.
        if (string.IsNullOrWhiteSpace(modelFxPath))
            throw new ArgumentException("Model path is required.", nameof(modelFxPath));
        if (!File.Exists(modelFxPath))
            throw new FileNotFoundException($"NetWeaver model not found: {modelFxPath}", modelFxPath);

        // Passing ct to Task.Run means a token cancelled before the work starts yields a cancelled
        // task without loading the model.
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var engine = new NetWeaver2.Engine.NetWeaverEngine();
            // The model file is deflate-compressed, so it is inflated on the fly while
            // LoadKbFromStream reads it; both streams are disposed once loading finishes.
            using (var fs = File.OpenRead(modelFxPath))
            using (var z = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(fs))
                engine.KB.LoadKbFromStream(z, modelFxPath);

            var inputVariables = BuildInputVariables(engine.KB);
            // Blank topic names are dropped and duplicates removed case-insensitively, keeping the
            // first seen, then sorted; for example "Soil", "soil", "Water" becomes ["Soil",
            // "Water"].
            var topics = engine.RetrieveParameters(1006)
                .Where(p => !string.IsNullOrWhiteSpace(p.modelTopicName))
                .Select(p => p.modelTopicName!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new Emds.Engines.Contracts.NetWeaverTopic(n))
                .ToList();
            // The case-insensitive name set lets BuildTopicTree flag which tree nodes correspond
            // to runnable output topics.
            var topicTree = BuildTopicTree(engine.KB, topics.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
            var summaryTopics = BuildSummaryTopics(engine.KB);
            return new Emds.Engines.Contracts.NetWeaverModelMetadata(
                inputVariables,
                topics,
                topicTree,
                summaryTopics,
                engine.KB.GetName(),
                "6");
        }, ct);
    }

    public Task<IReadOnlyList<Emds.Engines.Contracts.NetWeaverCurve>> ReadInputCurvesAsync(
        string modelFxPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelFxPath))
            throw new ArgumentException("Model path is required.", nameof(modelFxPath));
        if (!File.Exists(modelFxPath))
            throw new FileNotFoundException($"NetWeaver model not found: {modelFxPath}", modelFxPath);

        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var engine = new NetWeaver2.Engine.NetWeaverEngine();
            using (var fs = File.OpenRead(modelFxPath))
            using (var z = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(fs))
                engine.KB.LoadKbFromStream(z, modelFxPath);

            // The work is split out so the curve walk can also be run against an already loaded
            // knowledge base.
            return InputCurves(engine.KB, ct);
        }, ct);
    }

    /// <summary>
    /// Iterative depth-first walk from every goal, group and calc root, collecting curves from
    /// curve proxy nodes; an explicit stack avoids recursion depth limits on deep models. The
    /// result is sorted by variable, and OrderBy is stable, so several curves for one variable keep
    /// discovery order.
    /// </summary>
    internal static IReadOnlyList<Emds.Engines.Contracts.NetWeaverCurve> InputCurves(
        NetWeaver2.Engine.DKnowledgeBase kb,
        CancellationToken ct = default)
    {
        var curves = new List<Emds.Engines.Contracts.NetWeaverCurve>();
        // Visited is keyed by object identity, so a node reachable through several parents is
        // expanded once regardless of how DNode defines equality.
        var visited = new HashSet<NetWeaver2.Engine.DNode>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<NetWeaver2.Engine.DNode>();

        // Any exception or null from a read skips just that node, so one unreadable goal or child
        // does not abort the walk.
        void Push(Func<NetWeaver2.Engine.DNode?> read)
        {
            try
            {
                if (read() is { } node) pending.Push(node);
            }
            catch
            {
            }
        }

        for (int i = 0; i < kb.GoalCount(); i++)
        {
            // Push invokes the lambda immediately, and the per-iteration copy keeps each closure
            // bound to its own index.
            var index = i;
            Push(() => kb.GetGoal(index));
        }

        for (int i = 0; i < kb.GroupCount(); i++)
        {
            var index = i;
            Push(() => kb.GetGroup(index));
        }

        for (int i = 0; i < kb.CalcCount(); i++)
        {
            var index = i;
            Push(() => kb.GetCalc(index));
        }

        // The post-decremented budget caps the walk at 200,000 pops, counting already-visited
        // nodes; a larger graph returns the curves found so far without an error.
        int budget = 200_000;
        while (pending.Count > 0 && budget-- > 0)
        {
            ct.ThrowIfCancellationRequested();
            var node = pending.Pop();
            // A node can be pushed several times before its first pop, so later pops of the same
            // node are skipped here.
            if (!visited.Add(node))
                continue;

            try
            {
                // Children are still traversed after a curve is read, so nested curves are found
                // as well.
                if (node is NetWeaver2.Engine.DProxyNode proxy && proxy.ClassID() == NetWeaver2.Engine.DClassIDEnum.nwCurve)
                    curves.AddRange(ReadCurve(proxy));

                var childCount = node.ChildrenCount();
                for (int i = 0; i < childCount; i++)
                {
                    var index = i;
                    Push(() => node.GetChild(index));
                }
            }
            catch
            {
                // Keep this catalog read defensive: one malformed node must not hide the rest of the model.
            }
        }

        return curves
            .OrderBy(curve => curve.Variable, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Yields at most one curve, trying two sources in turn: the curve's point children first, then
    /// its fuzzy argument nodes; a blank curve name yields nothing.
    /// </summary>
    private static IEnumerable<Emds.Engines.Contracts.NetWeaverCurve> ReadCurve(NetWeaver2.Engine.DProxyNode curve)
    {
        var variable = curve.GetName();
        if (string.IsNullOrWhiteSpace(variable))
            yield break;

        var points = new List<Emds.Engines.Contracts.NetWeaverCurvePoint>();
        bool complete = true;
        // The loop stops at the first point that cannot be read, and complete=false then sends the
        // method to the fallback.
        for (int i = 0; i < curve.ChildrenCount() && complete; i++)
        {
            var child = curve.GetChild(i);
            // Children that are not points, or points with fewer than two children, are ignored
            // rather than treated as failures.
            if (child.ClassID() != NetWeaver2.Engine.DClassIDEnum.nwPoint || child.ChildrenCount() < 2)
                continue;

            // Only the first child, the x value, is read; the second child is not used.
            var xNode = child.GetChild(0);
            if (xNode.ClassID() == NetWeaver2.Engine.DClassIDEnum.nwNumNode)
            {
                var x = xNode.Evaluate();
                // Accepts finite x strictly between -9000 and double.MaxValue; for example x =
                // 12.5 is kept, while x = -9500 marks the curve incomplete.
                if (double.IsFinite(x) && x < double.MaxValue && x > -9000)
                    points.Add(new Emds.Engines.Contracts.NetWeaverCurvePoint(x, null));
                else
                    complete = false;
            }
            else if (xNode is NetWeaver2.Engine.DProxyNode proxy && !string.IsNullOrWhiteSpace(proxy.GetName()))
            {
                points.Add(new Emds.Engines.Contracts.NetWeaverCurvePoint(null, proxy.GetName()));
            }
            else
            {
                complete = false;
            }
        }

        // Example: points with x 0, 10 and 20 all valid give one curve with three points; if the
        // second x were -9999, the loop would stop and the fuzzy fallback would run instead.
        if (complete && points.Count > 0)
        {
            yield return new Emds.Engines.Contracts.NetWeaverCurve(variable, points);
            yield break;
        }

        // Points gathered by the incomplete first pass are discarded; the first fuzzy argument
        // that has at least one finite x supplies the curve.
        for (int argIndex = 0; argIndex < curve.ArgCount(); argIndex++)
        {
            if (curve.GetArg(argIndex) is not NetWeaver2.Engine.DFuzzyArgNode arg)
                continue;
            int count = arg.ValidPointCount();
            if (count <= 0)
                continue;
            // The arrays are sized from ValidPointCount and filled by GetPoints; y values are
            // ignored and non-finite x values dropped, and if none remain the next argument is
            // tried.
            double[] xs = new double[count];
            double[] ys = new double[count];
            arg.GetPoints(ref xs, ref ys);
            var fuzzyPoints = xs
                .Where(double.IsFinite)
                .Select(x => new Emds.Engines.Contracts.NetWeaverCurvePoint(x, null))
                .ToList();
            if (fuzzyPoints.Count <= 0)
                continue;
            yield return new Emds.Engines.Contracts.NetWeaverCurve(variable, fuzzyPoints);
            yield break;
        }
    }

    /// <summary>
    /// One entry per named variable, deduplicated case-insensitively (first in knowledge-base order
    /// wins) and sorted by name.
    /// </summary>
    private static IReadOnlyList<Emds.Engines.Contracts.NetWeaverInputVariable> BuildInputVariables(NetWeaver2.Engine.DKnowledgeBase kb)
    {
        var variables = new List<Emds.Engines.Contracts.NetWeaverInputVariable>();
        for (int i = 0; i < kb.VarCount(); i++)
        {
            var v = kb.GetVar(i);
            var name = v.GetName();
            if (string.IsNullOrWhiteSpace(name))
                continue;
            // A variable counts as excluded when either ignore flag is set.
            bool excluded = v.PersistentIgnore || v.ConditionalIgnore;
            // The database field name is used when it is non-blank, otherwise the variable name;
            // for example variable "slope" linked to field "SLP" gives fieldName "SLP", and with
            // no link it gives "slope".
            var fieldName = string.IsNullOrWhiteSpace(v.DbLink?.fieldname) ? name : v.DbLink.fieldname;
            variables.Add(new Emds.Engines.Contracts.NetWeaverInputVariable(name, excluded, fieldName));
        }

        return variables
            .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IReadOnlyList<Emds.Engines.Contracts.NetWeaverSummaryTopic> BuildSummaryTopics(
        NetWeaver2.Engine.DKnowledgeBase kb)
    {
        var topics = new List<Emds.Engines.Contracts.NetWeaverSummaryTopic>();
        for (int i = 0; i < kb.GroupCount(); i++)
            AddSummaryTopic(topics, kb.GetGroup(i));
        for (int i = 0; i < kb.GoalCount(); i++)
            AddSummaryTopic(topics, kb.GetGoal(i));
        for (int i = 0; i < kb.CalcCount(); i++)
            AddSummaryTopic(topics, kb.GetCalc(i));

        // Unlike the other lists, deduplication and sorting here are ordinal and case-sensitive,
        // so "Soil" and "soil" both survive.
        return topics
            .GroupBy(t => t.Name, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(t => t.Name, StringComparer.Ordinal)
            .ToList();
    }

    private static void AddSummaryTopic(List<Emds.Engines.Contracts.NetWeaverSummaryTopic> topics, NetWeaver2.Engine.DBossNode topic)
    {
        // Nodes with blank names are skipped.
        var name = topic.GetName();
        if (!string.IsNullOrWhiteSpace(name))
            topics.Add(new Emds.Engines.Contracts.NetWeaverSummaryTopic(name!));
    }

    /// <summary>
    /// Roots come from the first non-empty category only: groups if any exist, else goals, else
    /// calcs; a knowledge base with none of these yields an empty tree.
    /// </summary>
    private static IReadOnlyList<Emds.Engines.Contracts.NetWeaverTopicNode> BuildTopicTree(
        NetWeaver2.Engine.DKnowledgeBase kb,
        HashSet<string> outputTopicNames)
    {
        var roots = new List<Emds.Engines.Contracts.NetWeaverTopicNode>();
        if (kb.GroupCount() > 0)
        {
            for (int i = 0; i < kb.GroupCount(); i++)
            {
                var group = kb.GetGroup(i);
                // Each root starts with its own empty visited set, so roots do not suppress each
                // other's subtrees.
                roots.Add(BuildTopicNode(group, outputTopicNames, new HashSet<int>()));
            }
        }
        else if (kb.GoalCount() > 0)
        {
            for (int i = 0; i < kb.GoalCount(); i++)
            {
                var goal = kb.GetGoal(i);
                roots.Add(BuildTopicNode(goal, outputTopicNames, new HashSet<int>()));
            }
        }
        else if (kb.CalcCount() > 0)
        {
            for (int i = 0; i < kb.CalcCount(); i++)
            {
                var calc = kb.GetCalc(i);
                roots.Add(BuildTopicNode(calc, outputTopicNames, new HashSet<int>()));
            }
        }

        return roots;
    }

    /// <summary>
    /// Recursively builds a node from the topic's antecedents. Visited holds the IDs on the current
    /// path, and each child gets a copy, so sibling branches are independent and a shared subtree
    /// is expanded under every parent. A repeated ID returns a childless, non-runnable leaf; for
    /// example A -&gt; B -&gt; A ends with a leaf A under B.
    /// </summary>
    private static Emds.Engines.Contracts.NetWeaverTopicNode BuildTopicNode(
        NetWeaver2.Engine.DBossNode topic,
        HashSet<string> outputTopicNames,
        HashSet<int> visited)
    {
        if (!visited.Add(topic.ID))
        {
            return new Emds.Engines.Contracts.NetWeaverTopicNode(
                topic.GetName(),
                FriendlyTopicName(topic),
                Array.Empty<Emds.Engines.Contracts.NetWeaverTopicNode>(),
                false);
        }

        var antecedents = new NetWeaver2.Engine.DBossNodeList();
        topic.CollectAntecedents(antecedents, 2, true);
        // The collected list can contain the topic itself; it is removed so a node never lists
        // itself as a child.
        antecedents.Remove(topic);

        var children = new List<Emds.Engines.Contracts.NetWeaverTopicNode>();
        foreach (NetWeaver2.Engine.DBossNode child in antecedents)
            children.Add(BuildTopicNode(child, outputTopicNames, new HashSet<int>(visited)));

        // Group nodes are never runnable; other nodes are runnable only when their name matches an
        // output topic, compared case-insensitively through the set's comparer, with a null name
        // looked up as empty.
        var isRunnableOutputTopic = topic is not NetWeaver2.Engine.DGoalGroupNode &&
                                    outputTopicNames.Contains(topic.GetName() ?? string.Empty);
        return new Emds.Engines.Contracts.NetWeaverTopicNode(
            topic.GetName(),
            FriendlyTopicName(topic),
            children.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
            isRunnableOutputTopic);
    }

    private static string FriendlyTopicName(NetWeaver2.Engine.DBossNode topic)
    {
        // Prefers a non-blank display name and falls back to the internal name.
        if (!string.IsNullOrWhiteSpace(topic.GetDisplayName()))
            return topic.GetDisplayName()!;
        return topic.GetName();
    }

    /// <summary>
    /// Execute the loaded NetWeaver KB. Binds the mapped input columns and
    /// one output parameter per selected topic, builds per-record overlay
    /// tables (nw_output, nw_dd, nw_dq, nw_input_dq) and calls
    /// <c>ProcessRow</c> per record.
    ///
    /// Column layout of nw_output per record:
    ///   &lt;OBJECTID&gt;                 - passthrough key
    ///   &lt;score column&gt;     (double) - per-topic primary output
    ///   &lt;score column&gt;__dd (double) - per-topic data dissatisfaction
    ///
    /// After processing, the cumulative dd values from nw_dd are copied
    /// into the __dd columns of nw_output.
    /// </summary>
    public Task<Emds.Engines.Contracts.NetWeaverRunResult> RunAsync(
        string modelFxPath,
        DataTable inputTable,
        IReadOnlyList<string> selectedTopics,
        IReadOnlyDictionary<string, string> fieldMappings,
        string outputColumnPrefix = "",
        CancellationToken ct = default)
    {
        // Argument checks run synchronously before the task starts; a null prefix is later
        // normalised to an empty string.
        if (string.IsNullOrWhiteSpace(modelFxPath))
            throw new ArgumentException("Model path is required.", nameof(modelFxPath));
        if (inputTable is null) throw new ArgumentNullException(nameof(inputTable));
        if (selectedTopics is null) throw new ArgumentNullException(nameof(selectedTopics));
        if (fieldMappings is null) throw new ArgumentNullException(nameof(fieldMappings));
        if (!File.Exists(modelFxPath))
            throw new FileNotFoundException($"NetWeaver model not found: {modelFxPath}", modelFxPath);

        return Task.Run(() => RunCore(modelFxPath, inputTable, selectedTopics, fieldMappings, outputColumnPrefix ?? string.Empty, ct), ct);
    }

    private static Emds.Engines.Contracts.NetWeaverRunResult RunCore(
        string modelFxPath,
        DataTable inputTable,
        IReadOnlyList<string> selectedTopics,
        IReadOnlyDictionary<string, string> fieldMappings,
        string outputColumnPrefix,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var engine = new NetWeaver2.Engine.NetWeaverEngine();

        using (var fs = File.OpenRead(modelFxPath))
        using (var z = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(fs))
            engine.KB.LoadKbFromStream(z, modelFxPath);

        // The full parameter list is filtered below to what the mappings and the input table can
        // satisfy.
        var allParams = engine.RetrieveParameters(1001);

        // Filter allParams down to bindings the caller's fieldMappings
        // and the inputTable can actually satisfy. For each entry:
        //   - resolve which inputTable column the user has mapped
        //     to this TopicName (case-insensitive)
        //   - require the resolved column to exist in the inputTable
        //   - force IsInput = true, IsOutput = false
        var fieldMap = fieldMappings.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                                    .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);
        // fieldMappings is keyed by column with the topic as value, and fieldMap inverts it; when
        // several columns map to one topic, the first enumerated wins. Example: {"SLP_COL":
        // "slope"} gives fieldMap["slope"] = "SLP_COL".
        var boundParams = new EMDS.API.EMDSParameters();
        foreach (var p in allParams)
        {
            if (p.modelTopicName is null) continue;
            if (!fieldMap.TryGetValue(p.modelTopicName, out var resolvedCol)) continue;
            if (!inputTable.Columns.Contains(resolvedCol)) continue;
            // The retrieved parameter objects are modified in place and reused as the input
            // bindings.
            p.ColumnName = resolvedCol;
            p.IsInput = true;
            p.IsOutput = false;
            boundParams.Add(p);
        }

        // The key column is OBJECTID when present, otherwise the first input column.
        var fkColumn = inputTable.Columns.Contains("OBJECTID")
            ? "OBJECTID"
            : inputTable.Columns[0]?.ColumnName ?? "Id";

        // Score and dissatisfaction column names for each selected topic are derived from the
        // topic list, the prefix and the existing input column names.
        var topicFields = Schema.EngineFieldNaming.NetWeaverTopicFieldsFor(
            selectedTopics,
            outputColumnPrefix,
            inputTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        var runParameters = new EMDS.API.EMDSParameters();
        foreach (var topicField in topicFields)
        {
            // Each selected topic becomes an output-only parameter written to its score column.
            runParameters.Add(new EMDS.API.EMDSParameter
            {
                modelTopicName = topicField.Topic,
                ColumnName     = topicField.ScoreColumn,
                IsInput        = false,
                IsOutput       = true,
            });
        }

        // Combine the user-mapped input bindings and the per-topic output
        // bindings into one parameter set for UpdateEMDSParameters.
        var allBound = new EMDS.API.EMDSParameters();
        // Inputs are added before outputs in the combined set handed to the engine.
        foreach (var p in boundParams) allBound.Add(p);
        foreach (var p in runParameters) allBound.Add(p);

        // A false result aborts the run before any overlay table is built.
        if (engine.UpdateEMDSParameters(allBound) == false)
            throw new InvalidOperationException("NetWeaver UpdateEMDSParameters failed.");

        // Per-record overlay tables: one output, dd, dq and input dq row
        // per input record.
        var outputTable  = new DataTable("nw_output");
        var ddTable      = new DataTable("nw_dd");
        var dqTable      = new DataTable("nw_dq");
        var inputDqTable = new DataTable("nw_input_dq");
        // The key column keeps the input table's type, defaulting to int.
        outputTable.Columns.Add(fkColumn, inputTable.Columns[fkColumn]?.DataType ?? typeof(int));

        foreach (var topicField in topicFields)
        {
            var col = topicField.ScoreColumn;
            var ddCol = topicField.DissatisfactionColumn;
            // Score columns are added unconditionally, so the naming helper must return distinct
            // score names, or DataTable rejects the duplicate; a repeated dd name is tolerated by
            // the check that follows.
            outputTable.Columns.Add(col, typeof(double));
            if (!outputTable.Columns.Contains(ddCol))
                outputTable.Columns.Add(ddCol, typeof(double));
            // The dd and dq tables reuse the score column name for the numeric value, plus a
            // string companion column with its own suffix.
            ddTable.Columns.Add(col,              typeof(double));
            ddTable.Columns.Add(col + "__ddD",    typeof(string));
            dqTable.Columns.Add(col,              typeof(double));
            dqTable.Columns.Add(col + "__dqD",    typeof(string));
        }

        // All four tables get one row per record up front, so the same index addresses one
        // record's row in every table; nw_input_dq has no columns of its own.
        for (var recIndex = 0; recIndex < inputTable.Rows.Count; recIndex++)
        {
            var oRow = outputTable.NewRow();
            oRow[fkColumn] = inputTable.Rows[recIndex][fkColumn] ?? (object)recIndex;
            outputTable.Rows.Add(oRow);
            ddTable.Rows.Add(ddTable.NewRow());
            dqTable.Rows.Add(dqTable.NewRow());
            inputDqTable.Rows.Add(inputDqTable.NewRow());
        }

        // InitDataBindings binds each parameter column to its target node
        // on the KB.
        var bindError = engine.InitDataBindings(allBound);
        // Bindings are initialised only after the tables exist; a non-null error with a non-zero
        // number aborts the whole run.
        if (bindError is not null && bindError.ErrorNumber != 0)
            throw new InvalidOperationException(
                $"NetWeaver InitDataBindings failed: {bindError.ErrorDescription}");

        // Per-record loop. Feed ProcessRow the input, input dq, output,
        // dd and dq rows of this record.
        for (var recIndex = 0; recIndex < inputTable.Rows.Count; recIndex++)
        {
            // Cancellation is checked per record; throwing here discards all partial output.
            ct.ThrowIfCancellationRequested();
            // Each integer key gives ProcessRow this record's row from one of the five tables.
            var rows = new EMDS.API.DataRowDictionary
            {
                { 1101, inputTable.Rows[recIndex] },
                { 1102, inputDqTable.Rows[recIndex] },
                { 1105, outputTable.Rows[recIndex] },
                { 1106, ddTable.Rows[recIndex] },
                { 1107, dqTable.Rows[recIndex] },
            };
            var err = engine.ProcessRow(rows, 1.0);
            // A failing record does not stop the run: its key is written again, its other fields
            // keep whatever ProcessRow left, and the loop moves on.
            if (err is not null && err.ErrorNumber != 0)
            {
                outputTable.Rows[recIndex].SetField<object>(fkColumn, inputTable.Rows[recIndex][fkColumn] ?? (object)recIndex);
            }
        }

        // Copy the cumulative per-scenario DD from nw_dd into the __dd
        // columns of nw_output, leaving nulls where NW reported no value.
        foreach (var topicField in topicFields)
        {
            // For each topic, the value in the dd table's score-named column is copied into the
            // output table's dd column for the same row.
            var col   = topicField.ScoreColumn;
            var ddCol = topicField.DissatisfactionColumn;
            if (!outputTable.Columns.Contains(ddCol)) continue;
            if (!ddTable.Columns.Contains(col)) continue;
            // Both row counts bound the loop; they are equal here because every table received one
            // row per record.
            for (int recIdx = 0; recIdx < outputTable.Rows.Count && recIdx < ddTable.Rows.Count; recIdx++)
            {
                var ddVal = ddTable.Rows[recIdx][col];
                outputTable.Rows[recIdx][ddCol] = ddVal is null || ddVal is DBNull ? DBNull.Value : ddVal;
            }
        }

        // Diagnostics are plain strings: paths, names, counts and the comma-joined output column
        // names.
        var diag = new Dictionary<string, string>
        {
            ["model_path"]           = modelFxPath,
            ["model_name"]           = Path.GetFileNameWithoutExtension(modelFxPath),
            ["kb_name"]              = engine.KB.GetName() ?? string.Empty,
            ["record_count"]         = inputTable.Rows.Count.ToString(),
            ["selected_topic_count"] = selectedTopics.Count.ToString(),
            ["bound_input_count"]    = boundParams.Count.ToString(),
            ["available_input_count"]= allParams.Count.ToString(),
            ["output_columns"]       = string.Join(",", runParameters.Select(p => p.ColumnName)),
        };
        // Only the output table is returned; the dd, dq and input dq tables are dropped after the
        // copy.
        return new Emds.Engines.Contracts.NetWeaverRunResult(outputTable, diag);
    }

    /// <summary>
    /// Delegates to the shared naming helper so callers get the same logical names the run uses.
    /// </summary>
    public static string NormalizeColumnName(string topic)
        => Schema.EngineFieldNaming.NormalizeLogicalName(topic);

    /// <summary>
    /// Delegates to the shared helper that derives a dissatisfaction column name from an output
    /// column name.
    /// </summary>
    public static string DataDissatisfactionColumnName(string outputColumnName)
        => Schema.EngineFieldNaming.DataDissatisfactionField(outputColumnName);

    /// <summary>
    /// Builds the score column for a single topic with the given prefix and no existing column
    /// names to consider.
    /// </summary>
    internal static string PrefixedColumnName(string prefix, string topic)
        => Schema.EngineFieldNaming.NetWeaverTopicFieldsFor(new[] { topic }, prefix, null)[0].ScoreColumn;
}
