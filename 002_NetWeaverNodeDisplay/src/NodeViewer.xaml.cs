/*
 * Draws one knowledge-base goal and all its descendants as a top-down tree in a Telerik diagram,
 * and raises events when the title, a shape selection or a shape double-click happens.
 * DisplayItems clears everything, looks the goal up in the engine's knowledge base and evaluates
 * it unless in init mode. It then walks the node tree depth-first, so each shape's position in
 * _shapes is its index and each parent-child edge is recorded by those indices in Connections and
 * ConnectionType. Connectors are built from the recorded pairs only after the walk, then the tree
 * layout and fit are applied. Colors come from TruthValueScheme using the node value, its ignore
 * flag and an optional value read from the bound data row, and each shape's Tag dictionary carries
 * the name, id and value that the mouse handlers forward.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using NetWeaver2.Engine;
using NetWeaverNodeDisplay.Properties;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;

namespace NetWeaverNodeDisplay
{
    /// <summary>
    /// Interaction logic for NodeViewer.xaml
    /// </summary>
    public partial class NodeViewer : UserControl
    {
        /// <summary>
        /// Shapes in the order they were added; index 0 is the root, and every later index is the
        /// number used by Connections, the ConnectionType keys and the shape's "Id" tag. Emptied at
        /// the start of each DisplayItems.
        /// </summary>
        private readonly List<RadDiagramShape> _shapes;

        /// <summary>
        /// Raised by the close button with this viewer's id and name.
        /// </summary>
        public event EventHandler<NodeViewEventArgs> CloseClick;
        /// <summary>
        /// Raised on a shape double-click with this viewer's id, the shape's "Id" tag as a number
        /// and its name.
        /// </summary>
        public event EventHandler<NodeSelectionEventArgs> NodeSelected;

        /// <summary>
        /// Raised when the title is pressed, after the viewer marks itself selected.
        /// </summary>
        public event EventHandler<NodePaneEventArgs> NodePaneSelected;

        /// <summary>
        /// Raised when the diagram selection lands on a shape whose tag has a non-blank name,
        /// passing a copy of that tag.
        /// </summary>
        public event EventHandler<NodeInspectedEventArgs> NodeInspected;

        public NodeViewer()
        {
            InitializeComponent();
            Connections = [];
            ConnectionType = [];
            _shapes = [];
            IsSelected = false;
            // Only the selection handler is subscribed here; the other dgControl handlers below
            // take effect only if wired elsewhere.
            dgControl.SelectionChanged += dgControl_SelectionChanged;
        }

        /// <summary>
        /// Identifies this viewer in every event it raises.
        /// </summary>
        public int NodeViewerId { get; set; }

        public bool IsSelected { get; set; }
        public string NodeViewerName { get; set; }
        public string NodeNameDisplayed { get; set; }
        /// <summary>
        /// Created from ModelName the first time DisplayItems runs with it unset, then reused for
        /// later redraws.
        /// </summary>
        public NetWeaver2.Engine.NetWeaverEngine NwEngine { get; set; }
        public string ModelName { get; set; }
        public string ParentName { get; set; }
        /// <summary>
        /// Row whose columns supply the per-node values found through DataDissatisfactionMapping;
        /// while null, that lookup returns null for every node.
        /// </summary>
        public DataRow data { get; set; }
        /// <summary>
        /// One single-entry dictionary per drawn edge, parent index to child index, appended in
        /// DoDrawing's visit order.
        /// </summary>
        private List<Dictionary<int, int>> Connections { get; set; }

        /// <summary>
        /// Keyed "parent ---- child" by shape index, for example "0 ---- 3", with the value
        /// "conditional", "persistent" or "normal"; CreateConnector reads it to style each arrow.
        /// </summary>
        public Dictionary<string, string> ConnectionType { get; set; }

        /// <summary>
        /// Rows with KnowledgeBaseName and DatabaseFieldName columns, read by LookupDBField.
        /// </summary>
        public DataTable DbMapping { get; set; }

        /// <summary>
        /// Rows with the same two columns, used to pick the data column holding a node's value for
        /// coloring.
        /// </summary>
        public DataTable DataDissatisfactionMapping { get; set; }

        /// <summary>
        /// Goal drawn by InitViewer and UpdateViewer; when null or empty they do nothing.
        /// </summary>
        public string StartNodeName { get; set; }

        /// <summary>
        /// Reset to false by every redraw; while true, resizing the diagram no longer refits it.
        /// </summary>
        public bool UserZoomed { get; set; }

        public void SetTitleBarVisible(bool visible)
        {
            TitleBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Draws in init mode: the goal is not evaluated, shapes are white with black text and the
        /// root tooltip shows the "NoData" text.
        /// </summary>
        public void InitViewer()
        {
            if (!string.IsNullOrEmpty(StartNodeName))
            {
                DisplayItems(StartNodeName, true);
            }
        }

        /// <summary>
        /// Redraws with evaluation first, so shapes are colored from their current values.
        /// </summary>
        public void UpdateViewer()
        {
            if (!string.IsNullOrEmpty(StartNodeName))
            {
                DisplayItems(StartNodeName, false);
            }
        }

        public void SetSelection(bool isSelected)
        {
            IsSelected = isSelected;
        }

        /// <summary>
        /// Applies IsSelected to the diagram's visibility; SetSelection alone changes nothing on
        /// screen until this is called.
        /// </summary>
        public void RefreshViewer()
        {
            dgControl.Visibility = IsSelected ? Visibility.Visible : Visibility.Collapsed;
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseClick?.Invoke(this, new NodeViewEventArgs(NodeViewerId, NodeViewerName));
        }

        private void NodeTitle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            IsSelected = true;
            var title = NodeTitle.Content?.ToString() ?? string.Empty;
            // The title's Tag may hold another viewer's id as text; "3" sends 3 as the viewer to
            // sync, while a null or non-numeric Tag falls back to this viewer's own id.
            int viewerToSync = int.TryParse(NodeTitle.Tag?.ToString(), out var parsedViewerId)
                ? parsedViewerId
                : NodeViewerId;
            NodePaneSelected?.Invoke(this, new NodePaneEventArgs(NodeViewerId, viewerToSync, title));
        }

        /// <summary>
        /// Returns true once the tree is drawn, laid out and invalidated; any exception from
        /// lookup, drawing or connector creation returns false and leaves whatever was already
        /// added in the diagram.
        /// </summary>
        public bool DisplayItems(string goalName, bool isInit)
        {
            try
            {
                // A fresh drawing should be fitted again on resize even if the user had zoomed the
                // previous one.
                UserZoomed = false;
                ClearDiagram();
                _shapes.Clear();
                Connections?.Clear();
                ConnectionType?.Clear();

                // ConnectionType is publicly settable and may have been set to null, so both
                // collections are recreated before the walk adds to them.
                if (Connections is null)
                    Connections = [];

                if (ConnectionType is null)
                    ConnectionType = [];

                NwEngine ??= new NetWeaverEngine(ModelName);
                var goalByName = NwEngine.KB.GetNamedObject(goalName);
                // Spaces become underscores, so "Soil quality" is stored as "Soil_quality"; this
                // text goes into every child's "Parent" tag.
                ParentName = goalByName.GetName().Replace(' ', '_');
                if (!isInit)
                {
                    try
                    {
                        // An evaluation failure does not stop the drawing; values that cannot then
                        // be read fall back through GetChildValue.
                        goalByName.Evaluate();
                    }
                    catch (Exception)
                    {
                    }
                }

                // A goal without children draws nothing, not even its own shape, and
                // ApplyTreeLayout then returns at once.
                if (goalByName.ChildrenCount() > 0)
                {
                    var shape = MakeRootShape(goalByName, isInit);
                    _shapes.Add(shape);
                    dgControl.AddShape(shape, null, false);

                    for (var i = 0; i < goalByName.ChildrenCount(); i++)
                    {
                        // Every top-level child is attached to index 0, the root shape added just
                        // above.
                        AddChild(goalByName.GetChild(i), 0, isInit);
                    }
                }

                // Connectors are made only now, when every shape exists, so both ends can be
                // resolved by index.
                foreach (var connection in Connections)
                {
                    foreach (var a in connection)
                    {
                        var newConnector = CreateConnector(a.Key, a.Value);
                        if (newConnector is not null)
                        {
                            dgControl.AddConnection(newConnector, false);
                        }

                        // Each dictionary holds a single pair, so only its first entry is used.
                        break;
                    }
                }

                ApplyTreeLayout();

                dgControl.InvalidateVisual();
                return true;
            }
            catch (Exception)
            {

                return false;

            }

        }

        private void ClearDiagram()
        {
            dgControl.Items.Clear();
        }

        /// <summary>
        /// Builds the root at index 0 with the stadium outline and "Id" "0"; in init mode it is
        /// white with an empty "Value" and a "Parent" of ParentName, otherwise colored from its
        /// value with a "Parent" of "none".
        /// </summary>
        private RadDiagramShape MakeRootShape(DNode nodeToUse, bool isInit)
        {
            var value = GetChildValue(nodeToUse);
            var color = isInit
                ? new SolidColorBrush(Colors.White)
                : TruthValueScheme.BrushFor(value, nodeToUse.Ignore, LookupDataDissatisfaction(nodeToUse.GetName()));
            var shape = new RadDiagramShape
            {
                Geometry = ShapeForKey("StadiumShape"),
                Position = new(100, 100),
                Background = color,
                Foreground = isInit ? new SolidColorBrush(Colors.Black) : TruthValueScheme.ForegroundFor(color.Color)
            };

            var tip = new TextBlock();
            tip.Inlines.Add(new Run(Properties.Resources.ResourceString("NameLabel") + nodeToUse.GetName()));
            tip.Inlines.Add(new LineBreak());
            tip.Inlines.Add(new Run(
                isInit ? Properties.Resources.ResourceString("NoData") :
                Properties.Resources.ResourceString("ValueLabel") + TruthValueScheme.DisplayValue(value)));
            shape.ToolTip = tip;
            // The root passes compact as false, so its name is always wrapped and sized as a text
            // block.
            SetShapeContent(shape, nodeToUse.GetName(), false, false);
            shape.Tag = new Dictionary<string, string>
            {
                { "Id", "0" },
                { "Name", nodeToUse.GetName() },
                { "Type", nodeToUse.GetType().Name },
                { "Parent", isInit ? ParentName : "none" },
                { "Value", isInit ? string.Empty : value.ToString() },
                { "Hint", nodeToUse.GetHint() ?? string.Empty }
            };
            return shape;
        }

        /// <summary>
        /// Lays the tree out downward from _shapes[0]; if those settings fail the default tree
        /// layout is tried, then the view is fitted with a 24-pixel margin or, failing that, a
        /// plain fit. Failures in each fallback are ignored.
        /// </summary>
        public void ApplyTreeLayout()
        {
            if (_shapes.Count == 0)
            {
                return;
            }

            try
            {
                var treeSettings = new TreeLayoutSettings
                {
                    TreeLayoutType = TreeLayoutType.TreeDown,
                    HorizontalSeparation = 28,
                    VerticalSeparation = 56
                };
                treeSettings.Roots.Add(_shapes[0]);
                dgControl.Layout(LayoutType.Tree, treeSettings);
            }
            catch
            {
                try
                {
                    dgControl.Layout(LayoutType.Tree, null);
                }
                catch
                {
                }
            }

            // Fit to content.
            try
            {
                dgControl.AutoFit(new Thickness(24), true);
            }
            catch
            {
                try
                {
                    dgControl.AutoFit();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Starts the recursive drawing of one child subtree below the shape at parentIndex.
        /// </summary>
        private void AddChild(DNode child, int parentIndex, bool isInit)
        {
            DoDrawing(child, parentIndex, isInit);
        }

        public Color LookupColorForRange(double value, bool isNull) =>
            TruthValueScheme.ColorFor(value, isNull);

        public SolidColorBrush ReturnColor(DNode child) =>
            TruthValueScheme.BrushFor(GetChildValue(child), child.Ignore, LookupDataDissatisfaction(child.GetName()));

        /// <summary>
        /// Depth-first, pre-order: a node's shape is added before its children, and its index
        /// (count minus one after adding) becomes their parent index. For a root with children A
        /// and B, where A has child C, indices are A=1, C=2, B=3 and Connections holds (0,1),
        /// (1,2), (0,3).
        /// </summary>
        private void DoDrawing(DNode child, int parentIndex, bool isInit)
        {
            // In init mode colors are fixed; otherwise the background comes from the value, ignore
            // flag and data value, and the text color is chosen to suit that background.
            var backgroundColor = isInit
                ? new SolidColorBrush(Colors.White)
                : ReturnColor(child);
            var foregroundColor = isInit
                ? new SolidColorBrush(Colors.Black)
                : TruthValueScheme.ForegroundFor(backgroundColor.Color);
            var toolTip = CreateTextBlock(child);
            var childValue = GetChildValue(child);
            // The tag is built before the shape is added, so its "Id" equals the count at that
            // moment, which is the same number as newIndex below; with three shapes already
            // present both are 3.
            var tag = CreateNodeDictionary(child, ParentName, childValue);

            RadDiagramShape shape = CreateDiagramShape(child, backgroundColor, foregroundColor, toolTip, tag);
            _shapes.Add(shape);
            dgControl.AddShape(shape, null, false);

            var newIndex = _shapes.Count - 1;
            Connections.Add(new Dictionary<int, int> { { parentIndex, newIndex } });

            var cType = GetConnectionType(child, parentIndex, newIndex);
            // Dictionary.Add throws on a repeated key; each drawn shape gets a new index, so every
            // "parent ---- child" key is distinct within one drawing.
            ConnectionType.Add($"{parentIndex.ToString()} ---- {newIndex.ToString()}", cType);

            for (var i = 0; i < child.ChildrenCount(); i++)
            {
                DoDrawing(child.GetChild(i), newIndex, isInit);
            }
        }

        /// <summary>
        /// Tooltip text: the name line, the hint on its own line when it is non-blank and readable,
        /// then the value, or the "NoData" text when reading the value throws.
        /// </summary>
        private TextBlock CreateTextBlock(DNode child)
        {
            var textBlock = new TextBlock();
            textBlock.Inlines.Add(new Run(Properties.Resources.ResourceString("NameLabel")));
            textBlock.Inlines.Add(child.GetName());
            textBlock.Inlines.Add(new LineBreak());

            try
            {
                var hint = child.GetHint();
                if (!string.IsNullOrWhiteSpace(hint))
                {
                    textBlock.Inlines.Add(hint);
                    textBlock.Inlines.Add(new LineBreak());
                }
            }
            catch
            {
            }

            textBlock.Inlines.Add(new Run(Properties.Resources.ResourceString("ValueLabel")));

            try
            {

                textBlock.Inlines.Add(TruthValueScheme.DisplayValue(child.Value));
            }
            catch (Exception)
            {
                textBlock.Inlines.Add(new Run(Properties.Resources.ResourceString("NoData")));


            }

            return textBlock;
        }

        /// <summary>
        /// Reading Value can throw; double.MaxValue is returned instead, and that number then
        /// reaches the color lookup and the tag's "Value" text.
        /// </summary>
        private double GetChildValue(DNode child)
        {
            try
            {
                return child.Value;
            }
            catch
            {
                return Double.MaxValue;
            }
        }

        /// <summary>
        /// "Id" is taken from the current shape count, so this must run before the shape is added
        /// to _shapes to match its index.
        /// </summary>
        private Dictionary<string, string> CreateNodeDictionary(DNode child, string parentName, double value)
        {
            return new Dictionary<string, string>
            {
                { "Id", _shapes.Count.ToString() },
                { "Name", child.GetName() },
                { "Type", child.GetType().Name },
                { "Parent", parentName },
                { "Value", value.ToString() },
                { "Hint", child.GetHint() ?? string.Empty }
            };
        }

        private RadDiagramShape CreateDiagramShape(DNode child, SolidColorBrush background, SolidColorBrush foreground, TextBlock toolTip, Dictionary<string, string> tag)
        {
            var type = child.GetType().Name;
            var shapeKey = GetShapeKey(child);

            var shape = new RadDiagramShape
            {
                Geometry = ShapeForKey(shapeKey),
                ToolTip = toolTip,
                Background = background,
                Foreground = foreground,
                Tag = tag,
                Position = new Point(100, 100)
            };

            // DKNode shapes keep these fixed colors in every mode, whatever their value.
            if (type == "DKNode")
            {
                shape.Background = new SolidColorBrush(Colors.DarkSlateBlue);
                shape.Foreground = new SolidColorBrush(Colors.White);
            }

            var content = GetShapeContent(child);
            // Text of at most six characters with no line break, such as "AND" or "≥", is drawn as
            // a compact label; switch nodes always contain line breaks and so are never compact.
            var compact = content.Length <= 6 && !content.Contains('\n') && !content.Contains('\r');
            SetShapeContent(shape, content, compact, shapeKey == "EllipseShape");
            return shape;
        }

        /// <summary>
        /// Picks the outline by node class name: goal holders get an ellipse, the listed
        /// variable-like classes a rounded rectangle, and everything else a stadium.
        /// </summary>
        private static string GetShapeKey(DNode child) => child.GetType().Name switch
        {
            "DGoalHolderNode" => "EllipseShape",
            "DFuzzyCurveNode" or "DSwitchNode" or "DVarNode" or "DVarHolderNode" or "DUndeterminedNode" or "DKNode" => "RoundRectangleShape",
            _ => "StadiumShape"
        };

        /// <summary>
        /// Keys not listed fall back to a plain rectangle path.
        /// </summary>
        private static Geometry ShapeForKey(string key) => key switch
        {
            "EllipseShape" => Geometry.Parse("M 0,50 A 50,50 0 1 1 100,50 A 50,50 0 1 1 0,50 Z"),
            "RoundRectangleShape" => Geometry.Parse("M 10,0 L 90,0 A 10,10 0 0 1 100,10 L 100,40 A 10,10 0 0 1 90,50 L 10,50 A 10,10 0 0 1 0,40 L 0,10 A 10,10 0 0 1 10,0 Z"),
            "StadiumShape" => Geometry.Parse("M 25,0 L 75,0 A 25,25 0 0 1 75,50 L 25,50 A 25,25 0 0 1 25,0 Z"),
            _ => Geometry.Parse("M 0,0 L 100,0 L 100,50 L 0,50 Z")
        };

        /// <summary>
        /// Compact labels are 30 high and as wide as the single-line text plus 22, at least 34:
        /// text measuring 20 wide gives max(34, 42) = 42. Other text wraps within 160 by 52 and
        /// gets padding of 34 by 18 on ellipses or 18 by 12 otherwise, so a 120 by 32 block becomes
        /// 154 by 50 on an ellipse and 138 by 44 elsewhere.
        /// </summary>
        private static void SetShapeContent(
            RadDiagramShape shape,
            string text,
            bool compact,
            bool isEllipse)
        {
            if (compact)
            {
                shape.Content = text;
                shape.FontSize = 12;
                shape.FontWeight = FontWeights.SemiBold;
                var measured = MeasureText(text, 12, double.PositiveInfinity);
                shape.Width = Math.Max(34, measured.Width + 22);
                shape.Height = 30;
                return;
            }

            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 160,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 52
            };
            var size = MeasureText(text, 12, 160);
            shape.Content = textBlock;
            var horizontalPadding = isEllipse ? 34 : 18;
            var verticalPadding = isEllipse ? 18 : 12;
            shape.Width = Math.Min(size.Width, 160) + horizontalPadding;
            shape.Height = Math.Min(size.Height, 52) + verticalPadding;
        }

        /// <summary>
        /// An infinite maxWidth measures one unwrapped line inside a 2000-wide space; a finite one
        /// wraps the text at that width.
        /// </summary>
        private static Size MeasureText(string text, double fontSize, double maxWidth)
        {
            var probe = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                TextWrapping = double.IsInfinity(maxWidth) ? TextWrapping.NoWrap : TextWrapping.Wrap
            };
            if (!double.IsInfinity(maxWidth))
            {
                probe.MaxWidth = maxWidth;
            }
            probe.Measure(new Size(double.IsInfinity(maxWidth) ? 2000 : maxWidth, double.PositiveInfinity));
            return probe.DesiredSize;
        }

        /// <summary>
        /// Operator nodes show a short symbol or word, switch nodes show their name, a dashed rule
        /// and their argument names, function nodes show their function code, and any other class
        /// shows the node name.
        /// </summary>
        private string GetShapeContent(DNode child) => child.GetType().Name switch
        {
            "DOrNode" => "OR",
            "DAndNode" => "AND",
            "DNotNode" => "Not",
            "DSwitchNode" => $"{child.GetName()}\r\n----------\r\n{GetSwitchNodeArgs(child as DSwitchNode)}",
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
            "DVarNode" => child.GetName(),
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
        /// Each argument name is followed by a CRLF, so the result ends with a line break when
        /// there is at least one argument.
        /// </summary>
        private string GetSwitchNodeArgs(DSwitchNode switchNode)
        {
            if (switchNode is null)
                return string.Empty;

            var result = "";
            for (var i = 0; i < switchNode.ArgCount(); i++)
            {
                result += $"{switchNode.GetArg(i).GetName()}\r\n";
            }
            return result;
        }
        private string GetFuncNodeContent(DFuncNode funcNode)
        {
            if (funcNode is null)
                return "FUNC";

            // Codes with no entry here, like a null node, show "FUNC".
            return funcNode.fFuncCode switch
            {
                NW_NodeCodes.NWOP_MIN => "MIN",
                NW_NodeCodes.NWOP_MAX => "MAX",
                NW_NodeCodes.NWOP_AVE => "AVE",
                NW_NodeCodes.NWOP_AVENZ => "AVENZ",
                NW_NodeCodes.NWOP_COS => "COS",
                NW_NodeCodes.NWOP_SIN => "SIN",
                NW_NodeCodes.NWOP_TAN => "TAN",
                NW_NodeCodes.NWOP_COSH => "COSH",
                NW_NodeCodes.NWOP_SINH => "SINH",
                NW_NodeCodes.NWOP_TANH => "TANH",
                NW_NodeCodes.NWOP_ACOS => "ACOS",
                NW_NodeCodes.NWOP_ASIN => "ASIN",
                NW_NodeCodes.NWOP_LN => "LN",
                NW_NodeCodes.NWOP_EXP => "EXP",
                NW_NodeCodes.NWOP_SQRT => "SQRT",
                NW_NodeCodes.NWOP_ABS => "ABS",
                NW_NodeCodes.NWOP_CEIL => "CEIL",
                NW_NodeCodes.NWOP_FLOOR => "FLOOR",
                NW_NodeCodes.NWOP_ROUND => "ROUND",
                NW_NodeCodes.NWOP_D2R => "D2R",
                NW_NodeCodes.NWOP_R2D => "R2D",
                NW_NodeCodes.NWOP_ATAN => "ATAN",
                NW_NodeCodes.NWOP_LOG => "LOG",
                NW_NodeCodes.NWOP_POW => "POW",
                NW_NodeCodes.NWOP_MOD => "MOD",
                _ => "FUNC"
            };
        }

        private string GetConnectionType(DNode child, int parentIndex, int currentIndex)
        {
            try
            {
                // A child that is not a DProxyNode makes this cast throw, which ends in "normal";
                // the conditional flag is checked first, so it wins when both flags are set.
                if (((DProxyNode)child).ItsBoss().ConditionalIgnore)
                {
                    return "conditional";
                }

                if (((DProxyNode)child).ItsBoss().PersistentIgnore)
                {
                    return "persistent";
                }
            }
            catch
            {
            }

            return "normal";
        }

        /// <summary>
        /// Returns null for an index outside _shapes, and DisplayItems then adds nothing for that
        /// pair.
        /// </summary>
        private RadDiagramConnection CreateConnector(int parentIndex, int childIndex)
        {
            if (parentIndex < 0 || childIndex < 0 || parentIndex >= _shapes.Count || childIndex >= _shapes.Count)
            {
                return null;
            }

            var source = _shapes[parentIndex];
            var target = _shapes[childIndex];

            var c = new RadDiagramConnection
            {
                Source = source,
                Target = target,
                StrokeThickness = 2,
                TargetCapType = CapType.Arrow1Filled
            };

            var key = $"{parentIndex.ToString()} ---- {childIndex.ToString()}";
            if (ConnectionType.TryGetValue(key, out var connectionStyle))
            {
                switch (connectionStyle)
                {
                    case "conditional":
                        c.Stroke = new SolidColorBrush(Colors.DarkGray);
                        // WPF dash lengths are multiples of the stroke thickness, so with
                        // thickness 2 this is a 4-pixel dash and a 12-pixel gap; the persistent
                        // style below gives 12 and 6.
                        c.StrokeDashArray = [2, 6];
                        break;
                    case "persistent":
                        c.Stroke = new SolidColorBrush(Colors.SlateGray);
                        c.StrokeDashArray = [6, 3];
                        break;
                    default:
                        c.Stroke = new SolidColorBrush(Colors.Black);
                        break;
                }
            }
            else
            {
                // Edges with no recorded type are drawn solid black.
                c.Stroke = new SolidColorBrush(Colors.Black);
            }

            return c;
        }

        /// <summary>
        /// The first mapping row whose normalized KnowledgeBaseName equals the node's decides the
        /// result: a blank or absent column name, a null or DBNull cell, or a value below -9000
        /// give null. Conversion or lookup errors also give null, as does having no matching row.
        /// </summary>
        private double? LookupDataDissatisfaction(string nodeName)
        {
            if (DataDissatisfactionMapping is null || data is null || string.IsNullOrWhiteSpace(nodeName))
                return null;

            var key = NetWeaverNameMatching.NormalizeNodeKey(nodeName);
            try
            {
                foreach (DataRow row in DataDissatisfactionMapping.Rows)
                {
                    var mapped = Convert.ToString(row["KnowledgeBaseName"]);
                    if (string.IsNullOrWhiteSpace(mapped) ||
                        NetWeaverNameMatching.NormalizeNodeKey(mapped) != key)
                        continue;

                    var fieldName = Convert.ToString(row["DatabaseFieldName"]);
                    if (string.IsNullOrWhiteSpace(fieldName) || !data.Table.Columns.Contains(fieldName))
                        return null;

                    object raw = data[fieldName];
                    var d = raw is null || raw is DBNull ? (double?)null : Convert.ToDouble(raw);
                    if (d.HasValue && d.Value < -9000)
                        return null;
                    return d;
                }
            }
            catch
            {
            }

            return null;
        }

        private string LookupDBField(string v)
        {
            var result = v;
            foreach (DataRow row in DbMapping.Rows)
            {
                // Names are compared in lower case with spaces as underscores, so "Soil Quality"
                // matches "soil_quality"; with no match the input is returned unchanged.
                if (Convert.ToString(row["KnowledgeBaseName"]).ToLower().Replace(' ', '_') == v.ToLower().Replace(' ', '_'))
                {
                    result = Convert.ToString(row["DatabaseFieldName"]);
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the drawing fitted to the control while it resizes, unless UserZoomed is set.
        /// </summary>
        private void dgControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (UserZoomed)
                return;
            try
            {
                dgControl.AutoFit(new Thickness(24), true);
            }
            catch
            {
                try
                {
                    dgControl.AutoFit();
                }
                catch
                {
                }
            }
        }

        private void dgControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first selected shape is considered; selecting just connectors leaves
            // nothing to report.
            var selectedShape = dgControl.SelectedItems
                .OfType<RadDiagramShape>()
                .FirstOrDefault();
            if (selectedShape?.Tag is not Dictionary<string, string> tag)
                return;
            if (!tag.TryGetValue("Name", out var name) || string.IsNullOrWhiteSpace(name))
                return;
            // A copy of the tag is passed so listeners cannot change the dictionary held by the
            // shape.
            NodeInspected?.Invoke(this, new NodeInspectedEventArgs(new Dictionary<string, string>(tag)));
        }

        private void dgControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The double-click may land on text or another element inside a shape, so the tree is
            // walked up to the enclosing shape.
            var shape = FindParentShape(e.OriginalSource as DependencyObject);
            if (shape?.Tag is not Dictionary<string, string> tag)
                return;
            if (!tag.TryGetValue("Name", out var name) || string.IsNullOrWhiteSpace(name))
                return;

            // A missing or non-numeric "Id" leaves 0, the same id as the root shape.
            var beliefId = 0;
            if (tag.TryGetValue("Id", out var idText))
                int.TryParse(idText, out beliefId);

            NodeSelected?.Invoke(this, new NodeSelectionEventArgs(NodeViewerId, beliefId, name));
            // Marks the click handled so it stops routing further once a node has been reported.
            e.Handled = true;
        }

        /// <summary>
        /// Visual and 3D elements are walked through the visual tree, others such as text runs
        /// through the logical tree; returns null at the top of the tree or if the walk throws.
        /// </summary>
        private static RadDiagramShape FindParentShape(DependencyObject source)
        {
            try
            {
                while (source is not null)
                {
                    if (source is RadDiagramShape shape)
                        return shape;
                    source = source is Visual || source is System.Windows.Media.Media3D.Visual3D
                        ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                        : System.Windows.LogicalTreeHelper.GetParent(source);
                }
            }
            catch
            {
            }

            return null;
        }

        private void dgControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

    }
}
