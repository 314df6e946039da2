/*
 * Shows one DataRow as a read-only grid of field and value pairs, one per table column. Load
 * builds FieldValue records through Rows and binds them as the grid's items, and the grid's two
 * columns bind to each record's Field and Value.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Emds.AddIn.Controls;

/// <summary>
/// Every field of one feature as a two-column Field / Value list, in the table's column order.
/// </summary>
public class DisplayOneRowView : UserControl
{
    private readonly DataGrid _grid;

    public DisplayOneRowView()
    {
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            CanUserAddRows = false,
            Margin = new Thickness(6),
        };
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = Properties.Resources.ResourceString("DisplayOneRowFieldHeader"),
            Binding = new System.Windows.Data.Binding(nameof(FieldValue.Field)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
        });
        // The value column takes the remaining width, while the field column sizes to its content.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = Properties.Resources.ResourceString("DisplayOneRowValueHeader"),
            Binding = new System.Windows.Data.Binding(nameof(FieldValue.Value)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        Content = _grid;
    }

    /// <summary>The fields shown, in order.</summary>
    public IReadOnlyList<FieldValue> Fields { get; private set; } = [];

    /// <summary>Shows the row's fields; an empty cell shows as an empty value.</summary>
    public void Load(DataRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Fields is replaced rather than changed in place, so each Load hands the grid a new list.
        Fields = Rows(row);
        _grid.ItemsSource = Fields;
    }

    /// <summary>
    /// A column's caption is shown when it is not blank, otherwise its name. Values are formatted
    /// with the current culture, so 1.5 may show as 1,5; null and DBNull show as empty.
    /// </summary>
    internal static IReadOnlyList<FieldValue> Rows(DataRow row) => row.Table.Columns.Cast<DataColumn>()
        .Select(c => new FieldValue(
            string.IsNullOrWhiteSpace(c.Caption) ? c.ColumnName : c.Caption,
            row[c] is null or DBNull ? string.Empty : Convert.ToString(row[c], CultureInfo.CurrentCulture) ?? string.Empty))
        .ToList();

    /// <summary>
    /// The grid's column bindings use these property names through nameof.
    /// </summary>
    public sealed record FieldValue(string Field, string Value);
}
