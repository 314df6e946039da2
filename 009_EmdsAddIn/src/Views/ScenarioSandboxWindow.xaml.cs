/*
 * Steps a task scenario through a wizard whose current step is held by the view model, and runs
 * test, preview or full runs through one shared RunScenarioAsync. Each run stores its run id or
 * its test output, so Compare can open the comparison that matches the last successful run.
 * UpdateWizardChrome recomputes button visibility and enabled state after step changes and after
 * every run. The staging store is cleared when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.AddIn.Wizards;
using Telerik.Windows.Controls;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Emds.AddIn.Views;

/// <summary>
/// Sandbox window for testing, previewing, comparing and running a task scenario,
/// with Open in Pipeline Builder and Edit task settings. It stays open until
/// the SME closes the window.
/// </summary>
public partial class ScenarioSandboxWindow : RadWindow
{
    /// <summary>
    /// Holds staged test output for this window; the Closed handler clears it.
    /// </summary>
    private readonly StagingResultsStore _staging;

    /// <summary>
    /// Preview and full runs fill _lastScenarioRunId, and test runs fill the two test fields; each
    /// kind of run clears the other's fields so Compare never mixes them.
    /// </summary>
    private Guid? _lastScenarioRunId;
    private string? _lastTestExecutionId;
    private System.Data.DataTable? _lastTestOutputTable;
    /// <summary>
    /// Nothing in this class resets this flag, so after one successful full run Run stays disabled
    /// for the life of the window.
    /// </summary>
    private bool _fullScenarioCompleted;
    private bool _lastRunWasPreview;
    private bool _lastRunWasTest;

    public ScenarioSandboxWindow(ScenarioSandboxViewModel viewModel, StagingResultsStore staging)
    {
        _staging = staging;
        InitializeComponent();
        DataContext = viewModel;
        Closed += (_, _) => _staging.Clear();
        Loaded += (_, _) => UpdateWizardChrome();
        // Step changes made inside the view model also refresh the buttons, not only changes made
        // through Back and Next.
        viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(ScenarioSandboxViewModel.WizardStep)
                or nameof(ScenarioSandboxViewModel.IsChangeStepActive)
                or nameof(ScenarioSandboxViewModel.IsTestStepActive)
                or nameof(ScenarioSandboxViewModel.IsApplyStepActive))
            {
                UpdateWizardChrome();
            }
        };
    }

    /// <summary>Show and enable the wizard buttons that apply to the active step.</summary>
    private void UpdateWizardChrome()
    {
        BackButton.IsEnabled = Vm.WizardStep > ScenarioSandboxViewModel.ChangeStep;
        NextButton.Visibility = Vm.WizardStep < ScenarioSandboxViewModel.ApplyStep ? Visibility.Visible : Visibility.Collapsed;
        EditSettingsButton.Visibility = Vm.IsChangeStepActive ? Visibility.Visible : Visibility.Collapsed;
        TestButton.Visibility = Vm.IsTestStepActive ? Visibility.Visible : Visibility.Collapsed;
        PreviewButton.Visibility = Vm.IsTestStepActive ? Visibility.Visible : Visibility.Collapsed;
        CompareButton.Visibility = Vm.IsTestStepActive ? Visibility.Visible : Visibility.Collapsed;
        RunButton.Visibility = Vm.IsApplyStepActive ? Visibility.Visible : Visibility.Collapsed;
        if (Vm.IsApplyStepActive)
        {
            // TestButton is disabled while a run is in progress, so Run stays off during any run
            // as well as after a completed full run.
            RunButton.IsEnabled = TestButton.IsEnabled && !_fullScenarioCompleted;
        }
    }

    private void OnWizardBackClick(object sender, RoutedEventArgs e)
    {
        Vm.GoBack();
        // Refreshes directly even when the view model raises no change notification for the step.
        UpdateWizardChrome();
    }

    private void OnWizardNextClick(object sender, RoutedEventArgs e)
    {
        Vm.GoNext();
        UpdateWizardChrome();
    }

    private ScenarioSandboxViewModel Vm => (ScenarioSandboxViewModel)DataContext;

    private async void OnRunClick(object sender, RoutedEventArgs e)
    {
        await RunScenarioAsync(preview: false, test: false);
    }

    private async void OnTestClick(object sender, RoutedEventArgs e)
    {
        await RunScenarioAsync(preview: false, test: true);
    }

    private async Task RunScenarioAsync(bool preview, bool test)
    {
        // If the current project's workspace does not fit the source task, the method returns
        // before any button is disabled.
        if (!await CurrentProjectWorkspaceGuard.RequireTaskWorkspaceAsync(Vm.SourceTaskId))
        {
            return;
        }

        // Test takes precedence over preview, and a full run is used only when both flags are
        // false.
        var request = test ? Vm.CreateTestRequest()
            : preview ? Vm.CreatePreviewRequest()
            : Vm.CreateRequest();
        // Disabling before the first await stops a second click from starting an overlapping run;
        // the finally block re-enables the buttons on every path.
        SetRunButtonsEnabled(false);
        try
        {
            if (test)
            {
                Vm.StatusMessage = string.Format(
                    Properties.Resources.ScenarioBuilderPreparingTest,
                    request.PreviewLimit ?? 200);
                Action<string> testProgress = message => Vm.StatusMessage = message;
                var testResult = await WizardLauncher.RunTaskScenarioSandboxTestAsync(request, _staging, testProgress);
                _lastRunWasTest = true;
                _lastRunWasPreview = false;
                // Clearing the run id sends Compare down the test branch.
                _lastScenarioRunId = null;
                _lastTestExecutionId = testResult.ExecutionId;
                _lastTestOutputTable = testResult.OutputTable;
                // Compare is enabled only when the test succeeds, and a failed test also gets a
                // message box.
                CompareButton.IsEnabled = testResult.Success;
                Vm.StatusMessage = testResult.Success ? testResult.Message
                    : testResult.ErrorMessage ?? testResult.Message;
                if (!testResult.Success)
                {
                    MessageBox.Show(string.Format(Properties.Resources.ScenarioBuilderTestRunFailedMessage, testResult.ErrorMessage ?? testResult.Message), Properties.Resources.ScenarioBuilderTitle);
                }

                // This return skips the preview and full path, but the finally block still runs.
                return;
            }

            Vm.StatusMessage = preview
                ? string.Format(Properties.Resources.ScenarioBuilderPreparingPreview, request.PreviewLimit ?? 200)
                : Properties.Resources.ScenarioBuilderPreparingScenario;

            Action<string> progress = message => Vm.StatusMessage = message;
            var result = await WizardLauncher.RunTaskScenarioSandboxAsync(request, progress);

            // A failed result leaves the stored fields and Compare unchanged, so Compare still
            // targets the last successful run.
            if (result.ExecutionResult.Success)
            {
                _lastScenarioRunId = result.RunContext.RunId;
                _lastRunWasPreview = preview;
                _lastRunWasTest = false;
                _lastTestExecutionId = null;
                _lastTestOutputTable = null;
                if (!preview)
                {
                    // Only a full run marks completion; a preview can be repeated any number of
                    // times.
                    _fullScenarioCompleted = true;
                }

                CompareButton.IsEnabled = true;
                Vm.StatusMessage = preview
                    ? string.Format(Properties.Resources.ScenarioBuilderPreviewCompleted, _lastScenarioRunId)
                    : string.Format(Properties.Resources.ScenarioBuilderScenarioCompleted, _lastScenarioRunId);
            }
            else
            {
                Vm.StatusMessage = preview
                    ? string.Format(Properties.Resources.ScenarioBuilderPreviewFailed, result.ExecutionResult.ErrorMessage)
                    : string.Format(Properties.Resources.ScenarioBuilderScenarioFailed, result.ExecutionResult.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            Vm.StatusMessage = test
                ? string.Format(Properties.Resources.ScenarioBuilderTestFailed, ex.Message)
                : preview
                    ? string.Format(Properties.Resources.ScenarioBuilderPreviewFailed, ex.Message)
                    : string.Format(Properties.Resources.ScenarioBuilderScenarioFailed, ex.Message);
            // Thrown exceptions, unlike failed results, report this plain word and the exception
            // type in the message box.
            var runKind = test ? "test" : preview ? "preview" : "scenario";
            MessageBox.Show(string.Format(Properties.Resources.ScenarioBuilderRunFailedMessage, runKind, ex.GetType().Name, ex.Message), Properties.Resources.ScenarioBuilderTitle);
        }
        finally
        {
            SetRunButtonsEnabled(true);
            // Restores the step-based visibility and Run's rule after SetRunButtonsEnabled.
            UpdateWizardChrome();
        }
    }

    private void SetRunButtonsEnabled(bool enabled)
    {
        TestButton.IsEnabled = enabled;
        PreviewButton.IsEnabled = enabled;
        // Even when the buttons are re-enabled, Run stays off once a full run has completed.
        RunButton.IsEnabled = enabled && !_fullScenarioCompleted;
    }

    private async void OnOpenPipelineBuilderClick(object sender, RoutedEventArgs e)
    {
        // An exception escaping an async void handler reaches no caller, so each handler catches
        // and reports its own.
        try
        {
            if (!await CurrentProjectWorkspaceGuard.RequireTaskWorkspaceAsync(Vm.SourceTaskId))
            {
                return;
            }

            await WizardLauncher.OpenPipelineBuilderForTaskAsync(Vm.SourceTaskId, Vm.CreateEscalation());
        }
        catch (Exception ex)
        {
            MessageBox.Show(string.Format(Properties.Resources.ScenarioBuilderOpenPipelineFailed, ex.GetType().Name, ex.Message), Properties.Resources.ScenarioBuilderTitle);
        }
    }

    private async void OnEditTaskSettingsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!await CurrentProjectWorkspaceGuard.RequireTaskWorkspaceAsync(Vm.SourceTaskId))
            {
                return;
            }

            Vm.StatusMessage = Properties.Resources.ScenarioBuilderOpeningTaskSettings;
            var result = await WizardLauncher.ConfigureScenarioSandboxTaskSettingsAsync(Vm.SourceTaskId);
            // A null result means nothing was changed, and the view model is left as it was.
            if (result is null)
            {
                Vm.StatusMessage = Properties.Resources.ScenarioBuilderTaskSettingsUnchanged;
                return;
            }

            Vm.ApplyTaskSettingsResult(result);
        }
        catch (Exception ex)
        {
            Vm.StatusMessage = string.Format(Properties.Resources.ScenarioBuilderTaskSettingsFailed, ex.Message);
            MessageBox.Show(string.Format(Properties.Resources.ScenarioBuilderEditTaskSettingsFailed, ex.GetType().Name, ex.Message), Properties.Resources.ScenarioBuilderTitle);
        }
    }

    private async void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        await RunScenarioAsync(preview: true, test: false);
    }

    private async void OnCompareClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // After a test, the staged output table is compared; after a preview or full run, the
            // stored run id is compared against the view model's ParentRunId.
            if (_lastRunWasTest)
            {
                // A failed test can leave the table or execution id empty, and the user is then
                // asked to run a test first.
                if (_lastTestOutputTable is null || string.IsNullOrWhiteSpace(_lastTestExecutionId))
                {
                    MessageBox.Show(Properties.Resources.ScenarioBuilderRunTestFirst, Properties.Resources.ScenarioBuilderTitle);
                    return;
                }

                Vm.StatusMessage = Properties.Resources.ScenarioBuilderOpeningTestCompare;
                await WizardLauncher.OpenScenarioTestComparisonAsync(Vm.SourceTaskId, _lastTestOutputTable);
                return;
            }

            // No successful preview or full run has been stored yet.
            if (_lastScenarioRunId is null)
            {
                MessageBox.Show(Properties.Resources.ScenarioBuilderRunPreviewFirst, Properties.Resources.ScenarioBuilderTitle);
                return;
            }

            Vm.StatusMessage = Properties.Resources.ScenarioBuilderOpeningCompare;
            await WizardLauncher.OpenScenarioRunComparisonAsync(Vm.SourceTaskId, _lastScenarioRunId.Value, Vm.ParentRunId);
        }
        catch (Exception ex)
        {
            Vm.StatusMessage = string.Format(Properties.Resources.ScenarioBuilderCompareFailed, ex.Message);
            MessageBox.Show(string.Format(Properties.Resources.ScenarioBuilderCompareOpenFailed, ex.GetType().Name, ex.Message), Properties.Resources.ScenarioBuilderTitle);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
