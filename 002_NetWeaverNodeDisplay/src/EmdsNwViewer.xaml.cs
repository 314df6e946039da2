/*
 * Hosts a NodeViewer diagram inside a WPF user control and adds breadcrumb navigation, a node
 * detail pane, zoom buttons, keyboard shortcuts and a color legend around it. The host sets the
 * public properties (engine, model name, data row, mapping tables, loaded node names) and then
 * calls InitViewer, which creates the inner viewer, subscribes to its drill and inspect events and
 * opens the first node. Navigation state lives in _path: drilling appends a name, breadcrumb
 * clicks, Back and Escape truncate it, and ShowCurrent redraws the last entry, rebuilds the crumbs
 * and refills the detail pane. The detail pane reads value, type, hint and children from the
 * engine's knowledge base and looks up the mapped database column and data dissatisfaction value
 * through the two mapping tables. Drills and inspections are raised again to the host through this
 * control's own events.
 */
using NetWeaver2.Engine;
using System.Windows;
using System;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Data;
using System.Xml.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Diagrams.Core;
using Telerik.Windows.Controls.GridView;
using System.Windows.Media;
using System.Linq;

namespace NetWeaverNodeDisplay
{
    public partial class EmdsNwViewer : UserControl
    {
        // Hosted viewer
        private NodeViewer _viewer;

        /// <summary>Top node names in order. When present the viewer opens the
        /// first one.</summary>
        public List<string> NodeLoadedList { get; set; }
        public bool IsSelected { get; set; }
        public string NodeViewerName { get; set; }
        public NetWeaver2.Engine.NetWeaverEngine NwEngine { get; set; }
        public string ModelName { get; set; }
        public string ParentName { get; set; }
        /// <summary>
        /// Current record; LookupDataDissatisfaction reads mapped columns from it, and it is handed
        /// to the inner viewer and to the full viewer popup.
        /// </summary>
        public DataRow data { get; set; }
        /// <summary>
        /// Rows pair KnowledgeBaseName with DatabaseFieldName; here it only feeds the data column
        /// label in the detail pane.
        /// </summary>
        public DataTable DbMapping { get; set; }
        /// <summary>
        /// Same two columns as DbMapping, but the named column's value is read from the data row
        /// and shown as data dissatisfaction.
        /// </summary>
        public DataTable DataDissatisfactionMapping { get; set; }
        public bool IsInSelectionMode { get; set; }

        /// <summary>Optional "project / network" line shown above the topic title,
        /// supplied by the host.</summary>
        public string ContextLabel
        {
            get { return ContextText.Text; }
            // A null label is stored as an empty string, so the getter never returns null.
            set { ContextText.Text = value ?? string.Empty; }
        }

        // Forward drills and inspections to the host.
        public event EventHandler<NodeSelectionEventArgs> NodeSelected;
        public event EventHandler<NodePaneEventArgs> NodePaneSelected;
        public event EventHandler<NodeInspectedEventArgs> NodeInspected;

        // History stack of node names: current view at the end, back crumb walks it.
        private readonly List<string> _path = new List<string>();

        /// <summary>
        /// InitializeComponent must run first because BuildLegend and the handlers touch named XAML
        /// elements.
        /// </summary>
        public EmdsNwViewer()
        {
            InitializeComponent();
            NodeLoadedList = new List<string>();
            IsInSelectionMode = false;
            BuildLegend();

            // Keyboard shortcuts: Esc goes back, plus/minus zoom, ctrl+0 fits to view.
            PreviewKeyDown += OnPreviewKeyDown;
            // Focusing on load lets OnPreviewKeyDown receive keys without the user clicking the
            // control first.
            Loaded += (_, _) => System.Windows.Input.Keyboard.Focus(this);
        }

