/*
 * Shows one CDP result table in a tabbed window with synchronized grids, charts, a map, the model
 * hierarchy and engine-backed analysis tabs. A row chosen in any result grid or on the map is set
 * as the view model's SelectedRow, and the view model's SelectedRowChanged event then updates
 * every grid, the map, the hierarchy and the workbench text. The contributions, sensitivity and
 * trade-offs tabs load lazily from a session obtained through the view model. Engine queries,
 * calculated-field writes and session disposal are serialized by one single-slot semaphore. A
 * closed flag is checked after awaits so that late results never touch a closed window. XLSX
 * export forces the lazy tabs to load first, while CSV, PNG and print act on the current tab.
 */
using System.Data;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.Views.Insight;
using Emds.Core.Insight;
using Emds.Engines.Contracts;

namespace Emds.AddIn.Views.Hotlinks;

public partial class CdpHotlinkWindow : RadWindow
{
    /// <summary>
    /// Its ResultTable backs every result grid, and its SelectedRow is the one shared selection.
    /// </summary>
    private readonly CdpHotlinkViewModel _vm;
    /// <summary>
    /// Two separate views over the same table, so that the prioritization and workbench searches
    /// filter independently and only the prioritization view is score-sorted.
    /// </summary>
    private readonly DataView _priorities, _workbench;
    /// <summary>
    /// _ready makes handlers raised during InitializeComponent return early, _closed stops work
    /// after close, _syncingSelection breaks the grid-to-viewmodel feedback loop, and
    /// _settingTradeoffs mutes the trade-offs combo handler during a programmatic selection.
    /// </summary>
    private bool _ready, _closed, _syncingSelection, _settingTradeoffs;
    /// <summary>
    /// The load in flight. LoadSelectedAnalysisAsync uses it to keep one load outstanding, and
    /// export waits on it.
    /// </summary>
    private Task? _analysisTask;
    /// <summary>
    /// These are set only after a successful load, so a failed tab is queried again the next time
    /// it is shown.
    /// </summary>
    private bool _sensitivityLoaded, _tradeoffsLoaded;
    private DataView? _sensitivity;
    /// <summary>
    /// The sensitivity column used for criterion filtering. Null means only the "all criteria"
    /// choice filters anything.
    /// </summary>
    private string? _sensitivityCriterionColumn;
    /// <summary>
    /// Each trade-off reload takes the next number. A reload whose number is no longer current
    /// returns without touching the UI, so only the latest criterion's table is shown.
    /// </summary>
    private int _tradeoffRequest;
    private readonly CdpContributionQuery _contributionQuery;
    /// <summary>
    /// Assigned on the first contributions load. Once it is non-null, later loads only reload.
    /// </summary>
    private ICdpAnalysisSession? _contributionSession;
    private DataView? _contributions;
    /// <summary>
    /// _updatingContributions mutes the level and target combo handlers while code sets them.
    /// _contributionsLoaded is true only after a complete, non-empty result.
    /// </summary>
    private bool _updatingContributions, _contributionsLoaded;
    /// <summary>
    /// True while a calculated field is being saved. It blocks a second save and closing the
    /// window.
    /// </summary>
    private bool _writingField;
    /// <summary>
    /// The contributions column charted as values, chosen from the loaded table.
    /// </summary>
    private string? _contributionMetric;
    /// <summary>
    /// One slot, shared with _contributionQuery, so that engine queries, field writes and session
    /// disposal never overlap.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _queryGate = new(1, 1);

