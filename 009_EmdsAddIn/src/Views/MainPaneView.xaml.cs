/*
 * Turns WPF mouse, keyboard and selection events from the tree, Flow cards, version picker, find
 * box, setup editors and Ask area into typed intent events, and the constructor routes each intent
 * to the EmdsMainViewModel that is the DataContext when it fires. What is shown comes from the
 * MainPaneHybridPresentation on Root's DataContext. Refresh pushes its selection and version into
 * the controls in a deferred dispatcher pass while _synchronizing is set, so selection-changed
 * handlers ignore those writes. A tree selection change becomes navigation only when a mouse press
 * or navigation key on the tree was recorded just before it. Theme brushes are rebuilt on load, on
 * colour-preference changes and on high-contrast changes, and each rebuild bumps FlowThemeVersion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Emds.AddIn.Presentation;
using Telerik.Windows.Controls;
using Microsoft.Win32;

namespace Emds.AddIn.Views
{
    /// <summary>
    /// Code behind is the permitted UI bridge: WPF events translate to plain
    /// intents. No mapping, database or engine state lives here.
    /// </summary>
    internal partial class MainPaneView : UserControl
    {
        /// <summary>
        /// Remembers collapsed tree branches across refreshes; Refresh hands it each new pane so
        /// that state for branches no longer present is pruned.
        /// </summary>
        private readonly MainPaneHierarchyState _hierarchyState = new MainPaneHierarchyState();
        /// <summary>
        /// True between Loaded and Unloaded. Refresh, UpdateFlowView and the deferred theme work do
        /// nothing while it is false. It also keeps OnLoaded from subscribing to system events a
        /// second time.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set while Refresh writes the presentation's selection into the tree and version picker.
        /// OnVersionChanged and OnTreeSelectionChanged then treat those writes as echoes, not user
        /// navigation.
        /// </summary>
        private bool _synchronizing;
        /// <summary>
        /// Set by a left mouse press or a navigation key on a tree row. Only while it is set does
        /// OnTreeSelectionChanged tell MainPaneInteraction.TreeTarget that a user interaction is
        /// under way.
        /// </summary>
        private bool _treeInteraction;
        /// <summary>
        /// Marks the recorded tree interaction as keyboard-originated, so TreeTarget can tell it
        /// apart from a mouse press.
        /// </summary>
        private bool _treeKeyboardInteraction;
        /// <summary>
        /// The node under the pointer when the interaction started, or, for keys, the row holding
        /// the key source or the tree's selected item.
        /// </summary>
        private ViewModels.WorkspaceTreeNode _treeInteractionSource;
        /// <summary>
        /// Guards UpdateFlowView's own writes to the two view option buttons, so
        /// OnViewOptionChecked does not turn them back into a FlowPreferred change.
        /// </summary>
        private bool _updatingViewSwitch;
        /// <summary>
        /// Asks the next deferred Refresh pass to move keyboard focus to the selected Flow card.
        /// Card clicks, card right clicks and Flow arrow keys set it, and that pass always resets
        /// it.
        /// </summary>
        private bool _focusFlowCard;

        /// <summary>
        /// Value changes raise AskExpandedChanged. The constructor binds the property two-way to
        /// the view model's IsMainPaneHelpExpanded.
        /// </summary>
        public static readonly DependencyProperty AskExpandedProperty =
            DependencyProperty.Register(nameof(AskExpanded), typeof(bool), typeof(MainPaneView),
                new PropertyMetadata(false, OnAskExpandedChanged));

        public bool AskExpanded
        {
            get => (bool)GetValue(AskExpandedProperty);
            set => SetValue(AskExpandedProperty, value);
        }

        /// <summary>Reflect the Ask disclosure state into the presentation layer.</summary>
        internal event EventHandler AskExpandedChanged;

        /// <summary>
        /// Static property callback that forwards every value change to the instance event, with
        /// the view as sender.
        /// </summary>
        private static void OnAskExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MainPaneView)?.AskExpandedChanged?.Invoke(d, EventArgs.Empty);
        }

        /// <summary>One Pane mode: Flow when preferred, otherwise Tree.</summary>
        public static readonly DependencyProperty FlowPreferredProperty =
            DependencyProperty.Register(nameof(FlowPreferred), typeof(bool), typeof(MainPaneView),
                new PropertyMetadata(false, (d, _) => (d as MainPaneView)?.UpdateFlowView()));

        /// <summary>
        /// Setting it re-runs UpdateFlowView through the metadata callback. The view option buttons
        /// write it, and UpdateFlowView mirrors it back into them.
        /// </summary>
        public bool FlowPreferred
        {
            get => (bool)GetValue(FlowPreferredProperty);
            set => SetValue(FlowPreferredProperty, value);
        }

        public MainPaneView()
        {
            InitializeComponent();
            // Each intent goes to the view model that is the DataContext when it is raised.
            NavigateRequested += (_, e) => ViewModel?.NavigateMainPane(e.TargetKey);
            FindRequested += (_, e) => ViewModel?.FindNext(e.Text);
            // Async intents are fire-and-forget: the returned task is discarded, and when no view
            // model is present nothing runs.
            MapToggleRequested += (_, e) => _ = ViewModel?.ToggleMapVisibilityAsync(e.Node);
            ActionRequested += (_, e) => _ = ViewModel?.RunPaneActionAsync(e.ActionId, e.TargetKey);
            // Create, context-menu and builder intents carry no key of their own, so the hybrid
            // presentation's selected key is read at the moment the event is raised.
            CreateRequested += (_, e) => _ = ViewModel?.RunPaneActionAsync(e.ActionId, Hybrid?.Pane.SelectedKey);
            ContextMenuRequested += (_, _) => _ = ViewModel?.RunPaneActionAsync(ContextualActionId.MoreActions, Hybrid?.Pane.SelectedKey);
            OpenBuilderRequested += (_, _) => _ = ViewModel?.RunPaneActionAsync(ContextualActionId.OpenPipelineBuilder, Hybrid?.Pane.SelectedKey);
            CardHotlinkRequested += (_, e) => _ = ViewModel?.RunPaneActionAsync(ContextualActionId.OpenHotlinkViewer, e.TargetKey);
            // The setup edit travels with the task key that RaiseSetupEdit captured when it raised
            // the event.
            SetupEditRequested += (_, e) => _ = ViewModel?.RunPaneActionAsync(ContextualActionId.FinishTaskSetup, e.TaskKey, e.Edit);
            // The delete flag picks which of the two operations DeleteOrRenameSelectedAsync
            // performs; rename passes false.
            DeleteRequested += (_, _) => _ = ViewModel?.DeleteOrRenameSelectedAsync(delete: true);
            RenameRequested += (_, _) => _ = ViewModel?.DeleteOrRenameSelectedAsync(delete: false);
            // Local AI settings do not go through the view model; they open through WizardLauncher
            // directly.
            LocalAiSettingsRequested += (_, _) => Services.WizardLauncher.ShowSettings();
            // Ask's disclosure is the pane's help state both ways, so F1 (OnHelpRequested) opens it.
            SetBinding(AskExpandedProperty, new System.Windows.Data.Binding(
                nameof(ViewModels.EmdsMainViewModel.IsMainPaneHelpExpanded)) { Mode = System.Windows.Data.BindingMode.TwoWay });
        }

        /// <summary>
        /// Pro sets the dock pane's view model as this view's DataContext; Root shows its Hybrid.
        /// </summary>
        private ViewModels.EmdsMainViewModel ViewModel => DataContext as ViewModels.EmdsMainViewModel;

        /// <summary>
        /// Moves the MoreActions and DescribeIt subscriptions from the old view model to the new
        /// one. A replaced view model then no longer opens menus or the draft editor in this view.
        /// </summary>
        private void OnViewModelChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ViewModels.EmdsMainViewModel old)
            {
                old.MoreActionsRequested -= OnMoreActionsRequested;
                old.DescribeItRequested -= OnDescribeItRequested;
            }
            if (e.NewValue is ViewModels.EmdsMainViewModel vm)
            {
                vm.MoreActionsRequested += OnMoreActionsRequested;
                vm.DescribeItRequested += OnDescribeItRequested;
            }
        }

        /// <summary>
        /// The context menu: the selection's more actions, then the map commands and the item tools.
        /// </summary>
        private void OnMoreActionsRequested(object sender, EventArgs e)
        {
            // Both the view model and the hybrid presentation are required; without either, no
            // menu opens.
            if (ViewModel is not { } vm || Hybrid is not { } hybrid)
            {
                return;
            }
            // A new menu is built for each request and placed relative to the whole view.
            var menu = new ContextMenu { PlacementTarget = this };
            foreach (var action in hybrid.MoreActions)
            {
                // Tagged like the action buttons, so OnActionClick checks and raises it the same way.
                var item = new MenuItem { Header = action.Label, IsEnabled = action.IsEnabled, Tag = action };
                item.Click += OnActionClick;
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            // Captured once, so the menu's closures act on the selection and workspace present
            // when the menu opened, even if the selection changes before a click.
            var (selected, workspace) = (vm.SelectedNode, vm.BrowsedWorkspace);
            // Each entry pairs a resource key with an async action. Entries whose key is null are
            // filtered out, which hides the comments item when the selection cannot edit comments
            // and hides the export item when no workspace is browsed.
            foreach (var (key, run) in new (string, Func<Task>)[]
            {
                ("MainPaneMenuFocusMap", vm.FocusMapOnSelectionAsync),
                ("MainPaneMenuShowAllLayers", vm.ShowAllLayersAsync),
                ("MainPaneMenuHideAllLayers", vm.HideAllLayersAsync),
                // Then the selection's comments (where it keeps them, reloaded once saved), its workspace's export and the log.
                (selected?.CanEditComments == true ? "MainPaneMenuEditComments" : null, async () =>
                {
                    // The view model reloads only when the comment editor reports true.
                    if (await Services.WizardLauncher.EditCommentsAsync(selected.Kind, selected.Id)) await vm.LoadAsync();
                }),
                (workspace is null ? null : "MainPaneMenuExportWorkspace", () => Services.WizardLauncher.ExportPortableWorkspaceAsync(workspace.Id)),
                ("MainPaneMenuViewLogs", () => { Services.WizardLauncher.ShowLogs(); return Task.CompletedTask; }),
            }.Where(entry => entry.Item1 is not null))
            {
                // The header is looked up by key, e.g. "MainPaneMenuViewLogs", in
                // Properties.Resources.
                var item = new MenuItem { Header = Properties.Resources.ResourceString(key) };
                // The click starts the action and discards its task without waiting.
                item.Click += (_, _) => _ = run();
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Navigation intents carry a target key. Tree selection, Flow cards and their arrow keys,
        /// the version picker, run buttons and right clicks raise them.
        /// </summary>
        internal event EventHandler<MainPaneNavigationEventArgs> NavigateRequested;
        internal event EventHandler<MainPaneActionEventArgs> ActionRequested;
        internal event EventHandler<MainPaneCreateEventArgs> CreateRequested;
        internal event EventHandler<MainPaneFindEventArgs> FindRequested;
        /// <summary>
        /// Raised by the Apps key, by Shift+F10 and after right clicks. The constructor turns it
        /// into the MoreActions pane action for the selected key.
        /// </summary>
        internal event EventHandler ContextMenuRequested;

        internal event EventHandler OpenBuilderRequested;

        internal event EventHandler LocalAiSettingsRequested;

        internal event EventHandler DeleteRequested;

        internal event EventHandler RenameRequested;

        /// <summary>
        /// Root's DataContext is the presentation being shown. This is null when Root is not a
        /// FrameworkElement or its context is another type.
        /// </summary>
        private MainPaneHybridPresentation Hybrid =>
            (Root as FrameworkElement)?.DataContext as MainPaneHybridPresentation;
        /// <summary>
        /// Opens Ask and moves focus to its toggle. Setting AskExpanded also flows back to the view
        /// model through the two-way binding.
        /// </summary>
        internal void ShowHelp()
        {
            this.AskExpanded = true;
            this.AskToggle.Focus();
        }

        internal void FocusFind()
        {
            FindBox.Focus();
        }
        /// <summary>
        /// Subscribes to the static system events only when not already ready, because a view can
        /// be loaded again after Unloaded. It then re-themes and re-syncs.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!_ready)
            {
                SystemParameters.StaticPropertyChanged += this.OnSystemParametersChanged;
                SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            }
            _ready = true;
            ApplyThemeResources();
            Refresh();
        }

        /// <summary>
        /// Unsubscribes from the static system events so they stop calling into this view. It then
        /// clears the flags, so pending deferred passes do nothing.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_ready)
            {
                SystemParameters.StaticPropertyChanged -= this.OnSystemParametersChanged;
                SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            }
            _ready = _synchronizing = false;
            ClearTreeInteraction();
        }

        /// <summary>
        /// Only colour preference changes matter. The event can arrive off the UI thread, so such
        /// calls are marshalled to the dispatcher and re-check _ready there.
        /// </summary>
        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category != UserPreferenceCategory.Color)
            {
                return;
            }
            if (Dispatcher.CheckAccess())
            {
                ApplyThemeResources();
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                if (_ready)
                {
                    ApplyThemeResources();
                }
            });
        }

        /// <summary>
        /// When set, ApplyThemeResources uses this palette variant instead of resolving one from
        /// high contrast and the background colour.
        /// </summary>
        internal FlowPaletteVariant? ForcedFlowVariant { get; set; }

        /// <summary>
        /// Bumps whenever <see cref="MainPaneFlowPalette"/> is re-emitted, so
        /// renderers can repaint without a back-reference to this view.
        /// </summary>
        public int FlowThemeVersion
        {
            get => (int)GetValue(FlowThemeVersionProperty);
            private set => SetValue(FlowThemeVersionProperty, value);
        }

        /// <summary>
        /// Starts at 0 and increases by one at the end of every ApplyThemeResources.
        /// </summary>
        public static readonly DependencyProperty FlowThemeVersionProperty =
            DependencyProperty.Register(nameof(FlowThemeVersion), typeof(int), typeof(MainPaneView),
                new PropertyMetadata(0));
        /// <summary>
        /// Reacts only to HighContrast changes, with the same dispatcher marshalling as
        /// OnUserPreferenceChanged.
        /// </summary>
        private void OnSystemParametersChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SystemParameters.HighContrast))
            {
                return;
            }
            if (Dispatcher.CheckAccess())
            {
                ApplyThemeResources();
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                if (_ready)
                {
                    ApplyThemeResources();
                }
            });
        }

        /// <summary>
        /// Resolves the host background, foreground and font first, because the derived pane
        /// brushes and the Flow variant are computed from the resolved background and foreground
        /// colours.
        /// </summary>
        private void ApplyThemeResources()
        {
            bool highContrast = SystemParameters.HighContrast;
            // Uses the theme's host background when not in high contrast and the resource resolves
            // to a Brush; otherwise it uses the system window brush. SetResourceReference keeps it
            // live if the resource changes.
            SetResourceReference(BackgroundProperty,
                !highContrast && TryFindResource(MainPaneTheme.HostBackground) is Brush
                    ? MainPaneTheme.HostBackground
                    : SystemColors.WindowBrushKey);
            SetResourceReference(ForegroundProperty,
                !highContrast && TryFindResource(MainPaneTheme.HostText) is Brush
                    ? MainPaneTheme.HostText
                    : SystemColors.WindowTextBrushKey);
            // The font size follows the theme's body size when that resource is a double;
            // otherwise it uses the system message font size.
            if (TryFindResource(MainPaneTheme.FontBody) is double)
            {
                SetResourceReference(FontSizeProperty, MainPaneTheme.FontBody);
            }
            else
            {
                FontSize = SystemFonts.MessageFontSize;
            }
            // A brush that is not solid falls back to the system colours, so the derived brushes
            // always have a base colour.
            Color foreground = (Foreground as SolidColorBrush)?.Color ?? SystemColors.WindowTextColor;
            Color background = (Background as SolidColorBrush)?.Color ?? SystemColors.WindowColor;
            // The background's darkness chooses between the dark and light values for the Ask
            // background, link and warning brushes below.
            bool dark = MainPaneTheme.IsDark(background.R, background.G, background.B);
            // Example: a black foreground yields a border of alpha 102 (40% opacity) and a subtle
            // background of alpha 15 (about 6%).
            Resources[MainPaneTheme.PaneBorderBrush] = Frozen(highContrast
                ? SystemColors.WindowTextColor
                : WithAlpha(foreground, 102));
            Resources[MainPaneTheme.PaneSubtleBackgroundBrush] = Frozen(highContrast
                ? SystemColors.WindowColor
                : WithAlpha(foreground, 15));
            Resources[MainPaneTheme.PaneAskBackgroundBrush] = Frozen(highContrast
                ? SystemColors.WindowColor
                : dark
                    ? Color.FromArgb(38, 89, 166, 224)
                    : Color.FromArgb(20, 0, 122, 194));
            Resources[MainPaneTheme.PaneLinkBrush] = Frozen(highContrast
                ? SystemColors.HotTrackColor
                : dark
                    ? Color.FromRgb(127, 196, 240)
                    : Color.FromRgb(0, 94, 149));
            Resources[MainPaneTheme.PaneWarningTextBrush] = Frozen(highContrast
                ? SystemColors.WindowTextColor
                : dark
                    ? Color.FromRgb(242, 192, 92)
                    : Color.FromRgb(138, 90, 0));

            // Re-emit the full Flow design-token set so a theme change recolours
            // cards coherently. A forced variant wins; otherwise the variant is
            // resolved from high contrast and the pane-background colour.
            FlowPaletteVariant variant = ForcedFlowVariant
                ?? MainPaneFlowPalette.Resolve(highContrast, background.R, background.G, background.B);
            // Each token is overwritten in the view's own Resources, so dynamic references inside
            // the view pick up the new brush.
            foreach ((string token, string value) in MainPaneFlowPalette.Tokens(variant))
            {
                // High contrast resolves the token to the user's current system
                // colour; every other variant uses the explicit hex value.
                Resources[token] = Frozen(variant == FlowPaletteVariant.HighContrast
                    ? SystemColor(value)
                    : Hex(value));
            }
            // The tab tokens read the Flow brushes just written, so this call must follow the
            // token loop.
            ApplyViewTabTokens();
            // Incremented last, so anything watching the version sees a complete palette.
            FlowThemeVersion++;
        }

        /// <summary>
        /// View-bar chrome follows the Flow tokens while Flow is visible and the
        /// pane foreground otherwise; the view bar takes the Flow bar background
        /// only in Flow.
        /// </summary>
        private void ApplyViewTabTokens()
        {
            // Flow counts as shown only when FlowPanel is a ScrollViewer that is currently
            // Visible.
            var flow = FlowPanel is ScrollViewer { Visibility: Visibility.Visible };
            // Falls back to the pane foreground when no FlowTextBrush resource is found.
            Resources[MainPaneTheme.ViewTabText] = flow
                ? TryFindResource("FlowTextBrush") as Brush ?? Foreground
                : Foreground;
            Resources[MainPaneTheme.ViewTabAccent] = flow
                ? TryFindResource("FlowAccentBrush") as Brush ?? (SystemParameters.HighContrast
                    ? SystemColors.HighlightBrush
                    : new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xC2)))
                : (SystemParameters.HighContrast
                    ? SystemColors.HighlightBrush
                    : new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xC2)));
            // The tab colours above are set even when ViewBar does not exist yet; only the bar
            // background needs it.
            if (ViewBar == null)
            {
                return;
            }
            if (flow)
            {
                // A resource reference keeps the bar following later re-emissions of FlowBarBrush.
                // In Tree mode the local value is cleared so the bar's default background returns.
                ViewBar.SetResourceReference(BackgroundProperty, "FlowBarBrush");
                return;
            }
            ViewBar.ClearValue(BackgroundProperty);
        }

        /// <summary>
        /// Converts a palette hex token through MainPaneFlowPalette.Rgb into an opaque colour.
        /// </summary>
        private static Color Hex(string value)
        {
            (byte r, byte g, byte b) = MainPaneFlowPalette.Rgb(value);
            return Color.FromRgb(r, g, b);
        }

        /// <summary>Resolve a SystemColors brush name (e.g. ButtonText) to its colour now.</summary>
        private static Color SystemColor(string name)
            => typeof(SystemColors).GetProperty(name + "Color")?.GetValue(null) is Color color
                ? color
                : SystemColors.WindowTextColor;

        /// <summary>
        /// Keeps the colour's RGB and replaces only its alpha.
        /// </summary>
        private static Color WithAlpha(Color color, byte alpha)
        {
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        /// <summary>
        /// Frozen brushes are read-only, can be shared freely and need no change tracking.
        /// </summary>
        private static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Drops any half-recorded tree interaction, since it belonged to the previous
        /// presentation.
        /// </summary>
        private void OnPresentationChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ClearTreeInteraction();

            // A different selection resets the details scroll and tab.
            var old = (e.OldValue as Emds.AddIn.Presentation.MainPaneHybridPresentation)?.Pane;
            // Example: moving from one task to another scrolls the details to the top and returns
            // to the first tab; a reload that keeps the same selected key keeps both.
            if (old?.SelectedKey != Hybrid?.Pane.SelectedKey)
            {
                DetailsScroll?.ScrollToTop();
                if (DetailTabs != null)
                {
                    DetailTabs.SelectedIndex = 0;
                }
            }
            Refresh();
        }

        /// <summary>
        /// Host sync is deferred after bound navigation. Settings, OK/Back and
        /// database reload all arrive on DataContext; the guard stops the host
        /// selection write-back from reissuing selection intent.
        /// </summary>
        private void Refresh()
        {
            // Before Loaded nothing is synced; OnLoaded calls Refresh itself.
            if (!_ready)
            {
                return;
            }
            // Captured so the deferred pass can detect that a newer presentation has replaced this
            // one.
            Emds.AddIn.Presentation.MainPaneHybridPresentation hybrid = Hybrid;

            // Prune collapsed state for branches dropped by a database reload.
            _hierarchyState.Apply(hybrid?.Pane);
            // Set now, not inside the callback, so selection changes raised before the deferred
            // pass runs are also treated as echoes.
            _synchronizing = true;
            // Loaded priority runs after pending data binding and render work, so the controls
            // reflect the new presentation before selection is written.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                // A stale pass, where the view was unloaded or the presentation replaced, only
                // clears the flag; a newer Refresh has queued its own pass.
                if (!_ready || !ReferenceEquals(Hybrid, hybrid))
                {
                    _synchronizing = false;
                    return;
                }
                try
                {
                    // SetCurrentValue moves the selection without replacing any binding on
                    // SelectedItem.
                    Tree.SetCurrentValue(RadTreeView.SelectedItemProperty, hybrid?.Pane.SelectedNode);
                    // Picks the first version option flagged as selected, or none.
                    VersionPicker.SelectedItem = hybrid?.Versions.Options.FirstOrDefault(option => option.IsSelected);
                    UpdateFlowView();
                    if (_focusFlowCard)
                    {
                        FocusSelectedCard();
                    }
                }
                finally
                {
                    // The finally block resets both flags even if a control throws while syncing.
                    _synchronizing = false;
                    _focusFlowCard = false;
                }
            });
        }

        /// <summary>
        /// MainPaneFlowGate decides between Tree and Flow from the preference, availability and
        /// current width. Whether the switch bar shows is decided separately from availability and
        /// width.
        /// </summary>
        private void UpdateFlowView()
        {
            if (!_ready)
            {
                return;
            }
            var flowAvailable = Hybrid?.Flow.IsAvailable ?? false;
            var showFlow = MainPaneFlowGate.ShowFlow(FlowPreferred, flowAvailable, ActualWidth);
            ViewBar.Visibility = MainPaneFlowGate.ShowSwitch(flowAvailable, ActualWidth)
                ? Visibility.Visible : Visibility.Collapsed;
            // Read before the panel is collapsed, because collapsing it takes focus out of it.
            var focusInFlow = FlowPanel.IsKeyboardFocusWithin;
            FlowPanel.Visibility = showFlow ? Visibility.Visible : Visibility.Collapsed;
            Tree.Visibility = showFlow ? Visibility.Collapsed : Visibility.Visible;
            ApplyViewTabTokens();

            // Collapsing the Flow view while a card has focus would drop focus to
            // the window; carry it to the Tree (same node content either way).
            if (focusInFlow && !showFlow)
            {
                Tree.Focus();
            }
            // The buttons always mirror the preference, even when width or availability forces the
            // Tree.
            _updatingViewSwitch = true;
            try
            {
                TreeViewOption.IsChecked = !FlowPreferred;
                FlowViewOption.IsChecked = FlowPreferred;
            }
            finally
            {
                _updatingViewSwitch = false;
            }
        }

        /// <summary>
        /// A width change can cross the Flow gate. A height change recomputes the Ask body's height
        /// limit.
        /// </summary>
        private void OnPaneSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                UpdateFlowView();
            }
            if (e.HeightChanged)
            {
                AskBody.MaxHeight = MainPaneInteraction.AskBodyMaxHeight(e.NewSize.Height);
            }
        }

        private void OnViewOptionChecked(object sender, RoutedEventArgs e)
        {
            if (_updatingViewSwitch)
            {
                return;
            }
            // The checked option decides: the Flow option sets true and the Tree option sets
            // false.
            FlowPreferred = ReferenceEquals(sender, FlowViewOption);
        }

        /// <summary>
        /// Navigates only when the helper returns a key, and asks the following Refresh to refocus
        /// the selected card.
        /// </summary>
        private void OnFlowCardClick(object sender, RoutedEventArgs e)
        {
            var key = MainPaneInteraction.FlowTarget(Hybrid, (sender as FrameworkElement)?.Tag as MainPaneFlowCard);
            if (key != null)
            {
                _focusFlowCard = true;
                NavigateRequested?.Invoke(this, new MainPaneNavigationEventArgs(key));
            }
        }

        /// <summary>
        /// Selects the card first if it is not already selected, then opens the menu.
        /// </summary>
        private void OnFlowCardRightClick(object sender, MouseButtonEventArgs e)
        {
            var key = MainPaneInteraction.FlowContextTarget(
                Hybrid, (sender as FrameworkElement)?.Tag as MainPaneFlowCard);
            if (key == null)
            {
                return;
            }
            if (key != Hybrid?.Pane.SelectedKey)
            {
                _focusFlowCard = true;
                NavigateRequested?.Invoke(this, new MainPaneNavigationEventArgs(key));
            }
            // Background priority runs after the selection update has been processed. The menu is
            // queued even when the selection is unchanged, so a right click always opens it.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                ContextMenuRequested?.Invoke(this, EventArgs.Empty));
            e.Handled = true;
        }

        private void OnFlowKeyDown(object sender, KeyEventArgs e)
        {
            var hybrid = Hybrid;
            if (hybrid == null)
            {
                return;
            }
            // Apps and Shift+F10 are the keyboard context-menu gestures.
            if (e.Key == Key.Apps || (e.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
            {
                ContextMenuRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && hybrid.Pane.SelectedNode != null)
            {
                DeleteRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None && hybrid.Pane.SelectedNode != null)
            {
                RenameRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }
            // Home and End pass int.MinValue and int.MaxValue to MainPaneFlowGate.Step; 0 marks
            // keys not handled here.
            var direction = e.Key switch
            {
                Key.Down => 1,
                Key.Up => -1,
                Key.Home => int.MinValue,
                Key.End => int.MaxValue,
                _ => 0,
            };
            // Modified keys, and any key while the pane is not Ready, fall through unhandled to
            // default handling.
            if (direction == 0 || Keyboard.Modifiers != ModifierKeys.None
                || hybrid.Pane.LoadState != MainPaneLoadState.Ready)
            {
                return;
            }
            // Marked handled before stepping, so the ScrollViewer does not also scroll on the
            // arrow key even when no move results.
            e.Handled = true;
            var target = MainPaneFlowGate.Step(hybrid.Flow.Order, hybrid.Pane.SelectedKey, direction);
            // A null target, or one equal to the current key, raises nothing.
            if (target == null || target == hybrid.Pane.SelectedKey)
            {
                return;
            }
            _focusFlowCard = true;
            NavigateRequested?.Invoke(this, new MainPaneNavigationEventArgs(target));
        }

        /// <summary>
        /// Searches depth-first under FlowPanel for the Button tagged with the selected card.
        /// Children are pushed in reverse so they pop in visual order, and the first match gets
        /// focus and is scrolled into view.
        /// </summary>
        private void FocusSelectedCard()
        {
            if (FlowPanel.Visibility != Visibility.Visible)
            {
                return;
            }
            var stack = new System.Collections.Generic.Stack<DependencyObject>();
            stack.Push(FlowPanel);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current is Button button
                    && button.Tag is MainPaneFlowCard card && card.IsSelected)
                {
                    button.Focus();
                    button.BringIntoView();
                    return;
                }
                for (int i = VisualTreeHelper.GetChildrenCount(current) - 1; i >= 0; i--)
                {
                    stack.Push(VisualTreeHelper.GetChild(current, i));
                }
            }
        }

        /// <summary>
        /// The split button's main part runs the create menu's primary option.
        /// </summary>
        private void OnNewClick(object sender, RoutedEventArgs e)
        {
            var action = MainPaneInteraction.Create(Hybrid, Hybrid?.CreateMenu?.Primary);
            if (action != null)
            {
                CreateRequested?.Invoke(this, new MainPaneCreateEventArgs(action.Value));
            }
        }

        private void OnCreateOptionClick(object sender, RoutedEventArgs e)
        {
            // Closes the drop-down first. The describe option opens the Ask draft editor here
            // instead of raising a create intent.
            NewButton.IsOpen = false;
            var action = MainPaneInteraction.Create(Hybrid, (sender as FrameworkElement)?.Tag as MainPaneCreateOption);
            if (action == ContextualActionId.DescribeToEmds)
            {
                OpenDescribeIt();
            }
            else if (action != null)
            {
                CreateRequested?.Invoke(this, new MainPaneCreateEventArgs(action.Value));
            }
        }

        private void OnRoadAheadClick(object sender, RoutedEventArgs e)
        {
            var action = MainPaneInteraction.Create(Hybrid, Hybrid?.RoadAhead.Action);
            if (action != null)
            {
                CreateRequested?.Invoke(this, new MainPaneCreateEventArgs(action.Value));
            }
        }

        /// <summary>
        /// Shared by the action buttons and the MoreActions menu items, which are both tagged with
        /// a MainPaneActionItem. The helper decides whether a request results.
        /// </summary>
        private void OnActionClick(object sender, RoutedEventArgs e)
        {
            var request = MainPaneInteraction.Action(
                Hybrid?.Pane, (sender as FrameworkElement)?.Tag as MainPaneActionItem);
            if (request != null)
            {
                ActionRequested?.Invoke(this, request);
            }
        }

        private void OnOpenBuilderClick(object sender, RoutedEventArgs e)
        {
            OpenBuilderRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts the question without awaiting it; nothing happens if the chat panel's context is
        /// not the chat view model.
        /// </summary>
        private void OnAskChatClick(object sender, RoutedEventArgs e)
        {
            (AskChatPanel.DataContext as ViewModels.AskEmdsChatViewModel)?.AskAsync();
        }

        /// <summary>
        /// Writes to the view model only when the text differs from Question, avoiding redundant
        /// property writes.
        /// </summary>
        private void OnAskChatTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox box)
            {
                var viewModel = AskChatPanel.DataContext as ViewModels.AskEmdsChatViewModel;
                if (viewModel != null && viewModel.Question != box.Text)
                {
                    viewModel.Question = box.Text;
                }
            }
        }

        private void OnAskChatKeyDown(object sender, KeyEventArgs e)
        {
            // Plain Enter asks; Shift+Enter inserts a line (multi-line composer).
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }
            // Marked handled so the plain Enter does not also reach the composer as input.
            e.Handled = true;
            (AskChatPanel.DataContext as ViewModels.AskEmdsChatViewModel)?.AskAsync();
        }

        private void OnDescribeItRequested(object sender, EventArgs e) => OpenDescribeIt();

        /// <summary>
        /// The workflow assistant is the draft expander's DataContext; null when the context is
        /// another type, in which case the draft buttons do nothing.
        /// </summary>
        private ViewModels.MainPaneWorkflowAssistantViewModel Assistant =>
            DraftExpander.DataContext as ViewModels.MainPaneWorkflowAssistantViewModel;

        private void OnDraftClick(object sender, RoutedEventArgs e) => _ = Assistant?.GenerateAsync();

        private void OnDraftAnswerClick(object sender, RoutedEventArgs e) => _ = Assistant?.AnswerQuestionsAsync();

        private void OnDraftApplyClick(object sender, RoutedEventArgs e) => _ = Assistant?.ApplyAsync();

        /// <summary>
        /// Entry point for the contextual Describe it route: opens Ask and
        /// focuses the draft editor.
        /// </summary>
        internal void OpenDescribeIt()
        {
            // Expands first so the expander's content exists. The deferred Loaded pass then
            // focuses the first TextBox inside it, or the expander itself if none is found.
            this.AskExpanded = true;
            this.DraftExpander.IsExpanded = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                this.DraftExpander.BringIntoView();
                var box = FindDescendant<TextBox>(this.DraftExpander);
                if (box != null)
                {
                    box.Focus();
                }
                else
                {
                    this.DraftExpander.Focus();
                }
            });
        }

        /// <summary>
        /// Depth-first in child order; returns the first descendant of type T, never the parent
        /// itself, or null.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    return match;
                }
                var nested = FindDescendant<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        /// <summary>
        /// Tree-row map check toggle. The click is handled here so it does not
        /// select the row; the state change is requested instead.
        /// </summary>
        internal event EventHandler<MainPaneMapToggleEventArgs> MapToggleRequested;

        /// <summary>
        /// Flow card hotlink: navigate to the card's key.
        /// </summary>
        internal event EventHandler<MainPaneNavigationEventArgs> CardHotlinkRequested;

        /// <summary>
        /// Handled at once so the press never selects the row, even when the node has no map
        /// checkbox.
        /// </summary>
        private void OnMapToggleMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is ViewModels.WorkspaceTreeNode node
                && node.HasMapCheckBox)
            {
                MapToggleRequested?.Invoke(this, new MainPaneMapToggleEventArgs(node));
            }
        }

        private void OnFlowCardHotlinkClick(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is MainPaneFlowCard card)
            {
                CardHotlinkRequested?.Invoke(this, new MainPaneNavigationEventArgs(card.Key));
            }
        }

        /// <summary>One editable setup edit: (key, edit).</summary>
        internal event EventHandler<MainPaneSetupEditEventArgs> SetupEditRequested;

        private void OnSetupFieldChosen(object sender, SelectionChangedEventArgs e)
        {
            // Only a single new value chosen while the editor has keyboard focus
            // or an open drop-down counts as a user edit, and only if it differs
            // from the current selection.
            if (sender is not RadComboBox editor
                || editor.Tag is not MainPaneSetupRow row
                || (!editor.IsKeyboardFocusWithin && !editor.IsDropDownOpen)
                || e.AddedItems.Count != 1
                || e.AddedItems[0] is not string value
                || string.Equals(value, row.Selected, StringComparison.Ordinal))
            {
                return;
            }
            this.RaiseSetupEdit(InlineTaskSetupEdit.ForField(row.Role, value));
        }

        /// <summary>
        /// Enter and losing focus both commit through CommitBudget.
        /// </summary>
        private void OnSetupBudgetKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            this.CommitBudget(sender as TextBox);
            e.Handled = true;
        }

        private void OnSetupBudgetLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.CommitBudget(sender as TextBox);
        }

        /// <summary>
        /// Example: with row.Selected "12", a box showing " 12 " trims to "12" and raises no edit;
        /// empty text raises none either.
        /// </summary>
        private void CommitBudget(TextBox box)
        {
            if (box?.Tag is not MainPaneSetupRow row)
            {
                return;
            }
            var text = box.Text.Trim();
            if (text.Length == 0 || string.Equals(text, row.Selected, StringComparison.Ordinal))
            {
                return; // untouched field: focus passes must not mutate
            }
            // Text that ParseBudget cannot read gives null, which is sent as double.NaN.
            this.RaiseSetupEdit(InlineTaskSetupEdit.ForBudget(
                MainPaneInteraction.ParseBudget(text, CultureInfo.CurrentCulture) ?? double.NaN));
        }

        private void RaiseSetupEdit(InlineTaskSetupEdit edit)
        {
            // Setup edits are raised only while a task node is selected, and the key is captured
            // at that moment.
            var key = this.Hybrid?.Pane.SelectedKey;
            if (key is { Kind: ViewModels.WorkspaceTreeNodeKind.Task })
            {
                this.SetupEditRequested?.Invoke(this, new MainPaneSetupEditEventArgs(key, edit));
            }
        }

        private void OnLocalAiSettingsClick(object sender, RoutedEventArgs e)
        {
            LocalAiSettingsRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ignores the picker writes made by Refresh; a user choice is mapped to a navigation key
        /// by MainPaneInteraction.Version.
        /// </summary>
        private void OnVersionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_synchronizing)
            {
                return;
            }
            var key = MainPaneInteraction.Version(
                Hybrid, VersionPicker.SelectedItem as MainPaneVersionOption);
            if (key != null)
            {
                NavigateRequested?.Invoke(this, new MainPaneNavigationEventArgs(key));
            }
        }

        /// <summary>
        /// The run button's Tag holds the node; MainPaneNavigationPolicy maps it to a key within
        /// the current hierarchy roots.
        /// </summary>
        private void OnRunClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement { Tag: ViewModels.WorkspaceTreeNode node })
                || Hybrid?.Pane is not { } pane)
            {
                return;
            }
            var key = MainPaneNavigationPolicy.KeyFor(pane.HierarchyRoots, node);
            if (key != null)
            {
                NavigateRequested?.Invoke(this, new MainPaneNavigationEventArgs(key));
            }
        }

        /// <summary>
        /// Enter with blank text does nothing; otherwise the trimmed text is searched for.
        /// </summary>
        private void OnFindKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(FindBox.Text))
            {
                return;
            }
            FindRequested?.Invoke(this, new MainPaneFindEventArgs(FindBox.Text.Trim()));
            e.Handled = true;
        }

        /// <summary>
        /// Finds the row under the pointer, navigates to it if it is not already selected, then
        /// queues the menu.
        /// </summary>
        private void OnTreeRightClick(object sender, MouseButtonEventArgs e)
        {
            var node = TreeNodeAt(e.OriginalSource as DependencyObject);
            var key = MainPaneInteraction.ContextTarget(Hybrid?.Pane, node);
            if (key == null)
            {
                return;
            }

            if (key != Hybrid?.Pane.SelectedKey)
            {
                NavigateRequested?.Invoke(this, new MainPaneNavigationEventArgs(key));
            }

            // Show after Pro applies selection, without re-invoking selection intent.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                ContextMenuRequested?.Invoke(this, EventArgs.Empty));
            e.Handled = true;
        }

        /// <summary>
        /// Each press first clears the old marker. Only left presses that land on a row record an
        /// interaction.
        /// </summary>
        private void OnTreeInteraction(object sender, MouseButtonEventArgs e)
        {
            ClearTreeInteraction();
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            _treeInteractionSource = TreeNodeAt(e.OriginalSource as DependencyObject);
            _treeInteraction = _treeInteractionSource != null;
        }

        /// <summary>
        /// Checks run in order: context-menu keys, then Space on a node with a map checkbox, then
        /// Delete, then F2, and finally navigation keys are recorded.
        /// </summary>
        private void OnTreeKeyInteraction(object sender, KeyEventArgs e)
        {
            ClearTreeInteraction();
            if (e.Key == Key.Apps || (e.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
            {
                ContextMenuRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None
                && Tree.IsKeyboardFocusWithin)
            {
                var focused = Hybrid?.Pane.SelectedNode;
                if (focused is { HasMapCheckBox: true })
                {
                    // Space toggles the map check on the focused node.
                    MapToggleRequested?.Invoke(this, new MainPaneMapToggleEventArgs(focused));
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None
                && Tree.IsKeyboardFocusWithin)
            {
                if (Hybrid?.Pane.SelectedNode != null)
                {
                    DeleteRequested?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None
                && Tree.IsKeyboardFocusWithin)
            {
                if (Hybrid?.Pane.SelectedNode != null)
                {
                    RenameRequested?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                    return;
                }
            }
            // Only navigation keys pressed while focus is inside the tree record an interaction.
            if (!IsNavigationKey(e.Key) || !Tree.IsKeyboardFocusWithin)
            {
                return;
            }
            // Falls back to the tree's selected item when the key's source is not inside a row.
            _treeInteractionSource = TreeNodeAt(e.OriginalSource as DependencyObject)
                ?? Tree.SelectedItem as ViewModels.WorkspaceTreeNode;
            _treeInteraction = _treeKeyboardInteraction = _treeInteractionSource != null;
        }

        /// <summary>
        /// TreeTarget is told whether a real user interaction is active: ready, not synchronizing
        /// and recorded. The markers are cleared before navigation is raised, so they never carry
        /// over to the next change.
        /// </summary>
        private void OnTreeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var key = MainPaneInteraction.TreeTarget(
                Hybrid?.Pane,
                Tree.SelectedItem as ViewModels.WorkspaceTreeNode,
                _ready && !_synchronizing && _treeInteraction,
                _treeInteractionSource,
                _treeKeyboardInteraction);
            ClearTreeInteraction();
            if (key != null)
            {
                NavigateRequested?.Invoke(this, new MainPaneNavigationEventArgs(key));
            }
        }

        /// <summary>
        /// Walks upward from the hit element, using visual parents for Visual and Visual3D and
        /// logical parents otherwise, until it reaches a RadTreeViewItem. Returns null for hits
        /// outside any row.
        /// </summary>
        private static ViewModels.WorkspaceTreeNode TreeNodeAt(DependencyObject source)
        {
            for (DependencyObject current = source; current != null;
                current = current is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current))
            {
                if (current is RadTreeViewItem item)
                {
                    return item.DataContext as ViewModels.WorkspaceTreeNode;
                }
            }
            return null;
        }

        private void ClearTreeInteraction()
        {
            _treeInteraction = _treeKeyboardInteraction = false;
            _treeInteractionSource = null;
        }

        /// <summary>
        /// Enter, or any key from Space to Down in the Key enum: Space, PageUp, PageDown, End,
        /// Home, Left, Up, Right and Down.
        /// </summary>
        private static bool IsNavigationKey(Key key)
        {
            return key == Key.Enter || key is >= Key.Space and <= Key.Down;
        }

        /// <summary>
        /// Mouse up and key up close the interaction window, so a later selection change is not
        /// taken as user intent.
        /// </summary>
        private void OnSelectionMouseUp(object sender, MouseButtonEventArgs e)
        {
            ClearTreeInteraction();
        }

        private void OnSelectionKeyUp(object sender, KeyEventArgs e)
        {
            ClearTreeInteraction();
        }
    }
}
