/*
 * Hosts an embedded graph viewer for one knowledge base and fills the side panels around it: a
 * full outline tree, a goals list, a calculation list and a data-assignment table, plus a
 * documents dialog built on demand. InitViewer must run after the public properties are set; it
 * picks a graph root, paints the graph, then fills the panels and the document list. The field
 * _currentGraphRoot is the shared state: graph selection and panel double-clicks change it, and
 * each change reruns RefreshKbTabs, which limits the calculation and variable panels to names
 * reachable from that root. The two flag toggles edit the ignore flags of the node last inspected
 * in the graph and raise SessionChanged. Nearly every engine call sits in a try/catch that
 * swallows the failure, so a panel may end up partly filled rather than the window failing.
 */
using NetWeaver2.Engine;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LannenoUtils.TranslatedText;
using Telerik.Windows.Controls;

namespace NetWeaverNodeDisplay
{
    /// <summary>
    /// Knowledge-base overview window: hosts the <see cref="EmdsNwViewer"/> node-link view
    /// next to the outline, goal, calculation and data assignment panels.
    /// </summary>
    public partial class NetWeaverViewer : RadWindow
    {
        /// <summary>
        /// Passed to the engine constructor when no engine was supplied, forwarded to the graph
        /// viewer, and shown in the knowledge-base header entry of the documents dialog.
        /// </summary>
        public string ModelName { get; set; }
        /// <summary>
        /// Rows carry KnowledgeBaseName and DatabaseFieldName columns; LookupDbColumn reads them,
        /// and a null table simply skips that source of database column names.
        /// </summary>
        public DataTable DbMapping { get; set; }
        /// <summary>
        /// Same column shape as DbMapping, but the named field is read from the data row to get a
        /// dissatisfaction value; both this table and data must be non-null for any value to
        /// appear.
        /// </summary>
        public DataTable DataDissatisfactionMapping { get; set; }
        /// <summary>
        /// Set this before InitViewer to share an existing engine; otherwise InitViewer builds one
        /// from ModelName.
        /// </summary>
        public NetWeaverEngine NwEngine { get; set; }
        /// <summary>
        /// The current data row; its Table's columns are what ResolveColumnFromRow and
        /// LookupDataDissatisfaction search.
        /// </summary>
        public DataRow data { get; set; }
        /// <summary>
        /// Preferred graph root; when blank the first goal, group or calculation is used instead.
        /// </summary>
        public string TopicName { get; set; }
        /// <summary>
        /// Forwarded to the graph viewer only when it is not blank, so a blank value leaves the
        /// viewer's own label untouched.
        /// </summary>
        public string ContextLabel { get; set; }