    public CdpHotlinkWindow(CdpHotlinkViewModel vm)
    {
        // DataContext is set after InitializeComponent so that XAML bindings resolve against the
        // view model.
        _vm = vm; InitializeComponent(); DataContext = vm;
        _priorities = new DataView(vm.ResultTable);
        _workbench = new DataView(vm.ResultTable);
        // Sorting by score descending applies only when the metadata names a score column that
        // exists. Otherwise the table's own order is kept.
        if (vm.Metadata.PrimaryScoreField is { } s && vm.ResultTable.Columns.Contains(s))
            _priorities.Sort = CdpViewerData.ColumnExpression(s) + " DESC";
        PrioritizationGrid.ItemsSource = _priorities;
        // A third view with no search box, so the calculations grid always shows every row.
        CalculationsGrid.ItemsSource = new DataView(vm.ResultTable);
        NumericSummaryGrid.ItemsSource = CdpViewerData.Summaries(vm.ResultTable);
        InputGrid.ItemsSource = _workbench;
        ((System.Collections.Specialized.INotifyCollectionChanged)PrioritizationGrid.Items).CollectionChanged += OnPriorityItemsChanged;
        // The query shares the window's gate and creates the engine session lazily through the
        // view model.
        _contributionQuery = new CdpContributionQuery(_queryGate, () => _vm.EnsureSessionAsync());
        ((System.Collections.Specialized.INotifyCollectionChanged)ContributionsGrid.Items).CollectionChanged += OnContributionItemsChanged;
        vm.SelectedRowChanged += OnSelectedRowChanged;
        MapView.FeatureClicked += OnMapFeatureClicked;
        Loaded += OnLoaded;
        Closed += OnWindowClosed;
        // Set only now, so that handlers fired while the controls and sources above were being
        // wired have all returned early.
        _ready = true;
        UpdateToolbar();
        RefreshPriorityChart();
        // Computed once from the score-sorted view and capped at 20 rows. Later searches do not
        // refresh it.
        CalculationsSeries.ItemsSource = CdpViewerData.ChartRows(_priorities.Cast<DataRowView>(), vm.Metadata.PrimaryScoreField, vm.Metadata.DisplayField, vm.Metadata.PrimaryKey ?? "OBJECTID", 20);
        WorkbenchDetails.Text = Properties.Resources.ResourceString("CdpViewer_workbench_status_default");
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Detached at once so that the map and model load run only once, even if Loaded is raised
        // again.
        Loaded -= OnLoaded;
        try
        {
            // Map failures are swallowed so that the model context below is still built.
            MapView.LoadFromWkt(_vm.ResultTable, "WKT", _vm.ResultLayerName, Emds.EmbeddedMap.EmdsFeatureType.Polygon);
            MapView.SetDirectRendering();
            // Five upper bounds with five colours running from red for low scores to green for
            // high ones. The last bound sits just above 1, so a score of exactly 1 is still below
            // it.
            if (!string.IsNullOrWhiteSpace(_vm.Metadata.PrimaryScoreField))
                MapView.ApplyGraduatedSymbology(_vm.Metadata.PrimaryScoreField,
                    new[] { 0.2, 0.4, 0.6, 0.8, 1.000001 },
                    new[] {
                        System.Drawing.Color.FromArgb(215,48,39), System.Drawing.Color.FromArgb(252,141,89),
                        System.Drawing.Color.FromArgb(254,224,139), System.Drawing.Color.FromArgb(145,207,96),
                        System.Drawing.Color.FromArgb(26,152,80) });
        }
        catch { }

        // Built in stages: a model summary is prepended on success, and error messages and field
        // mappings are appended.
        var context = _vm.ExecutionContext;
        try
        {
            // A missing or unset model file still leaves the viewer usable. The message goes to
            // both the hierarchy control and the context text.
            if (string.IsNullOrWhiteSpace(_vm.Metadata.ModelPath) || !File.Exists(_vm.Metadata.ModelPath))
            {
                Hierarchy.ShowMessage(Properties.Resources.ResourceString("CdpViewerModelUnavailable"));
                context += "\n\n" + Properties.Resources.ResourceString("CdpViewerModelUnavailable");
            }
            else
            {
                var document = EmdsForArcGisPro3.Controls.Services.CdpxParser.LoadFromFile(_vm.Metadata.ModelPath);
                Hierarchy.FieldMappings = _vm.Metadata.FieldMappings;
                Hierarchy.LoadDocument(document);
                // Null level or block lists are treated as empty.
                var levels = document.Levels?.LevelList ?? [];
                var blocks = document.Blocks?.BlockList ?? [];
                // This is the highest level counter, or -1 when there are no levels so that no
                // block is excluded. For example, counters 0, 1 and 2 give 2, so blocks at level 2
                // are left out of the criteria grid.
                var lastLevel = levels.Count > 0 ? levels.Max(l => l.Counter) : -1;
                // Anonymous rows, which export converts with ToDataTable and which print reads by
                // property name.
                CriteriaGrid.ItemsSource = blocks.Where(b => b.Cell != null && b.Cell.Level != lastLevel).OrderBy(b => b.Cell.Level).ThenBy(b => b.Cell.VerticalPos).Select(b => new { b.Name, b.BlockID, Level = b.Cell.Level, Children = b.ChildCount, b.Note }).ToList();
                LevelsGrid.ItemsSource = levels.OrderBy(l => l.Counter).Select(l => new { l.Name, l.Counter, Count = l.BlockCount }).ToList();
                // The model name falls back to a dash when the hierarchy model is missing.
                context = Properties.Resources.Format("CdpViewerModelSummaryFormat", document.HierarchyModel?.Name ?? "—", levels.Count, blocks.Count) + "\n\n" + context;
            }
        }
        catch (Exception ex)
        {
            var message = Properties.Resources.Format("CdpViewerModelErrorFormat", ex.Message);
            Hierarchy.ShowMessage(message);
            context += "\n\n" + message;
        }
        // Each mapping becomes a "key → value" line. Null mappings leave only the heading.
        context += "\n\n" + Properties.Resources.ResourceString("CdpViewerMappings") + "\n" + string.Join("\n", (_vm.Metadata.FieldMappings ?? new Dictionary<string, string>()).Select(pair => pair.Key + " → " + pair.Value));
        ModelContextText.Text = context;
        // Picks a first row only when the grid has rows, giving the selection-driven panes an
        // initial state.
        if (PrioritizationGrid.Items.Count > 0) PrioritizationGrid.SelectedItem = PrioritizationGrid.Items[0];
    }

    private void OnAutoGeneratingColumn(object? sender, GridViewAutoGeneratingColumnEventArgs e)
    {
        // The WKT geometry column is never shown, which keeps it out of CSV and print output.
        if (e.Column.UniqueName == "WKT") { e.Cancel = true; return; }
        // Known headers are localized. "Name" uses its own resource key, and the others are
        // prefixed, so "Mean" looks up "CdpViewerMean".
        if (e.Column.UniqueName is "Name" or "Mean" or "Note" or "Column" or "Count" or "Level"
            or "Minimum" or "Maximum" or "Children" && e.Column.UniqueName is { } key)
            e.Column.Header = Properties.Resources.ResourceString(key == "Name" ? key : "CdpViewer" + key);
    }