        /// <summary>Builds the hosted viewer once hosting variables are set.</summary>
        public void InitViewer()
        {
            // An engine is built from ModelName only when the host supplied none; a host-supplied
            // engine is reused as is.
            if (NwEngine == null)
                NwEngine = new NetWeaver2.Engine.NetWeaverEngine(ModelName);

            // Every call builds a new NodeViewer and replaces whatever ViewerHost held, so calling
            // InitViewer again restarts navigation from the first node.
            _viewer = new NodeViewer
            {
                NwEngine = NwEngine,
                ModelName = ModelName,
                DbMapping = DbMapping,
                DataDissatisfactionMapping = DataDissatisfactionMapping,
                data = data,
            };
            _viewer.SetTitleBarVisible(false);   // the host pane supplies its own top header
            _viewer.SetSelection(true);          // clicking a level reports the selected node
            _viewer.NodeSelected += OnDrillRequested;
            _viewer.NodeInspected += OnNodeInspected;

            ViewerHost.Children.Clear();
            ViewerHost.Children.Add(_viewer);

            // The path restarts at one level; with a blank start name the inner viewer exists but
            // stays empty, and UpdateViewer and ShowCurrent return early until AddNode supplies a
            // name.
            _path.Clear();
            // Open the first loaded node, or the named node when none is loaded.
            string first = (NodeLoadedList?.Count > 0) ? NodeLoadedList[0] : NodeViewerName;
            if (string.IsNullOrWhiteSpace(first)) return;   // nothing linked yet

            _path.Add(first);
            _viewer.StartNodeName = first;
            _viewer.NodeViewerName = first;
            // Only this first display passes isInit true; every later redraw goes through
            // ShowCurrent or UpdateViewer with isInit false.
            _viewer.DisplayItems(first, isInit: true);
            RebuildBreadcrumb();
        }

        /// <summary>Clears the diagram and returns to the empty state.</summary>
        public void ClearViewer()
        {
            ViewerHost.Children.Clear();
            // With _viewer null the zoom handlers, UpdateViewer and ShowCurrent do nothing, and
            // AddNode rebuilds through InitViewer.
            _viewer = null;
            _path.Clear();
            BreadcrumbPanel.Children.Clear();
            ShowEmptyDetail();
        }

        /// <summary>Refreshes the hosted display.</summary>
        public void UpdateViewer()
        {
            // Re-pushes engine and data in case the host replaced them; the breadcrumb is left as
            // is because the path does not change here.
            if (_viewer == null || _path.Count == 0) return;
            _viewer.NwEngine = NwEngine;
            _viewer.data = data;
            _viewer.DisplayItems(_path[_path.Count - 1], isInit: false);
            PopulateDetailByName(_path[_path.Count - 1]);
        }

        /// <summary>Adds a node to the viewer's roots and shows it. Returns
        /// false when the name is blank.</summary>
        public bool AddNode(string nodeName)
        {
            // Blank names are rejected before touching the list, so NodeLoadedList never gains a
            // blank entry through this method.
            if (string.IsNullOrWhiteSpace(nodeName)) return false;

            if (NodeLoadedList == null) NodeLoadedList = new List<string>();
            // This duplicate check is case-sensitive, while the path comparison below ignores
            // case.
            if (!NodeLoadedList.Contains(nodeName)) NodeLoadedList.Add(nodeName);

            // InitViewer opens NodeLoadedList[0], not necessarily nodeName: with list [A] and no
            // viewer, AddNode("B") makes the list [A, B], InitViewer shows A with path [A], then
            // the check below resets the path to [B] and shows B.
            if (_viewer == null) InitViewer();
            // Adding the node already on screen skips the redraw; any other name replaces the
            // whole path with a single level.
            if (_viewer != null && (_path.Count == 0 || !string.Equals(_path[_path.Count - 1], nodeName, StringComparison.OrdinalIgnoreCase)))
            {
                _path.Clear();
                _path.Add(nodeName);
                ShowCurrent();
            }
            return true;
        }