        public NetWeaverViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call once after the public properties are set; the graph viewer must be configured and
        /// painted before the panels are filled, because RefreshKbTabs reads the root chosen here.
        /// </summary>
        public void InitViewer()
        {
            // Any exception is swallowed here, so a failure part-way through leaves the later
            // steps undone, for example the panels stay empty.
            try
            {
                // Build the engine when the parent viewer did not hand one over.
                if (NwEngine == null)
                {
                    NwEngine = new NetWeaverEngine(ModelName);
                }

                // Inputs are copied into the graph viewer before its own InitViewer runs, since
                // that call uses them.
                GraphViewer.ModelName = ModelName;
                GraphViewer.NwEngine = NwEngine;
                GraphViewer.data = data;
                GraphViewer.DbMapping = DbMapping;
                GraphViewer.DataDissatisfactionMapping = DataDissatisfactionMapping;
                GraphViewer.NodeViewerName = TopicName;
                // A new list on each call; its first entry becomes the graph root.
                GraphViewer.NodeLoadedList = new List<string>();
                if (!string.IsNullOrWhiteSpace(TopicName))
                {
                    GraphViewer.NodeLoadedList.Add(TopicName);
                }
                else
                {
                    // Default to the first model goal so the untitled viewer renders the
                    // relevance subgraph (goal + its considerations) as soon as it opens,
                    // rather than a blank frame.
                    var firstGoal = FirstGoalName();
                    if (firstGoal != null)
                    {
                        GraphViewer.NodeLoadedList.Add(firstGoal);
                    }
                }
                // Null when there is no topic and the knowledge base has no goal, group or
                // calculation; SetCurrentViewText then shows "-".
                _currentGraphRoot = GraphViewer.NodeLoadedList.FirstOrDefault();
                SetCurrentViewText(_currentGraphRoot);
                if (!string.IsNullOrWhiteSpace(ContextLabel))
                {
                    GraphViewer.ContextLabel = ContextLabel;
                }
                // Inspection updates the flag toggles, while selection changes the root that
                // filters the panels.
                GraphViewer.IsInSelectionMode = true;
                GraphViewer.NodeInspected += OnGraphNodeInspected;
                GraphViewer.NodeSelected += OnGraphNodeSelected;
                GraphViewer.HideFullViewerButton();
                GraphViewer.HideDetailPanel();
                // The graph viewer is initialized before UpdateViewer draws it.
                GraphViewer.InitViewer();
                // Trigger the first paint.
                GraphViewer.UpdateViewer();
                // Needs _currentGraphRoot, which was set above.
                RefreshKbTabs();
                // Filled now so the dialog opens with entries; if this fails, DocumentViewer_Click
                // retries when the list is still empty.
                PopulateDocuments();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Set the big "current nodes" label.
        /// </summary>
        private void SetCurrentViewText(string name)
        {
            // Blank or null names are shown as "-" inside the CurrentViewLabelFormat resource
            // text.
            SelectedNodeText.Text = Properties.Resources.Format( "CurrentViewLabelFormat", (string.IsNullOrWhiteSpace(name) ? "-" : name) );
        }

        /// <summary>
        /// Fallback first goal.
        /// </summary>
        private string FirstGoalName()
        {
            // Fallback order is goal 0, then group 0, then calculation 0; base variables are never
            // chosen, and any exception gives null.
            try
            {
                var kb = NwEngine?.KB;
                if (kb == null)
                {
                    return null;
                }
                if (kb.GoalCount() > 0)
                {
                    // For example, with zero goals and three groups the name of group 0 is
                    // returned.
                    return kb.GetGoal(0)?.GetName();
                }
                if (kb.GroupCount() > 0)
                {
                    return kb.GetGroup(0)?.GetName();
                }
                if (kb.CalcCount() > 0)
                {
                    return kb.GetCalc(0)?.GetName();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Refresh the four knowledge-base tabs.
        /// </summary>
        private void RefreshKbTabs()
        {
            // Without a knowledge base the panels keep whatever they showed before.
            var kb = NwEngine?.KB;
            if (kb == null)
            {
                return;
            }

            // Root fallback is current graph root, then TopicName, then first goal; when none
            // resolves the set is empty, and IsRelevant then lets every name through, so the
            // calculation and variable panels show the whole knowledge base.
            var relevantNames = ReachableNames(_currentGraphRoot ?? TopicName ?? FirstGoalName());

            // Knowledge base outline: the full hierarchy (Variables / Calculations /
            // Goals / Structure) rebuilt from the API.
            try
            {
                // The outline always covers the whole knowledge base, ignoring the relevance set;
                // BuildOutlineItem evaluates every node it adds.
                KnowledgeBaseTree.ItemsSource = NetWeaverOutline.Build(kb).Select(entry => BuildOutlineItem(entry, 0)).ToList();
            }
            catch (Exception)
            {
            }

            // Goals.
            try
            {
                // The goals list is not filtered by relevance either; unnamed goals are skipped
                // because BuildListItem returns null for them.
                var goalItems = new List<NodeListItem>();
                for (int i = 0; i < kb.GoalCount(); i++)
                {
                    NodeListItem item = BuildListItem(kb.GetGoal(i));
                    if (item != null)
                    {
                        goalItems.Add(item);
                    }
                }
                GoalsList.ItemsSource = goalItems;
            }
            catch (Exception)
            {
            }

            // Calculation nodes.
            try
            {
                // Only this panel and the variables below are narrowed to the current root's
                // subgraph.
                CalcNodePanel.ItemsSource = BuildRelevantCalculationItems(relevantNames);
            }
            catch (Exception)
            {
            }

            // Data assignments (base variables). Columns: CellId, CellName,
            // DatabaseMappedName, CurrentValue.
            try
            {
                // CellId holds the variable's index in the knowledge base, not its position in
                // this list, so skipped variables leave gaps in the ids.
                var vars = new List<CellTemplate>();
                for (int i = 0; i < kb.VarCount(); i++)
                {
                    DSimpleVarNode v = kb.GetVar(i);
                    string name = v?.GetName();
                    if (string.IsNullOrWhiteSpace(name) || !IsRelevant(relevantNames, name))
                    {
                        continue;
                    }

                    string dbMapped = null;
                    try
                    {
                        // Sources are tried in order: the DbMapping row, then the node's own
                        // database link field, then a column of the data row with the same name;
                        // NonEmpty turns blank results into null so the next source is tried.
                        // Example: a mapping row whose field is blank falls through to a DbLink
                        // field name such as "SOILD".
                        dbMapped = NonEmpty(LookupDbColumn(name)) ?? NonEmpty(v.DbLink?.fieldname) ?? ResolveColumnFromRow(name);
                    }
                    catch
                    {
                    }

                    // Shows the NoData resource text when TruthValueScheme marks the value as
                    // having no data.
                    string valueStr = SafeValueText(v);
                    vars.Add(new CellTemplate
                    {
                        CellId = i,
                        CellName = name,
                        DatabaseMappedName = dbMapped ?? string.Empty,
                        CurrentValue = valueStr
                    });
                }

                VariablePanel.ItemsSource = vars;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Collect the names of every node in the outline below the given root node.
        /// </summary>
        /// <param name="rootName">Name of the root node.</param>
        /// <returns>The reachable names; empty when the root is unknown.</returns>
        private HashSet<string> ReachableNames(string rootName)
        {
            // Case-insensitive, so "Slope" and "slope" count once and IsRelevant lookups ignore
            // case.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(rootName))
            {
                return names;
            }

            try
            {
                // A root name that is not found, or a lookup that throws, leaves the set empty,
                // which IsRelevant treats as no filter.
                DBossNode root = NwEngine?.KB?.GetNamedObject(rootName);
                if (root != null)
                {
                    // Depth-first walk over the outline built from this single root, using an
                    // explicit stack; visiting order does not matter because only the set is
                    // filled.
                    var pending = new Stack<NetWeaverOutline.Entry>(NetWeaverOutline.Build(new NetWeaver2.Engine.DNode[] { root }));
                    while (pending.TryPop(out NetWeaverOutline.Entry entry))
                    {
                        string name = SafeName(entry.Node);
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            names.Add(name);
                        }
                        foreach (NetWeaverOutline.Entry child in entry.Children)
                        {
                            pending.Push(child);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return names;
        }

        /// <summary>
        /// True when the relevance set is empty or contains the node's name.
        /// </summary>
        /// <param name="relevantNames">Relevant names.</param>
        /// <param name="nodeName">Node name.</param>
        private static bool IsRelevant(IReadOnlySet<string> relevantNames, string nodeName)
        {
            // An empty or null set means "no filter", so with no usable root every named node
            // counts as relevant instead of none.
            return relevantNames == null || relevantNames.Count == 0 || (!string.IsNullOrWhiteSpace(nodeName) && relevantNames.Contains(nodeName));
        }

        /// <summary>
        /// Build the calculation panel rows: every relevant calculation of the KB plus
        /// those reachable from the current graph root.
        /// </summary>
        /// <param name="relevantNames">Relevant names.</param>
        private List<NodeListItem> BuildRelevantCalculationItems(IReadOnlySet<string> relevantNames)
        {
            // Two passes share seen and items: first every calculation in the knowledge base's
            // calculation list, then every calculation node found by walking the root's subgraph;
            // seen holds normalized keys so a calculation met in both passes is listed once.
            var items = new List<NodeListItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names used by goals, groups or base variables are kept out of the calculation list.
            HashSet<string> excludedNames = BuildGoalGroupVariableNameSet();
            var kb = NwEngine?.KB;
            if (kb == null)
            {
                return items;
            }

            try
            {
                // An exception ends this loop but keeps the items gathered so far.
                for (int i = 0; i < kb.CalcCount(); i++)
                {
                    AddCalculationItemIfRelevant(kb.GetCalc(i), relevantNames, excludedNames, seen, items);
                }
            }
            catch
            {
                // Built-up list may remain partially populated if one child enumeration fails.
            }

            try
            {
                // Same root fallback as RefreshKbTabs, so both see the same subgraph.
                string rootName = _currentGraphRoot ?? TopicName ?? FirstGoalName();
                NetWeaver2.Engine.DBossNode root = string.IsNullOrWhiteSpace(rootName)
                    ? null
                    : kb.GetNamedObject(rootName);
                // A null root makes the walk return at once, leaving only the first pass's items.
                CollectReachableCalculationItems(root, relevantNames, excludedNames, seen, items);
            }
            catch
            {
                // Built-up list may remain partially populated if one child enumeration fails.
            }
            return items;
        }

        /// <summary>
        /// Normalized names of all goals, groups and base variables.
        /// </summary>
        private HashSet<string> BuildGoalGroupVariableNameSet()
        {
            // Keys go through NormalizeNodeKey, the same normalization
            // AddCalculationItemIfRelevant uses, so the Contains test compares like with like.
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Adds the normalized name of a node; nodes whose name is blank or unreadable are
            // skipped.
            void AddName(NetWeaver2.Engine.DNode node)
            {
                string name = SafeName(node);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    excluded.Add(NetWeaverNameMatching.NormalizeNodeKey(name));
                }
            }

            var kb = NwEngine?.KB;
            if (kb == null)
            {
                return excluded;
            }

            try
            {
                // Each collection has its own try, so a failure while reading goals still lets
                // groups and variables be read.
                for (int i = 0; i < kb.GoalCount(); i++)
                {
                    AddName(kb.GetGoal(i));
                }
            }
            catch
            {
                // Partial set is still useful; stop reading this collection on failure.
            }
            try
            {
                for (int i = 0; i < kb.GroupCount(); i++)
                {
                    AddName(kb.GetGroup(i));
                }
            }
            catch
            {
                // Partial set is still useful; stop reading this collection on failure.
            }
            try
            {
                for (int i = 0; i < kb.VarCount(); i++)
                {
                    AddName(kb.GetVar(i));
                }
            }
            catch
            {
                // Partial set is still useful; stop reading this collection on failure.
            }

            return excluded;
        }

        /// <summary>
        /// Walk the subgraph below a node and add every relevant calculation.
        /// </summary>
        private void CollectReachableCalculationItems(NetWeaver2.Engine.DNode node,
                                                     IReadOnlySet<string> relevantNames,
                                                     HashSet<string> excludedNames,
                                                     HashSet<string> seen,
                                                     List<NodeListItem> items,
                                                     int depth = 0)
        {
            // The depth cap bounds the recursion even if children lead back to an ancestor; nodes
            // more than 64 levels below the root are not visited.
            if (node == null || depth > 64)
            {
                return;
            }

            // A goal/group can contain a calculation several times in its subgraph.
            // Keep descending until we find every reachable calculation;
            // AddCalculationItemIfRelevant guards against duplicates.
            AddCalculationItemIfRelevant(node, relevantNames, excludedNames, seen, items);

            int childCount = 0;
            try
            {
                // If ChildrenCount throws, the count stays 0 and only the node itself was
                // considered.
                childCount = node.ChildrenCount();
            }
            catch
            {
                // Safe fallback: ignore node.
            }

            for (int i = 0; i < childCount; i++)
            {
                NetWeaver2.Engine.DNode child = null;
                try
                {
                    child = node.GetChild(i);
                }
                catch
                {
                    // One unreadable child must not hide every later sibling.
                }
                // A child that could not be read is null here, and the recursive call returns at
                // once for it.
                CollectReachableCalculationItems(child, relevantNames, excludedNames, seen, items, depth + 1);
            }
        }

        /// <summary>
        /// Add a calculation item to the current <see cref="CalcNodePanel"/> when the calculation node
        /// is relevant.
        ///</summary>
        private void AddCalculationItemIfRelevant(NetWeaver2.Engine.DNode node,
                                                  IReadOnlySet<string> relevantNames,
                                                  HashSet<string> excludedNames,
                                                  HashSet<string> seen,
                                                  List<NodeListItem> items)
        {
            // Tests run in order name, type, relevance, key, exclusion, duplicate; seen is only
            // updated once every earlier test has passed.
            string name = SafeName(node);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            // Only calculated-variable nodes are listed; every other node type returns here.
            if (!(node is NetWeaver2.Engine.DCalcedVarNode))
            {
                return;
            }
            if (!IsRelevant(relevantNames, name))
            {
                return;
            }

            string key = NetWeaverNameMatching.NormalizeNodeKey(name);
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // Calcs known by name as a goal/group, or as variable-like base data, stay
            // out of this dedicated calculations panel.
            if (excludedNames.Contains(key))
            {
                return;
            }

            // HashSet.Add returns false for a key already present, so a second occurrence under
            // any spelling that normalizes the same is dropped.
            if (!seen.Add(key))
            {
                return;
            }

            // BuildListItem evaluates the node and may still return null, for instance if the name
            // cannot be read a second time.
            NodeListItem item = BuildListItem(node);
            if (item != null)
            {
                items.Add(item);
            }
        }

        /// <summary>
        /// Node's safe name.
        /// </summary>
        private static string SafeName(NetWeaver2.Engine.DNode node)
        {
            // A null node, or a GetName that throws, both give null.
            try { return node?.GetName(); } catch { return null; }
        }

        /// <summary>
        /// Builds one outline tree item and, recursively, its children; the top two levels start
        /// expanded, e.g. the root at depth 0 and its children at depth 1 open, grandchildren at
        /// depth 2 collapsed.
        /// </summary>
        private KbOutlineNode BuildOutlineItem(NetWeaverOutline.Entry entry, int depth)
        {
            NetWeaver2.Engine.DNode node = entry.Node;
            string name = SafeName(node);
            try
            {
                // Evaluation failures are ignored and the value is read regardless.
                node.Evaluate();
            }
            catch (Exception)
            {
            }

            // Falls back to double.MaxValue when reading throws; that value goes to
            // TruthValueScheme unchanged.
            double value = SafeValue(node);
            bool ignore = SafeIgnore(node);
            // Looked up once and reused for the swatch and tooltip.
            double? dataDissatisfaction = LookupDataDissatisfaction(name);
            var item = new KbOutlineNode
            {
                Name = name,
                ValueText = ignore ? Properties.Resources.ResourceString("NoData") : TruthValueScheme.DisplayValue(value),
                Swatch = TruthValueScheme.BrushFor(value, ignore, dataDissatisfaction),
                ToolTipText = ToolTipWithDissatisfaction(name, dataDissatisfaction),
                IsExpanded = depth < 2
            };
            // No depth limit here; recursion follows the outline entries as Build produced them.
            foreach (NetWeaverOutline.Entry child in entry.Children)
            {
                item.Children.Add(BuildOutlineItem(child, depth + 1));
            }
            return item;
        }

        /// <summary>
        /// Build a <see cref="NodeListItem"/> for a Goal or Calculation node. Calls the
        /// NetWeaver engine first to update the value for the node.
        /// </summary>
        private NodeListItem BuildListItem(NetWeaver2.Engine.DNode node)
        {
            // Returns null for a null node, an unreadable name or a blank name; every caller skips
            // null items.
            if (node == null)
            {
                return null;
            }

            string name;
            try
            {
                name = node.GetName();
            }
            catch
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                // Calc the new node value.
                node.Evaluate();   // triggers NetWeaver aggregation for intermediate nodes
            }
            catch
            {
            }

            // Read after Evaluate so the value reflects the latest aggregation.
            double value = SafeValue(node);
            bool ignore = SafeIgnore(node);

            return new NodeListItem
            {
                Name = name,
                ValueText = ignore ? Properties.Resources.ResourceString("NoData") : TruthValueScheme.DisplayValue(value),
                Swatch = TruthValueScheme.BrushFor(value, ignore, LookupDataDissatisfaction(name)),
                ToolTipText = ToolTipWithDissatisfaction(name, LookupDataDissatisfaction(name))
            };
        }

        /// <summary>
        /// Node's value.
        /// </summary>
        private static double SafeValue(NetWeaver2.Engine.DNode node)
        {
            // Returns double.MaxValue when reading Value throws.
            try { return node.Value; } catch { return double.MaxValue; }
        }

        /// <summary>
        /// SafeIgnore
        /// </summary>
        private static bool SafeIgnore(NetWeaver2.Engine.DNode node)
        {
            // A read failure counts as not ignored, so the node is drawn with its value.
            try { return node.Ignore; } catch { return false; }
        }

        /// <summary>
        /// SafeValueText
        /// </summary>
        private static string SafeValueText(NetWeaver2.Engine.DNode node)
        {
            // Unlike the list items, no-data here comes from the value itself via IsNoData, not
            // from the Ignore flag.
            double v = SafeValue(node);
            return TruthValueScheme.IsNoData(v) ? Properties.Resources.ResourceString("NoData") : TruthValueScheme.DisplayValue(v);
        }

        /// <summary>
        /// Get friendly name from the type name if possible.
        /// </summary>
        private static string FriendlyTypeName(string typeName)
        {
            // "DGoalNode" -> "Goal", "DCalcedVarNode" -> "CalcedVar", "DSimpleVarNode" -> "SimpleVar".
            string s = typeName;
            // Ordinal comparison, so only an upper-case leading "D" is stripped; at most one
            // prefix and one suffix are removed, e.g. "Node" becomes an empty string.
            if (s.StartsWith("D", StringComparison.Ordinal))
            {
                s = s.Substring(1);
            }
            if (s.EndsWith("Node", StringComparison.Ordinal))
            {
                s = s.Substring(0, s.Length - 4);
            }
            return s;
        }

        /// <summary>
        /// The first mapping row whose normalized KnowledgeBaseName matches decides the result; if
        /// its field is blank or not a column of the data row, null is returned without trying
        /// later rows.
        /// </summary>
        private double? LookupDataDissatisfaction(string nodeName)
        {
            if (DataDissatisfactionMapping == null || data == null || string.IsNullOrWhiteSpace(nodeName))
            {
                return null;
            }

            string key = NetWeaverNameMatching.NormalizeNodeKey(nodeName);
            try
            {
                foreach (DataRow row in DataDissatisfactionMapping.Rows)
                {
                    string candidate = Convert.ToString(row["KnowledgeBaseName"]);
                    if (string.IsNullOrWhiteSpace(candidate) || NetWeaverNameMatching.NormalizeNodeKey(candidate) != key)
                    {
                        continue;
                    }

                    string field = Convert.ToString(row["DatabaseFieldName"]);
                    if (string.IsNullOrWhiteSpace(field) || !data.Table.Columns.Contains(field))
                    {
                        return null;
                    }

                    object raw = data[field];
                    double? dataValue = raw == null || raw is DBNull ? null : Convert.ToDouble(raw);
                    // Values below -9000 are treated as no value, e.g. -9999 gives null while -5
                    // is returned as -5.
                    return dataValue.HasValue && dataValue.Value < -9000 ? null : dataValue;
                }
            }
            catch
            {
                // Missing optional mapping data must not prevent rendering the graph.
            }
            return null;
        }

        private static string ToolTipWithDissatisfaction(string name, double? dataDissatisfaction)
        {
            if (!dataDissatisfaction.HasValue)
            {
                return name;
            }
            // The "0.###" format keeps up to three decimals, e.g. 0.12345 shows as "0.123" and 2
            // as "2", on a second tooltip line.
            return $"{name}\nData dissatisfaction: {dataDissatisfaction.Value:0.###}";
        }

        /// <summary>
        /// Look up the database ColumnName for  a NodeName.
        /// </summary>
        private string LookupDbColumn(string nodeName)
        {
            // A null mapping table or a blank name gives null.
            if (DbMapping == null || string.IsNullOrWhiteSpace(nodeName))
            {
                return null;
            }

            // KB node names come off the engine, the mapping comes off the DB - they often
            // differ in case/spacing, so match with the same normalisation as the engine.
            string key = NetWeaverNameMatching.NormalizeNodeKey(nodeName);
            try
            {
                // The first matching row wins even if its DatabaseFieldName is blank;
                // RefreshKbTabs then uses NonEmpty to fall through to the next source.
                foreach (DataRow row in DbMapping.Rows)
                {
                    string kbName = Convert.ToString(row["KnowledgeBaseName"]);
                    if (!string.IsNullOrEmpty(kbName) && NetWeaverNameMatching.NormalizeNodeKey(kbName) == key)
                    {
                        return Convert.ToString(row["DatabaseFieldName"]);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Collapses blank and whitespace strings to null so they fall through ?? chains.
        /// </summary>
        private static string NonEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

        /// <summary>
        /// Resolving Column From Row.
        /// </summary>
        private string ResolveColumnFromRow(string nodeName)
        {
            // Matches column names ignoring case under ordinal rules and returns the column's own
            // spelling, e.g. node "slope" finds column "Slope"; spacing differences are not
            // normalized here, unlike LookupDbColumn.
            DataTable table = data?.Table;
            if (table == null || string.IsNullOrWhiteSpace(nodeName))
            {
                return null;
            }

            foreach (DataColumn col in table.Columns)
            {
                if (string.Equals(col.ColumnName, nodeName, StringComparison.OrdinalIgnoreCase))
                {
                    return col.ColumnName;
                }
            }

            return null;
        }

        /// <summary>
        /// Entries listed in the documents dialog.
        /// </summary>
        private List<DocumentEntry> _documentEntries = [];

        /// <summary>
        /// Document entry.
        /// </summary>
        private sealed class DocumentEntry
        {
            /// <summary>
            /// Shown in the dialog's list through DisplayMemberPath.
            /// </summary>
            public string Title { get; init; }
            /// <summary>
            /// Marks the knowledge-base entry, for which the renderer adds the file name and node
            /// counts.
            /// </summary>
            public bool IsKbHeader { get; init; }
            public string Hint { get; init; }
            public string Hyperlink { get; init; }
            /// <summary>
            /// Defaults to an empty list so the renderer can read Count without a null check.
            /// </summary>
            public List<TLannenoTranslatedRtfDocItem> Docs { get; init; } = [];
        }

        /// <summary>
        /// Populate NetWeavers's documentation by combining the knowledge-base-level entry with one
        /// entry per node that carries a hint, hyperlink or rich-text document.
        /// </summary>
        private void PopulateDocuments()
        {
            // Any failure outside the inner tries leaves the previous _documentEntries in place.
            try
            {
                var kb = NwEngine?.KB;
                var entries = new List<DocumentEntry>();

                // Knowledge-base-level entry, always first in the list.
                string kbName = null;
                // A missing knowledge base or an unreadable name shows "?" in the title.
                try { kbName = kb?.GetName(); } catch { }
                entries.Add(new DocumentEntry
                {
                    Title = Properties.Resources.Format("DocModelLabelFormat", (kbName ?? "?")),
                    IsKbHeader = true,
                    Hint = string.Empty,
                    Hyperlink = SafeHyperlink(kb),
                    Docs = PublicDocs(kb)
                });

                if (kb != null)
                {
                    // Ordinal, case-sensitive set of trimmed names; a name met again in a later
                    // collection is skipped, and collections are read groups, goals, calculations,
                    // then variables.
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    void Collect(DBossNode node)
                    {
                        // A null node yields an empty name and is skipped; an exception from
                        // GetName is not caught here and ends the surrounding loops.
                        string name = node?.GetName() ?? string.Empty;
                        string trimmed = name.Trim();
                        // The name is marked seen before the content check, so a contentless node
                        // still hides a later node of the same name.
                        if (trimmed.Length == 0 || !seen.Add(trimmed))
                        {
                            return;
                        }

                        string hint;
                        try { hint = node.GetHint() ?? string.Empty; } catch { hint = string.Empty; }
                        string hyperlink = SafeHyperlink(node);
                        List<TLannenoTranslatedRtfDocItem> docs = PublicDocs(node);

                        // Nodes with no public documents, no hint and no hyperlink are left out of
                        // the list.
                        if (docs.Count == 0 && string.IsNullOrWhiteSpace(hint) && string.IsNullOrWhiteSpace(hyperlink))
                        {
                            return;
                        }

                        entries.Add(new DocumentEntry
                        {
                            Title = trimmed,
                            Hint = hint,
                            Hyperlink = hyperlink,
                            Docs = docs
                        });
                    }

                    try
                    {
                        // One try covers all four loops, so an exception stops the remaining
                        // collections but keeps entries already added.
                        for (int i = 0; i < kb.GroupCount(); i++) Collect(kb.GetGroup(i));
                        for (int i = 0; i < kb.GoalCount(); i++) Collect(kb.GetGoal(i));
                        for (int i = 0; i < kb.CalcCount(); i++) Collect(kb.GetCalc(i));
                        for (int i = 0; i < kb.VarCount(); i++) Collect(kb.GetVar(i));
                    }
                    catch (Exception)
                    {
                    }
                }

                _documentEntries = entries;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Public docs.
        /// </summary>
        private static List<TLannenoTranslatedRtfDocItem> PublicDocs(DDocumentObject source)
        {
            // Returns an empty list, never null, for a null source or unreadable count.
            var docs = new List<TLannenoTranslatedRtfDocItem>();
            if (source == null)
            {
                return docs;
            }

            int count;
            // If DocCount throws, no documents are returned for this source.
            try { count = source.DocCount(); } catch { return docs; }
            for (int i = 0; i < count; i++)
            {
                try
                {
                    var doc = source.GetDoc(i);
                    // Skip private documents.
                    if (doc != null && doc.Flags == 0)
                    {
                        docs.Add(doc);
                    }
                }
                catch
                {
                }
            }
            return docs;
        }

        /// <summary>
        /// SafeHyperlink.
        /// </summary>
        private static string SafeHyperlink(DDocumentObject source)
        {
            try
            {
                // Missing or unreadable links give an empty string, not null, so callers test with
                // IsNullOrWhiteSpace.
                return source != null && source.HasHyperLink() ? (source.GetHyperLink() ?? string.Empty) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private void DocumentsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The target RichTextBox travels in the ListBox's Tag, set in DocumentViewer_Click; a
            // cleared selection or any other sender is ignored.
            if (sender is ListBox list && list.SelectedItem is DocumentEntry entry && list.Tag is RichTextBox target)
            {
                RenderDocumentEntry(entry, target);
            }
        }

        /// <summary>
        /// Render the document selected entry in the flow document.
        /// </summary>
        private void RenderDocumentEntry(DocumentEntry entry, RichTextBox target)
        {
            try
            {
                // A new document each time, so assigning it replaces what the previous selection
                // showed.
                var document = new FlowDocument();
                document.Blocks.Add(new Paragraph(new Bold(new Run(entry.Title))));

                // Only the header entry gets the model file name and node counts.
                if (entry.IsKbHeader)
                {
                    if (!string.IsNullOrWhiteSpace(ModelName))
                    {
                        document.Blocks.Add(new Paragraph(new Run(Properties.Resources.Format("DocFileLabelFormat", ModelName))));
                    }
                    var kb = NwEngine?.KB;
                    if (kb != null)
                    {
                        // Counts are read in order; an exception keeps any count already read and
                        // leaves the later ones at zero.
                        int goals = 0, calcs = 0, vars = 0;
                        try
                        {
                            goals = kb.GoalCount();
                            calcs = kb.CalcCount();
                            vars = kb.VarCount();
                        }
                        catch
                        {
                            // Zero defaults are acceptable.
                        }

                        document.Blocks.Add(new Paragraph(new Run(Properties.Resources.Format("DocCountsFormat", goals, calcs, vars))));
                    }
                }

                if (!string.IsNullOrWhiteSpace(entry.Hint))
                {
                    document.Blocks.Add(new Paragraph(new Run(Properties.Resources.Format("DocHintFormat", entry.Hint))));
                }

                if (!string.IsNullOrWhiteSpace(entry.Hyperlink))
                {
                    var link = new Hyperlink(new Run(entry.Hyperlink));
                    try
                    {
                        // If the string is not a valid URI, NavigateUri stays unset and the link
                        // text is still shown.
                        link.NavigateUri = new Uri(entry.Hyperlink, UriKind.RelativeOrAbsolute);
                    }
                    catch
                    {
                        // Some legacy hyperlink strings are not strict URIs; keep text selectable.
                    }
                    // Only absolute http or https URIs are opened, through the shell; relative,
                    // file or other schemes do nothing.
                    link.RequestNavigate += (_, args) =>
                    {
                        try
                        {
                            if (args.Uri == null || !args.Uri.IsAbsoluteUri
                                || (args.Uri.Scheme != Uri.UriSchemeHttp && args.Uri.Scheme != Uri.UriSchemeHttps))
                            {
                                return;
                            }
                            Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
                        }
                        catch (Exception)
                        {
                        }
                    };

                    var paragraph = new Paragraph(new Run(Properties.Resources.ResourceString("DocLinkLabel") + " "));
                    paragraph.Inlines.Add(link);
                    document.Blocks.Add(paragraph);
                }

                foreach (TLannenoTranslatedRtfDocItem translated in entry.Docs)
                {
                    // The translated document is preferred over the original; entries with neither
                    // are skipped.
                    TLannenoRtfDocItem doc = translated.Translated ?? translated.Original;
                    if (doc is null)
                    {
                        continue;
                    }
                    // Falls back to the item's Key when the document has no title.
                    string title = string.IsNullOrWhiteSpace(doc.Title) ? translated.Key : doc.Title;
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        document.Blocks.Add(new Paragraph(new Bold(new Run(title))) { Margin = new Thickness(0, 8, 0, 2) });
                    }

                    // Prefer the RTF payload (WPF can render RTF natively); fall back to the plain Text.
                    if (doc.RtfLength > 0 && TryAppendRtf(document, doc.RtfText))
                    {
                        continue;
                    }
                    document.Blocks.Add(new Paragraph(new Run(doc.Text ?? string.Empty)));
                }

                // The header entry always counts as having content, so the "no content" note only
                // applies to node entries.
                bool hasAnyContent =
                    entry.IsKbHeader
                    || !string.IsNullOrWhiteSpace(entry.Hint)
                    || !string.IsNullOrWhiteSpace(entry.Hyperlink)
                    || entry.Docs.Count > 0;

                if (!hasAnyContent)
                {
                    document.Blocks.Add(new Paragraph(new Italic(new Run(Properties.Resources.ResourceString("DocNoContent")))));
                }
                // A header without its own documents gets a note prompting the user to pick a
                // node.
                if (entry.IsKbHeader && entry.Docs.Count == 0)
                {
                    document.Blocks.Add(new Paragraph(new Italic(new Run(Properties.Resources.ResourceString("DocSelectNodeHint")))));
                }

                // Assigning the document replaces the view's whole content.
                target.Document = document;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Add RTF text to a <see cref="FlowDocument"/> instance.
        /// </summary>
        private static bool TryAppendRtf(FlowDocument doc, string rtfText)
        {
            // The section is added first so the TextRange has a place in the document; the RTF
            // string is encoded as UTF-8 bytes and loaded into it, and any exception returns
            // false.
            try
            {
                var section = new Section();
                doc.Blocks.Add(section);
                var range = new TextRange(section.ContentStart, section.ContentEnd);
                // The using declaration disposes the stream when the method returns.
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(rtfText ?? string.Empty));
                range.Load(stream, DataFormats.Rtf);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void DefaultGraphView_Click(object sender, RoutedEventArgs e)
        {
        }

        private void OutlineView_Click(object sender, RoutedEventArgs e)
        {
        }

        private void DependencyNetworks_Click(object sender, RoutedEventArgs e)
        {
        }

        private void CalculationNodes_Click(object sender, RoutedEventArgs e)
        {
        }

        private void DataAssignments_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Present the two-pane "Documents" dialog - a node list on the left, the selected
        /// node's documentation on the right.
        /// </summary>
        private void DocumentViewer_Click(object sender, RoutedEventArgs e)
        {
            // The header entry is always added on success, so an empty list means population never
            // ran or failed; it is retried here.
            if (_documentEntries.Count == 0)
            {
                PopulateDocuments();
            }

            // Bound to the same list object PopulateDocuments assigned.
            var nodeList = new ListBox
            {
                ItemsSource = _documentEntries,
                DisplayMemberPath = nameof(DocumentEntry.Title),
                Margin = new Thickness(6)
            };

            // Documentation is hosted as WPF flow markup.
            var documentView = new RichTextBox
            {
                IsReadOnly = true,
                IsDocumentEnabled = true,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // The shared SelectionChanged handler finds its target through this Tag.
            nodeList.Tag = documentView;
            nodeList.SelectionChanged += DocumentsList_SelectionChanged;

            var contentGrid = new Grid();
            // Fixed 280-pixel list column; the document view takes the remaining width.
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(nodeList, 0);
            Grid.SetColumn(documentView, 1);
            contentGrid.Children.Add(nodeList);
            contentGrid.Children.Add(documentView);

            // Set after the handler is subscribed, so the first entry is rendered as soon as the
            // dialog opens.
            if (_documentEntries.Count > 0)
            {
                nodeList.SelectedIndex = 0;
            }

            // Owned by and centred on this window.
            var dialog = new RadWindow
            {
                Header = Properties.Resources.ResourceString("ViewDocuments"),
                Content = contentGrid,
                Width = 820,
                Height = 560,
                MinWidth = 640,
                MinHeight = 420,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Modal; returns only when the dialog is closed.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Track the inspected node so the flag toggles reflect and edit it.
        /// </summary>
        private void OnGraphNodeInspected(object sender, NodeInspectedEventArgs e)
        {
            // Needs a non-blank "Name" entry in the event's Info; otherwise the previous selection
            // and toggles stay as they were.
            string name;
            if (e?.Info == null || !e.Info.TryGetValue("Name", out name) || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            try
            {
                // A lookup failure clears the selection so the toggles become disabled.
                _selectedBoss = NwEngine?.KB?.GetNamedObject(name);
            }
            catch
            {
                _selectedBoss = null;
            }
            SetCurrentViewText(name);
            SyncFlagToggles();
        }

        /// <summary>
        /// Selection, unlike inspection, moves the panel root and refilters the tabs but leaves the
        /// flag target unchanged.
        /// </summary>
        private void OnGraphNodeSelected(object sender, NodeSelectionEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e?.Name))
            {
                return;
            }

            _currentGraphRoot = e.Name;
            SetCurrentViewText(e.Name);
            RefreshKbTabs();
        }

        /// <summary>
        /// Double-clicks in the outline, goals and calculation panels all go through ShowInGraph.
        /// </summary>
        private void KnowledgeBaseTree_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (KnowledgeBaseTree.SelectedItem is KbOutlineNode node)
            {
                ShowInGraph(node.Name);
            }
        }

        private void GoalsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (GoalsList.SelectedItem is NodeListItem item)
            {
                ShowInGraph(item.Name);
            }
        }

        private void CalcNodePanel_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (CalcNodePanel.SelectedItem is NodeListItem item)
            {
                ShowInGraph(item.Name);
            }
        }

        /// <summary>
        /// Show a node in the diagram by rebuilding its upstream link for selection.
        /// </summary>
        private void ShowInGraph(string nodeName)
        {
            // The node must exist in the knowledge base before it is added to the graph and
            // becomes the root.
            if (string.IsNullOrWhiteSpace(nodeName))
            {
                return;
            }

            try
            {
                NetWeaver2.Engine.DNode node = null;
                try
                {
                    node = NwEngine?.KB?.GetNamedObject(nodeName);
                }
                catch
                {
                    // A stale panel row may refer to a node that is no longer in the KB.
                }
                if (node == null)
                {
                    return;
                }

                // Adds the node to the graph, then makes it the root that filters the panels.
                GraphViewer.AddNode(nodeName);
                _currentGraphRoot = nodeName;
                SetCurrentViewText(nodeName);
                RefreshKbTabs();
            }
            catch (Exception)
            {
            }
        }

        #region toggle flags
        // Keep the node's ConditionalIgnore / PersistentIgnore in sync with the toggles and
        // reflect them back from the selected node.
        private DBossNode _selectedBoss;
        /// <summary>
        /// True while SyncFlagToggles sets the toggles from the node, so the click handlers ignore
        /// those changes.
        /// </summary>
        private bool _syncingFlags;
        /// <summary>
        /// Set by InitViewer, OnGraphNodeSelected and ShowInGraph; read by RefreshKbTabs and
        /// BuildRelevantCalculationItems as the relevance root.
        /// </summary>
        private string _currentGraphRoot;

        private void SetConditionalFlag_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingFlags || _selectedBoss == null)
            {
                return;
            }
            try
            {
                // IsChecked is nullable; only true sets the flag, so an indeterminate state clears
                // it.
                _selectedBoss.ConditionalIgnore = SetConditionalFlag.IsChecked == true;
            }
            catch (Exception)
            {
            }
            // Runs even if the setter threw, so the toggles are reset to the node's actual state.
            RefreshAfterFlagChange();
        }

        private void SetIgnoreFlag_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingFlags || _selectedBoss == null)
            {
                return;
            }
            try
            {
                _selectedBoss.PersistentIgnore = SetIgnoreFlag.IsChecked == true;
            }
            catch (Exception)
            {
            }
            RefreshAfterFlagChange();
        }

        /// <summary>
        /// Refresh after a flag toggle.
        /// </summary>
        private void RefreshAfterFlagChange()
        {
            // Repaint the diagram and recalc tabs so the ignored node renders as ignored,
            // and report the change to the topic tab so the session store is dirty.
            try { GraphViewer.UpdateViewer(); } catch { }
            // Order: repaint the graph, rebuild the panels with freshly evaluated values, resync
            // the toggles, then notify listeners.
            RefreshKbTabs();
            SyncFlagToggles();
            // Raised after every handled toggle click, even when the setter threw.
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Report that the topic graph/flags changed so the topic tab can persist them.
        /// </summary>
        public event EventHandler SessionChanged;

        private void SyncFlagToggles()
        {
            // Reset in finally so a failed read cannot leave the click handlers blocked.
            _syncingFlags = true;
            try
            {
                bool hasNode = _selectedBoss != null;
                SetConditionalFlag.IsEnabled = hasNode;
                SetIgnoreFlag.IsEnabled = hasNode;
                // The && short-circuit keeps SafeConditional and SafePersistent from being called
                // with a null node.
                SetConditionalFlag.IsChecked = hasNode && SafeConditional(_selectedBoss);
                SetIgnoreFlag.IsChecked = hasNode && SafePersistent(_selectedBoss);
            }
            finally
            {
                _syncingFlags = false;
            }
        }

        private static bool SafeConditional(DBossNode node)
        {
            // A read failure shows the toggle as unchecked.
            try { return node.ConditionalIgnore; } catch { return false; }
        }

        private static bool SafePersistent(DBossNode node)
        {
            // A read failure shows the toggle as unchecked.
            try { return node.PersistentIgnore; } catch { return false; }
        }
        #endregion
    }
}
