/*
 * Code-behind for a pipeline editor that keeps a step card list and a step graph in sync with a
 * PipelineBuilderViewModel and turns key presses and button clicks into calls on it. When the
 * DataContext changes, the view subscribes to the new view model's PropertyChanged event and
 * pushes its Payload.Steps and SelectedStep into RootCardList and GraphView. Most edits in the
 * step inspector call UpdateValidationPreview and then RefreshGraph. Other handlers save, copy,
 * run, dry-run, promote, import and export the pipeline, and they report failures in message
 * boxes.
 */
using Emds.AddIn.Controls;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using Emds.AddIn.Wizards;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.Win32;
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Hosts the visual pipeline editor. Code-behind is deliberately thin
/// — most of the logic lives in <see cref="PipelineBuilderViewModel"/>.
/// </summary>
public partial class PipelineBuilderView : UserControl
{
    /// <summary>
    /// Both handlers are attached here so the view reacts to any DataContext assigned later.
    /// PreviewKeyDown tunnels, so shortcuts are seen before the focused child control handles the
    /// key.
    /// </summary>
    public PipelineBuilderView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// This is null whenever the DataContext is absent or of another type, which is why every
    /// handler checks it first.
    /// </summary>
    private PipelineBuilderViewModel? Vm => DataContext as PipelineBuilderViewModel;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts are skipped when the key comes from inside a text-entry control, so Delete,
        // Ctrl+Z and Ctrl+Y keep their normal editing meaning there.
        if (Vm is null || IsTextEntryTarget(e.OriginalSource as DependencyObject))
            return;

        // This mask test is true whenever Ctrl is held, even with other modifiers, so Ctrl+Shift+D
        // still duplicates. Delete checks no modifiers at all.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        if (e.Key == Key.Delete)
        {
            ExecuteEditorCommand(Vm.DeleteSelectedStepCommand);
            // The key is marked handled even when the command cannot execute, so it never reaches
            // the controls below.
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.D)
        {
            ExecuteEditorCommand(Vm.DuplicateSelectedStepCommand);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.Z)
        {
            ExecuteEditorCommand(Vm.UndoCommand);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.Y)
        {
            ExecuteEditorCommand(Vm.RedoCommand);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A command that cannot execute does nothing and triggers no redraw. After a command runs,
    /// RefreshGraph pushes the current steps and selection to both views.
    /// </summary>
    private void ExecuteEditorCommand(System.Windows.Input.ICommand command)
    {
        if (!command.CanExecute(null))
            return;
        command.Execute(null);
        RefreshGraph();
    }

    /// <summary>
    /// Walks up from the event source through the visual tree and returns true at the first
    /// text-entry ancestor. A null source returns false straight away.
    /// </summary>
    private static bool IsTextEntryTarget(DependencyObject? source)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is TextBoxBase or PasswordBox)
                return true;
            if (current is ComboBox { IsEditable: true })
                return true;