        /// <summary>Removes a node from the roots. When it lies on the current path the
        /// view returns to its parent, or clears when it is the first level. Returns
        /// false when the node isn't here.</summary>
        public bool RemoveNode(string nodeName)
        {
            // List membership and removal are case-sensitive, but the path search below ignores
            // case.
            if (NodeLoadedList == null || !NodeLoadedList.Contains(nodeName)) return false;
            NodeLoadedList.Remove(nodeName);

            // FindIndex returns -1 when the node is not on the current path, and then the view is
            // left untouched.
            int level = _path.FindIndex(p => string.Equals(p, nodeName, StringComparison.OrdinalIgnoreCase));
            if (level == 0)
            {
                ClearViewer();
            }
            else if (level > 0)
            {
                // Removed somewhere deeper in the path: pop back to its parent.
                _path.RemoveRange(level, _path.Count - level);
                // Example: path [A, B, C] and RemoveNode("B") gives level 1, RemoveRange(1, 2)
                // leaves [A], and A is redrawn.
                ShowCurrent();
            }
            return true;
        }

        /// <summary>
        /// Handles drill requests from the inner viewer and from child rows; the host hears of it
        /// only after a real drill has been pushed and shown.
        /// </summary>
        private void OnDrillRequested(object sender, NodeSelectionEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Name)) return;
            // Don't re-drill the node already on screen (empty-canvas clicks report that).
            if (_path.Count > 0 && string.Equals(_path[_path.Count - 1], e.Name, StringComparison.OrdinalIgnoreCase))
                return;

            // Drillable = has children; leaves stay put.
            if (!IsDrillable(e.Name)) return;

