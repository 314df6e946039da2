using System.Data;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>A read-only grid window showing one table, its columns generated from the table's columns.</summary>
public class DisplayGridWindow : RadWindow
{
    public DisplayGridWindow(string title, DataTable table)
    {
        // Only the table is checked; a null title gives an empty header.
        ArgumentNullException.ThrowIfNull(table);
        Header = title;
        Width = 800;
        Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var grid = new DataGrid
        {
            ItemsSource = table.DefaultView,
            AutoGenerateColumns = true,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
        };
        var status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), Text = Emds.AddIn.Properties.Resources.Format("DisplayGridRowCountFormat", table.Rows.Count) };
        DockPanel.SetDock(status, Dock.Bottom);
        // The grid is added last so the DockPanel gives it all the space left above the status
        // line.
        Content = new DockPanel { Margin = new Thickness(8), Children = { status, grid } };
    }
}
