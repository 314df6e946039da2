/*
 * Runs a multi-page wizard that configures a CDP analysis, with the view model as the data context
 * that holds all state. The model comes either from a chosen file or from a published registry
 * version, and both paths load model fields through the same view-model call and report the
 * mapping count. The mapping page offers name-based auto-mapping, AI field suggestions and saved
 * presets. Duplicate model-field selections block both forward navigation off the mapping page and
 * Finish. Finish either only closes (configure-only mode) or creates the task through the view
 * model and exposes it as CreatedTask.
 */
using Emds.AddIn.ViewModels.Wizards;
using Emds.Core.Domain;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Wizard;

namespace Emds.AddIn.Wizards
{
    public partial class CreateNewCdpWizard : Telerik.Windows.Controls.RadWindow
    {
        /// <summary>
        /// This is the same instance that becomes DataContext, so the caller can read the
        /// configured state after the dialog closes.
        /// </summary>
        public CreateNewCdpViewModel ViewModel { get; }
        /// <summary>Set after Finish creates the task.</summary>
        public EmdsTask? CreatedTask { get; private set; }

        public CreateNewCdpWizard(CreateNewCdpViewModel vm)
        {
            ViewModel = vm;
            InitializeComponent();
            DataContext = ViewModel;

            // The handlers are attached after InitializeComponent because the named Wizard control
            // exists only once that call has run.
            Wizard.Finish += OnFinishClick;
            Wizard.Cancel += OnCancelClick;
            Wizard.SelectionChanging += OnWizardSelectionChanging;

            // Input table columns are loaded asynchronously when the window loads, not in the
            // constructor.
            Loaded += async (_, _) => await ViewModel.LoadInputTableColumnsAsync();
        }

        private async void OnBrowseModelClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Properties.Resources.ResourceString("SelectCdpModelFile"),
                Filter = "CDP model (*.cdpx)|*.cdpx|All files (*.*)|*.*",
                CheckFileExists = true
            };
            // If the dialog is cancelled, the model path and the registry selection stay
            // unchanged.
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

