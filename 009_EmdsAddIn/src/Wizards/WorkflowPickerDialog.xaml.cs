using System.Windows;

using Telerik.Windows.Controls;
using ProviderMessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Emds.AddIn.Wizards;

/// <summary>
/// Picker dialog for choosing a saved pipeline to open in the workflow
/// designer. Returns the <see cref="SelectedWorkflowDefinitionId"/> on
/// DialogResult == true.
/// </summary>
public partial class WorkflowPickerDialog : RadWindow
{
    /// <summary>
    /// Set only by Open, so it stays null on Cancel.
    /// </summary>
    public Guid? SelectedWorkflowDefinitionId { get; private set; }

    public WorkflowPickerDialog(IEnumerable<Row>? rows)
    {
        InitializeComponent();
        // Null rows give an empty grid. Sorting newest first makes ordered[0] the most recently
        // updated pipeline.
        var ordered = rows?.OrderByDescending(r => r.UpdatedAt).ToList()
                   ?? new List<Row>();
        PipelineGrid.ItemsSource = ordered;
        if (ordered.Count == 0)
        {
            StatusText.Text = Emds.AddIn.Properties.Resources.ResourceString("NoPipelinesSavedStatus");
        }
        else
        {
            StatusText.Text = Emds.AddIn.Properties.Resources.Format("PipelineCountFormat", ordered.Count);
            // Pre-select first row for keyboard friendliness.
            PipelineGrid.SelectedItem = ordered[0];
        }
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        // With no selection the dialog stays open with a hint, so a true result never carries a
        // null id.
        if (PipelineGrid.SelectedItem is Row row)
        {
            SelectedWorkflowDefinitionId = row.WorkflowDefinitionId;
            DialogResult = true;
            Close();
        }
        else
        {
            StatusText.Text = Emds.AddIn.Properties.Resources.ResourceString("PickRowFirst");
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Picker row shape — keeps the dialog decoupled from <see cref="Emds.Workflow.WorkflowDefinition"/>.</summary>
    public sealed record Row(Guid WorkflowDefinitionId, string Name, string Description, int StepCount, DateTime UpdatedAt);
}
