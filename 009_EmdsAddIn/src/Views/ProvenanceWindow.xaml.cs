/*
 * Fills a read-only view of one run's provenance from a ProvenanceSummary and can restore that
 * run's task. The constructor does all the display work once: BuildSummary makes the one-line
 * summary, BuildRows makes the grouped detail grid through Row, and the registry badge and Restore
 * button are set from the summary's fields. The summary is kept so the Restore handler can pass
 * it, after a Yes confirmation, to ProvenanceRestoreService.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Emds.AddIn.Properties;
using Emds.AddIn.ViewModels;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.Data;
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Read-only display of one run's provenance chain: run, workflow, step, engine, model and task.
/// </summary>
public partial class ProvenanceWindow : RadWindow
{
    /// <summary>
    /// Kept only for OnRestoreTaskClick, which passes the same summary object to the restore
    /// service.
    /// </summary>
    private readonly ProvenanceSummary _summary;

    /// <summary>
    /// Shows the summary line, the detail rows and the registry badge of one run. Restore needs
    /// the task and its workflow definition, so it is offered only when both are recorded.
    /// </summary>
    public ProvenanceWindow(ProvenanceSummary summary)
    {
        // Checked before InitializeComponent, so no controls are built for a null summary.
        ArgumentNullException.ThrowIfNull(summary);
        InitializeComponent();
        _summary = summary;
        // A blank display name leaves the Header set in XAML unchanged.
        if (!string.IsNullOrWhiteSpace(summary.DisplayName))
        {
            Header = Properties.Resources.Format("ProvenanceWindowHeaderFormat", summary.DisplayName);
        }

        SummaryText.Text = BuildSummary(summary);
        DetailsGrid.ItemsSource = BuildRows(summary);
        // The badge is hidden when the registry id is null, empty or whitespace only.
        RegistryBadge.Visibility = string.IsNullOrWhiteSpace(summary.ModelRegistryId)
            ? Visibility.Collapsed
            : Visibility.Visible;
        RestoreButton.IsEnabled = summary.TaskId is not null && summary.WorkflowDefinitionId is not null;
    }

    private sealed record DetailRow(string Group, string Field, string Value);

    private static string BuildSummary(ProvenanceSummary summary)
    {
        // Each blank field (null, empty or whitespace) is replaced with a resource text, so the
        // summary never shows an empty slot for run kind, engine or model. DisplayName is passed
        // to the format unchanged.
        var runKind = string.IsNullOrWhiteSpace(summary.RunKind)
            ? Properties.Resources.ResourceString("ProvenanceDefaultRunKind")
            : summary.RunKind;
        var modelName = string.IsNullOrWhiteSpace(summary.ModelDisplayName)
            ? Properties.Resources.ResourceString("ProvenanceModelNotRecorded")
            : summary.ModelDisplayName;
        var engineType = string.IsNullOrWhiteSpace(summary.EngineType)
            ? Properties.Resources.ResourceString("ProvenanceEngineNotRecorded")
            : summary.EngineType;

        return Properties.Resources.Format("ProvenanceSummaryFormat", summary.DisplayName, runKind, engineType, modelName);
    }

    /// <summary>
    /// Rows appear in this list order; the Group text is repeated on each row, so rows of one group
    /// stay together.
    /// </summary>
    private static IReadOnlyList<DetailRow> BuildRows(ProvenanceSummary s) =>
    [
        Row(Properties.Resources.ResourceString("MockVariablesWindowContentRun"), Properties.Resources.ResourceString("ProvenanceFieldRunId"), s.WorkflowRunId),
        Row("Run", "Run kind",                         s.RunKind),
        Row("Run", "Parent run id",                    s.ParentRunId),
        Row("Run", "Status",                           s.RunStatus),
        Row("Workflow", "Definition id",               s.WorkflowDefinitionId),
        Row("Workflow", "Revision number",             s.WorkflowRevisionNumber),
        Row("Workflow", "Revision id",                 s.WorkflowDefinitionRevisionId),
        Row("Step", "Step run id",                     s.WorkflowStepRunId),
        Row("Step", "Workflow step id",                s.WorkflowStepId),
        Row("Step", "Step name",                       s.StepName),
        Row("Engine", "Engine type",                   s.EngineType),
        Row("Engine", "Engine version",                s.EngineVersion),
        Row("Model", "Snapshot id",                    s.ModelSnapshotId),
        Row("Model", "Name",                           s.ModelDisplayName),
        Row("Model", "Kind",                           s.ModelKind),
        Row("Model", "Hash",                           s.ModelSha256),
        Row("Model", "Registry id",                    s.ModelRegistryId),
        Row("Model", "Registry version",               s.ModelRegistryVersion),
        Row("Task", "Parameters",                      s.ParametersJson),
        Row("Task", "Field mappings",                  s.FieldMappingsJson),
        Row("Task", "Inputs",                          s.InputRefsJson),
    ];

    /// <summary>
    /// Values are turned into text with ToString, so a revision number of 3 shows as "3". Only null
    /// becomes the NotRecorded text; an empty string stays empty.
    /// </summary>
    private static DetailRow Row(string group, string field, object? value) =>
        new(group, field, value?.ToString() ?? Properties.Resources.ResourceString("NotRecorded"));

    private async void OnRestoreTaskClick(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            Properties.Resources.ResourceString("ConfirmRestoreTaskMessage"),
            Properties.Resources.ResourceString("ConfirmRestoreCaption"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer but Yes returns before the restore service is created, so nothing is changed.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The try covers both creating the service and awaiting it. Because the handler is async
        // void, an exception that escaped here would not reach any caller.
        try
        {
            var restoreService = new ProvenanceRestoreService();
            await restoreService.RestoreTaskAsync(_summary);

            MessageBox.Show(
                Properties.Resources.ResourceString("TaskRestoredSuccessMessage"),
                Properties.Resources.ResourceString("RestoreSuccessCaption"), MessageBoxButton.OK, MessageBoxImage.Information);
            // The window closes only after a successful restore. On failure it stays open, so the
            // analyst can try again.
            Close();
        }
        catch (Exception ex)
        {
            // Only the exception's Message is shown, inserted into the FailedToRestoreTaskFormat
            // text.
            MessageBox.Show(
                Properties.Resources.Format("FailedToRestoreTaskFormat", ex.Message),
                Properties.Resources.ResourceString("RestoreErrorCaption"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
