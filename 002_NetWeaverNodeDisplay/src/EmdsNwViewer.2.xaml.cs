/*
 * Hosts a row of NodeViewer panes for a NetWeaver model inside a StackPanel, one pane per start
 * node name in NodeLoadedList, and passes their selection events up to the parent. InitViewer or
 * AddNode builds the start panes and hands each the shared NwEngine. UpdateViewer later pushes the
 * current data row into every pane. When IsInSelectionMode is true, picking a node in any pane
 * opens a new drill-down pane for it, stacks the panes vertically and makes that pane the selected
 * one; otherwise the selection is only forwarded. Pane ids from NextViewerId tie selection and
 * close events back to their panes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NetWeaver2.Engine;

namespace NetWeaverNodeDisplay
{
    /// <summary>
    /// Interaction logic for EmdsNwViewer.xaml
    /// </summary>
    public partial class EmdsNwViewer : UserControl
    {
        public List<string> NodeLoadedList { get; set; }

        public bool IsSelected { get; set; }

        public string NodeViewerName { get; set; }

        public NetWeaverEngine NwEngine { get; set; }
        /// <summary>
        /// Starts true through the initializer, but the constructor sets it false, so a new viewer
        /// only forwards node selections until DrillDownMode_Click turns it on.
        /// </summary>
        public bool IsInSelectionMode { get; set; } = true;
        public string ModelName { get; set; }
        public string ParentName { get; set; }
        public System.Data.DataRow data { get; set; }
        public System.Data.DataTable DbMapping { get; set; }

        public EmdsNwViewer()
        {
            InitializeComponent();
            if (NwViewerList == null) NwViewerList = new StackPanel();
            NwViewerList.Orientation = Orientation.Horizontal;
            NwViewerList.Children.Clear();
            IsInSelectionMode = false;
            NodeLoadedList = new List<string>();
        }

        public void InitViewer()
        {
            // An engine is built for ModelName only when none was assigned, so a caller that sets
            // NwEngine first can share one engine across viewers.
            if (NwEngine == null) NwEngine = new NetWeaverEngine(ModelName);
            if (NodeLoadedList != null)
            {
                foreach (string node in NodeLoadedList)
                {
                    NodeViewer p = new NodeViewer { StartNodeName = node, NwEngine = NwEngine, ModelName = ModelName, DbMapping = DbMapping, MinWidth = 450 };
                    p.InitViewer();
                    p.NodeViewerName = node;
                    p.NodeTitle.Content = node;
                    p.NodeTitle.Tag = p.NodeViewerId.ToString();
                    p.NodeSelected += NodeDisplay_NodeSelected;
                    p.NodePaneSelected += NodeDisplay_NodePaneSelected;

                    NwViewerList.Children.Add(p);
                    // Invoking an empty action at Render priority blocks until queued work at that
                    // priority or higher has run, so each pane is laid out and drawn before the
                    // next one is built.
                    this.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);
                    NwViewerList.InvalidateVisual();
                }
            }
            
        }

        /// <summary>
        /// Only the panes are removed and NodeLoadedList keeps its names. InitViewer appends panes
        /// without clearing, so call this before rebuilding to avoid duplicate panes.
        /// </summary>
        public void ClearViewer()
        {
            NwViewerList.Children.Clear();
        }

        public void UpdateViewer()
        {
            // Does nothing until an engine exists; otherwise every pane gets the current engine
            // and data row and redraws from its own start node.
            if (NwEngine!=null) {
                foreach (NodeViewer o in NwViewerList.Children) {
                    o.NwEngine = NwEngine;
                    o.data = data;
                    o.DisplayItems(o.StartNodeName,false);
                }
            }
        }
        

        public event System.EventHandler<NodeSelectionEventArgs> NodeSelected;
        public event System.EventHandler<NodePaneEventArgs> NodePaneSelected;

        /// <summary>
        /// Start panes report clicks here: the parent is told first, then only the pane whose id
        /// equals e.NodeViewerId stays selected, and all panes repaint.
        /// </summary>
        private void NodeDisplay_NodePaneSelected(object sender, NodePaneEventArgs e)
        {
            NodePaneSelected?.Invoke(this, e);
            int id = e.NodeViewerId;
            foreach (NodeViewer o in NwViewerList.Children) { o.SetSelection((o.NodeViewerId == id)); }
            
            foreach (NodeViewer o in NwViewerList.Children) { o.RefreshViewer(); }
        }

        private void NodeDisplay_NodeSelected(object sender, NodeSelectionEventArgs e)
        {
            if (IsInSelectionMode)
            {
                try
                {
                    foreach (NodeViewer p in NwViewerList.Children)
                        p.SetSelection(false);
                }
                catch (System.Exception err) { Debug.WriteLine(err.Message); }

                // The new pane is wired to NodeViewer_NodePaneSelected and to close handling,
                // which start panes lack. It is also wired back to this handler, so a selection
                // inside it drills down again.
                NodeViewer infoViewer = new NodeViewer();
                try
                {
                    // After the first drill-down the panel stacks panes top to bottom; nothing in
                    // this class sets it back to horizontal.
                    NwViewerList.Orientation = Orientation.Vertical;
                    infoViewer.NwEngine = NwEngine;
                    infoViewer.DbMapping = DbMapping;
                    infoViewer.data = data;
                    infoViewer.ModelName = ModelName;
                    // Ids are one above the highest id still open, so a new pane never shares an
                    // id with an open pane.
                    infoViewer.NodeViewerId = NextViewerId();
                    // The suffix is the sum of the current millisecond and second, e.g. 500 ms and
                    // 12 s give dgControl512.
                    infoViewer.dgControl.Name = "dgControl" + (System.Convert.ToString(System.DateTime.Now.Millisecond + System.DateTime.Now.Second));
                    //Assign name to NodeViewer

                    infoViewer.NodeViewerName = e.Name;
                    infoViewer.NodeTitle.Content = e.Name;
                    infoViewer.NodeTitle.Tag = infoViewer.NodeViewerId.ToString();
                    infoViewer.DisplayItems(e.Name, false);
                    infoViewer.NodePaneSelected += NodeViewer_NodePaneSelected;
                    infoViewer.CloseClick += NodeViewer1_CloseClick;
                    infoViewer.NodeSelected += NodeDisplay_NodeSelected;
                    infoViewer.Name = "infoViewer" + System.Convert.ToString(System.DateTime.Now.Millisecond + System.DateTime.Now.Second);
                    NwViewerList.Children.Add(infoViewer);
                    this.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);
                    NwViewerList.InvalidateVisual();
                }
                catch (System.Exception err) { Debug.WriteLine(err.Message); }

                // The last child is normally the pane just added. Tree layout and fitting run only
                // when its diagram has items, and any exceptions they throw are dropped.
                if ((NwViewerList.Children[NwViewerList.Children.Count - 1] as NodeViewer) is NodeViewer node_viewer && 
                    node_viewer.dgControl.Items.Count > 0)
                {
                    this.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);
                    try
                    {
                        node_viewer.dgControl.Layout(Telerik.Windows.Diagrams.Core.LayoutType.Tree);
                    }
                    catch { }

                    try
                    {
                        node_viewer.dgControl.AutoFit();
                    }
                    catch { }
                    node_viewer.dgControl.InvalidateVisual();
                }
                // The earlier loop cleared every selection, so only the newest pane ends up
                // selected; then all panes repaint and the parent is told.
                try
                {
                    ((NodeViewer)NwViewerList.Children[NwViewerList.Children.Count - 1]).SetSelection(true);
                }
                catch (System.Exception err) { Debug.WriteLine(err.Message); }
                foreach (NodeViewer p in NwViewerList.Children)
                    p.RefreshViewer();
                NodeSelected?.Invoke(this, e);
            }
            else
            {
                NodeSelected?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Returns one more than the highest open pane id: no panes gives 1, and open ids 1 and 3
        /// give 4. Closing the top pane lets its id be handed out again.
        /// </summary>
        private int NextViewerId()
        {
            int max = 0;
            foreach (object o in NwViewerList.Children)
                if (o is NodeViewer v && v.NodeViewerId > max) max = v.NodeViewerId;
            return max + 1;
        }

        /// <summary>
        /// Drill-down panes report clicks here; unlike NodeDisplay_NodePaneSelected, this handler
        /// does not raise NodePaneSelected to the parent.
        /// </summary>
        private void NodeViewer_NodePaneSelected(object sender, NodePaneEventArgs e)
        {
            try
            {
                foreach (NodeViewer p in NwViewerList.Children)
                    p.SetSelection(false);
            }
            catch (System.Exception err) { Debug.WriteLine(err.Message); }
            try
            {
                // i counts children up to the one whose id is e.Id. If none matches, i ends at
                // Count, the index below throws, and the catch leaves every pane unselected.
                int i = 0;
                foreach (object o in NwViewerList.Children)
                {
                    if((o as NodeViewer) is NodeViewer node_viewer &&
                        node_viewer.NodeViewerId == e.Id)
                    {
                        break;
                    }
                    i++;
                }
                ((NodeViewer)NwViewerList.Children[i]).SetSelection(true);
            }
            catch (System.Exception err) { Debug.WriteLine(err.Message); }
            foreach (NodeViewer p in NwViewerList.Children)
                p.RefreshViewer();
        }

        /// <summary>
        /// Only drill-down panes raise this event; the pane with the matching id is removed, and
        /// NodeLoadedList is left unchanged.
        /// </summary>
        private void NodeViewer1_CloseClick(object sender, NodeViewEventArgs e)
        {
            NodeViewer nv = null;
            foreach (NodeViewer nv1 in NwViewerList.Children)
                if (nv1.NodeViewerId == e.Id) { nv = nv1; break; }
            if (nv != null)
                NwViewerList.Children.Remove(nv);
        }

        public bool AddNode(string nodeName)
        {
            if (NodeLoadedList == null) NodeLoadedList = new List<string>();
            // A name already in NodeLoadedList is refused with false, so AddNode never adds a
            // second pane for a listed name.
            if (NodeLoadedList.Contains(nodeName) == false)
            {
                NodeLoadedList.Add(nodeName);
                NodeViewer p = new NodeViewer { StartNodeName = nodeName, NwEngine = NwEngine, NodeNameDisplayed = nodeName };
                p.InitViewer();
                p.NodeSelected += NodeDisplay_NodeSelected;
                p.NodePaneSelected += NodeDisplay_NodePaneSelected;
                NwViewerList.Children.Add(p);
                return true;
            }
            return false;
        }

        public bool RemoveNode(string nodeName)
        {
            if (NodeLoadedList != null && NodeLoadedList.Contains(nodeName))
            {
                // The name leaves the list even when no pane's StartNodeName matches; in that case
                // the method still returns false.
                NodeLoadedList.Remove(nodeName);
                foreach (NodeViewer p in NwViewerList.Children)
                    if (p.StartNodeName == nodeName)
                    {
                        NwViewerList.Children.Remove(p);
                        // Returning right after Remove ends the foreach before it can step over
                        // the changed child collection.
                        return true;
                    }
            }
            return false;
        }

        private void DrillDownMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Turns on the branch of NodeDisplay_NodeSelected that opens a drill-down pane for
            // each selection.
            IsInSelectionMode = true;
        }

        private void SelectionMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            IsInSelectionMode = false;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged || e.WidthChanged)
            {
                foreach(object o in NwViewerList.Children)
                {
                    NodeViewer node_viewer = o as NodeViewer;
                    if (node_viewer is not null)
                    {
                        // Panes take the control size less 20; diagrams take the width less 80 and
                        // the height less 100, never below 0. An 800 by 600 control gives 780 by
                        // 580 panes and 720 by 500 diagrams.
                        node_viewer.Width = Math.Max(0, e.NewSize.Width - 20);
                        node_viewer.Height = Math.Max(0, e.NewSize.Height - 20);
                        {
                        node_viewer.dgControl.Width = Math.Max(0, e.NewSize.Width - 80);
                        node_viewer.dgControl.Height = Math.Max(0, e.NewSize.Height - 100);
                        // New sizes are rendered before Layout and again before AutoFit, so each
                        // step works on measured sizes. Diagrams with no items skip both steps.
                        this.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);

                        if (node_viewer.dgControl.Items.Count > 0)
                        {
                            try
                            {
                                node_viewer.dgControl.Layout(Telerik.Windows.Diagrams.Core.LayoutType.Tree);
                            }
                            catch { }
                            this.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);
                            try
                            {
                                node_viewer.dgControl.AutoFit();
                            }
                            catch { }
                        }
                        }
                    }
                }
            }
        }
    }
}
