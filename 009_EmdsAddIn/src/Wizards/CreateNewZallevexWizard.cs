/*
 * Runs a wizard that configures a ZALLEVEX analysis, with the view model as the data context. The
 * model file is picked with a file dialog that only sets the path; no fields are loaded here.
 * Mapping rows are added by hand one empty row at a time, or filled from a saved preset. Finish
 * checks required fields, then either closes in configure-only mode or creates the task through
 * the view model and exposes it as CreatedTask.
 */
using Emds.AddIn.ViewModels.Wizards;
using Emds.Core.Domain;
using Microsoft.Win32;
using System;
using System.Windows;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Wizards
{
    public partial class CreateNewZallevexWizard : Telerik.Windows.Controls.RadWindow
    {
        public CreateNewZallevexViewModel ViewModel { get; }
        /// <summary>Set after Finish creates the task.</summary>
        public EmdsTask? CreatedTask { get; private set; }

        public CreateNewZallevexWizard(CreateNewZallevexViewModel vm)
        {
            ViewModel = vm;
            InitializeComponent();
            DataContext = ViewModel;

            Wizard.Finish += OnFinishClick;
            Wizard.Cancel += OnCancelClick;
        }

        private void OnBrowseModelClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Properties.Resources.ResourceString("SelectZallevexModelFile"),
                Filter = "ZALLEVEX model (*.ksl;*.pl)|*.ksl;*.pl|All files (*.*)|*.*",
                CheckFileExists = true
            };
            // The filter accepts .ksl and .pl files. Cancelling leaves the current model path
            // unchanged.
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
                ViewModel.ModelPath = dlg.FileName;
        }

        private void OnAddMappingClick(object sender, RoutedEventArgs e)
        {
            // Each click appends one blank row for the user to fill in. No check for empty or
            // duplicate rows is made here.
            ViewModel.Mappings.Add(new FieldMappingRow());
        }

        private async void OnLoadPresetClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.LoadExistingPresetAsync();
            }
            catch (Exception ex)
            {
                // Preset load errors are shown in a message box, and the existing mappings are
                // left as the view model has them.
                MessageBox.Show(Properties.Resources.Format("CouldNotLoadPresetFormat", ex.Message));
            }
        }

        private async void OnFinishClick(object? sender, NavigationButtonsEventArgs e)
        {
            if (!ViewModel.CanFinish)
            {
                MessageBox.Show(Properties.Resources.ResourceString("ZallevexRequiredFieldsMessage"));
                return;
            }

            // In configure-only mode the wizard closes with success without creating a task, so
            // CreatedTask stays null.
            if (ViewModel.ConfigureOnly)
            {
                DialogResult = true;
                Close();
                return;
            }

            Busy.IsBusy = true;
            try
            {
                // FinishAsync is called with null, and only the first element of its returned
                // tuple is kept as the created task.
                var (task, _) = await ViewModel.FinishAsync(null);
                CreatedTask = task;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the wizard stays open, CreatedTask keeps its previous value, and the
                // finally block still clears the busy indicator.
                MessageBox.Show(Properties.Resources.Format("ZallevexTaskCreateErrorFormat", ex.Message));
            }
            finally { Busy.IsBusy = false; }
        }

        private void OnCancelClick(object? sender, NavigationButtonsEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
