/*
 * Draws a named goal node and, when it has children, every node below it from the engine's
 * knowledge base as a Telerik diagram, and forwards close, title-click and selection events to the
 * host window. DisplayItems clears the previous drawing and puts the root at index 0 of _shapes.
 * DoDrawing then walks the tree depth-first, appending each node's shape and recording a (parent
 * index, child index) pair plus a connection kind keyed by those indices. Connectors are built
 * from those pairs only after every shape exists, and LayoutShapesSimple places shapes on a grid
 * by breadth-first depth. The position of a shape in _shapes is shared by Connections, the
 * ConnectionType keys and the "Id" in each shape's Tag, so all three must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using NetWeaver2.Engine;
using System.Windows.Documents;
using Telerik.Windows.Diagrams.Core;

namespace NetWeaverNodeDisplay
{
    public partial class NodeViewer : UserControl
    {
        // ---------------------------------------------------------------------
        // Data for layout
        // ---------------------------------------------------------------------
        private readonly List<RadDiagramShape> _shapes = new List<RadDiagramShape>();

        /// <summary>
        /// Connections as (parentIndex -> childIndex) pairs of indices into the shape list;
        /// used to draw connectors and to compute ranks/positions.
        /// </summary>
        private List<Dictionary<int, int>> Connections { get; set; }

        /// <summary>Connection key ("parent ---- child") → connection kind (e.g. "conditional").</summary>
        public Dictionary<string, string> ConnectionType { get; set; }

        // ---------------------------------------------------------------------
        // Constructor
        // ---------------------------------------------------------------------
        public NodeViewer()
        {
            // Must run first, because dgControl, which is wired below, is created by the XAML
            // initialisation.
            InitializeComponent();

            // Both collections start empty; DisplayItems clears them again on every redraw and
            // re-creates them if a caller has set them to null.
            Connections = new List<Dictionary<int, int>>();
            ConnectionType = new Dictionary<string, string>();

            // A new viewer starts unselected, so RefreshViewer keeps its diagram collapsed until
            // SetSelection(true) or a title click.
            IsSelected = false;

            // Selection changes on the diagram are turned into NodeSelected events by
            // dgControl_SelectionChanged.
            dgControl.SelectionChanged += dgControl_SelectionChanged;
        }

        public int NodeViewerId { get; set; }
        public bool IsSelected { get; set; }
        public string NodeViewerName { get; set; }
        public string NodeNameDisplayed { get; set; }

        /// <summary>
        /// Created on demand from ModelName by DisplayItems when the host has not supplied one.
        /// </summary>
        public NetWeaver2.Engine.NetWeaverEngine NwEngine { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// Overwritten on each DisplayItems call with the root's name, with spaces turned into
        /// underscores, and copied into every child's Tag as "Parent".
        /// </summary>
        public string ParentName { get; set; }
        public DataRow data { get; set; }

        // ---------------------------------------------------------------------
        // Events passed to the host window
        // ---------------------------------------------------------------------
        public event EventHandler<NodeViewEventArgs> CloseClick;
        /// <summary>
        /// Raised whenever the diagram selection changes, carrying the Id and Name stored in the
        /// selected shape's Tag.
        /// </summary>
        public event EventHandler<NodeSelectionEventArgs> NodeSelected;
        /// <summary>
        /// Raised when the pane title label is clicked, with the id parsed from the label's Tag.
        /// </summary>
        public event EventHandler<NodePaneEventArgs> NodePaneSelected;

        // ---------------------------------------------------------------------
        // Public API
        // ---------------------------------------------------------------------
        public void InitViewer()
        {
            // The first drawing passes isInit = true, so shapes are white and tooltips show no
            // values.
            if (!string.IsNullOrEmpty(StartNodeName))
                DisplayItems(StartNodeName, true);
        }

        public void UpdateViewer()
        {
            // Redraws with isInit = false, so shape colours and tooltips reflect the current node
            // values.
            if (!string.IsNullOrEmpty(StartNodeName))
                DisplayItems(StartNodeName, false);
        }

        public void SetSelection(bool isSelected) => IsSelected = isSelected;
        /// <summary>
        /// Only applies the flag set by SetSelection or a title click; callers must invoke this for
        /// the visibility to change.
        /// </summary>
        public void RefreshViewer() => dgControl.Visibility = IsSelected ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Start node name used by Init/Update</summary>
        public string StartNodeName { get; set; }

        /// <summary>DB mapping</summary>
        public DataTable DbMapping { get; set; }

        // ---------------------------------------------------------------------
        // UI events
        // ---------------------------------------------------------------------
        private void CloseButton_Click(object sender, RoutedEventArgs e)
            => CloseClick?.Invoke(this, new NodeViewEventArgs(NodeViewerId, NodeViewerName));

        /// <summary>
        /// Marks this viewer selected and reports which pane was clicked; the label's Tag must hold
        /// text that parses as an integer id.
        /// </summary>
        private void NodeTitle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            IsSelected = true;
            var title = (sender as Label)?.Content;
            // The Tag is converted through its string form, so a Tag of 3 or "3" both give id 3.
            int id = Convert.ToInt32((sender as Label)?.Tag.ToString());
            NodePaneSelected?.Invoke(this, new NodePaneEventArgs(NodeViewerId, id, title.ToString()));
        }

        // ---------------------------------------------------------------------
        // MAIN: Build diagram
        //   • Collect the node hierarchy from NwEngine (no filtering)
        //   • Add connections from the Connections dictionaries
        // ---------------------------------------------------------------------
        public bool DisplayItems(string goalName, bool isInit)
        {
            // Any failure, such as a goal name that does not resolve to a DNode, is caught below
            // and reported as a false return instead of an exception.
            try
            {
                // The diagram items and all index-based bookkeeping are cleared together, because
                // stale indices would point connectors at the wrong shapes.
                ClearDiagram();
                _shapes.Clear();
                Connections?.Clear();
                ConnectionType?.Clear();

                // Engine + root
                Connections ??= new List<Dictionary<int, int>>();
                // Restores the collections if a caller set them to null, so the bookkeeping below
                // can always add to them.
                ConnectionType ??= new Dictionary<string, string>();
                // The engine is created from ModelName only when none has been assigned, so later
                // redraws reuse the same engine and its values.
                NwEngine ??= new NetWeaver2.Engine.NetWeaverEngine(ModelName);

                // The cast requires the named object to be a DNode; a missing name or other type
                // ends in the catch block.
                var root = (NetWeaver2.Engine.DNode)NwEngine.KB.GetNamedObject(goalName);
                ParentName = root.GetName().Replace(' ', '_');

                // A goal with no children produces an empty diagram; the layout step then returns
                // at once because _shapes is empty.
                if (root.ChildrenCount() > 0)
                {
                    // Create the visual root
                    var rootShape = MakeRootShape(root, isInit);
                    // The root is always added first, so it sits at index 0, which the child loop
                    // and LayoutShapesSimple both rely on.
                    _shapes.Add(rootShape);
                    dgControl.AddShape(rootShape);

                    // Recurse the tree (no filtering of nodes)
                    for (int i = 0; i < root.ChildrenCount(); i++)
                        AddChild(root.GetChild(i), 0, isInit);
                }

                // Each dictionary holds a single (parentIndex -> childIndex) pair.
                foreach (var map in Connections)
                {
                    // DoDrawing always stores exactly one pair per dictionary, so taking the first
                    // entry covers every connection.
                    foreach (var kv in map)
                    {
                        // Connectors are created only now, after every shape exists, because
                        // CreateConnector looks both ends up by index in _shapes.
                        var conn = CreateConnector(kv.Key, kv.Value);
                        if (conn != null)
                            dgControl.AddConnection(conn);
                        break; // only first KVP
                    }
                }

                // Positions are assigned after shapes and connectors exist, replacing the
                // placeholder point every shape was created with.
                LayoutShapesSimple();

                // An AutoFit failure is ignored so that a fitting problem does not turn a finished
                // drawing into a false result.
                try { dgControl.AutoFit(); } catch { }
                dgControl.InvalidateVisual();
                return true;
            }
            catch (Exception e)
            {
                // Only the message is written to debug output; the caller just sees false and the
                // diagram may be partly built.
                Debug.WriteLine("DisplayItems error: " + e.Message);
                return false;
            }
        }

        private void ClearDiagram() => dgControl.Items.Clear();

        // ---------------------------------------------------------------------
        // Root shape
        // ---------------------------------------------------------------------
        private RadDiagramShape MakeRootShape(NetWeaver2.Engine.DNode nodeToUse, bool isInit)
        {
            // A DCalcedVarNode root shows "="; every other root type is labelled "OR".
            var contentText = nodeToUse.GetType().Name == "DCalcedVarNode" ? "=" : "OR";

            var shape = new RadDiagramShape
            {
                Geometry = ShapeForKey("RoundRectangleShape"),
                Content = contentText,
                Height = 40,
                Width = 40,
                Position = new Point(100, 100),
                Background = new SolidColorBrush(Colors.White),
                Foreground = new SolidColorBrush(Colors.Black)
            };

            var toolTip = new TextBlock();
            // The resource label and node name share one run, followed by a second line holding
            // either the no-data text or the value.
            toolTip.Inlines.Add(new Run(Properties.Resources.ResourceString("NameLabel") + nodeToUse.GetName()));
            toolTip.Inlines.Add(new LineBreak());
            toolTip.Inlines.Add(new Run(isInit
                ? Properties.Resources.ResourceString("NoData")
                : Properties.Resources.ResourceString("ValueLabel") + nodeToUse.Value.ToString()));

            shape.ToolTip = toolTip;
            // Id "0" matches the root's index in _shapes, so selecting the root reports id 0.
            shape.Tag = new Dictionary<string, string>
            {
                { "Id", "0" },
                { "Name", nodeToUse.GetName() },
                { "Type", nodeToUse.GetType().Name },
                { "Parent", isInit ? ParentName : "none" },
                { "Value", isInit ? string.Empty : nodeToUse.Value.ToString() },
                { "Hint", nodeToUse.GetHint() ?? string.Empty }
            };

            return shape;
        }

        // ---------------------------------------------------------------------
        // Rank-based layout
        // ---------------------------------------------------------------------
        private void LayoutShapesSimple()
        {
            // Nothing to place when the goal had no children and no shapes were created.
            if (_shapes.Count == 0) return;

            // parent -> children (from Connections)
            var childrenByParent = new Dictionary<int, List<int>>();
            // Builds the child lists in the order the connections were recorded, which is
            // depth-first tree order from DoDrawing.
            foreach (var map in Connections)
            {
                foreach (var kv in map)
                {
                    if (!childrenByParent.TryGetValue(kv.Key, out var list))
                    {
                        list = new List<int>();
                        childrenByParent[kv.Key] = list;
                    }
                    list.Add(kv.Value);
                }
            }

            var rankByIndex = new Dictionary<int, int>();
            var q = new Queue<int>();

            // Breadth-first search gives each shape its depth: rank 0 for the root, rank 1 for its
            // children, and so on.
            rankByIndex[0] = 0; // root expected at index 0
            q.Enqueue(0);

            while (q.Count > 0)
            {
                int parent = q.Dequeue();
                if (!childrenByParent.TryGetValue(parent, out var children)) continue;

                foreach (var child in children)
                {
                    // A shape keeps the first rank it is reached with, so a shape reachable from
                    // more than one parent is placed only once.
                    if (rankByIndex.ContainsKey(child)) continue;
                    rankByIndex[child] = rankByIndex[parent] + 1;
                    q.Enqueue(child);
                }
            }

            // Groups shapes by depth. Example: root 0 with children 1 and 3, and 1 with child 2,
            // gives rank 0 {0}, rank 1 {1, 3}, rank 2 {2}.
            var byRank = rankByIndex
                .GroupBy(kv => kv.Value)
                .OrderBy(g => g.Key);

            const double hGap = 120;
            const double vGap = 100;

            // Column is the position within the rank group and row is the rank, so in the example
            // shape 3 lands at (120, 100) and shape 2 at (0, 200).
            foreach (var level in byRank)
            {
                var idxs = level.Select(p => p.Key).ToList();
                for (int col = 0; col < idxs.Count; col++)
                {
                    int shapeIndex = idxs[col];
                    // Skips indices that have no shape, so only real shapes are moved.
                    if (shapeIndex < 0 || shapeIndex >= _shapes.Count) continue;
                    _shapes[shapeIndex].Position = new Point(col * hGap, level.Key * vGap);
                }
            }
        }

        // ---------------------------------------------------------------------
        // Hierarchy building — keep ALL nodes; nothing filtered.
        // ---------------------------------------------------------------------
        private void AddChild(DNode child, int parentIndex, bool isInit)
            => DoDrawing(child, parentIndex, isInit);

        // Color ranges
        public Color LookupColorForRange(double value, bool isNull)
        {
            // Null or ignored values are gray; otherwise the value is sorted into five bands split
            // at -0.6, -0.2, 0.2 and 0.6.
            if (isNull) return Colors.Gray;
            // Each test uses a strict less-than, so a value exactly on a boundary takes the higher
            // band: -0.6 is LightCoral and 0.6 is DodgerBlue.
            if (value < -0.6) return Colors.Red;
            if (value < -0.2) return Colors.LightCoral;
            if (value < 0.2) return Colors.Thistle;
            if (value < 0.6) return Colors.PaleTurquoise;
            return Colors.DodgerBlue;
        }

        /// <summary>
        /// Ignored nodes are coloured as null (gray) whatever their value; otherwise the value
        /// picks the band, e.g. 0.5 gives PaleTurquoise.
        /// </summary>
        public SolidColorBrush ReturnColor(DNode child)
            => new SolidColorBrush(child.Ignore ? LookupColorForRange(0, true)
                                                : LookupColorForRange(child.Value, false));

        /// <summary>
        /// Depth-first: each node's shape is appended before its children's, so a parent index is
        /// always lower than its children's indices.
        /// </summary>
        private void DoDrawing(DNode child, int parentIndex, bool isInit)
        {
            // Colors
            var background = isInit ? new SolidColorBrush(Colors.White) : ReturnColor(child);
            // Before any values exist shapes are white with black text; afterwards the value
            // colour gets white text.
            var foreground = isInit ? new SolidColorBrush(Colors.Black) : new SolidColorBrush(Colors.White);

            // Tooltip
            var toolTip = CreateTextBlock(child);

            // Dictionary for UI/Tag
            double childValue = GetChildValue(child);
            // Built before the shape is added, so the Id it takes from _shapes.Count equals the
            // index the shape is about to get.
            var dict = CreateNodeDictionary(child, ParentName, childValue);

            // Create shape
            var shape = CreateDiagramShape(child, background, foreground, toolTip, dict);

            // Add to diagram and track
            _shapes.Add(shape);
            // The shape is added to _shapes and to the diagram together, so the diagram holds
            // exactly the shapes that the indices refer to.
            dgControl.AddShape(shape);

            // The new shape's index; it becomes the parent index passed down to this node's
            // children.
            int currentIndex = _shapes.Count - 1;

            // Connection bookkeeping: store indices, draw later with CreateConnector
            Connections.Add(new Dictionary<int, int> { { parentIndex, currentIndex } });
            // The key format "parent ---- child" must match the one CreateConnector builds, or the
            // connector falls back to a solid black line.
            string conType = GetConnectionType(child, parentIndex, currentIndex);
            // Indices grow by one per shape, so each key is added once per drawing; a repeated key
            // would make Dictionary.Add throw.
            ConnectionType.Add(parentIndex + " ---- " + currentIndex, conType);

            // Recurse
            for (int i = 0; i < child.ChildrenCount(); i++)
                DoDrawing(child.GetChild(i), currentIndex, isInit);
        }

        // ---------------------------------------------------------------------
        // Connections: drawn LAST from Connections dictionaries,
        // colored by connection kind.
        // ---------------------------------------------------------------------
        private RadDiagramConnection CreateConnector(int parentIndex, int childIndex)
        {
            // Out-of-range indices return null, and DisplayItems then adds no connector for that
            // pair.
            if (!(parentIndex >= 0 && childIndex >= 0 &&
                  parentIndex < _shapes.Count && childIndex < _shapes.Count))
                return null;

            var parent = _shapes[parentIndex];
            var child = _shapes[childIndex];

            string key = parentIndex + " ---- " + childIndex;

            // Start with a standard connection
            var conn = new RadDiagramConnection
            {
                Source = parent,
                Target = child,
                StrokeThickness = 2,
                TargetCapType = CapType.Arrow1Filled
            };

            // Conditional links are dark gray dotted lines, persistent links white dotted lines,
            // and all other or unrecorded links solid black.
            if (ConnectionType.TryGetValue(key, out var conType))
            {
                switch (conType)
                {
                    case "conditional":
                        conn.Stroke = new SolidColorBrush(Colors.DarkGray);
                        // Dash pattern {2, 6} is given in multiples of the stroke thickness: a
                        // short dash followed by a gap three times longer.
                        conn.StrokeDashArray = new DoubleCollection(new List<double> { 2, 6 });
                        break;
                    case "persistent":
                        conn.Stroke = new SolidColorBrush(Colors.White);
                        conn.StrokeDashArray = new DoubleCollection(new List<double> { 2, 6 });
                        break;
                    default:
                        conn.Stroke = new SolidColorBrush(Colors.Black);
                        break;
                }
            }
            else
            {
                conn.Stroke = new SolidColorBrush(Colors.Black);
            }

            return conn;
        }

        // ---------------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------------
        private TextBlock CreateTextBlock(DNode child)
        {
            // Name on the first line, hint on the second, value on the last; a string passed to
            // Inlines.Add is wrapped in a Run.
            var toolTip = new TextBlock();
            toolTip.Inlines.Add(new Run(Properties.Resources.ResourceString("NameLabel")));
            toolTip.Inlines.Add(child.GetName());
            toolTip.Inlines.Add(new LineBreak());

            // If reading the hint throws, both the hint and its line break are left out, so the
            // value follows the name directly.
            try { toolTip.Inlines.Add(child.GetHint()); toolTip.Inlines.Add(new LineBreak()); } catch { }

            toolTip.Inlines.Add(new Run(Properties.Resources.ResourceString("ValueLabel")));
            // If reading or converting the value throws, the no-data text is shown in its place.
            try { toolTip.Inlines.Add(Convert.ToString(child.Value)); }
            catch { toolTip.Inlines.Add(new Run(Properties.Resources.ResourceString("NoData"))); }

            return toolTip;
        }

        private double GetChildValue(DNode child)
        {
            // A value that cannot be read is stored as 0 in the Tag, so it cannot be told apart
            // from a real zero there.
            try { return child.Value; } catch { return 0; }
        }

        /// <summary>
        /// The Id is the current shape count, which equals the new shape's index only because the
        /// shape is added right after this dictionary is built.
        /// </summary>
        private Dictionary<string, string> CreateNodeDictionary(DNode child, string parentName, double value)
            => new Dictionary<string, string>
            {
                { "Id", _shapes.Count.ToString() },
                { "Name", child.GetName() },
                { "Type", child.GetType().Name },
                { "Parent", parentName },
                { "Value", value.ToString() },
                { "Hint", child.GetHint() ?? string.Empty }
            };

        // Builds shape using default geometry, content and size for the node class.
        private RadDiagramShape CreateDiagramShape(
            DNode child,
            SolidColorBrush background,
            SolidColorBrush foreground,
            TextBlock toolTip,
            Dictionary<string, string> tag)
        {
            // Every shape starts at (100, 100); LayoutShapesSimple later moves it to its grid
            // position.
            var shape = new RadDiagramShape
            {
                Geometry = ShapeForKey(GetShapeKey(child)),
                Content = GetShapeContent(child),
                ToolTip = toolTip,
                Background = background,
                Foreground = foreground,
                Tag = tag,
                Position = new Point(100, 100)
            };

            // Called last so its size, colour and geometry choices override the defaults set just
            // above.
            SetShapeSize(child, shape);

            return shape;
        }

        /// <summary>
        /// Every node type, listed or not, maps to the rounded rectangle key.
        /// </summary>
        private static string GetShapeKey(DNode child) => child.GetType().Name switch
        {
            "DSwitchNode" => "RoundRectangleShape",
            "DVarNode" => "RoundRectangleShape",
            "DGoalHolderNode" => "RoundRectangleShape",
            _ => "RoundRectangleShape"
        };

        /// <summary>
        /// Paths are drawn in a 100 by 50 box; unknown keys get a plain rectangle of the same box.
        /// </summary>
        private static Geometry ShapeForKey(string key) => key switch
        {
            "EllipseShape" => Geometry.Parse("M 0,50 A 50,50 0 1 1 100,50 A 50,50 0 1 1 0,50 Z"),
            "RoundRectangleShape" => Geometry.Parse("M 10,0 L 90,0 A 10,10 0 0 1 100,10 L 100,40 A 10,10 0 0 1 90,50 L 10,50 A 10,10 0 0 1 0,40 L 0,10 A 10,10 0 0 1 10,0 Z"),
            _ => Geometry.Parse("M 0,0 L 100,0 L 100,50 L 0,50 Z")
        };

        /// <summary>
        /// Operator and function nodes show a symbol or short label, data-holding nodes show their
        /// name, and unlisted types fall back to the name.
        /// </summary>
        private string GetShapeContent(DNode child) => child.GetType().Name switch
        {
            "DOrNode" => "OR",
            "DAndNode" => "AND",
            "DNotNode" => "Not",
            "DSwitchNode" => child.GetName() + "\r\n----------\r\n" + GetSwitchNodeArgs(child as DSwitchNode),
            "DXorNode" => "XOR",
            "DCompareNode" => "AND",
            "DUnionNode" => "U",
            "DGTNode" => ">",
            "DGENode" => "≥",
            "DEqualsNode" => "=",
            "DLENode" => "≤",
            "DLTNode" => "<",
            "DAddNode" => "+",
            "DSubNode" => "-",
            "DMultNode" => "x",
            "DMultiNode" => "*",
            "DDivNode" => "/",
            "DPINode" => "PI",
            "DIfNode" => "if",
            "DFuncNode" => GetFuncNodeContent(child as DFuncNode),
            "DVarNode" => child.GetName(),           // use data name as content
            "DGoalHolderNode" => child.GetName(),
            "DSorNode" => "SOR",
            "DFuzzyCurveNode" => child.GetName(),
            "DCoordinatePairNode" => "xy",
            "DVarHolderNode" => child.GetName(),
            "DUndeterminedNode" => child.GetName(),
            "DKNode" => child.GetName(),
            _ => child.GetName()
        };

        /// <summary>
        /// Returns each argument name followed by a line break, e.g. arguments A and B give
        /// "A\r\nB\r\n"; a null switch node gives an empty string.
        /// </summary>
        private string GetSwitchNodeArgs(DSwitchNode sn)
        {
            if (sn == null) return string.Empty;
            string args = "";
            for (int i = 0; i < sn.ArgCount(); i++)
                args += sn.GetArg(i).GetName() + "\r\n";
            return args;
        }

        /// <summary>
        /// A null node (the cast failed) and any unlisted function code both show "FUNC".
        /// </summary>
        private string GetFuncNodeContent(DFuncNode funcNode)
        {
            if (funcNode == null) return "FUNC";
            return funcNode.fFuncCode switch
            {
                NW_NodeCodes.FUNC_MIN => "MIN",
                NW_NodeCodes.FUNC_MAX => "MAX",
                NW_NodeCodes.FUNC_AVE => "AVE",
                NW_NodeCodes.FUNC_AVENZ => "AVENZ",
                NW_NodeCodes.FUNC_COS => "COS",
                NW_NodeCodes.FUNC_SIN => "SIN",
                NW_NodeCodes.FUNC_TAN => "TAN",
                NW_NodeCodes.FUNC_COSH => "COSH",
                NW_NodeCodes.FUNC_SINH => "SINH",
                NW_NodeCodes.FUNC_TANH => "TANH",
                NW_NodeCodes.FUNC_ACOS => "ACOS",
                NW_NodeCodes.FUNC_ASIN => "ASIN",
                NW_NodeCodes.FUNC_LN => "LN",
                NW_NodeCodes.FUNC_EXP => "EXP",
                NW_NodeCodes.FUNC_SQRT => "SQRT",
                NW_NodeCodes.FUNC_ABS => "ABS",
                NW_NodeCodes.FUNC_CEIL => "CEIL",
                NW_NodeCodes.FUNC_FLOOR => "FLOOR",
                NW_NodeCodes.FUNC_ROUND => "ROUND",
                NW_NodeCodes.FUNC_D2R => "D2R",
                NW_NodeCodes.FUNC_R2D => "R2D",
                NW_NodeCodes.FUNC_ATAN => "ATAN",
                NW_NodeCodes.FUNC_LOG => "LOG",
                NW_NodeCodes.FUNC_POW => "POW",
                NW_NodeCodes.FUNC_MOD => "MOD",
                _ => "FUNC"
            };
        }

        /// <summary>
        /// Variable and goal-holder nodes get wider boxes for their names; other types get a 28 by
        /// 28 square, all with font size 14.
        /// </summary>
        private void SetShapeSize(DNode child, RadDiagramShape shape)
        {
            (shape.Height, shape.Width, shape.FontSize) = child.GetType().Name switch
            {
                "DVarNode" => (25.0, 60.0, 14.0),
                "DGoalHolderNode" => (25.0, 70.0, 14.0),
                "DKNode" => (28.0, 60.0, 14.0),
                _ => (28.0, 28.0, 14.0)
            };

            // DKNode shapes are dark slate blue with white text even on the first drawing,
            // overriding the colours chosen by DoDrawing.
            if (child.GetType().Name == "DKNode")
            {
                shape.Background = new SolidColorBrush(Colors.DarkSlateBlue);
                shape.Foreground = new SolidColorBrush(Colors.White);
            }

            // Goal holders are redrawn as ellipses, which sets them apart from the rounded
            // rectangles used for every other type.
            if (child.GetType().Name == "DGoalHolderNode")
                shape.Geometry = ShapeForKey("EllipseShape");
            else if (child.GetType().Name == "DKNode")
                shape.Geometry = ShapeForKey("RoundRectangleShape");
        }

        /// <summary>
        /// Returns the connection kind for a child: "conditional", "persistent" or "normal".
        /// </summary>
        private string GetConnectionType(DNode child, int parentIndex, int currentIndex)
        {
            // Only proxy nodes carry the ignore flags; for any other node the cast throws, the
            // error is swallowed, and the result is "normal".
            try
            {
                // Conditional is checked first, so a node whose owner has both flags set is
                // reported as conditional.
                if (((DProxyNode)child).ItsBoss().ConditionalIgnore) return "conditional";
                if (((DProxyNode)child).ItsBoss().PersistentIgnore) return "persistent";
            }
            catch { }
            return "normal";
        }

        // ---------------------------------------------------------------------
        // DB mapping helper
        // ---------------------------------------------------------------------
        private string LookupDBField(string v)
        {
            // Returns the input unchanged when no mapping row matches.
            string s = v;
            foreach (DataRow row in DbMapping.Rows)
            {
                // Names are compared lower-cased with spaces as underscores, so "Soil Type"
                // matches a row named "soil_type".
                string kb = Convert.ToString(row["KnowledgeBaseName"]).ToLower().Replace(' ', '_');
                if (kb == v.ToLower().Replace(' ', '_'))
                {
                    s = Convert.ToString(row["DatabaseFieldName"]);
                    break;
                }
            }
            return s;
        }

        // ---------------------------------------------------------------------
        // Resize/reposition shapes with the control
        // ---------------------------------------------------------------------
        private void dgControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero previous size would make the scale factors infinite or not a number, so
            // scaling happens only after the control has had a real size.
            if (e.PreviousSize.Width != 0 && e.PreviousSize.Height != 0)
            {
                // Scales positions and sizes in proportion: width 400 to 800 gives scaleX 2,
                // moving a shape at x 120 to 240 and a width of 28 to 56.
                double scaleX = e.NewSize.Width / e.PreviousSize.Width;
                double scaleY = e.NewSize.Height / e.PreviousSize.Height;

                foreach (var s in _shapes)
                {
                    s.Position = new Point(s.Position.X * scaleX, s.Position.Y * scaleY);
                    s.Width *= scaleX;
                    s.Height *= scaleY;
                }
            }
            // Refits the view even when no scaling took place, as on the first size change;
            // fitting errors are ignored.
            try { dgControl.AutoFit(); } catch { }
            dgControl.UpdateLayout();
        }

        private void dgControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first selected shape is reported; connectors in the selection are skipped
            // by the type filter.
            var selected = dgControl.SelectedItems.OfType<RadDiagramShape>().FirstOrDefault();
            int id = 0;
            string name = String.Empty;
            // With no shape selected, or a Tag that is not the expected dictionary, id 0 and an
            // empty name are sent; the root also has Id 0, so it differs from an empty selection
            // only by its name.
            if (selected?.Tag is Dictionary<string, string> dict)
            {
                id = Convert.ToInt32(dict["Id"]);
                name = dict["Name"];
            }
            NodeSelected?.Invoke(this, new NodeSelectionEventArgs(NodeViewerId, id, name));
        }

        private void dgControl_MouseDoubleClick(object sender, MouseButtonEventArgs e) { }
        private void dgControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { }
    }
}