            _path.Add(e.Name);
            ShowCurrent();
            // The same event args are passed on, so the host sees the name and coordinates the
            // viewer reported.
            NodeSelected?.Invoke(this, e);
        }

        private bool IsDrillable(string name)
        {
            try
            {
                // A missing engine or knowledge base gives a null node and so counts as not
                // drillable, as does any exception from the lookup.
                var node = NwEngine?.KB?.GetNamedObject(name);
                return node != null && node.ChildrenCount() > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shared redraw after every path change; unlike UpdateViewer it refreshes only the data
        /// row, not NwEngine.
        /// </summary>
        private void ShowCurrent()
        {
            if (_viewer == null || _path.Count == 0) return;
            _viewer.data = data;
            _viewer.DisplayItems(_path[_path.Count - 1], isInit: false);
            RebuildBreadcrumb();
            PopulateDetailByName(_path[_path.Count - 1]);
        }

        private void NavigateTo(int index)
        {
            // Only indices before the last entry are accepted, so clicking the current crumb or
            // going back from a one-level path does nothing.
            if (index < 0 || index >= _path.Count - 1) return;
            // Example: path [A, B, C] and index 0 removes two entries, leaving [A].
            _path.RemoveRange(index + 1, _path.Count - index - 1);
            ShowCurrent();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // With a single level this passes -1, which NavigateTo rejects.
            NavigateTo(_path.Count - 2);
        }

        private void RebuildBreadcrumb()
        {
            BreadcrumbPanel.Children.Clear();
            for (int i = 0; i < _path.Count; i++)
            {
                // A separator goes before every crumb except the first.
                if (i > 0)
                    BreadcrumbPanel.Children.Add(new TextBlock
                    {
                        Text = "›",
                        Margin = new Thickness(4, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = new SolidColorBrush(Color.FromRgb(104, 120, 138)),
                    });

                // The current crumb is disabled and styled apart so only earlier levels are
                // clickable.
                bool isCurrent = i == _path.Count - 1;
                var crumb = new RadButton
                {
                    Content = _path[i],
                    Tag = i,
                    Padding = new Thickness(6, 1, 6, 1),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Cursor = isCurrent ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand,
                    IsEnabled = !isCurrent,
                    FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = new SolidColorBrush(isCurrent
                        ? Color.FromRgb(32, 42, 53)
                        : Color.FromRgb(31, 92, 169)),
                };
                // The index is read from Tag at click time; crumbs are rebuilt on every path
                // change, so each Tag matches the path it was built from.
                crumb.Click += (_, _) => NavigateTo((int)crumb.Tag);
                BreadcrumbPanel.Children.Add(crumb);
            }

            // Back is enabled only when there is a level to return to, matching the guard in
            // NavigateTo.
            BackButton.IsEnabled = _path.Count > 1;
        }

        // A node was left-clicked somewhere in the viewer. Populate the detail pane and
        // forward to the host.
        private void OnNodeInspected(object sender, NodeInspectedEventArgs e)
        {
            // Inspection carries its data in a string dictionary; without a Name entry the detail
            // pane is left as it was.
            if (e?.Info == null) return;
            e.Info.TryGetValue("Name", out string name);
            if (string.IsNullOrWhiteSpace(name)) return;

            // Inspecting only refreshes the detail pane; _path and the diagram are not changed.
            PopulateDetail(name, e.Info);
            NodeInspected?.Invoke(this, e);
        }

        /// <summary>Host configuration: hides the button that opens the full viewer.</summary>
        public void HideFullViewerButton()
        {
            FullViewerButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>Host configuration: hides the pane's own detail panel and its toggle
        /// button.</summary>
        public void HideDetailPanel()
        {
            // Both elements are null-checked before their visibility is set.
            if (DetailPanel != null) DetailPanel.Visibility = Visibility.Collapsed;
            if (DetailsToggle != null) DetailsToggle.Visibility = Visibility.Collapsed;
        }

        private void FullViewer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure building or showing the popup is swallowed and the tile stays as it
                // is.
                var viewer = new NetWeaverViewer
                {
                    ModelName = ModelName,
                    NwEngine = NwEngine,
                    data = data,
                    DbMapping = DbMapping,
                    DataDissatisfactionMapping = DataDissatisfactionMapping,
                };
                // The popup opens at the root of the path, not at the node currently drilled into.
                viewer.TopicName = _path.Count > 0 ? _path[0] : NodeViewerName;
                viewer.ContextLabel = ContextLabel;
                viewer.InitViewer();
                // Keep this tile in sync with changes made in the popup.
                viewer.SessionChanged += (_, _) =>
                {
                    // A failed refresh of this tile is ignored rather than raised inside the
                    // popup's event.
                    try { UpdateViewer(); } catch { }
                };
                // Non-modal window.
                viewer.Show();
            }
            catch (Exception) { }
        }

        // --- detail pane -------------------------------------------------------

        private void PopulateDetailByName(string name)
        {
            // With no tag info every field comes from the engine, and an unknown name leaves
            // value, type and hint empty or at their fallback.
            PopulateDetail(name, null);
        }

        private void PopulateDetail(string name, Dictionary<string, string> tagInfo)
        {
            // A blank name switches the pane back to its empty hint.
            if (string.IsNullOrWhiteSpace(name)) { ShowEmptyDetail(); return; }

            DNode node = null;
            // A failed knowledge base lookup leaves node null, and the fields below then fall back
            // to tagInfo.
            try { node = NwEngine?.KB?.GetNamedObject(name); } catch { }
            DetailEmptyHint.Visibility = Visibility.Collapsed;
            DetailContent.Visibility = Visibility.Visible;

            DetailName.Text = name;

            // double.MaxValue is the fallback value passed to TruthValueScheme when no value can
            // be read.
            double value = double.MaxValue;
            // The engine value wins; the tag value is used only without a node, and an unparsable
            // tag value is reset to MaxValue because TryParse writes 0 on failure.
            if (node != null)
            {
                try { value = node.Value; } catch { value = double.MaxValue; }
            }
            else if (tagInfo != null && tagInfo.TryGetValue("Value", out var vs)
                     && !double.TryParse(vs, out value)) value = double.MaxValue;

            bool ignored = false;
            try { ignored = node?.Ignore ?? false; } catch { }

            double? dataDissatisfaction = LookupDataDissatisfaction(name);
            // Ignored nodes show the NoData resource text instead of a number, though the swatch
            // still receives the value.
            DetailValue.Text = ignored ? Properties.Resources.ResourceString("NoData")
                : TruthValueScheme.DisplayValue(value);
            DetailSwatch.Background = TruthValueScheme.BrushFor(value, ignored, dataDissatisfaction);
            DetailDissatisfaction.Text = dataDissatisfaction.HasValue ? $"Data dissatisfaction: {dataDissatisfaction.Value:0.###}" : string.Empty;
            DetailDissatisfaction.Visibility = dataDissatisfaction.HasValue ? Visibility.Visible : Visibility.Collapsed;

            // The runtime class name of the engine node is preferred; the tag's Type entry is used
            // only when the node is missing.
            string typeName = node?.GetType().Name
                ?? (tagInfo != null && tagInfo.TryGetValue("Type", out var ts) ? ts : null);
            DetailType.Text = string.IsNullOrWhiteSpace(typeName) ? string.Empty
                : Properties.Resources.Format("TypeLabelFormat", FriendlyTypeName(typeName));

            // The column label is shown even without a data row, because LookupDbColumn does not
            // need one.
            string column = LookupDbColumn(name);
            DetailDataColumn.Text = string.IsNullOrWhiteSpace(column) ? string.Empty
                : Properties.Resources.Format("DataColumnLabelFormat", column);
            DetailDataColumn.Visibility = string.IsNullOrWhiteSpace(column)
                ? Visibility.Collapsed : Visibility.Visible;

            string hint = null;
            try { hint = node?.GetHint(); } catch { }
            // The tag hint fills in only when the engine gave none or a blank one.
            if (string.IsNullOrWhiteSpace(hint) && tagInfo != null && tagInfo.TryGetValue("Hint", out var hs)) hint = hs;
            DetailHint.Text = hint ?? string.Empty;
            DetailHint.Visibility = string.IsNullOrWhiteSpace(hint)
                ? Visibility.Collapsed : Visibility.Visible;

            // A null node clears the children list and hides its header.
            BuildChildrenList(node);
        }

        private void ShowEmptyDetail()
        {
            DetailEmptyHint.Visibility = Visibility.Visible;
            DetailContent.Visibility = Visibility.Collapsed;
        }

        /// <summary>Strips the engine's D prefix and Node suffix: DTruth → Truth,
        /// DBinaryNode → Binary, DRandomValueNode → RandomValue.</summary>
        private static string FriendlyTypeName(string typeName)
        {
            string n = typeName;
            // Each strip happens at most once and is case-sensitive, so a lowercase leading d is
            // kept.
            if (n.StartsWith("D", StringComparison.Ordinal)) n = n.Substring(1);
            if (n.EndsWith("Node", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 4);
            return n;
        }

        /// <summary>Mapping lookup with normalized name matching (NetWeaverNameMatching):
        /// the data dissatisfaction value of the mapped DB column for this node, or null
        /// when unmapped, missing or below -9000.</summary>
        private double? LookupDataDissatisfaction(string nodeName)
        {
            // The data row is required here because the value is read from it.
            if (DataDissatisfactionMapping == null || data == null || string.IsNullOrWhiteSpace(nodeName))
                return null;
            // Both sides are normalized the same way, so names that differ only in what
            // NormalizeNodeKey removes still match.
            var wantedKey = NetWeaverNameMatching.NormalizeNodeKey(nodeName);
            try
            {
                // The first matching row decides: if its column is blank or absent from the record
                // the result is null, and later rows are not tried.
                foreach (DataRow r in DataDissatisfactionMapping.Rows)
                {
                    var kb = Convert.ToString(r["KnowledgeBaseName"]);
                    if (string.IsNullOrWhiteSpace(kb) || NetWeaverNameMatching.NormalizeNodeKey(kb) != wantedKey) continue;
                    var col = Convert.ToString(r["DatabaseFieldName"]);
                    if (string.IsNullOrWhiteSpace(col) || !data.Table.Columns.Contains(col)) return null;
                    object val = data[col];
                    double? num = (val == null || val is DBNull) ? null : Convert.ToDouble(val);
                    // Example: -9999 returns null while -5 or 0.4 returns as is.
                    return (num.HasValue && num.Value < -9000.0) ? null : num;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Mapping lookup: the DB column feeding this node, or null.</summary>
        private string LookupDbColumn(string nodeName)
        {
            // Only the mapping and a name are needed; the column need not exist in the current
            // record.
            if (DbMapping == null || string.IsNullOrWhiteSpace(nodeName)) return null;
            // Normalized matching (NetWeaverNameMatching) of knowledge base names.
            var wantedKey = NetWeaverNameMatching.NormalizeNodeKey(nodeName);
            try
            {
                foreach (DataRow row in DbMapping.Rows)
                {
                    var kbName = Convert.ToString(row["KnowledgeBaseName"]);
                    // The first matching row wins, and its DatabaseFieldName is returned as text
                    // even if empty.
                    if (!string.IsNullOrEmpty(kbName) && NetWeaverNameMatching.NormalizeNodeKey(kbName) == wantedKey)
                        return Convert.ToString(row["DatabaseFieldName"]);
                }
            }
            catch { }
            return null;
        }

        /// <summary>Children with current values; clicking a child row drills into it
        /// (when it has children) or shows its details here.</summary>
        private void BuildChildrenList(DNode node)
        {
            // Rows of the previously shown node are removed first so they never mix with the new
            // ones.
            ChildrenList.Children.Clear();
            int count = 0;
            // A null node or a throwing count gives zero, which hides the header and leaves the
            // list empty.
            try { count = node?.ChildrenCount() ?? 0; } catch { }
            ChildrenHeaderText.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (count == 0) return;

            // A child that throws or has a blank name is skipped alone, so the others are still
            // listed.
            for (int i = 0; i < count; i++)
            {
                DNode child;
                try { child = node.GetChild(i); } catch { continue; }
                if (child == null) continue;

                string childName;
                try { childName = child.GetName(); } catch { continue; }
                if (string.IsNullOrWhiteSpace(childName)) continue;

                double childValue = double.MaxValue;
                try { childValue = child.Value; } catch { }
                bool childIgnored = false;
                try { childIgnored = child.Ignore; } catch { }

                var row = new Border
                {
                    Padding = new Thickness(6, 3, 6, 3),
                    CornerRadius = new CornerRadius(3),
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                // The value text is docked right via BuildChildValueText, the swatch docks left by
                // default, and the name added last fills the space between.
                var content = new DockPanel { LastChildFill = true };
                content.Children.Add(BuildChildSwatch(childValue, childIgnored, LookupDataDissatisfaction(childName)));
                content.Children.Add(BuildChildValueText(childValue, childIgnored));
                content.Children.Add(new TextBlock
                {
                    Text = childName,
                    FontSize = 12,
                    Margin = new Thickness(6, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = childName,
                });
                row.Child = content;

                // Each row's handlers hold this row's name, so a click reports the child it was
                // built for.
                string captured = childName;
                row.MouseLeftButtonUp += (_, _) => OnChildRowClick(captured);
                // Hover highlighting replaces the background brush on enter and restores
                // transparency on leave.
                row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(Color.FromRgb(232, 238, 244));
                row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

                ChildrenList.Children.Add(row);
            }
        }

        /// <summary>Color square for a child row, using the same color rule as the
        /// legend.</summary>
        private static Border BuildChildSwatch(double value, bool ignored, double? dataDissatisfaction)
        {
            // Color comes from the same TruthValueScheme rule as the detail swatch, so child and
            // detail colors agree.
            return new Border
            {
                Width = 11,
                Height = 11,
                CornerRadius = new CornerRadius(2),
                Background = TruthValueScheme.BrushFor(value, ignored, dataDissatisfaction),
                BorderBrush = new SolidColorBrush(Color.FromRgb(138, 138, 138)),
                BorderThickness = new Thickness(0.5),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        private static TextBlock BuildChildValueText(double value, bool ignored)
        {
            var t = new TextBlock
            {
                Text = ignored ? Properties.Resources.ResourceString("NoData") : TruthValueScheme.DisplayValue(value),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(85, 98, 112)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            };
            // Dock must be set before the DockPanel lays out, since the name TextBlock fills
            // whatever is left.
            DockPanel.SetDock(t, Dock.Right);
            return t;
        }

        private void OnChildRowClick(string childName)
        {
            // Drillable children go through OnDrillRequested, which also raises NodeSelected to
            // the host with zero coordinates; leaves only refill the detail pane and keep the
            // path.
            if (IsDrillable(childName))
            {
                // Same path as tapping the node on the diagram.
                OnDrillRequested(this, new NodeSelectionEventArgs(0, 0, childName));
            }
            else
                PopulateDetailByName(childName);
        }

        // --- zoom controls -----------------------------------------------------

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (_viewer == null) return;
            // UserZoomed is set before the zoom change, and only Fit clears it again.
            _viewer.UserZoomed = true;
            // Each step multiplies by 1.25 capped at 4.0: 3.5 becomes 4.375 and is clamped to 4.0.
            try { _viewer.dgControl.Zoom = Math.Min(4.0, _viewer.dgControl.Zoom * 1.25); } catch { }
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (_viewer == null) return;
            _viewer.UserZoomed = true;
            // Each step divides by 1.25 floored at 0.15: 0.18 becomes 0.144 and is raised to 0.15.
            try { _viewer.dgControl.Zoom = Math.Max(0.15, _viewer.dgControl.Zoom / 1.25); } catch { }
        }

        private void ZoomFit_Click(object sender, RoutedEventArgs e)
        {
            if (_viewer == null) return;
            _viewer.UserZoomed = false;
            // If the padded fit throws, a plain AutoFit is tried, and its failure is ignored too.
            try { _viewer.dgControl.AutoFit(new Thickness(24), true); }
            catch { try { _viewer.dgControl.AutoFit(); } catch { } }
        }

        private void DetailsToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Null-checked because the toggle event can fire during XAML loading, before
            // DetailPanel exists.
            if (DetailPanel == null) return;
            DetailPanel.Visibility = (DetailsToggle.IsChecked == true)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- keyboard ----------------------------------------------------------

        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Preview lets these keys be handled here before the hosted diagram receives them.
            switch (e.Key)
            {
                case System.Windows.Input.Key.Escape:                     // breadcrumb back
                    // Escape is marked handled only when there is a level to go back to; otherwise
                    // it travels on.
                    if (_path.Count > 1) { NavigateTo(_path.Count - 2); e.Handled = true; }
                    break;
                case System.Windows.Input.Key.OemPlus:
                // Plus and minus zoom whatever modifiers are held.
                case System.Windows.Input.Key.Add:                 // zoom in
                    ZoomIn_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.OemMinus:
                case System.Windows.Input.Key.Subtract:            // zoom out
                    ZoomOut_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.D0:
                    // Without Ctrl, zero is left unhandled and reaches other controls.
                    if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
                    { ZoomFit_Click(this, new RoutedEventArgs()); e.Handled = true; }
                    break;
                case System.Windows.Input.Key.NumPad0:             // ctrl+0 on the number pad: Fit to View
                    if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
                    { ZoomFit_Click(this, new RoutedEventArgs()); e.Handled = true; }
                    break;
            }
        }

        // --- color legend ------------------------------------------------------

        private void BuildLegend()
        {
            // Null-checked because it runs from the constructor and depends on the XAML element
            // existing.
            if (LegendPanel == null) return;
            LegendPanel.Children.Clear();
            // The first entry gets no left margin; later ones get 12 to separate them from the
            // previous label.
            bool first = true;
            foreach (var (label, color) in TruthValueScheme.LegendEntries())
            {
                // One compact entry per color: square, then label.
                LegendPanel.Children.Add(new Border
                {
                    Width = 13, Height = 13,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(color),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(138, 138, 138)),
                    BorderThickness = new Thickness(0.6),
                    Margin = new Thickness(first ? 0 : 12, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                LegendPanel.Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                first = false;
            }
        }
    }
}
