/*
 * Lets the user define a calculated field over a DataTable, preview the result and pass the
 * definition to a save callback. Any edit clears the preview and disables Save, so Save is enabled
 * only after a preview of the current definition ran without an exception. While the callback
 * runs, the window is disabled and cannot be closed.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;

namespace Emds.AddIn.Views.Hotlinks;

public partial class CalculatedFieldWindow : Window
{
    private readonly DataTable _source;
    private readonly Func<CalculatedFieldSpec, Task> _save;
    private bool _saving;

    /// <summary>
    /// Field types are labelled with the resource string "CdpCalc" plus the enum name. The WKT
    /// column is left out of the fields that can be inserted.
    /// </summary>
    internal CalculatedFieldWindow(DataTable source, Func<CalculatedFieldSpec, Task> save)
    {
        _source = source; _save = save; InitializeComponent();
        FieldType.ItemsSource = Enum.GetValues<CalculatedFieldType>()
            .Select(type => new { Value = type, Label = Emds.AddIn.Properties.Resources.ResourceString("CdpCalc" + type) }).ToList();
        FieldType.SelectedIndex = 0;
        SourceFields.ItemsSource = source.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "WKT").ToList();
        SourceFields.SelectedIndex = 0;
        // Cancels every close attempt while a save is running, including one from the title bar.
        Closing += (_, e) => e.Cancel = _saving;
    }

    private CalculatedFieldSpec Spec() => new(FieldName.Text.Trim(),
        (CalculatedFieldType)FieldType.SelectedValue, Expression.Text);

    private void Invalidate()
    {
        // Text and selection events can fire during InitializeComponent, before SaveButton has
        // been assigned.
        if (SaveButton is null) { return; }
        SaveButton.IsEnabled = false; Preview.ItemsSource = null; Validation.Text = "";
    }

    private void OnDefinitionChanged(object sender, TextChangedEventArgs e) => Invalidate();
    private void OnTypeChanged(object sender, SelectionChangedEventArgs e) => Invalidate();

    private void OnInsertField(object sender, RoutedEventArgs e)
    {
        if (SourceFields.SelectedItem is DataColumn column)
        {
            // Replaces the selected text, or inserts at the caret when nothing is selected.
            Expression.SelectedText = CdpViewerData.ColumnExpression(column.ColumnName);
            Expression.Focus();
        }
    }

    private void OnPreview(object sender, RoutedEventArgs e)
    {
        Invalidate();
        try
        {
            var result = CalculatedFieldService.Evaluate(_source, Spec());
            var blank = result.Clone();
            // Only the first eight rows are copied into an empty clone for display, while the
            // message reports the full row count.
            foreach (DataRow row in result.Rows.Cast<DataRow>().Take(8)) blank.ImportRow(row);
            Preview.ItemsSource = blank.DefaultView;
            Validation.Text = Emds.AddIn.Properties.Resources.Format("CdpCalcValidFormat", result.Rows.Count);
            SaveButton.IsEnabled = true;
        }
        catch (Exception ex) { Validation.Text = ex.Message; }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (_saving) return;
        _saving = true;
        IsEnabled = false;
        Validation.Text = Emds.AddIn.Properties.Resources.ResourceString("CdpCalcSaving");
        try
        {
            await _save(Spec());
            // This is cleared before DialogResult is set, because setting DialogResult closes the
            // window and the Closing handler would otherwise cancel that close.
            _saving = false;
            DialogResult = true;
        }
        catch (Exception ex) { Validation.Text = ex.Message; }
        finally { _saving = false; IsEnabled = true; }
    }
}
