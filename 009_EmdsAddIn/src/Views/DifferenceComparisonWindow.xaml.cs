/*
 * Dialog that lets the user pick a baseline table and a scenario table from one shared candidate
 * list, choose a numeric field of each, and compute their row-by-row differences into a grid that
 * can be exported as CSV. Choosing a table refills its field box with that table's numeric fields,
 * and each selection change re-checks whether Compare may be enabled. The provenance panel is
 * redrawn after each computation and cleared when one fails. A selected difference can be opened
 * in a JSON diff window.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Microsoft.Win32;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Compares one numeric field of a baseline result table with one of a scenario table, row by
/// row (<see cref="DifferenceComparisonService.Compare"/>), and lists where the two runs'
/// provenance differs. A preselection picks both sides and, when asked, computes at once.
/// </summary>
public partial class DifferenceComparisonWindow : RadWindow
{
    /// <summary>
    /// Holds the last successful comparison. It is reset to null when Compare throws, and export
    /// does nothing while it is null.
    /// </summary>
    private DifferenceComparisonResult? _result;

    public DifferenceComparisonWindow(
        IReadOnlyList<DifferenceTableCandidate> candidates,
        DifferenceComparisonPreselection? preselection = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        InitializeComponent();
        BaselineTableBox.ItemsSource = candidates;
        ScenarioTableBox.ItemsSource = candidates;

        var choices = preselection is null
            ? Array.Empty<DifferenceComparisonPreselectedChoice>()
            : DifferenceComparisonPreselectionPlanner.Select(candidates, preselection);
        // The planner's answer is used only when it names both sides, the baseline first and then
        // the scenario. Any other count falls back to the default picks.
        if (choices.Count == 2)
        {
            Choose(BaselineTableBox, BaselineFieldBox, choices[0].Candidate, choices[0].FieldName);
            Choose(ScenarioTableBox, ScenarioFieldBox, choices[1].Candidate, choices[1].FieldName);
        }
        else
        {
            // Without a usable preselection the first two candidates are offered.
            BaselineTableBox.SelectedIndex = candidates.Count > 0 ? 0 : -1;
            // With a single candidate only the baseline box gets a selection, and the scenario box
            // is left empty for the user to fill.
            ScenarioTableBox.SelectedIndex = candidates.Count > 1 ? 1 : -1;
            // The message tells the user that a requested preselection could not be matched. When
            // no preselection was asked for, nothing is said.
            if (preselection is not null)
            {
                StatusText.Text = Properties.Resources.ResourceString("DifferenceComparisonNoPreselection");
            }
        }

        UpdateCompareButton();
        ShowProvenance(null);
        // Auto-compute only follows a matched preselection. preselection cannot be null here,
        // because two choices come only from the planner, which runs only when a preselection was
        // given.
        if (choices.Count == 2 && preselection!.AutoCompute)
        {
            Compute();
        }
    }

    private static void Choose(ComboBox tableBox, ComboBox fieldBox, DifferenceTableCandidate candidate, string field)
    {
        // Selecting the table fills the field list through its SelectionChanged handler.
        tableBox.SelectedItem = candidate;
        // At this point the field box holds the table's numeric fields with the first one
        // selected. The named field replaces it when found, ignoring case. If the field is absent,
        // the selection is cleared and Compare stays disabled.
        fieldBox.SelectedItem = (fieldBox.ItemsSource as IEnumerable<string>)?
            .FirstOrDefault(f => string.Equals(f, field, StringComparison.OrdinalIgnoreCase));
    }

    private void OnBaselineTableChanged(object sender, SelectionChangedEventArgs e) =>
        FillFields(BaselineTableBox, BaselineFieldBox);

    private void OnScenarioTableChanged(object sender, SelectionChangedEventArgs e) =>
        FillFields(ScenarioTableBox, ScenarioFieldBox);

    private void FillFields(ComboBox tableBox, ComboBox fieldBox)
    {
        var fields = tableBox.SelectedItem is DifferenceTableCandidate candidate
            ? DifferenceComparisonService.GetNumericFields(candidate.Table)
            : Array.Empty<string>();
        fieldBox.ItemsSource = fields;
        fieldBox.SelectedIndex = fields.Count > 0 ? 0 : -1;
        UpdateCompareButton();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateCompareButton();

    private void UpdateCompareButton()
    {
        // Runs during InitializeComponent too, before every named element exists.
        if (CompareButton is null || BaselineFieldBox is null || ScenarioFieldBox is null) return;
        CompareButton.IsEnabled = BaselineFieldBox.SelectedItem is string && ScenarioFieldBox.SelectedItem is string;
    }

    private void OnCompareClick(object sender, RoutedEventArgs e) => Compute();

    private void Compute()
    {
        if (BaselineTableBox.SelectedItem is not DifferenceTableCandidate baseline
            || ScenarioTableBox.SelectedItem is not DifferenceTableCandidate scenario
            || BaselineFieldBox.SelectedItem is not string baselineField
            || ScenarioFieldBox.SelectedItem is not string scenarioField)
        {
            // Any missing choice makes Compute do nothing without a message. This also covers
            // auto-compute when a preselected field was not found.
            return;
        }

        try
        {
            // An ArgumentException from Compare is shown in the status line and clears the
            // previous result. Other exceptions are not caught here.
            _result = DifferenceComparisonService.Compare(
                new DifferenceSelection(baseline.DisplayName, baseline.Table, baselineField, baseline.TableName, baseline.Provenance),
                new DifferenceSelection(scenario.DisplayName, scenario.Table, scenarioField, scenario.TableName, scenario.Provenance));
            ResultGrid.ItemsSource = _result.Table.DefaultView;
            // Without warnings the status shows the row count. Otherwise the warnings, one per
            // line, replace it.
            StatusText.Text = _result.Warnings.Count == 0
                ? Properties.Resources.Format("DifferenceComparisonRowsFormat", _result.Table.Rows.Count)
                : string.Join(Environment.NewLine, _result.Warnings);
            ExportButton.IsEnabled = true;
            ShowProvenance(_result.ProvenanceComparison);
        }
        catch (ArgumentException ex)
        {
            _result = null;
            ResultGrid.ItemsSource = null;
            ExportButton.IsEnabled = false;
            StatusText.Text = ex.Message;
            ShowProvenance(null);
        }
    }

    /// <summary>Only the provenance rows that differ are listed.</summary>
    private void ShowProvenance(RunComparisonSummary? comparison)
    {
        ProvenanceGrid.ItemsSource = comparison?.Differences.Where(d => d.IsDifferent).ToList();
        ProvenanceText.Text = comparison is null
            ? Properties.Resources.ResourceString("DifferenceComparisonNoProvenance")
            : comparison.HasDifferences
                ? Properties.Resources.ResourceString("DifferenceComparisonProvenanceDiffers")
                : Properties.Resources.ResourceString("DifferenceComparisonProvenanceSame");
        // The grid's rows were just replaced, so the JSON button waits until a difference row is
        // selected again.
        JsonDiffButton.IsEnabled = false;
    }

    private void OnProvenanceSelectionChanged(object sender, SelectionChangeEventArgs e) =>
        JsonDiffButton.IsEnabled = ProvenanceGrid.SelectedItem is ProvenanceDifference;

    private void OnJsonDiffClick(object sender, RoutedEventArgs e)
    {
        if (ProvenanceGrid.SelectedItem is not ProvenanceDifference difference) return;
        // A missing left or right value is passed as an empty string. The window is modeless and
        // owned by this dialog.
        new JsonDiffWindow(difference.Label, difference.Left ?? string.Empty, difference.Right ?? string.Empty)
        {
            Owner = this
        }.Show();
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        if (_result is null) return;
        var dialog = new SaveFileDialog
        {
            Title = Properties.Resources.ResourceString("DifferenceComparisonExportTitle"),
            Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = "differences.csv"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            using var stream = System.IO.File.Create(dialog.FileName);
            // The result grid exports itself as CSV with a header row. File.Create overwrites a
            // file that already exists.
            ResultGrid.Export(stream, new GridViewExportOptions { Format = Telerik.Windows.Controls.ExportFormat.Csv, ShowColumnHeaders = true });
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only file-access errors are shown as a warning; any other exception propagates.
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