            // The type-name test also catches input controls that derive from neither TextBoxBase
            // nor PasswordBox. For example, a class whose name contains "Numeric" counts in any
            // letter case.
            var typeName = current.GetType().Name;
            if (typeName.Contains("TextBox", StringComparison.OrdinalIgnoreCase) ||
                typeName.Contains("Numeric", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Unhooking the old view model stops a previous model's changes from reaching this view. A
    /// non-builder or null DataContext clears both views.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is PipelineBuilderViewModel old)
            old.PropertyChanged -= OnVmPropertyChanged;

        if (e.NewValue is PipelineBuilderViewModel newVm)
        {
            newVm.PropertyChanged += OnVmPropertyChanged;
            // The steps are bound, the graph is drawn and validation is refreshed right away, so a
            // freshly attached model shows its current state without waiting for a property
            // change.
            RootCardList.Steps = newVm.Payload.Steps;
            RefreshGraph();
            newVm.UpdateValidationPreview();
        }
        else
        {
            RootCardList.Steps = null;
            GraphView.Steps = null;
        }
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A new Payload means a new step list, so the card list is rebound. A change in either
        // Payload or SelectedStep redraws the graph.
        if (e.PropertyName is nameof(PipelineBuilderViewModel.Payload))
            RootCardList.Steps = Vm?.Payload.Steps;
        if (e.PropertyName is nameof(PipelineBuilderViewModel.SelectedStep) or nameof(PipelineBuilderViewModel.Payload))
            RefreshGraph();
    }

    /// <summary>
    /// The same Steps collection goes to both the graph and the card list, together with the
    /// selection. With no view model, all three values become null.
    /// </summary>
    private void RefreshGraph()
    {
        GraphView.Steps = Vm?.Payload.Steps;
        GraphView.SelectedStep = Vm?.SelectedStep;
        RootCardList.Steps = Vm?.Payload.Steps;
    }

    private void OnGraphStepClicked(object sender, Workflow.Steps.WorkflowDefinitionStep e)
    {
        // Selecting through the graph sets the view model's SelectedStep and then redraws, so the
        // highlighted node matches the selection.
        if (Vm is null) return;
        Vm.SelectedStep = e;
        RefreshGraph();
    }

    private void OnRefreshGraphClick(object sender, RoutedEventArgs e)
    {
        Vm?.UpdateValidationPreview();
        RefreshGraph();
    }

    /// <summary>
    /// Runs on every text change, so validation and the graph are recomputed on each keystroke.
    /// </summary>
    private void OnDefinitionTextChanged(object sender, TextChangedEventArgs e)
    {
        Vm?.UpdateValidationPreview();
        RefreshGraph();
    }

    private void OnInspectorTextChanged(object sender, TextChangedEventArgs e)
    {
        Vm?.UpdateValidationPreview();
        RefreshGraph();
    }

    private void OnInspectorToggleChanged(object sender, RoutedEventArgs e)
    {
        Vm?.UpdateValidationPreview();
        RefreshGraph();
    }

    /// <summary>
    /// The wizard is offered only when the selected inspector is a
    /// TaskPipelineStepInspectorViewModel. Exceptions are caught here because an async void handler
    /// has no caller to observe them.
    /// </summary>
    private async void OnConfigureWithWizardClick(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm?.SelectedStepInspector is not TaskPipelineStepInspectorViewModel insp) return;

        // When the view model has no Context, one is built from its ids. A ParentTaskId of
        // Guid.Empty becomes null, and the last two arguments are empty strings.
        var ctx = vm.Context ?? new WorkflowContext(
            vm.WorkspaceId, vm.StudyId, vm.AnalysisId,
            vm.ParentTaskId == System.Guid.Empty ? null : vm.ParentTaskId,
            string.Empty, string.Empty);

        try
        {
            var result = await WizardLauncher.ConfigureStepWithWizardAsync(insp.Step, ctx, vm.Payload);
            if (result is null) return; // user cancelled — leave the inspector as-is.

            // A non-null wizard result is applied to the inspector, then validation and the graph
            // are refreshed.
            insp.ApplyWizardResult(result);
            vm.UpdateValidationPreview();
            RefreshGraph();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(
                Properties.Resources.Format("ConfigureWizardFailedFormat", System.Environment.NewLine, ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("PipelineBuilderCaption"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnClearWizardConfigClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.SelectedStepInspector is not TaskPipelineStepInspectorViewModel insp) return;
        // Clearing the wizard configuration revalidates but does not redraw the graph, unlike
        // applying it.
        insp.ClearWizardConfig();
        Vm.UpdateValidationPreview();
    }

    private void OnInspectorBrowseModelClick(object sender, RoutedEventArgs e)
    {
        // The inspector comes from the clicked element's DataContext rather than from
        // Vm.SelectedStepInspector.
        if (sender is not FrameworkElement { DataContext: TaskPipelineStepInspectorViewModel insp }) return;

        // The dialog title and file filter depend on the inspector's engine type. The current
        // model path is pre-filled so the dialog opens on it.
        var (dialogTitle, filter) = ModelFileFilter.For(insp.EngineType);
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = dialogTitle,
            Filter = filter,
            FileName = insp.ModelPath ?? string.Empty
        };
        // ShowDialog returns bool?, so only an explicit true (OK) changes the path. Cancel or
        // close leaves it as it was.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
        {
            insp.ModelPath = dlg.FileName;
            Vm?.UpdateValidationPreview();
        }
    }

    private void OnInspectorBrowseScriptClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TaskPipelineStepInspectorViewModel insp }) return;

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Properties.Resources.ResourceString("TaskEnginePickerDialogTitlePythonScript"),
            Filter = Properties.Resources.ResourceString("TaskEnginePickerFilterPythonScript"),
            FileName = insp.ScriptPath ?? string.Empty
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
        {
            insp.ScriptPath = dlg.FileName;
            Vm?.UpdateValidationPreview();
        }
    }

    private async void OnInspectorPickPublishedModelClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TaskPipelineStepInspectorViewModel insp }) return;

        // A null pick means nothing was chosen, and the inspector is left unchanged.
        var pick = await PublishedModelPicker.PickAsync(insp.EngineType);
        if (pick is null) return;

        insp.ApplyPublishedModelSelection(pick.Version, pick.RegistryPath, pick.MaterializedPath);
        Vm?.UpdateValidationPreview();
    }

    private void OnAddFieldMappingClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.SelectedStepInspector is not TaskPipelineStepInspectorViewModel insp) return;
        // A new row starts with empty strings for both sides and a reference to its owning
        // inspector.
        insp.FieldMappings.Add(new FieldMappingEntry(insp, string.Empty, string.Empty));
        Vm.UpdateValidationPreview();
    }

    private void OnRemoveFieldMappingClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.SelectedStepInspector is not TaskPipelineStepInspectorViewModel insp) return;
        // Finds the RadGridView that contains the clicked button and removes that grid's currently
        // selected entry. Nothing happens when there is no grid or no FieldMappingEntry is
        // selected.
        var grid = FindAncestor<RadGridView>(sender as DependencyObject);
        if (grid?.SelectedItem is FieldMappingEntry entry)
        {
            insp.FieldMappings.Remove(entry);
            Vm.UpdateValidationPreview();
        }
    }

    /// <summary>
    /// The starting object itself is tested first. The method returns null when no ancestor of type
    /// T exists.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T match) return match;
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        }
        return default;
    }

    private void OnNewPipelineClick(object sender, RoutedEventArgs e)
    {
        // The new pipeline always starts with this fixed name. Afterwards both views are redrawn.
        Vm?.NewPipeline("Untitled Pipeline");
        RefreshGraph();
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (Vm is null) { ShowNoPipelineMessage("save"); return; }
        try
        {
            await Vm.SaveAsync();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(
                Properties.Resources.Format("SaveFailedFormat", ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("PipelineBuilderCaption"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnDismissGuidanceClick(object sender, RoutedEventArgs e)
    {
        Vm?.DismissGuidance();
    }

    /// <summary>
    /// Close the hosting window without saving.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // A RadWindow host is searched for first in the visual tree. Only when none is found is
        // the plain WPF Window that contains this view closed.
        for (DependencyObject? node = this; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is RadWindow radWindow)
            {
                radWindow.Close();
                return;
            }
        }
        Window.GetWindow(this)?.Close();
    }

    private async void OnSaveAsClick(object sender, RoutedEventArgs e)
    {
        if (Vm is null) { ShowNoPipelineMessage("save"); return; }
        // The action stops silently when the workspace guard returns false.
        if (!await CurrentProjectWorkspaceGuard.RequireWorkspaceAsync(Vm.WorkspaceId))
            return;

        try
        {
            // Validation is recomputed just before checking, so the block reflects the current
            // payload. Any issue whose severity is "error", compared case-insensitively, stops the
            // copy and sets a status message instead.
            Vm.UpdateValidationPreview();
            if (Vm.ValidationIssues.Any(i => string.Equals(i.Severity, "error", StringComparison.OrdinalIgnoreCase)))
            {
                Vm.StatusMessage = Properties.Resources.ResourceString("SaveAsBlockedByValidation");
                return;
            }

            // Each copy gets its own database context, which is disposed when the try block ends.
            await using var ctx = NewContext();
            // The copy gets a new id. Its name is the current name plus a suffix, or a fallback
            // name when the current one is blank or whitespace. The payload is stored as indented
            // JSON. The view model still edits the original afterwards; only StatusMessage
            // changes.
            var clone = new WorkflowDefinition
            {
                WorkflowDefinitionId = Guid.NewGuid(),
                WorkspaceId = Vm.WorkspaceId,
                Name = string.IsNullOrWhiteSpace(Vm.Payload.Name)
                    ? Properties.Resources.ResourceString("PipelineCopyName")
                    : Vm.Payload.Name + Properties.Resources.ResourceString("PipelineCopySuffix"),
                Description = Vm.Payload.Description,
                Payload = JsonSerializer.Serialize(Vm.Payload, new JsonSerializerOptions { WriteIndented = true }),
                FailureMode = Vm.FailureMode
            };
            ctx.WorkflowDefinitions.Add(clone);
            await ctx.SaveChangesAsync();
            Vm.StatusMessage = Properties.Resources.Format("SavedPipelineCopyFormat", clone.Name);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(
                Properties.Resources.Format("SaveAsFailedFormat", ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("PipelineBuilderCaption"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnRunClick(object sender, RoutedEventArgs e)
    {
        if (Vm is null) { ShowNoPipelineMessage("run"); return; }
        // The message shows the number of events on success or the error message on failure. The
        // result tables are shown in either case.
        var result = await Vm.RunAsync();
        MessageBox.Show(
            result.Success
                ? Properties.Resources.Format("RunFinishedFormat", result.Events.Count)
                : Properties.Resources.Format("RunFailedFormat", result.ErrorMessage),
            Properties.Resources.ResourceString("PipelineBuilderCaption"),
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

        ShowCollectedResultTables(result);
    }

    /// <summary>
    /// Opens one non-modal window per collection variable that the run produced as a DataTable with
    /// at least one row. Names that are missing from the result, values that are not DataTables,
    /// and empty tables are skipped.
    /// </summary>
    private void ShowCollectedResultTables(WorkflowExecutionResult result)
    {
        if (Vm is null) return;

        // Surface every non-empty collected result table as a grid window of its own.
        foreach (var variableName in WorkflowDefinitionExecutor.FindCollectionVariableNames(Vm.Payload))
        {
            if (!result.Variables.TryGetValue(variableName, out var value)) continue;
            if (value is not DataTable table || table.Rows.Count == 0) continue;

            var window = new DisplayGridWindow(
                Properties.Resources.Format("PipelineCollectedResultsTitleFormat", variableName),
                table)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            window.Show();
        }
    }

    private async void OnPromoteScenarioClick(object sender, RoutedEventArgs e)
    {
        if (Vm is null) { ShowNoPipelineMessage("promote"); return; }
        // Promotion happens only after the user answers Yes. It is then called with force: true,
        // and the view model's resulting StatusMessage is shown.
        if (MessageBox.Show(
                Properties.Resources.ResourceString("PromoteScenarioConfirm"),
                Properties.Resources.ResourceString("PipelineBuilderCaption"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            await Vm.PromoteScenarioAsync(force: true);
            MessageBox.Show(
                Vm.StatusMessage,
                Properties.Resources.ResourceString("PipelineBuilderCaption"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            // Promotion errors reuse the run-failure message format.
            MessageBox.Show(
                Properties.Resources.Format("RunFailedFormat", ex.Message),
                Properties.Resources.ResourceString("PipelineBuilderCaption"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnLoadClick(object sender, RoutedEventArgs e)
    {
        if (Vm is null) { ShowNoPipelineMessage("load"); return; }
        // The picker gets the workspace, study and analysis ids. This view does nothing more after
        // it returns.
        await WizardLauncher.ShowWorkflowPickerAsync(Vm.WorkspaceId, Vm.StudyId, Vm.AnalysisId);
    }

    private async void OnMockInputsClick(object sender, RoutedEventArgs e)
    {
        await RunDryRunAsync(selectedOnly: false);
    }

    private async void OnMockSelectedClick(object sender, RoutedEventArgs e)
    {
        await RunDryRunAsync(selectedOnly: true);
    }

    /// <summary>
    /// Both dry-run buttons share this path. A selected-only run needs a selected step, and it
    /// stops with a message when there is none.
    /// </summary>
    private async Task RunDryRunAsync(bool selectedOnly)
    {
        if (Vm is null) { ShowNoPipelineMessage("dry-run"); return; }
        if (selectedOnly && Vm.SelectedStep is null)
        {
            MessageBox.Show(
                Properties.Resources.ResourceString("SelectStepBeforeDryRun"),
                Properties.Resources.ResourceString("PipelineBuilderCaption"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The mock-variable dialog starts with defaults taken from the payload. Cancelling it ends
        // the dry run before anything is executed.
        var mockWindow = new MockVariablesWindow(PipelineDryRunService.DefaultVariables(Vm.Payload))
        {
            Owner = Window.GetWindow(this)
        };
        if (mockWindow.ShowDialog() != true)
            return;

        await Vm.DryRunAsync(mockWindow.Variables(), selectedOnly);
    }

    private void OnImportJsonClick(object sender, RoutedEventArgs e)
    {
        if (Vm is null) { ShowNoPipelineMessage("import"); return; }
        var dlg = new OpenFileDialog
        {
            Title = Properties.Resources.ResourceString("ImportPipelineJsonTitle"),
            Filter = "Pipeline JSON (*.json)|*.json|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            var json = File.ReadAllText(dlg.FileName);
            // A file that deserializes to null, such as the JSON literal null, is turned into an
            // exception. That exception and any read or parse error are shown by the catch below.
            var payload = JsonSerializer.Deserialize<WorkflowDefinitionPayload>(json)
                ?? throw new InvalidOperationException(Properties.Resources.ResourceString("InvalidPipelineJson"));
            Vm.ReplacePayload(payload, true, null);
            RefreshGraph();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(
                Properties.Resources.Format("ImportFailedFormat", ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("PipelineBuilderCaption"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnExportJsonClick(object sender, RoutedEventArgs e)
    {
        if (Vm is null) { ShowNoPipelineMessage("export"); return; }
        var dlg = new SaveFileDialog
        {
            Title = Properties.Resources.ResourceString("ExportPipelineJsonTitle"),
            Filter = "Pipeline JSON (*.json)|*.json|All files (*.*)|*.*",
            FileName = string.IsNullOrWhiteSpace(Vm.Payload.Name) ? "pipeline.json" : Vm.Payload.Name + ".json"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // The same indented serialization is used for the database copy in Save As.
            var json = JsonSerializer.Serialize(Vm.Payload, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dlg.FileName, json);
            Vm.StatusMessage = Properties.Resources.Format("ExportedPipelineFormat", dlg.FileName);
        }
        catch (System.Exception ex)
        {
            // Export failures reuse the save-failure message format.
            MessageBox.Show(
                Properties.Resources.Format("SaveFailedFormat", ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("PipelineBuilderCaption"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a new context from WizardLauncher.ConnectionString on every call, and the caller owns
    /// and disposes it.
    /// </summary>
    private static EmdsDbContext NewContext()
    {
        var options = EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString);
        return new EmdsDbContext(options);
    }

    /// <summary>
    /// The verb, such as "save" or "run", is inserted into a shared message that says there is no
    /// pipeline to act on.
    /// </summary>
    private static void ShowNoPipelineMessage(string verb) =>
        MessageBox.Show(
            Properties.Resources.Format("NoPipelineMessageFormat", verb),
            Properties.Resources.ResourceString("PipelineBuilderCaption"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
}
