// Stand-in for Telerik UI for WPF: buttons, lists, tabs, menus and small containers as subclasses of the WPF
// controls they behave like, with the Telerik-specific members 002 and 009 use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.ChartView")]

namespace Telerik.Windows
{
    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);

    public class RadRoutedEventArgs(RoutedEvent routedEvent, object source) : RoutedEventArgs(routedEvent, source);
}

namespace Telerik.Windows.Controls
{
    public class RadButton : Button { }

    public class RadToggleButton : ToggleButton { }

    public class RadComboBox : ComboBox { }

    public class RadListBox : ListBox { }

    public class RadTabItem : TabItem { }

    public class RadMenuItem : MenuItem { }

    public class RadWatermarkTextBox : TextBox
    {
        /// <summary>
        /// WatermarkContent is only stored and never drawn, so an empty box shows no hint text,
        /// unlike Telerik's watermark text box, which shows this content while the text is empty.
        /// </summary>
        public object? WatermarkContent { get; set; }
    }

    /// <summary>Disables its content while busy.</summary>
    public class RadBusyIndicator : ContentControl
    {
        /// <summary>
        /// Telerik's busy indicator shows a busy overlay over its content, but this stub only
        /// disables the content and sets the wait cursor. Because the getter is !IsEnabled, IsBusy
        /// also reads true when the control is disabled for any other reason.
        /// </summary>
        public bool IsBusy
        {
            get => !IsEnabled;
            set
            {
                IsEnabled = !value;
                Cursor = value ? Cursors.Wait : null;
            }
        }
    }

    /// <summary>A button whose right-click (the drop-down part) opens DropDownContent in a popup.</summary>
    public class RadSplitButton : Button
    {
        private readonly Popup _popup = new() { StaysOpen = false, Placement = PlacementMode.Bottom };

        public RadSplitButton()
        {
            _popup.PlacementTarget = this;
            _popup.SetBinding(DataContextProperty, new Binding(nameof(DataContext)) { Source = this });
        }

        public object? DropDownContent { get; set; }

        public bool IsOpen
        {
            get => _popup.IsOpen;
            set
            {
                // The popup child is built from DropDownContent only on the first open, so a
                // DropDownContent set after that is not shown. Telerik's split button shows the
                // current drop-down content.
                _popup.Child ??= DropDownContent as UIElement ?? new ContentControl { Content = DropDownContent };
                _popup.IsOpen = value;
            }
        }

        /// <summary>
        /// In this stub the drop-down opens on a right-click anywhere on the button, while
        /// Telerik's split button opens it from its separate drop-down arrow part.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            IsOpen = true;
            e.Handled = true;
        }
    }

    public class RadSelectionChangedEventArgs(RoutedEvent id, System.Collections.IList removed, System.Collections.IList added)
        : SelectionChangedEventArgs(id, removed, added);

    public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

    public class RadTabControl : TabControl
    {
        public new event RadSelectionChangedEventHandler? SelectionChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, new RadSelectionChangedEventArgs(e.RoutedEvent, e.RemovedItems, e.AddedItems));
        }
    }

    /// <summary>
    /// A context menu that can be attached to any element (RadContextMenu.ContextMenu), raises ItemClick for a
    /// clicked item and reports the element it was opened over.
    /// </summary>
    public class RadContextMenu : ContextMenu
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu),
            new PropertyMetadata(null, (d, e) => { if (d is FrameworkElement fe) fe.ContextMenu = (ContextMenu?)e.NewValue; }));

        public static RadContextMenu? GetContextMenu(DependencyObject element) => (RadContextMenu?)element.GetValue(ContextMenuProperty);

        public static void SetContextMenu(DependencyObject element, RadContextMenu? value) => element.SetValue(ContextMenuProperty, value);

        private DependencyObject? _clicked;

        public event Telerik.Windows.RadRoutedEventHandler? ItemClick;

        public RadContextMenu()
        {
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((_, e) =>
                ItemClick?.Invoke(this, new Telerik.Windows.RadRoutedEventArgs(e.RoutedEvent, e.OriginalSource))));
        }

        protected override void OnOpened(RoutedEventArgs e)
        {
            _clicked = PlacementTarget?.InputHitTest(Mouse.GetPosition(PlacementTarget)) as DependencyObject;
            base.OnOpened(e);
        }

        /// <summary>The nearest T at or above the element the menu was opened over.</summary>
        public T? GetClickedElement<T>() where T : DependencyObject
        {
            for (var d = _clicked; d is not null;
                 d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is T found) return found;
            }
            return null;
        }
    }

    public class RadTreeViewItem : TreeViewItem
    {
        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;
    }

    /// <summary>A TreeView whose SelectedItem is settable (selecting the item's container) and which raises
    /// SelectionChanged.</summary>
    public class RadTreeView : TreeView
    {
        public static new readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(RadTreeView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((RadTreeView)d).SelectContainer(e.NewValue)));

        public new object? SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public event SelectionChangedEventHandler? SelectionChanged;

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            SetCurrentValue(SelectedItemProperty, e.NewValue);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                e.OldValue is null ? Array.Empty<object>() : new[] { e.OldValue },
                e.NewValue is null ? Array.Empty<object>() : new[] { e.NewValue }));
        }

        private void SelectContainer(object? item)
        {
            if (item is not null && !ReferenceEquals(item, base.SelectedItem) && FindContainer(this, item) is { } container)
                container.IsSelected = true;
        }

        private static TreeViewItem? FindContainer(ItemsControl parent, object item)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem direct) return direct;
            foreach (var child in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(child) is TreeViewItem c && FindContainer(c, item) is { } found)
                    return found;
            }
            return null;
        }
    }
}
