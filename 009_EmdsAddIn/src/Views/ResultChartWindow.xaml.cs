using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// The result table charted in line graph form: one picker chooses the numeric column to chart,
/// and the chosen series is loaded into the chart view. The column list is fixed when the
/// dialog opens.
/// </summary>
public partial class ResultChartWindow : RadWindow
{
    private readonly DataTable _table;
    private readonly string _title;

    public IReadOnlyList<string> NumericFields { get; }

    public ResultChartWindow(string title, DataTable table, IReadOnlyList<string> numericFields)
    {
        _title = title;
        _table = table;
        NumericFields = numericFields;
        InitializeComponent();
        DataContext = this;
        // DataContext is set first so the picker already has its items. Selecting index 0 then
        // raises SelectionChanged and charts the first column at once. With no fields the index is
        // -1 and nothing is charted.
        FieldPicker.SelectedIndex = NumericFields.Count > 0 ? 0 : -1;
    }

    // x is the (1-based) row index.
    private void OnFieldSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var field = FieldPicker.SelectedItem as string;
        if (field is null)
        {
            return;
        }

        var points = new List<(double X, double Y)>();
        for (var i = 0; i < _table.Rows.Count; i++)
        {
            // Every name in numericFields must be a column of the table, or this indexer throws.
            var raw = _table.Rows[i][field];
            if (raw is null || raw == DBNull.Value)
            {
                // A skipped cell keeps its row's X. If row 3 is empty, the points have X 1, 2, 4,
                // leaving a gap.
                continue;
            }

            try
            {
                // The invariant culture reads the text "3.25" as 3.25 on any machine locale.
                points.Add((i + 1, Convert.ToDouble(raw, CultureInfo.InvariantCulture)));
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                // Skip any unreadable cell; the remaining rows still chart.
            }
        }

        ChartView.LoadSeries(points, _title + " — " + field);
    }
}