    private void OnSearchChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // One handler serves three search boxes. The contributions view is null until loaded, in
        // which case only the charts refresh.
        if (!_ready || sender is not System.Windows.Controls.TextBox box) return;
        var view = box == PrioritizationSearch ? _priorities : box == WorkbenchSearch ? _workbench : box == ContributionsSearch ? _contributions : null;
        // The filter is rebuilt from the full text on every change, against the view's own table.
        if (view is not null) view.RowFilter = CdpViewerData.SearchFilter(view.Table, box.Text);
        RefreshPriorityChart();
        RefreshContributionChart();
    }

    private void OnClearSearch(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button's Tag names the box. Clearing it raises TextChanged, which resets that view's
        // filter.
        if (sender is System.Windows.Controls.Button { Tag: string target } && FindName(target) is System.Windows.Controls.TextBox box)
            box.Clear();
    }

    private void OnPriorityItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    { if (_ready && !_closed) Dispatcher.BeginInvoke(new Action(RefreshPriorityChart)); }

    private void OnChartScopeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (_ready) RefreshPriorityChart(); }
    private void RefreshPriorityChart()
    {
        if (!_ready || _closed) return;
        // Scope index 0 charts the top 20 rows, and any other index charts all rows, taken in the
        // grid's current order.
        var rows = CdpViewerData.ChartRows(PrioritizationGrid.Items.OfType<DataRowView>(), _vm.Metadata.PrimaryScoreField, _vm.Metadata.DisplayField, _vm.Metadata.PrimaryKey ?? "OBJECTID", ChartScope.SelectedIndex == 0 ? 20 : int.MaxValue).ToList();
        PrioritizationSeries.ItemsSource = rows;
        // Shows the grid's row count and the charted count, or a no-scores message when no rows
        // could be charted.
        PrioritizationInfo.Text = rows.Count == 0
            ? Properties.Resources.ResourceString("CdpViewerNoScores")
            : Properties.Resources.Format("CdpViewerRowsFormat", PrioritizationGrid.Items.Count, rows.Count);
    }

    private void OnResultSelectionChanged(object? sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
    {
        // Changes caused by OnSelectedRowChanged itself are ignored, as are selections that are
        // not data rows.
        if (!_ready || _syncingSelection || sender is not RadGridView grid || grid.SelectedItem is not DataRowView row) return;
        _vm.SelectedRow = row;
    }

    private void OnSelectedRowChanged(object? sender, EventArgs e)
    {
        // Ignored after close, since the view model can outlive the window.
        if (_closed) return;
        // Setting SelectedItem below fires OnResultSelectionChanged. The flag makes it return
        // rather than write back to the view model.
        _syncingSelection = true;
        try
        {
            // Each grid wraps rows in its own DataRowView, so rows are matched by their underlying
            // DataRow. A row filtered out of a grid leaves that grid with no selection.
            foreach (var grid in new[] { PrioritizationGrid, CalculationsGrid, InputGrid })
                grid.SelectedItem = grid.Items.OfType<DataRowView>().FirstOrDefault(r => r.Row == _vm.SelectedRow?.Row);
            // Selects and zooms the map only when the view model can produce an OID for the row.
            if (_vm.GetSelectedOid() is { } oid) { MapView.SelectByFids(new[] { oid }); MapView.ZoomToFids(new[] { oid }); }
            // The hierarchy view is fed a table holding only the selected row and then redrawn.
            Hierarchy.tblData = _vm.BuildSingleRowTable();
            Hierarchy.RefreshFromTblData();
            // Lists every column except WKT as "name: value" under the row label, or shows the
            // default status text when nothing is selected.
            WorkbenchDetails.Text = _vm.SelectedRow is { } row ? _vm.SelectedRowLabel + "\n\n" + string.Join("\n", _vm.ResultTable.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "WKT").Select(c => $"{c.ColumnName}: {row[c.ColumnName]}")) : Properties.Resources.ResourceString("CdpViewer_workbench_status_default");
        }
        catch { }
        finally { _syncingSelection = false; }
    }

    private void OnMapFeatureClicked(object? sender, (int OID, IReadOnlyDictionary<string, object?> Values) payload)
    {
        // Routed through the view model so that its change event drives the same sync as a grid
        // click. Unknown OIDs are ignored.
        var row = _vm.FindRowByOid(payload.OID);
        if (row is not null) _vm.SelectedRow = row;
    }
    private async void OnTabChanged(object sender, Telerik.Windows.Controls.RadSelectionChangedEventArgs e)
    {
        if (!_ready || _closed) return;
        // Export and print buttons depend on the newly selected tab index.
        UpdateToolbar();
        await LoadSelectedAnalysisAsync();
    }

    // Tab selection, engine initialisation, and the dependent trade-offs reload can all enter
    // through asynchronous event handlers. Keep one load outstanding and rerun if the selected tab changed meanwhile.
    private async Task LoadSelectedAnalysisAsync()
    {
        // Example: tab A is loading when the user picks B. The call for B returns here, and once A
        // finishes, the check below sees that the tab changed and loads B.
        if (_analysisTask is { IsCompleted: false }) return;
        var selectedTab = Tabs.SelectedItem;
        _analysisTask = LoadAnalysisAsync(selectedTab);
        await _analysisTask;
        // Recursion stops once the tab that was loaded is still the selected one.
        if (!_closed && selectedTab != Tabs.SelectedItem) await LoadSelectedAnalysisAsync();
    }

    /// <summary>
    /// Only the given tab is loaded. Export passes propagateFailure so that errors are thrown
    /// instead of being written to the tab's info text.
    /// </summary>
    private async Task LoadAnalysisAsync(object? selectedTab, bool propagateFailure = false)
    {
        try
        {
            // The first visit creates the session. A later visit after a failure only reloads.
            if (selectedTab == ContributionsTab && !_contributionsLoaded)
            {
                if (_contributionSession is null) await InitializeContributionsAsync();
                else await ReloadContributionsAsync();
                // The contribution loaders catch their own errors and write them to
                // ContributionsInfo, so for export that text becomes the thrown message.
                if (propagateFailure && !_contributionsLoaded) throw new InvalidOperationException(ContributionsInfo.Text);
            }
            if (selectedTab == SensitivityTab && !_sensitivityLoaded)
            {
                // The gate is held across session creation and the query so that no other engine
                // call overlaps them.
                await _queryGate.WaitAsync();
                try
                {
                    var session = await _vm.EnsureSessionAsync();
                    var columns = await session.GetSensitivityAsync(1);
                    // The early return still runs the finally below, and the tab stays unloaded.
                    if (_closed) return;
                    _sensitivity = new DataView(columns);
                    // Use an engine column named for the criterion rather than deriving filters from display labels.
                    _sensitivityCriterionColumn = new[] { "Criterion", "Criteria", "CriterionName", "CriteriaName", "Name", "LCName", "LowestCriterion" }.FirstOrDefault(columns.Columns.Contains);
                    SensitivityGrid.ItemsSource = _sensitivity;
                    var choices = new List<string> { Properties.Resources.ResourceString("CdpViewerAllCriteria") };
                    if (_sensitivityCriterionColumn is { } column)
                        choices.AddRange(columns.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column]) ?? "").Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().Order());
                    SensitivityCriteriaCombo.ItemsSource = choices;
                    // This raises OnSensitivityCriterionChanged, which finds _sensitivity already
                    // set, clears the filter and writes the row count.
                    SensitivityCriteriaCombo.SelectedIndex = 0;
                    _sensitivityLoaded = true;
                }
                finally { _queryGate.Release(); }
            }
            if (selectedTab == TradeoffsTab && !_tradeoffsLoaded)
            {
                await _queryGate.WaitAsync();
                try
                {
                    var session = await _vm.EnsureSessionAsync();
                    if (_closed) return;
                    // The leaf criteria come straight from the session. Each item's HBlockId is
                    // what the trade-off query uses.
                    TradeOffsCriteriaCombo.ItemsSource = session.LowestCriteria;
                    TradeOffsCriteriaCombo.DisplayMemberPath = nameof(CdpLeafCriterion.Name);
                    _tradeoffsLoaded = true;
                }
                finally { _queryGate.Release(); }
                // Mutes the combo handler so that only the explicit reload below runs, with the
                // caller's failure mode.
                _settingTradeoffs = true;
                try { TradeOffsCriteriaCombo.SelectedIndex = 0; }
                finally { _settingTradeoffs = false; }
                // Called after the gate is released, because ReloadTradeoffsAsync takes the gate
                // itself and SemaphoreSlim is not reentrant.
                await ReloadTradeoffsAsync(propagateFailure);
                return;
            }
            // Already loaded, but the grid was cleared by a failed or superseded reload, so it is
            // queried again.
            if (selectedTab == TradeoffsTab && TradeoffsGrid.ItemsSource is null) await ReloadTradeoffsAsync(propagateFailure);
        }
        catch (Exception ex)
        {
            if (propagateFailure) throw;
            // A failed tab may be reopened after its current state is discarded; never mark it loaded here.
            if (!_closed) (selectedTab == ContributionsTab ? ContributionsInfo : selectedTab == SensitivityTab ? SensitivityInfo : TradeoffsInfo).Text = Properties.Resources.Format("CdpHotlinkWindowEngineQueryFailed", ((RadTabItem)selectedTab!).Header, ex.GetType().Name, ex.Message);
        }
    }

    private void OnSensitivityCriterionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Nothing to filter before the sensitivity table has loaded.
        if (_sensitivity is null) return;
        // Do not guess from a display string; an unmapped build exposes the complete table.
        _sensitivity.RowFilter = SensitivityCriteriaCombo.SelectedIndex <= 0 || _sensitivityCriterionColumn is null ? "" : CdpViewerData.ColumnExpression(_sensitivityCriterionColumn) + " = '" + (SensitivityCriteriaCombo.SelectedItem?.ToString() ?? "").Replace("'", "''") + "'";
        // Reports the filtered row count.
        SensitivityInfo.Text = Properties.Resources.Format("CdpViewerRowsFormat", _sensitivity.Count, 0);
    }

    private async void OnTradeoffsCriterionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Programmatic selections made during the first trade-offs load are muted by
        // _settingTradeoffs.
        if (_ready && !_settingTradeoffs) await ReloadTradeoffsAsync();
    }
    private async Task ReloadTradeoffsAsync(bool propagateFailure = false)
    {
        // Without a selected leaf criterion there is nothing to query.
        if (_closed || TradeOffsCriteriaCombo.SelectedItem is not CdpLeafCriterion criterion) return;
        // Cleared before waiting so that a stale table is not shown, and so LoadAnalysisAsync sees
        // null and retries if this request fails or is superseded.
        TradeoffsGrid.ItemsSource = null;
        // Numbered before waiting on the gate. If two changes queue up, the older one sees a
        // mismatch after acquiring the gate and returns without querying.
        var request = ++_tradeoffRequest;
        await _queryGate.WaitAsync();
        try
        {
            if (_closed || request != _tradeoffRequest) return;
            var session = await _vm.EnsureSessionAsync();
            var table = await session.GetTradeOffsAsync(criterion.HBlockId);
            // Checked again after the query, since the window may have closed or a newer criterion
            // may have been chosen meanwhile.
            if (_closed || request != _tradeoffRequest) return;
            TradeoffsGrid.ItemsSource = table.DefaultView;
            TradeoffsInfo.Text = Properties.Resources.Format("CdpViewerRowsFormat", table.Rows.Count, 0);
        }
        catch (Exception ex)
        {
            if (propagateFailure) throw;
            // Only the current request reports its error, and only while the window is open.
            if (!_closed && request == _tradeoffRequest) TradeoffsInfo.Text = Properties.Resources.Format("CdpHotlinkWindowEngineQueryFailed", TradeoffsTab.Header, ex.GetType().Name, ex.Message);
        }
        finally { _queryGate.Release(); }
    }

    private async Task InitializeContributionsAsync()
    {
        // The gate covers only session creation. It is released before the reload, whose query
        // takes the same gate through _contributionQuery.
        await _queryGate.WaitAsync();
        try
        {
            _contributionSession = await _vm.EnsureSessionAsync();
        }
        finally { _queryGate.Release(); }
        if (_closed) return;
        var sources = CdpContributionSelection.Sources(_contributionSession);
        // This reaches LoadAnalysisAsync's catch, which shows the message in ContributionsInfo.
        if (sources.Count == 0) throw new InvalidOperationException(Properties.Resources.ResourceString("CdpContribNoCriteria"));
        // Setting ItemsSource and SelectedItem fires the combo handlers. The flag mutes them so
        // that only the single reload at the end runs.
        _updatingContributions = true;
        try
        {
            ContribLevelCombo.ItemsSource = sources;
            // Picks the first source whose level is above the first source's level, or else the
            // first source. For example, levels 0, 1 and 2 select level 1.
            ContribLevelCombo.SelectedItem = sources.FirstOrDefault(l => l.LevelId > sources[0].LevelId) ?? sources[0];
            SetContributionTargets();
        }
        finally { _updatingContributions = false; }
        await ReloadContributionsAsync();
    }

    private void SetContributionTargets(int? selectedId = null)
    {
        if (_contributionSession is null || ContribLevelCombo.SelectedItem is not CdpHierarchyLevel level) return;
        // Keeps the current target when the new level still offers it, otherwise takes the first
        // target, or none when the list is empty.
        selectedId ??= (ContribBlockCombo.SelectedItem as CdpContributionCriterion)?.HBlockId;
        var targets = CdpContributionSelection.Targets(_contributionSession, level.LevelId);
        ContribBlockCombo.ItemsSource = targets;
        ContribBlockCombo.SelectedItem = targets.FirstOrDefault(c => c.HBlockId == selectedId) ?? targets.FirstOrDefault();
    }

    private async void OnContributionSourceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_ready || _updatingContributions || _closed) return;
        // Refilling the target combo would otherwise raise a reload of its own before the one
        // below.
        _updatingContributions = true;
        try { SetContributionTargets(); }
        finally { _updatingContributions = false; }
        await ReloadContributionsAsync();
    }

    private async void OnContributionTargetChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_ready && !_updatingContributions && !_closed) await ReloadContributionsAsync();
    }

    private async void OnRetryContributions(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_contributionSession is null) await LoadSelectedAnalysisAsync();
        else await ReloadContributionsAsync();
    }

    private async Task ReloadContributionsAsync()
    {
        // Both a level and a target must be selected.
        if (_closed || ContribLevelCombo.SelectedItem is not CdpHierarchyLevel level || ContribBlockCombo.SelectedItem is not CdpContributionCriterion block) return;
        // State is reset before the query, so a failure or an abandoned result leaves the tab
        // unloaded with an empty grid.
        _contributionsLoaded = false;
        _contributions = null;
        ContributionsGrid.ItemsSource = null;
        ContributionsSeries.ItemsSource = null;
        ContributionsInfo.Text = Properties.Resources.ResourceString("CdpContribLoading");
        try
        {
            var result = await _contributionQuery.LoadAsync(block.HBlockId, level.LevelId);
            // A null result leaves the loading text in place, and the tab stays unloaded.
            if (result is null || _closed) return;
            _updatingContributions = true;
            try
            {
                // The combos are moved to the level and target the result reports, with their
                // handlers muted so that no second reload starts.
                ContribLevelCombo.SelectedItem = ContribLevelCombo.Items.OfType<CdpHierarchyLevel>().FirstOrDefault(l => l.LevelId == result.SourceLevelId);
                SetContributionTargets(result.TargetHBlockId);
            }
            finally { _updatingContributions = false; }
            // A non-zero engine error number is surfaced through the catch below.
            if (result.ErrorNumber != 0) throw new InvalidOperationException(result.ErrorDescription);
            // A table with no columns counts as no data. So does an empty table while the result
            // table has rows; with an empty result table, zero rows are accepted.
            if (result.Table.Columns.Count == 0 || (result.Table.Rows.Count == 0 && _vm.ResultTable.Rows.Count > 0)) throw new InvalidOperationException(Properties.Resources.ResourceString("CdpContribNoData"));
            // The current search text is applied at once so the new data matches the search box.
            _contributions = new DataView(result.Table) { RowFilter = CdpViewerData.SearchFilter(result.Table, ContributionsSearch.Text) };
            _contributionMetric = CdpContributionSelection.Metric(result.Table);
            ContributionsGrid.ItemsSource = _contributions;
            _contributionsLoaded = true;
            // After this, the contributions info text shows the count and metric instead of the
            // loading text.
            RefreshContributionChart();
        }
        catch (Exception ex)
        {
            if (!_closed) ContributionsInfo.Text = Properties.Resources.Format("CdpHotlinkWindowEngineQueryFailed", ContributionsTab.Header, ex.GetType().Name, ex.Message);
        }
    }

    private void OnContributionItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    { if (_ready && !_closed) Dispatcher.BeginInvoke(new Action(RefreshContributionChart)); }

    private void RefreshContributionChart()
    {
        if (_closed || _contributions is null) return;
        // Uses the first label column the contributions table has: the display field first, then
        // common fallbacks. It may be null.
        var labelColumn = new[] { _vm.Metadata.DisplayField, "DisplayName", "Name", "Alternative", "AltName" }
            .FirstOrDefault(c => c is not null && _contributions.Table.Columns.Contains(c));
        // The contribution chart is always capped at 20 rows.
        var rows = CdpViewerData.ChartRows(ContributionsGrid.Items.OfType<DataRowView>(), _contributionMetric, labelColumn, _vm.Metadata.PrimaryKey ?? "OBJECTID", 20).ToList();
        ContributionsSeries.ItemsSource = rows;
        ContributionsInfo.Text = Properties.Resources.Format("CdpContribInfoFormat", ContributionsGrid.Items.Count, _contributionMetric ?? "—");
    }

    private async void OnExportXlsx(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { FileName = "cdp-all-tabs.xlsx", DefaultExt = ".xlsx", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dialog.ShowDialog() != true) return;
        // Cancelling the dialog writes nothing. Any export failure is shown in a message box.
        try { await ExportAllTabsAsync(dialog.FileName); } catch (Exception ex) { ShowExportError(ex); }
    }

    // Export user-visible/current grids only. The lazy tabs are loaded first so their sheets match
    // the on-screen results.
    private async Task ExportAllTabsAsync(string path)
    {
        // Disabling Tabs keeps tab switches from starting new loads while export drives them.
        XlsxButton.IsEnabled = false; Tabs.IsEnabled = false;
        try
        {
            // The load in flight finishes first so that it does not run alongside the forced loads
            // below.
            if (_analysisTask is not null) await _analysisTask;
            foreach (var lazyTab in new[] { ContributionsTab, SensitivityTab, TradeoffsTab })
            {
                if (_closed) return;
                // With propagateFailure, any tab that cannot load aborts the whole export. Tabs
                // already loaded are skipped.
                await LoadAnalysisAsync(lazyTab, true);
            }
            if (_closed) return;
            var sheets = new List<DataTable>();
            foreach (var (key, grid) in new (string Key, RadGridView Grid)[] {
                ("CdpViewer_tab_prioritization", PrioritizationGrid), ("CdpViewer_tab_calculations", CalculationsGrid),
                ("CdpViewer_lbl_numeric_summary", NumericSummaryGrid), ("CdpViewer_tab_contributions", ContributionsGrid),
                ("CdpViewer_tab_sensitivity", SensitivityGrid), ("CdpViewer_tab_tradeoffs", TradeoffsGrid),
                ("CdpViewer_lbl_criteria", CriteriaGrid), ("CdpViewer_lbl_levels", LevelsGrid), ("CdpViewer_tab_workbench", InputGrid) })
            {
                // For DataView sources the view's underlying table is copied. Other sources, such
                // as anonymous rows or summaries, go through ToDataTable, and a null source
                // becomes an empty sequence.
                var table = grid.ItemsSource is DataView view ? view.Table.Copy() : SpreadsheetExportService.ToDataTable((grid.ItemsSource as System.Collections.IEnumerable) ?? Array.Empty<object>());
                table.TableName = Properties.Resources.ResourceString(key); if (table.Columns.Contains("WKT")) table.Columns.Remove("WKT");
                // Tables without columns, such as an empty grid, produce no sheet.
                if (table.Columns.Count > 0) sheets.Add(table);
            }
            var context = new DataTable(Properties.Resources.ResourceString("CdpViewer_tab_model_context"));
            context.Columns.Add(Properties.Resources.ResourceString("CdpViewer_tab_model_context"));
            // One row per line of the context text, with a trailing carriage return trimmed.
            foreach (var line in ModelContextText.Text.Split('\n')) context.Rows.Add(line.TrimEnd('\r'));
            sheets.Add(context);
            // All tables are built on the UI thread before the file is written on a worker thread.
            await Task.Run(() => SpreadsheetExportService.ExportTablesToXlsxAsync(sheets, path));
        }
        finally { if (!_closed) { XlsxButton.IsEnabled = true; Tabs.IsEnabled = true; } }
    }

    private void OnAddCalculatedField(object sender, System.Windows.RoutedEventArgs e)
    {
        // Guards against opening a second dialog while a save is running.
        if (_writingField) return;
        // The save delegate is optional. Without it the feature only reports that it is
        // unavailable.
        if (_vm.SaveCalculatedFieldAsync is null)
        {
            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(Properties.Resources.ResourceString("CdpCalcUnavailable"), Properties.Resources.ResourceString("CdpCalcTitle"));
            return;
        }
        // The callback runs when the modal dialog submits a field specification.
        new CalculatedFieldWindow(_vm.ResultTable, async spec =>
        {
            _writingField = true;
            CalculatedFieldButton.IsEnabled = false;
            await _queryGate.WaitAsync();
            try
            {
                // The live engine must not run concurrently with layer editing.
                var table = await _vm.SaveCalculatedFieldAsync(spec);
                // Captured before the apply so that this old text can be swapped for the new
                // ExecutionContext inside the context pane with an ordinal Replace.
                var oldContext = _vm.ExecutionContext;
                CalculatedFieldService.ApplyToViewer(_vm.ResultTable, table, spec);
                ModelContextText.Text = ModelContextText.Text.Replace(oldContext, _vm.ExecutionContext, StringComparison.Ordinal);
                // Resetting ItemsSource to null and back makes each grid rebuild from the changed
                // table, so a new field can appear.
                foreach (var grid in new[] { PrioritizationGrid, CalculationsGrid, InputGrid })
                {
                    var source = grid.ItemsSource;
                    grid.ItemsSource = null;
                    grid.ItemsSource = source;
                }
                // Summaries are recomputed, since a new numeric column changes them.
                NumericSummaryGrid.ItemsSource = CdpViewerData.Summaries(_vm.ResultTable);
                _vm.NotifyTableChanged();
                RefreshPriorityChart();
            }
            finally
            {
                _queryGate.Release();
                // Both flags are restored even if the save throws, re-enabling the button and
                // closing.
                _writingField = false;
                if (!_closed) CalculatedFieldButton.IsEnabled = true;
            }
        }) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// Tab indices without a grid here, such as 5, yield null, which disables CSV and print.
    /// </summary>
    private RadGridView? CurrentGrid => Tabs.SelectedIndex switch { 0 => PrioritizationGrid, 1 => CalculationsGrid, 2 => ContributionsGrid, 3 => SensitivityGrid, 4 => TradeoffsGrid, 6 => CriteriaGrid, 7 => InputGrid, _ => null };
    private System.Windows.FrameworkElement? CurrentChart => Tabs.SelectedIndex switch { 0 => PrioritizationChart, 1 => CalculationsChart, 2 => ContributionsChart, _ => null };
    private void UpdateToolbar()
    {
        // CSV and print share the same availability.
        CsvButton.IsEnabled = PrintButton.IsEnabled = CurrentGrid is not null;
        ChartPngButton.IsEnabled = CurrentChart is not null;
    }

    // WKT is suppressed at column generation; no cell text is assembled manually.
    private void OnExportCsv(object sender, System.Windows.RoutedEventArgs e)
    {
        if (CurrentGrid is not { } grid) return;
        try
        {
            var dialog = new SaveFileDialog { FileName = "cdp-results.csv", DefaultExt = ".csv", Filter = "CSV (*.csv)|*.csv" };
            if (dialog.ShowDialog() != true) return;
            // File.Create overwrites an existing file, and the stream is disposed when the method
            // exits.
            using var file = File.Create(dialog.FileName);
            grid.Export(file, new GridViewExportOptions { Format = Telerik.Windows.Controls.ExportFormat.Csv, ShowColumnHeaders = true, Encoding = Encoding.UTF8 });
        }
        catch (Exception ex) { ShowExportError(ex); }
    }

    private void OnExportChart(object sender, System.Windows.RoutedEventArgs e)
    {
        // A chart that has not been laid out yet has zero size, so nothing is exported.
        if (CurrentChart is not { } chart || chart.ActualWidth <= 0 || chart.ActualHeight <= 0) return;
        try
        {
            var dialog = new SaveFileDialog { FileName = "cdp-chart.png", DefaultExt = ".png", Filter = "PNG (*.png)|*.png" };
            if (dialog.ShowDialog() != true) return;
            // At 96 DPI pixels equal device-independent units. Sizes are rounded up, so a width of
            // 640.4 gives 641 pixels.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(chart.ActualWidth), (int)Math.Ceiling(chart.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(chart);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var file = File.Create(dialog.FileName);
            encoder.Save(file);
        }
        catch (Exception ex) { ShowExportError(ex); }
    }

    private void OnPrint(object sender, System.Windows.RoutedEventArgs e)
    {
        if (CurrentGrid is not { } grid) return;
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true) return;
            var document = new System.Windows.Documents.FlowDocument
            {
                PageWidth = dialog.PrintableAreaWidth, PageHeight = dialog.PrintableAreaHeight,
                PagePadding = new System.Windows.Thickness(24), ColumnWidth = dialog.PrintableAreaWidth, FontSize = 9
            };
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(_vm.ResultLayerName)));
            var table = new System.Windows.Documents.Table { CellSpacing = 2 };
            // Only visible data columns are printed, in their on-screen order.
            var columns = grid.Columns.OfType<GridViewDataColumn>().Where(c => c.IsVisible).OrderBy(c => c.DisplayIndex).ToList();
            foreach (var column in columns) table.Columns.Add(new System.Windows.Documents.TableColumn());
            var group = new System.Windows.Documents.TableRowGroup();
            var header = new System.Windows.Documents.TableRow { FontWeight = System.Windows.FontWeights.Bold };
            foreach (var column in columns) header.Cells.Add(PrintCell(Convert.ToString(column.Header) ?? ""));
            group.Rows.Add(header);
            foreach (var item in grid.Items)
            {
                var row = new System.Windows.Documents.TableRow();
                foreach (var column in columns)
                {
                    var name = column.UniqueName;
                    // DataRowView cells are read by column name. Other items, such as the
                    // anonymous criteria rows, are read by reflection, and a missing property
                    // prints as empty.
                    object? value = item is DataRowView view ? view[name] : item.GetType().GetProperty(name)?.GetValue(item);
                    row.Cells.Add(PrintCell(Convert.ToString(value) ?? ""));
                }
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            document.Blocks.Add(table);
            // The layer name serves as both the first paragraph and the print job description.
            dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, _vm.ResultLayerName);
        }
        catch (Exception ex) { ShowExportError(ex); }
    }
    private static System.Windows.Documents.TableCell PrintCell(string text) => new(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text))) { Padding = new System.Windows.Thickness(3) };

    /// <summary>
    /// Used for export, print and briefing failures alike.
    /// </summary>
    private static void ShowExportError(Exception ex) => ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(
        Properties.Resources.Format("ExportFailedFormat", ex.Message), Properties.Resources.ResourceString("CdpHotlinkWindowHeaderCDPResultViewer"));
    private void OnClose(object sender, System.Windows.RoutedEventArgs e)
    {
        // Closing is refused while a calculated field is being written.
        if (!_writingField) Close();
    }

    #region Explain and chat

    /// <summary>Opens the explain menu upward from its toolbar button.</summary>
    private void OnExplainMenuClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var score = _vm.Metadata.PrimaryScoreField;
        // The briefing needs the score column both named in the metadata and present in the table.
        var available = !string.IsNullOrWhiteSpace(score) && _vm.ResultTable.Columns.Contains(score);
        PriorityBriefingMenuItem.IsEnabled = available;
        // When disabled, the tooltip explains why.
        PriorityBriefingMenuItem.ToolTip = available ? null : Properties.Resources.ResourceString("CdpViewerBriefingNoScore");
        InsightPreviewLauncher.OpenUpward(ExplainMenu, ExplainMenuButton);
    }

    /// <summary>Builds the CDP package and shows its priority briefing.</summary>
    private async void OnPriorityBriefingClick(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var pack = await BuildPriorityPackAsync();
            if (_closed) return;
            // Falls back to "cdp" as the file stem when the layer has no name.
            var stem = string.IsNullOrWhiteSpace(_vm.ResultLayerName) ? "cdp" : _vm.ResultLayerName;
            InsightPreviewLauncher.Show(this, InsightCdpPack.BuildBriefingHtml(pack), stem + "_priority_briefing.html", runtime => InsightNarrator.NarrateCdp(pack, runtime), stem + "_priority_explained.html");
        }
        catch (Exception ex) { ShowExportError(ex); }
    }

    /// <summary>Packages the analysis, adding the sensitivity table and the root criterion's
    /// contributions when the engine provides them.</summary>
    private async Task<Dictionary<string, object?>> BuildPriorityPackAsync()
    {
        // These stay null when the engine cannot supply them, and the pack is built without them.
        DataTable? sensitivity = null;
        DataTable? contributions = null;
        // Held for the whole block so that the briefing's queries do not overlap tab queries.
        await _queryGate.WaitAsync();
        try
        {
            var session = await _vm.EnsureSessionAsync();
            sensitivity = await session.GetSensitivityAsync(1);
            // The root is the first contribution criterion at level 0. If there is none,
            // contributions are skipped.
            var root = session.ContributionCriteria.FirstOrDefault(criterion => criterion.LevelId == 0);
            if (root is not null)
            {
                var result = await session.QueryContributionsAsync(root.HBlockId, 1);
                // A non-zero error number leaves contributions null.
                if (result.ErrorNumber == 0) contributions = result.Table;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch(Exception)
        {
            // Sensitivity and hierarchy web priorities strengthen the briefing, but their absence
            // must not turn a successful engine prioritization into a failed one.
        }
        finally { _queryGate.Release(); }
        // Only the model's file name goes into the pack, or null when no path is set.
        var metadata = new Dictionary<string, object?> { ["model_file"] = string.IsNullOrWhiteSpace(_vm.Metadata.ModelPath) ? null : Path.GetFileName(_vm.Metadata.ModelPath) };
        return InsightCdpPack.Build(_vm.ResultTable, _vm.Metadata.PrimaryScoreField, _vm.Metadata.PrimaryKey, _vm.Metadata.DisplayField, sensitivity, contributions, metadata, 5, 3);
    }

    /// <summary>Opens the insight settings.</summary>
    private void OnInsightSettingsClick(object sender, System.Windows.RoutedEventArgs e)
    {
        new SettingsWindow { Owner = this }.ShowDialog();
    }

    #endregion

    private async void OnWindowClosed(object? sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
    {
        _closed = true;
        // Releases the insight runtime tied to this window.
        InsightRuntimeOwner.Release(this);
        // Called before the wait below, ahead of the session disposal.
        _contributionQuery.Invalidate();
        ((System.Collections.Specialized.INotifyCollectionChanged)ContributionsGrid.Items).CollectionChanged -= OnContributionItemsChanged;
        // Handlers are detached before the wait so that no event reaches the window while disposal
        // waits for the gate.
        _vm.SelectedRowChanged -= OnSelectedRowChanged;
        ((System.Collections.Specialized.INotifyCollectionChanged)PrioritizationGrid.Items).CollectionChanged -= OnPriorityItemsChanged;
        MapView.FeatureClicked -= OnMapFeatureClicked;
        // Queue disposal behind an in-flight result load.
        await _queryGate.WaitAsync();
        // Releasing the gate afterwards lets any queued waiter proceed, and its _closed check then
        // returns without touching the UI.
        try { await _vm.DisposeSessionAsync(); }
        finally { _queryGate.Release(); }
    }
}
