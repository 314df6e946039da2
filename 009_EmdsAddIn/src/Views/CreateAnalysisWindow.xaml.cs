using System.Windows;

using Emds.AddIn.Properties;
using Emds.AddIn.ViewModels.Wizards;

using Telerik.Windows.Controls;
using ProviderMessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Emds.AddIn.Views;

/// <summary>
/// Tiny dialog opened from the AnalysisMgmt "New" button. Wraps a
/// <see cref="CreateAnalysisViewModel"/> in a Telerik <see cref="RadWindow"/>.
/// Returns DialogResult = true after the user creates an analysis (which
/// the caller can read from <see cref="CreatedAnalysisId"/>).
/// </summary>
public partial class CreateAnalysisWindow : RadWindow
{
    public CreateAnalysisWindow(CreateAnalysisViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    /// <summary>
    /// The cast holds because the constructor rejects a null view model.
    /// </summary>
    private CreateAnalysisViewModel Vm => (CreateAnalysisViewModel)DataContext;

    /// <summary>
    /// Workspace id of the analysis just created. Only set when
    /// <see cref="RadWindow.DialogResult"/> == true.
    /// </summary>
    public Guid? CreatedAnalysisId { get; private set; }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void OnCreateClick(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the await so a second click can't start a second create.
        CreateButton.IsEnabled = false;
        try
        {
            // Closing the window does not cancel the create, because no token is passed.
            var created = await Vm.CreateAsync(CancellationToken.None);
            CreatedAnalysisId = created.AnalysisId;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open and CreatedAnalysisId stays unset, so the user can
            // retry.
            ProviderMessageBox.Show(
                Emds.AddIn.Properties.Resources.Format("CreateAnalysisFailedFormat", ex.Message),
                Emds.AddIn.Properties.Resources.ResourceString("CreateAnalysisTitle"));
        }
        finally
        {
            // After a successful Close the window is hidden and the button is left alone. It is
            // otherwise restored from CanCreate, not simply re-enabled.
            if (IsVisible)
            {
                CreateButton.IsEnabled = Vm.CanCreate;
            }
        }
    }
}
