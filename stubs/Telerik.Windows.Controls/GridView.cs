// Stand-in for Telerik UI for WPF: RadGridView (a WPF DataGrid) with its Telerik columns, column
// auto-generation event, selection event and CSV/ExcelML export.
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telerik.Windows.Controls
{
    public enum ExportFormat { Csv, ExcelML }

    public enum GridViewNewRowPosition { Bottom }

    public class GridViewExportOptions
    {
        public ExportFormat Format { get; set; }
        public bool ShowColumnHeaders { get; set; } = true;
        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }

    public class GridViewColumn : DataGridTemplateColumn
    {
        /// <summary>Name of the item property the column shows.</summary>
        public string UniqueName { get; set; } = string.Empty;
        /// <summary>
        /// This property is read-only and follows Visibility, while Telerik's IsVisible can also be
        /// set.
        /// </summary>
        public bool IsVisible => Visibility == Visibility.Visible;
    }

    /// <summary>A column showing the DataMemberBinding value as text (a text box while editing).</summary>
    public class GridViewDataColumn : GridViewColumn
    {
        private Binding? _dataMemberBinding;

        public Binding? DataMemberBinding
        {
            get => _dataMemberBinding;
            set
            {
                _dataMemberBinding = value;
                if (string.IsNullOrEmpty(UniqueName)) UniqueName = value?.Path?.Path ?? string.Empty;
                if (string.IsNullOrEmpty(SortMemberPath)) SortMemberPath = value?.Path?.Path; // sortable like a bound column
            }
        }

        public TextWrapping TextWrapping { get; set; }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate is not null || DataMemberBinding is null) return base.GenerateElement(cell, dataItem);
            var text = new TextBlock { TextWrapping = TextWrapping };
            text.SetBinding(TextBlock.TextProperty, DataMemberBinding);
            return text;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            if (CellEditingTemplate is not null || DataMemberBinding is null) return base.GenerateEditingElement(cell, dataItem);
            var box = new TextBox();
            box.SetBinding(TextBox.TextProperty, DataMemberBinding);
            return box;
        }
    }

    public class GridViewAutoGeneratingColumnEventArgs(GridViewColumn column, PropertyDescriptor? itemPropertyInfo) : EventArgs
    {
        public GridViewColumn Column { get; } = column;
        public PropertyDescriptor? ItemPropertyInfo { get; } = itemPropertyInfo;
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// This class carries no AddedItems or RemovedItems, unlike Telerik's, so a handler has to read
    /// the grid's selection itself.
    /// </summary>
    public class SelectionChangeEventArgs : EventArgs { }

    public class RadGridView : DataGrid
    {
        public RadGridView()
        {
            CanUserAddRows = false;
        }

        /// <summary>
        /// ShowGroupPanel is only stored. No group panel is ever shown and no rows are grouped,
        /// unlike Telerik's grid, which offers a panel for grouping by dragged column headers.
        /// </summary>
        public bool ShowGroupPanel { get; set; } = true;

        /// <summary>
        /// NewRowPosition is stored but has no effect, and the new row placement is left to
        /// DataGrid.
        /// </summary>
        public GridViewNewRowPosition NewRowPosition { get; set; }

        public bool CanUserInsertRows
        {
            get => CanUserAddRows;
            set => CanUserAddRows = value;
        }

        public Visibility RowIndicatorVisibility
        {
            get => HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row) ? Visibility.Visible : Visibility.Collapsed;
            set => HeadersVisibility = value == Visibility.Visible ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column;
        }

        public new event EventHandler<GridViewAutoGeneratingColumnEventArgs>? AutoGeneratingColumn;

        public new event EventHandler<SelectionChangeEventArgs>? SelectionChanged;

        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            base.OnAutoGeneratingColumn(e);
            var column = new GridViewDataColumn
            {
                UniqueName = e.PropertyName,
                Header = e.Column.Header,
                IsReadOnly = e.Column.IsReadOnly,
                DataMemberBinding = (e.Column as DataGridBoundColumn)?.Binding as Binding ?? new Binding(e.PropertyName),
            };
            var descriptor = e.PropertyDescriptor as PropertyDescriptor
                ?? (e.PropertyDescriptor is PropertyInfo info ? TypeDescriptor.GetProperties(info.DeclaringType!)[info.Name] : null);
            var args = new GridViewAutoGeneratingColumnEventArgs(column, descriptor);
            AutoGeneratingColumn?.Invoke(this, args);
            e.Cancel = args.Cancel;
            e.Column = column;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, new SelectionChangeEventArgs());
        }

        /// <summary>Writes the rows with the visible columns, in display order, as CSV or as an Excel XML
        /// spreadsheet.</summary>
        public void Export(Stream stream, GridViewExportOptions options)
        {
            var columns = Columns.OfType<GridViewColumn>().Where(c => c.IsVisible && c.UniqueName.Length > 0)
                .OrderBy(c => c.DisplayIndex).ToList();
            var rows = Items.Cast<object>().Where(i => i != CollectionView.NewItemPlaceholder)
                .Select(item => columns.Select(c => Convert.ToString(ValueOf(item, c.UniqueName)) ?? string.Empty).ToList()).ToList();
            if (options.ShowColumnHeaders)
                rows.Insert(0, columns.Select(c => Convert.ToString(c.Header) ?? c.UniqueName).ToList());

            using var writer = new StreamWriter(stream, options.Encoding, 1024, leaveOpen: true);
            if (options.Format == ExportFormat.Csv)
            {
                foreach (var row in rows)
                    writer.WriteLine(string.Join(",", row.Select(v =>
                        v.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)));
                return;
            }

            writer.WriteLine("<?xml version=\"1.0\"?>");
            writer.WriteLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"Sheet1\"><Table>");
            foreach (var row in rows)
                writer.WriteLine("<Row>" + string.Concat(row.Select(v => $"<Cell><Data ss:Type=\"String\">{SecurityElement.Escape(v)}</Data></Cell>")) + "</Row>");
            writer.WriteLine("</Table></Worksheet></Workbook>");
        }

        private static object? ValueOf(object item, string name) => item is DataRowView view
            ? (view.Row.Table.Columns.Contains(name) ? view[name] : null)
            : TypeDescriptor.GetProperties(item)[name]?.GetValue(item);
    }
}

namespace Telerik.Windows.Controls.GridView
{
    // Holds no member the project calls; 002 imports the namespace.
    internal static class NamespaceAnchor { }
}