            // Picking a model file supersedes registry provenance.
            ViewModel.ClearRegistryVersion();
            // The path is assigned before loading, so it stays set to the chosen file even if the
            // load below fails.
            ViewModel.ModelPath = dlg.FileName;
            ModelLoadStatusText.Text = Properties.Resources.ResourceString("LoadingModelStatus");
            // The busy indicator covers only the field load and is cleared in finally, whether the
            // load succeeds or fails.
            Busy.IsBusy = true;
            try
            {
                await ViewModel.LoadModelFieldsAsync();
                // The status reports the number of mapping rows after the load. For example, a
                // model that yields 12 rows fills the format with 12.
                ModelLoadStatusText.Text = Properties.Resources.Format("CdpModelLoadedFormat", ViewModel.Mappings.Count);
            }
            catch (Exception ex)
            {
                // A failure is shown twice: briefly in the status text, and in a message box that
                // adds the exception type name.
                ModelLoadStatusText.Text = Properties.Resources.Format("CouldNotLoadModelFormat", ex.Message);
                MessageBox.Show(
                    Properties.Resources.Format("LoadCdpModelErrorFormat", Environment.NewLine, ex.GetType().Name, ex.Message),
                    Properties.Resources.ResourceString("LoadCdpModelCaption"));
            }
            finally { Busy.IsBusy = false; }
        }

        private async void OnPickPublishedModelClick(object sender, RoutedEventArgs e)
        {
            // "CDP" limits the picker to that model kind. A null result means nothing was picked,
            // and the current state is left untouched.
            var pick = await PublishedModelPicker.PickAsync("CDP");
            if (pick is null) return;

            // The registry version, its registry path and its materialized path are recorded
            // before the fields are loaded from that version.
            ViewModel.UseRegistryVersion(pick.Version, pick.RegistryPath, pick.MaterializedPath);
            ModelLoadStatusText.Text = Properties.Resources.Format("LoadingPublishedCdpVersionFormat", pick.Version.ModelName, pick.Version.Version);
            Busy.IsBusy = true;
            try
            {
                await ViewModel.LoadModelFieldsAsync();
                // The status joins two formatted strings: which published version was loaded, then
                // how many mapping rows resulted.
                ModelLoadStatusText.Text = Properties.Resources.Format("PublishedCdpVersionLoadedFormat", pick.Version.ModelName, pick.Version.Version)
                    + Properties.Resources.Format("CdpModelLoadedFormat", ViewModel.Mappings.Count);
            }
            catch (Exception ex)
            {
                ModelLoadStatusText.Text = Properties.Resources.Format("CouldNotLoadModelFormat", ex.Message);
                MessageBox.Show(
                    Properties.Resources.Format("LoadCdpModelErrorFormat", Environment.NewLine, ex.GetType().Name, ex.Message),
                    Properties.Resources.ResourceString("LoadCdpModelCaption"));
            }
            finally { Busy.IsBusy = false; }
        }

        private void OnAutoMapClick(object sender, RoutedEventArgs e)
        {
            // AutoMapByName returns how many criteria it matched. Zero shows the no-criteria
            // message instead of a count.
            var count = ViewModel.AutoMapByName();
            MappingStatusText.Text = count > 0
                ? Properties.Resources.Format("AutoMapMatchedCriteriaFormat", count)
                : Properties.Resources.ResourceString("AutoMapNoCriteria");
        }

        // The local AI suggests columns for the unmapped criteria; the user ticks the ones to keep.
        private async void OnSuggestFieldsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // When no grounded runtime is available, an InvalidOperationException is thrown
                // and the catch below shows its message in the status text.
                var runtime = Services.MainPaneLocalRuntimeHost.Instance.GetGroundedRuntime()
                    ?? throw new InvalidOperationException(Properties.Resources.ResourceString("AskEmdsChatUnavailable"));
                var suggestions = await ViewModel.SuggestFieldsAsync(runtime, System.Threading.CancellationToken.None);
                var window = new Views.FieldSuggestionWindow(suggestions) { Owner = this };
                // The suggestion window is only shown when there is at least one suggestion. If
                // there are none, or the window is not confirmed, nothing is applied and the count
                // is 0.
                var count = suggestions.Count > 0 && window.ShowDialog() == true ? ViewModel.ApplyFieldSuggestions(window.Accepted) : 0;
                MappingStatusText.Text = count > 0
                    ? Properties.Resources.Format("AutoMapMatchedCriteriaFormat", count)
                    : Properties.Resources.ResourceString("AutoMapNoCriteria");
            }
            catch (Exception ex) { MappingStatusText.Text = ex.Message; }
        }

        private async void OnLoadPresetClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Preset failures are reported in the status text, not in a message box.
                await ViewModel.LoadExistingPresetAsync();
                MappingStatusText.Text = Properties.Resources.ResourceString("LoadedSavedPreset");
            }
            catch (Exception ex) { MappingStatusText.Text = Properties.Resources.Format("CouldNotLoadPresetFormat", ex.Message); }
        }

        private async void OnSavePresetClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saving works the same way: success and failure messages both go to the mapping
                // status text.
                await ViewModel.SavePresetAsync();
                MappingStatusText.Text = Properties.Resources.ResourceString("PresetSavedForContext");
            }
            catch (Exception ex) { MappingStatusText.Text = Properties.Resources.Format("CouldNotSavePresetFormat", ex.Message); }
        }

        // Forward navigation off the field-mapping page is blocked when the ViewModel
        // has detected duplicate model-field selections.
        private void OnWizardSelectionChanging(object sender, SelectedPageChangingEventArgs e)
        {
            // Only forward moves are checked, so the user can always go back to fix the mapping.
            if (e.Direction != WizardDirection.Forward) return;
            // The page is compared by instance, so only leaving the FieldMappingPage object itself
            // triggers the duplicate check.
            if (!ReferenceEquals(e.OldPage, FieldMappingPage)) return;

            if (ShowDuplicateMappingBlock())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Returns true after showing the warning when the view model reports duplicates, and
        /// callers treat true as "stop". An empty or null warning returns false without showing
        /// anything.
        /// </summary>
        private bool ShowDuplicateMappingBlock()
        {
            var warning = ViewModel.DuplicateMappingWarning;
            if (string.IsNullOrEmpty(warning)) return false;

            MessageBox.Show(warning, Properties.Resources.ResourceString("CreateCdpAnalysisCaption"));
            return true;
        }

        private async void OnFinishClick(object? sender, NavigationButtonsEventArgs e)
        {
            // Required fields are checked before duplicates, so a missing field is reported first.
            if (!ViewModel.CanFinish)
            {
                MessageBox.Show(Properties.Resources.ResourceString("CdpRequiredFieldsMessage"), Properties.Resources.ResourceString("CreateCdpAnalysisCaption"));
                return;
            }

            // Even if Finish is reached without leaving the mapping page, refuse to
            // commit a mapping with duplicate model-field selections.
            if (ShowDuplicateMappingBlock())
            {
                return;
            }

            // Configure-only mode closes with success without creating a task, so CreatedTask
            // stays null and the unmapped-criteria check is skipped.
            if (ViewModel.ConfigureOnly)
            {
                DialogResult = true;
                Close();
                return;
            }

            // Model inputs without assigned criteria block task creation; show why.
            if (ViewModel.BlocksFinishForUnmappedCriteria)
            {
                // The message is the view model's unmapped warning, a blank line, then the
                // run-blocked explanation.
                MessageBox.Show(
                    ViewModel.UnmappedCriteriaWarning + Environment.NewLine + Environment.NewLine
                        + Properties.Resources.ResourceString("CdpUnmappedRunBlockedMessage"),
                    Properties.Resources.ResourceString("CreateCdpAnalysisCaption"));
                return;
            }

            Busy.IsBusy = true;
            try
            {
                // CreatedTask and DialogResult are set only after creation succeeds. On an
                // exception the message is shown and the wizard stays open for another try.
                var task = await ViewModel.CreateTaskAsync();
                CreatedTask = task;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.Format("CdpTaskCreateErrorFormat", ex.Message));
            }
            finally { Busy.IsBusy = false; }
        }

        private void OnCancelClick(object? sender, NavigationButtonsEventArgs e)
        {
            // Cancel always reports false and never touches CreatedTask.
            DialogResult = false;
            Close();
        }

        private void OnHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute is true so the URI is opened by its registered default handler
                // instead of being started as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                // Handled is set only when the launch does not throw. Launch errors are swallowed
                // so that a failed browser start never breaks the wizard.
                e.Handled = true;
            }
            catch
            {
                // Best-effort browser launch.
            }
        }
    }
}
