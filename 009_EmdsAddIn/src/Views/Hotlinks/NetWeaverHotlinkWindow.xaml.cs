/*
 * Presents one NetWeaver result as a RadWindow with a grid bound to the result table, an embedded
 * map built from the table's WKT column, a topic tree, a truth-value legend and footer menus for
 * export, printing and insight explanations. The view model holds the table, topics, active topic
 * and selected row. The window listens to the view model's SelectedRowChanged and
 * ActiveTopicChanged events and to the map's FeatureClicked event, so the grid, map highlight,
 * symbology and status line all follow that shared state. Map loading waits for Loaded, and layer
 * changes go through NetWeaverAddSelectionsRunner, with topic state committed only when a run
 * reports success. Insight actions build dictionary packs and hand them, together with a narration
 * callback, to InsightPreviewLauncher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Controls;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.Core.Insight;
using Emds.EmbeddedMap;
using Emds.Engines.Adapters;
using Emds.Engines.Contracts;
using Telerik.Windows;
using Telerik.Windows.Controls;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Emds.AddIn.Views.Hotlinks;

public partial class NetWeaverHotlinkWindow : RadWindow
{
    /// <summary>
    /// Single source for the result table, topics, metadata and current selection; every handler
    /// reads from it rather than from the controls.
    /// </summary>
    private readonly NetWeaverHotlinkViewModel _vm;
    /// <summary>
    /// True only while a map click is pushing its row into the grid, so the grid's resulting
    /// SelectionChanged is not written back to the view model a second time.
    /// </summary>
    private bool _suppressEchoLoop;
    /// <summary>
    /// Topic under the tree item the context menu was opened on. It is captured when the menu opens
    /// and read when an item is clicked, and it is null when the menu was opened away from any
    /// topic.
    /// </summary>
    private NetWeaverHotlinkTopicRow _contextTopic;
    // Map interaction mode: the pan/select tool vs the popup identify tool.
    private bool _identifyMode;
    /// <summary>
    /// True while SyncMapModeToggles is writing IsChecked, so the toggle handlers that those writes
    /// trigger return early instead of re-entering.
    /// </summary>
    private bool _syncingMapModeToggles;

    public NetWeaverHotlinkWindow(NetWeaverHotlinkViewModel vm)
    {
        _vm = vm;
        // Must run before anything below, because SyncMapModeToggles, ResultGrid and MapView are
        // named controls that only exist after this call.
        InitializeComponent();
        DataContext = vm;
        // OnMapModeUnchecked re-asserts the last-active mode whenever a toggle is
        // released, so exactly one map mode is checked at a time.
        SyncMapModeToggles();
        // Binding the DefaultView makes each grid item a DataRowView, which is the type
        // OnResultGridSelectionChanged and OnMapFeatureClicked rely on.
        ResultGrid.ItemsSource = vm.ResultTable.DefaultView;

        Loaded += OnLoaded;
        // The Closed handler releases the insight runtime tied to this window.
        Closed += OnWindowClosed;
        vm.SelectedRowChanged += OnSelectedRowChanged;
        vm.ActiveTopicChanged += OnActiveTopicChanged;
        // Subscriptions are made before ActiveTopic is assigned below, so any change event that
        // assignment raises already reaches this window.
        MapView.FeatureClicked += OnMapFeatureClicked;

        // Default active topic = first in order, so opening the window immediately
        // shows the relevance colormap on the map and grid.
        if (vm.ActiveTopic == null && vm.Topics.Count > 0)
        {
            // At this point the map holds no features yet. OnLoaded applies the symbology again
            // after LoadFromWkt.
            vm.ActiveTopic = vm.Topics[0];
        }
    }

    /// <summary>
    /// Runs once the window is in the visual tree. The map steps are ordered: features are loaded
    /// from the table, rendering is switched to direct, and only then is the active topic's column
    /// symbolized. An exception in any map step skips the remaining map steps but leaves the window
    /// open with its grid.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _vm.LoadTopicTreeAsync();
        BuildLegend();
        UpdateStatusLine();
        try
        {
            // Geometry comes from the table's "WKT" column. The layer is named after the task and
            // drawn as points.
            MapView.LoadFromWkt(_vm.ResultTable, "WKT", _vm.TaskName, EmdsFeatureType.Point);
            MapView.SetDirectRendering();
            ApplyActiveTopicSymbology();
            // Started without awaiting. MarkTopicsAlreadyOnMapAsync catches its own exceptions, so
            // nothing escapes from the discarded task.
            _ = MarkTopicsAlreadyOnMapAsync();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// "On map" markers for the topics this explorer already shows as layers when it
    /// opens. A layer counts when its topic-name stamp matches the topic, or, lacking
    /// a stamp, when its name follows the topic layer naming convention.
    /// </summary>
    private async Task MarkTopicsAlreadyOnMapAsync()
    {
        try
        {
            string taskName = _vm.TaskName;
            // Identifies this result among the Pro map's layers. An empty task Guid becomes null
            // and a null table name becomes an empty string. LegacyNames holds two candidate names
            // per topic (current and legacy convention), so three topics give six names.
            var key = new ResultLayerKey(
                ResultId: _vm.Result.ResultId,
                TaskId: _vm.Result.TaskId == Guid.Empty ? null : _vm.Result.TaskId,
                TableName: _vm.Result.TableName ?? string.Empty,
                DatasetPath: null, LayerName: null, IsRaster: false,
                LegacyNames: _vm.Topics.SelectMany(t => new[]
                {
                    ResultLayerNaming.TopicLayerName(taskName, t.TopicName),
                    ResultLayerNaming.LegacyTopicLayerName(taskName, t.TopicName)
                }).ToArray());

            // Map and layer access has to run on ArcGIS Pro's QueuedTask thread. When no map
            // resolves, an empty list comes back and no topic gets marked.
            var layers = await QueuedTask.Run(() =>
            {
                Map map = ArcGisMapLayers.ResolveMap();
                if (map is null) return (IReadOnlyList<MapLayerSnapshot>)Array.Empty<MapLayerSnapshot>();
                return ResultLayerMatcher.Match(ArcGisMapLayers.Snapshot(map), key);
            });

            foreach (var topic in _vm.Topics)
            {
                // A stamp, when present, decides: it must equal the topic name ignoring case, for
                // example stamp "Soil" matches topic "soil". The naming convention is consulted
                // only for unstamped layers, so a layer stamped for another topic never matches by
                // name.
                bool onMap = layers.Any(layer =>
                    string.Equals(layer.Stamp("emds/topic_name"), topic.TopicName,
                        StringComparison.OrdinalIgnoreCase)
                    || (layer.Stamp("emds/topic_name") is null
                        && ResultLayerNaming.IsTopicLayer(layer.Name, taskName, topic.TopicName)));
                if (onMap) topic.MarkOnMapAtOpen();
            }
        }
        catch (Exception) { /* marker state is best-effort */ }
    }

    /// <summary>
    /// The active topic's value column gets the shared graduated ramp on the map,
    /// with null values drawn in the ramp's null color.
    /// </summary>
    private void ApplyActiveTopicSymbology()
    {
        // Returns without touching the map when there is no active topic, its column name is
        // blank, or the table has no such column.
        NetWeaverHotlinkTopicRow topic = _vm.ActiveTopic;
        if (topic is null || string.IsNullOrWhiteSpace(topic.ColumnName)) return;
        // Topic metadata may spell the column in a different case than the table. The map needs
        // the table's exact spelling.
        string column = ResolveColumnCaseInsensitive(_vm.ResultTable, topic.ColumnName);
        if (column is null) return;
        try
        {
            MapView.ApplyGraduatedSymbology(column,
                NetWeaverHotlinkMapRamp.Breaks, NetWeaverHotlinkMapRamp.Colors,
                NetWeaverHotlinkMapRamp.NullColor);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Linear scan that returns the actual name of the first column matching ignoring case, for
    /// example "habitat_ts" finds "Habitat_TS". It returns null when nothing matches. If two
    /// columns differ only in case, the earlier one in column order wins.
    /// </summary>
    private static string ResolveColumnCaseInsensitive(DataTable table, string name)
    {
        foreach (DataColumn c in table.Columns)
        {
            if (string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase))
                return c.ColumnName;
        }
        return null;
    }

    private void OnActiveTopicChanged(object sender, EventArgs e)
    {
        // A new active topic re-colors the map and refreshes the topic shown in the status line.
        ApplyActiveTopicSymbology();
        UpdateStatusLine();
    }

    /// <summary>
    /// Shows the active topic name and selected object id, using an em dash for whichever is
    /// missing. For example, topic "Habitat" with object id 42 formats with "Habitat" and "42", and
    /// with no selection it formats with "Habitat" and "—".
    /// </summary>
    private void UpdateStatusLine()
    {
        try
        {
            StatusLine.Text = Properties.Resources.Format("NetWeaverViewerContextFormat",
                _vm.ActiveTopic?.TopicName ?? "—", _vm.GetSelectedOid()?.ToString() ?? "—");
        }
        catch { /* a status line must never take the viewer down */ }
    }

    // ---- map <-> grid: map click selects the grid row; grid selection highlights
    // the map feature (echo-guarded). ------------------------------------------------

    private void OnResultGridSelectionChanged(object sender, SelectionChangeEventArgs e)
    {
        // Set while OnMapFeatureClicked updates the grid, which also sets SelectedRow itself.
        if (_suppressEchoLoop) return;
        // Clearing the grid selection, or an item that is not a DataRowView, sets SelectedRow to
        // null.
        _vm.SelectedRow = ResultGrid.SelectedItem as DataRowView;
    }

    private void OnSelectedRowChanged(object sender, EventArgs e)
    {
        UpdateStatusLine();
        // Highlights only when the selected row yields an integer id. A null id leaves the map's
        // current highlight as it is.
        if (_vm.GetSelectedOid() is int oid)
        {
            try { MapView.SelectByFids(new[] { oid }); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Map clicks on features with no matching grid row are ignored.
    /// </summary>
    private void OnMapFeatureClicked(object sender, (int fid, IReadOnlyDictionary<string, object> attributes) payload)
    {
        DataRowView view = _vm.FindRowByOid(payload.fid);
        if (view is null) return;

        // In identify mode a click only opens the feature's attribute window, and the grid
        // selection stays unchanged.
        if (_identifyMode)
        {
            ShowIdentifyDialog(view, payload.fid);
            return;
        }

        try
        {
            // The flag is raised before SelectedItem changes so the grid's SelectionChanged is
            // skipped. SelectedRow is then set directly, and finally clears the flag even if
            // scrolling throws.
            _suppressEchoLoop = true;
            ResultGrid.SelectedItem = view;
            ResultGrid.ScrollIntoView(view);
            _vm.SelectedRow = view;
        }
        finally { _suppressEchoLoop = false; }
    }

    private void OnResultGridAutoGeneratingColumn(object sender, GridViewAutoGeneratingColumnEventArgs e)
    {
        // The WKT geometry column is unreadable in a grid; the map already carries
        // the geometry.
        if (string.Equals(e.ItemPropertyInfo.Name, "WKT", StringComparison.OrdinalIgnoreCase))
            e.Cancel = true;
    }

    // ---- NetWeaver Viewer: opens the shared popout window (NetWeaverPopoutLauncher).

    private void OnDisplayInNetWeaverViewerClick(object sender, RoutedEventArgs e)
    {
        ShowNodeViewer(_vm.ActiveTopic);
    }

    /// <summary>
    /// Three checks run in order (a topic, a selected row, an existing model file), and each
    /// failure shows its own message and stops. Shared by the footer button, which passes the
    /// active topic, and the tree context menu, which passes the clicked topic.
    /// </summary>
    private void ShowNodeViewer(NetWeaverHotlinkTopicRow topic)
    {
        if (topic is null)
        {
            MessageBox.Show(Properties.Resources.ResourceString("NetWeaverHotlinkWindowPickActiveTopicMessage"),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowNetWeaverViewerTitle"));
            return;
        }
        if (_vm.SelectedRow is null)
        {
            MessageBox.Show(Properties.Resources.ResourceString("NetWeaverHotlinkWindowPickFeatureMessage"),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowNetWeaverViewerTitle"));
            return;
        }

        string modelPath = _vm.Metadata.ModelPath;
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
        {
            // The message ends with the path, or with a fallback text when the path is null. A
            // blank path is shown as it stands.
            MessageBox.Show(Properties.Resources.ResourceString("NetWeaverHotlinkWindowModelFileNotFoundMessage") + (modelPath ?? Properties.Resources.ResourceString("NoneParenFallback")),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowNetWeaverViewerTitle"));
            return;
        }

        try
        {
            // The selected feature's id is passed as a string, or as null when no integer id is
            // available.
            NetWeaverPopoutLauncher.Show(
                modelPath,
                topic.TopicName,
                _vm.SelectedRow.Row,
                _vm.Metadata.TopicColumns,
                _vm.Metadata.FieldMappings,
                _vm.Metadata.TopicDissatisfactionColumns,
                _vm.GetSelectedOid()?.ToString());
        }
        catch (Exception ex)
        {
            MessageBox.Show(Properties.Resources.Format("NetWeaverHotlinkWindowOpenViewerFailedMessage", ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowNetWeaverViewerTitle"));
        }
    }

    // ---- Add-as-layer: applies the pending map selection changes through
    // NetWeaverAddSelectionsRunner. ----------------------------------------------------

    private async void OnAddSelectionsClick(object sender, RoutedEventArgs e)
    {
        // Both lists are pending changes computed by the view model. When neither has entries
        // there is nothing to run, and a message is shown instead.
        IReadOnlyList<NetWeaverHotlinkTopicRow> toAdd = _vm.TopicsToAdd();
        IReadOnlyList<NetWeaverHotlinkTopicRow> toRemove = _vm.TopicsToRemove();
        if (toAdd.Count == 0 && toRemove.Count == 0)
        {
            MessageBox.Show(Properties.Resources.ResourceString("NetWeaverHotlinkWindowNoMapSelectionChangesMessage"),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowAddSelectionsTitle"));
            return;
        }

        try
        {
            bool committed = await NetWeaverAddSelectionsRunner.ApplyAsync(
                _vm.Result.ResultId, _vm.TaskName, toAdd, toRemove);
            // Pending changes are committed only on a true result. On false they stay pending, so
            // a later click offers them again.
            if (committed)
                _vm.CommitMapSelectionChanges();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Properties.Resources.Format("NetWeaverHotlinkWindowAddLayersFailedMessage", ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowAddSelectionsTitle"));
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    // ---- Topics folder tree: selecting a topic with a column makes it the active
    // topic, which re-colors the map via the shared ramp.

    private void OnTopicsTreeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Folder topics without a column can be selected in the tree but never become the active
        // topic.
        if (TopicsTree.SelectedItem is NetWeaverHotlinkTopicRow topic && topic.HasColumn)
            _vm.ActiveTopic = topic;
    }

    private void OnTopicContextMenuOpened(object sender, RoutedEventArgs e)
    {
        // Finds the tree item under the right-click. A menu opened on empty space is closed at
        // once and clears the remembered topic.
        RadTreeViewItem item = TopicContextMenu.GetClickedElement<RadTreeViewItem>();
        NetWeaverHotlinkTopicRow topic = (item as FrameworkElement)?.DataContext as NetWeaverHotlinkTopicRow;
        if (topic is null)
        {
            _contextTopic = null;
            TopicContextMenu.IsOpen = false;
            return;
        }
        // Selecting the item also raises OnTopicsTreeSelectionChanged, so right-clicking a topic
        // with a column makes it the active topic too.
        item.IsSelected = true;
        _contextTopic = topic;
        // Viewer needs a feature selected in the result grid; add-layer is skipped
        // for topics already on the map.
        SetTopicMenuItemEnabled("topic-viewer", topic.HasColumn && _vm.SelectedRow != null);
        SetTopicMenuItemEnabled("topic-add-layer", topic.HasColumn && !topic.AlreadyOnMap);
    }

    /// <summary>
    /// Only the menu's top-level RadMenuItems are scanned. Every item whose Tag equals the given
    /// tag, ignoring case, gets the new state.
    /// </summary>
    private void SetTopicMenuItemEnabled(string tag, bool enabled)
    {
        foreach (RadMenuItem mi in TopicContextMenu.Items.OfType<RadMenuItem>())
        {
            if (string.Equals(mi.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                mi.IsEnabled = enabled;
        }
    }

    private async void OnTopicContextMenuItemClick(object sender, RadRoutedEventArgs e)
    {
        // Items with other tags fall through the switch and do nothing.
        if (e.OriginalSource is not RadMenuItem item || _contextTopic is null) return;
        switch (item.Tag as string)
        {
            case "topic-viewer":
                ShowNodeViewer(_contextTopic);
                break;
            case "topic-add-layer":
                await AddTopicLayerAsync(_contextTopic);
                break;
        }
    }

    /// <summary>
    /// Adds one topic as a map layer through NetWeaverAddSelectionsRunner and marks
    /// it as included once the run commits.
    /// </summary>
    private async Task AddTopicLayerAsync(NetWeaverHotlinkTopicRow topic)
    {
        // Rechecked here because the menu's enabled state was computed when the menu opened.
        if (!topic.HasColumn || topic.AlreadyOnMap) return;
        try
        {
            // Runs for this one topic only, unlike the footer action, which applies both additions
            // and removals.
            bool committed = await NetWeaverAddSelectionsRunner.RunAsync(
                _vm.Result.ResultId, _vm.TaskName, new[] { topic });
            if (committed)
            {
                // The topic is marked as included before its state is committed, so the committed
                // state records it as included on the map.
                topic.IncludeOnMap = true;
                topic.CommitMapSelectionState();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(Properties.Resources.Format("NetWeaverHotlinkWindowAddLayersFailedMessage", ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowAddSelectionsTitle"));
        }
    }

    // ---- legend: colors and labels come from the shared truth value scheme

    private void BuildLegend()
    {
        // Cleared first so that a second call replaces the legend instead of appending to it. Each
        // entry adds a 13-pixel swatch followed by its label. Only the first swatch has no left
        // margin, and every later one is spaced 12 away from the previous label.
        LegendPanel.Children.Clear();
        bool first = true;
        foreach ((string label, Color color) in NetWeaverNodeDisplay.TruthValueScheme.LegendEntries())
        {
            LegendPanel.Children.Add(new Border
            {
                Width = 13, Height = 13,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(color),
                BorderBrush = new SolidColorBrush(Color.FromRgb(138, 138, 138)),
                BorderThickness = new Thickness(0.6),
                Margin = new Thickness(first ? 0 : 12, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            LegendPanel.Children.Add(new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            first = false;
        }
    }

    // ---- export: grid (CSV / Excel XML), map (PNG), print ------------------------

    private void OnExportCsvClick(object sender, RoutedEventArgs e)
        => ExportResultGrid(ExportFormat.Csv, "csv", "CSV (*.csv)|*.csv");

    private void OnExportExcelClick(object sender, RoutedEventArgs e)
        => ExportResultGrid(ExportFormat.ExcelML, "xml", "Excel XML Spreadsheet (*.xml)|*.xml");

    /// <summary>
    /// The suggested name is the task name plus a suffix, passed through SafeFileName. Cancelling
    /// the dialog returns without a message. The file is written with column headers in UTF-8, and
    /// both success and failure are reported in a message box.
    /// </summary>
    private void ExportResultGrid(ExportFormat format, string extension, string filter)
    {
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = SafeFileName($"{_vm.TaskName}_results.{extension}"),
                DefaultExt = "." + extension,
                Filter = filter
            };
            if (dialog.ShowDialog() != true) return;

            using FileStream stream = File.Create(dialog.FileName);
            ResultGrid.Export(stream, new GridViewExportOptions
            {
                Format = format,
                ShowColumnHeaders = true,
                Encoding = Encoding.UTF8
            });
            MessageBox.Show(Properties.Resources.Format("ExportSavedFormat", dialog.FileName),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowHeaderNetWeaverHotlinkViewer"));
        }
        catch (Exception ex)
        {
            MessageBox.Show(Properties.Resources.Format("ExportFailedFormat", ex.Message),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowHeaderNetWeaverHotlinkViewer"));
        }
    }

    private void OnExportMapClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Show the map tab so the capture is the rendered map; a map too small to
            // be visible is reported instead of saving an empty PNG.
            RightTabs.SelectedIndex = 0;
            // Forces a layout pass so ActualWidth and ActualHeight reflect the tab that was just
            // selected.
            RightTabs.UpdateLayout();
            // Fractional sizes are truncated, so a map 7.9 wide becomes 7, fails the size check
            // and is reported instead of saved.
            int width = (int)Math.Max(1, MapView.ActualWidth);
            int height = (int)Math.Max(1, MapView.ActualHeight);
            if (width < 8 || height < 8)
            {
                MessageBox.Show(Properties.Resources.Format("ExportFailedFormat", "map not visible"),
                    Properties.Resources.ResourceString("NetWeaverHotlinkWindowHeaderNetWeaverHotlinkViewer"));
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = SafeFileName($"{_vm.TaskName}_map.png"),
                DefaultExt = ".png",
                Filter = "PNG (*.png)|*.png"
            };
            if (dialog.ShowDialog() != true) return;

            // At 96 DPI one device-independent unit maps to one pixel, so the PNG has the map's
            // logical size whatever the screen scaling is.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(MapView);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream stream = File.Create(dialog.FileName);
            encoder.Save(stream);
            MessageBox.Show(Properties.Resources.Format("ExportSavedFormat", dialog.FileName),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowHeaderNetWeaverHotlinkViewer"));
        }
        catch (Exception ex)
        {
            MessageBox.Show(Properties.Resources.Format("ExportFailedFormat", ex.Message),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowHeaderNetWeaverHotlinkViewer"));
        }
    }

    /// <summary>
    /// Prints whichever right-hand tab is showing, scaled to fit the printable area.
    /// </summary>
    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true) return;

            RadTabControl tabs = RightTabs; // grid or map, whichever is showing
            // Nothing is printed when the rendered content has no size or is under one unit wide
            // or high.
            Rect bounds = VisualTreeHelper.GetDescendantBounds(tabs);
            if (bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1) return;

            // The smaller ratio keeps the whole content on the page. For example, content 1000×600
            // on a 768×1056 area gives min(0.768, 1.76) = 0.768, while 500×300 content gives a
            // ratio above 1, which the next line clamps to 1.
            double scale = Math.Min(dialog.PrintableAreaWidth / bounds.Width,
                                    dialog.PrintableAreaHeight / bounds.Height);
            scale = Math.Min(scale, 1); // fit, never upscale
            var page = new DrawingVisual();
            using (DrawingContext dc = page.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(scale, scale));
                // The VisualBrush paints the live tab control into a rectangle of the content's
                // size at the origin, and the pushed transform scales it.
                dc.DrawRectangle(new VisualBrush(tabs), null, new Rect(bounds.Size));
                dc.Pop();
            }
            // The task name becomes the print job's description.
            dialog.PrintVisual(page, _vm.TaskName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Properties.Resources.Format("ExportFailedFormat", ex.Message),
                Properties.Resources.ResourceString("NetWeaverHotlinkWindowHeaderNetWeaverHotlinkViewer"));
        }
    }

    // ---- Explain this result (InsightBriefs / InsightNarrator) ------------------------

    /// <summary>
    /// The run's evidence pack: the result table, the run context (task, engine,
    /// model file, rows processed), the topic hierarchy and the primary key when the
    /// table carries it.
    /// </summary>
    private Dictionary<string, object> BuildInsightRunPack()
    {
        // A null table is replaced by an empty one, so rows_processed becomes 0 instead of
        // throwing.
        DataTable table = _vm.ResultTable ?? new DataTable();
        var context = new Dictionary<string, object>
        {
            ["workflow_name"] = _vm.TaskName,
            ["engine_type"] = "netweaver",
            ["model_file"] = _vm.Metadata.ModelPath,
            ["rows_processed"] = table.Rows.Count
        };
        string primaryKey = _vm.Metadata.PrimaryKey;
        // A primary key is passed on only when it is non-blank and names a column in the table.
        if (string.IsNullOrWhiteSpace(primaryKey) || !table.Columns.Contains(primaryKey)) primaryKey = null;
        return InsightEvidencePack.BuildRunPack(table, context, BuildInsightHierarchy(), rowKeyField: primaryKey,
            topicColumns: _vm.Metadata.TopicColumns);
    }

    /// <summary>
    /// The topic hierarchy as node/parent rows, walked from the rendered topic tree.
    /// Cycle-guarded and size-bounded (64 deep, 5000 nodes) so a malformed model cannot
    /// exhaust memory or hang the window.
    /// </summary>
    private List<InsightHierarchyNode> BuildInsightHierarchy()
    {
        var hierarchy = new List<InsightHierarchyNode>();
        // Reference identity means two distinct rows with the same name are both walked, while one
        // row reached twice, as a shared child or through a cycle, is added only once under the
        // first parent met.
        var seen = new HashSet<NetWeaverHotlinkTopicRow>(ReferenceEqualityComparer.Instance);

        // Walk the rendered TREE (real model edges). Fallback: every result topic
        // as a root-level topic.
        foreach (NetWeaverHotlinkTopicRow node in _vm.TopicTree)
            Walk(node, null, root: true, depth: 0);

        // The fallback applies when the tree is empty or every root is blank-named. It lists the
        // result topics flat as roots, without the blank-name or duplicate checks the walk
        // applies.
        if (hierarchy.Count == 0)
        {
            foreach (NetWeaverHotlinkTopicRow topic in _vm.Topics)
                hierarchy.Add(new InsightHierarchyNode(topic.TopicName, null, IsRoot: true));
        }
        return hierarchy;

        void Walk(NetWeaverHotlinkTopicRow node, string parent, bool root, int depth)
        {
            // depth > 64 still admits depths 0 through 64, which is 65 levels. The count check
            // runs before each add, so at most 5000 nodes are kept. The node is marked seen before
            // its name is checked.
            if (depth > 64 || hierarchy.Count >= 5000 || !seen.Add(node)) return;
            string name = node.TopicName ?? "";
            // A blank-named node is skipped together with its whole subtree, because its children
            // are never visited.
            if (string.IsNullOrWhiteSpace(name)) return;
            hierarchy.Add(new InsightHierarchyNode(name, parent, root));
            foreach (NetWeaverHotlinkTopicRow child in node.Children)
                Walk(child, name, false, depth + 1);
        }
    }

    /// <summary>
    /// The run's interpretation profile: derived from the model path, with the
    /// model's sidecar merged on top.
    /// </summary>
    private Dictionary<string, object> BuildInsightProfile()
    {
        // A null model path becomes an empty string before deriving and loading the sidecar.
        string modelPath = _vm.Metadata.ModelPath ?? "";
        return InsightInterpretationProfile.Merge(
            InsightInterpretationProfile.Derive(modelPath, null, null),
            InsightInterpretationProfile.LoadSidecar(modelPath));
    }

    private void OnRunBriefingClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The pack and profile are built once and captured by the narration callback, so the
            // narrated output uses the same data as the briefing HTML.
            var pack = BuildInsightRunPack();
            var profile = BuildInsightProfile();
            ShowInsightPreview(InsightBriefs.BuildRunBriefingHtml(pack, profile),
                $"{_vm.TaskName}_briefing.html",
                runtime => InsightNarrator.NarrateRun(pack, profile, runtime),
                $"{_vm.TaskName}_run_narrated.html");
        }
        catch (Exception ex) { ShowInsightError(ex); }
    }

    /// <summary>
    /// Compares the feature selection made in the ArcGIS Pro map with the rest of the
    /// result. A selection that cannot be compared is reported before the explanation
    /// window opens.
    /// </summary>
    private async void OnCompareSelectionClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The view model exposes the selection reader as a delegate, which is null when there
            // is no way to read the Pro map selection.
            Func<Task<IReadOnlyList<int>>> selectionReader = _vm.ReadProSelectionAsync;
            if (selectionReader is null) return;
            IReadOnlyList<int> oids = await selectionReader();
            // A non-null result is a resource key that names the reason the selection cannot be
            // compared.
            string problem = HotlinkSelectionSeed.ComparisonBlocker(oids, _vm.ResultTable);
            if (problem != null)
            {
                MessageBox.Show(Properties.Resources.ResourceString(problem),
                    Properties.Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
                return;
            }
            // Object ids are matched against the fixed field "OBJECTID", and the display field
            // names the rows.
            var pack = InsightSelectionPack.Build(
                _vm.ResultTable, oids,
                topicColumns: _vm.Metadata.TopicColumns,
                topicTree: _vm.TopicEdges(),
                objectIdField: "OBJECTID",
                nameField: _vm.Metadata.DisplayField);
            ShowInsightPreview(
                InsightSelectionPack.BuildBriefingHtml(pack),
                $"{_vm.TaskName}_selection_comparison.html",
                runtime => InsightNarrator.NarrateSelection(pack, runtime),
                $"{_vm.TaskName}_selection_explained.html");
        }
        catch (Exception ex) { ShowInsightError(ex); }
    }

    private void OnCopyPromptClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The pack and profile are rebuilt for each copy, so the prompt reflects the current
            // table.
            Clipboard.SetText(InsightBriefs.BuildExplanationPrompt(BuildInsightRunPack(), BuildInsightProfile()));
            // Counts the prompt copies in the shared UI preferences.
            Services.UiPreferences.Instance.CopyPromptClicks++;
            MessageBox.Show(Properties.Resources.ResourceString("NetWeaverHotlinkPromptCopied"),
                Properties.Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
        }
        catch (Exception ex) { ShowInsightError(ex); }
    }

    private static string SafeFileName(string name) => Views.Insight.InsightPreviewLauncher.SafeFileName(name);

    /// <summary>Releases this window's insight runtime.</summary>
    private void OnWindowClosed(object sender, WindowClosedEventArgs e) => InsightRuntimeOwner.Release(this);

    private void ShowInsightPreview(string html, string fileName, Func<IInsightRuntime, InsightNarrator.InsightNarrationResult> narrate, string narratedFileName)
    {
        // This window is passed as the preview's owner.
        Views.Insight.InsightPreviewLauncher.Show(this, html, fileName, narrate, narratedFileName);
    }

    private void ShowInsightError(Exception ex)
    {
        // Reuses the export failure format for every insight error.
        MessageBox.Show(Properties.Resources.Format("ExportFailedFormat", ex.Message),
            Properties.Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
    }

    /// <summary>Opens the shared insight settings window from the Explain menu.</summary>
    private void OnInsightSettingsClick(object sender, RoutedEventArgs e)
    {
        // Shown modally, owned by this window.
        var window = new SettingsWindow { Owner = this };
        window.ShowDialog();
    }

    private void OnFeatureFactSheetClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Returns early after the helper has already shown its message when no row is
            // selected.
            if (!TryBuildFeaturePack(out var pack, out object rowKey)) return;
            var profile = BuildInsightProfile();
            // Without a primary key rowKey stays null and the name becomes
            // "Task_row__fact_sheet.html", because null interpolates as an empty string.
            ShowInsightPreview(InsightBriefs.BuildFeatureFactSheetHtml(pack, profile),
                $"{_vm.TaskName}_row_{rowKey}_fact_sheet.html",
                runtime => InsightNarrator.NarrateFeature(pack, profile, runtime),
                $"{_vm.TaskName}_row_{rowKey}_explained.html");
        }
        catch (Exception ex) { ShowInsightError(ex); }
    }

    /// <summary>
    /// The engine's own structural metadata (model name, schema version, input
    /// variables and their expected fields), combined with the hierarchy the window
    /// rendered.
    /// </summary>
    private async Task<Dictionary<string, object>> BuildInsightModelPackAsync()
    {
        // The hierarchy is always included. Engine metadata is added only when the model file
        // exists and can be read.
        string modelPath = _vm.Metadata.ModelPath ?? "";
        var hierarchy = BuildInsightHierarchy();

        Dictionary<string, object> summary = null;
        List<IReadOnlyDictionary<string, object>> links = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(modelPath) && File.Exists(modelPath))
            {
                // If this read or the building below throws, whatever was assigned so far is kept
                // and the rest stays null.
                NetWeaverModelMetadata metadata = await new NetWeaverEngineAdapter().ListMetadataAsync(modelPath);
                summary = new Dictionary<string, object>
                {
                    ["name"] = metadata.ModelName ?? "",
                    ["model_kind"] = "netweaver",
                    ["schema_version"] = metadata.SchemaVersion
                };
                // One entry per input variable, with a null expected field written as an empty
                // string.
                links = metadata.InputVariables.Select(v => (IReadOnlyDictionary<string, object>)new Dictionary<string, object>
                {
                    ["name"] = v.Name,
                    ["expected_field"] = v.ExpectedField ?? ""
                }).ToList();
            }
        }
        catch (Exception) { /* the pack degrades to the hierarchy alone */ }

        return InsightEvidencePack.BuildModelPack(
            modelFile: modelPath,
            modelSummary: summary,
            topicTree: hierarchy,
            dataLinks: links);
    }

    /// <summary>
    /// Either a model path, which need not exist on disk, or a non-empty rendered tree is enough,
    /// because the logic model can be documented from the tree alone.
    /// </summary>
    private bool HasModel() => !string.IsNullOrWhiteSpace(_vm.Metadata.ModelPath) || _vm.TopicTree.Count > 0;

    /// <summary>
    /// Same test as HasModel, but it tells the user why when there is nothing to document.
    /// </summary>
    private bool HasModelToDocument()
    {
        if (HasModel()) return true;
        MessageBox.Show(Properties.Resources.ResourceString("NetWeaverHotlinkNoModel"),
            Properties.Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
        return false;
    }

    private async void OnDocumentModelClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!HasModelToDocument()) return;
            var pack = await BuildInsightModelPackAsync();
            var profile = BuildInsightProfile();
            ShowInsightPreview(InsightBriefs.BuildLogicModelHtml(pack, profile),
                $"{_vm.TaskName}_logic_model.html",
                runtime => InsightNarrator.NarrateModel(pack, profile, runtime),
                $"{_vm.TaskName}_logic_model_explained.html");
        }
        catch (Exception ex) { ShowInsightError(ex); }
    }

    /// <summary>Footer "Export" button → formats menu opens upward (map export lives there).</summary>
    private void OnExportMenuClick(object sender, RoutedEventArgs e) => OpenFooterMenu(ExportMenu, ExportMenuButton);

    /// <summary>Footer "Explain" button → explanation menu opens upward.</summary>
    private void OnExplainMenuClick(object sender, RoutedEventArgs e)
    {
        // Enabled states and explanatory tooltips are recomputed each time the menu opens, so they
        // match the current selection and model. A null tooltip removes the hint from an enabled
        // item.
        bool hasSelection = _vm.SelectedRow != null;
        FactSheetMenuItem.IsEnabled = hasSelection;
        FactSheetMenuItem.ToolTip = hasSelection
            ? null : Properties.Resources.ResourceString("NetWeaverHotlinkSelectRowFirst");
        bool hasModel = HasModel();
        DocumentModelMenuItem.IsEnabled = hasModel;
        DocumentModelMenuItem.ToolTip = hasModel
            ? null : Properties.Resources.ResourceString("NetWeaverHotlinkNoModel");
        // Comparing needs a way to read the ArcGIS Pro map selection.
        bool compare = _vm.ReadProSelectionAsync is not null;
        CompareSelectionMenuItem.IsEnabled = compare;
        CompareSelectionMenuItem.ToolTip = compare
            ? null : Properties.Resources.ResourceString("NetWeaverHotlinkCompareNoSelection");
        OpenFooterMenu(ExplainMenu, ExplainMenuButton);
    }

    /// <summary>Opens the menu above the anchor button.</summary>
    private static void OpenFooterMenu(RadContextMenu menu, UIElement button)
        => Views.Insight.InsightPreviewLauncher.OpenUpward(menu, button);

    /// <summary>
    /// pack starts as an empty dictionary so the out value is never null, even when false is
    /// returned.
    /// </summary>
    private bool TryBuildFeaturePack(out Dictionary<string, object> pack, out object rowKey)
    {
        pack = new Dictionary<string, object>();
        rowKey = null;
        if (_vm.SelectedRow is null)
        {
            MessageBox.Show(Properties.Resources.ResourceString("NetWeaverHotlinkSelectRowFirst"),
                Properties.Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
            return false;
        }

        DataRow row = _vm.SelectedRow.Row;
        // rowKey stays null unless the primary key names a column of the row's table.
        string primaryKey = _vm.PrimaryKey;
        if (!string.IsNullOrWhiteSpace(primaryKey) && row.Table.Columns.Contains(primaryKey))
            rowKey = row[primaryKey];

        Dictionary<string, string> topicColumns = _vm.Metadata.TopicColumns ?? new Dictionary<string, string>();
        // Builds the feature trace from the row's cells for each topic column, with an empty
        // mapping when metadata has none.
        Dictionary<string, object> trace = InsightFeatureTrace.FromResultRow(row, topicColumns);
        var context = new Dictionary<string, object>
        {
            ["workflow_name"] = _vm.TaskName,
            ["engine_type"] = "netweaver",
            ["model_file"] = _vm.Metadata.ModelPath
        };
        pack = (Dictionary<string, object>)InsightEvidencePack.BuildFeaturePack(
            rowKey, trace, context, primaryKey, null, null, null);
        return true;
    }

    /// <summary>Pan/Select and Identify are one exclusive choice: checking either
    /// sets the mode, syncs the companion toggle and keeps the map's pan tool.</summary>
    private void OnMapPanSelectClick(object sender, RoutedEventArgs e)
    {
        // Ignored while toggles are being synced programmatically, and before the companion toggle
        // or map exist.
        if (_syncingMapModeToggles || IdentifyToggle is null || MapView is null) return;
        _identifyMode = false;
        SyncMapModeToggles();
        // Both modes keep the map in pan mode. Identify behaviour is chosen later in
        // OnMapFeatureClicked from _identifyMode.
        MapView.SetPanMode();
    }

    private void OnMapIdentifyClick(object sender, RoutedEventArgs e)
    {
        if (_syncingMapModeToggles || PanSelectToggle is null || MapView is null) return;
        _identifyMode = true;
        SyncMapModeToggles();
        MapView.SetPanMode();
    }

    /// <summary>A toggle released by the user is checked again, keeping "only one
    /// active at a time" deterministic.</summary>
    private void OnMapModeUnchecked(object sender, RoutedEventArgs e)
    {
        // Programmatic unchecks during a sync are expected, so only user releases are reverted.
        if (_syncingMapModeToggles) return;
        if (sender is RadToggleButton released) released.IsChecked = true;
    }

    private void SyncMapModeToggles()
    {
        // Does nothing until both toggles exist.
        if (PanSelectToggle is null || IdentifyToggle is null) return;
        _syncingMapModeToggles = true;
        try
        {
            PanSelectToggle.IsChecked = !_identifyMode;
            IdentifyToggle.IsChecked = _identifyMode;
        }
        finally { _syncingMapModeToggles = false; }
    }

    /// <summary>
    /// Floating non-modal window showing all fields of the clicked feature in the
    /// shared <see cref="DisplayOneRowView"/>.
    /// </summary>
    private void ShowIdentifyDialog(DataRowView rowView, int fid)
    {
        try
        {
            // Temporary DataTable (same column config, WKT dropped) + the clicked
            // feature's cells, so DisplayOneRowView sees a one-row table.
            var tempTable = rowView.Row.Table.Clone();
            // Iterates backwards so RemoveAt does not shift the columns still to be visited.
            for (int i = tempTable.Columns.Count - 1; i >= 0; i--)
            {
                if (string.Equals(tempTable.Columns[i].ColumnName, "WKT", StringComparison.OrdinalIgnoreCase))
                    tempTable.Columns.RemoveAt(i);
            }
            DataRow newRow = tempTable.NewRow();
            // Copies cells by name for the remaining columns only, so the dropped WKT value is
            // never read.
            foreach (DataColumn col in tempTable.Columns)
                newRow[col.ColumnName] = rowView.Row[col.ColumnName];
            tempTable.Rows.Add(newRow);

            // The window is shown non-modally, so several identify windows can stay open at once.
            var view = new DisplayOneRowView();
            view.Load(newRow);
            new RadWindow
            {
                Header = Properties.Resources.Format("NetWeaverHotlinkIdentifyTitleFormat", fid),
                Content = view,
                Width = 460,
                Height = 520,
                MinWidth = 320,
                MinHeight = 300,
                ResizeMode = ResizeMode.CanResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.Show();
        }
        catch (Exception) { }
    }

    private void OnMapZoomInClick(object sender, RoutedEventArgs e) => MapView.ZoomIn();

    private void OnMapZoomOutClick(object sender, RoutedEventArgs e) => MapView.ZoomOut();

    private void OnMapZoomToSelectionClick(object sender, RoutedEventArgs e)
    {
        // Zoom only when at least one feature is selected.
        IReadOnlyList<int> fids = MapView.GetSelectedFids();
        // GetSelectedFids supplies the ids to zoom to.
        if (fids.Count > 0) MapView.ZoomToFids(fids);
    }

    /// <summary>
    /// Returns the map to the extent of all loaded features.
    /// </summary>
    private void OnMapFullExtentClick(object sender, RoutedEventArgs e) => MapView.ZoomToFullExtent();
}
