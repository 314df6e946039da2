using System.ComponentModel;
using System.Windows;
using Emds.AddIn.ViewModels.Wizards;
using Emds.Core.Domain;

namespace Emds.AddIn.Wizards;

/// <summary>
/// The study-area wizards' window (vector and raster): name, layer roles and overlay options over a
/// <see cref="CreateStudyAreaViewModel"/>. Create makes the study through the view model and closes
/// with <see cref="Window.DialogResult"/> true and <see cref="CreatedStudy"/> set.
/// </summary>
public abstract class StudyAreaWizardWindow : Window
{
    private readonly CreateStudyAreaViewModel _vm;
    private bool _creating;

    protected StudyAreaWizardWindow(CreateStudyAreaViewModel vm)
    {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        DataContext = _vm;
        // A role picked in a row refreshes the counts, summaries and CanFinish.
        foreach (var row in _vm.Layers)
            row.PropertyChanged += OnRowChanged;
        _vm.Layers.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (StudyLayerRow row in e.NewItems) row.PropertyChanged += OnRowChanged;
            _vm.NotifyRolesChanged();
        };
    }

    /// <summary>The study the wizard created; null until Create succeeds.</summary>
    public Study? CreatedStudy { get; private set; }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(StudyLayerRow.Role))
            _vm.NotifyRolesChanged();
    }

    protected async void OnCreateClick(object sender, RoutedEventArgs e)
    {
        if (!_vm.CanFinish)
        {
            _vm.StatusMessage = _vm.ValidationSummary;
            return;
        }
        // The button stays bound to CanFinish; this guard stops a second click during the create.
        if (_creating)
            return;
        _creating = true;
        try
        {
            CreatedStudy = await _vm.CreateAsync();
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The wizard stays open so the user can correct the input and retry.
            _vm.StatusMessage = Emds.AddIn.Properties.Resources.Format("CreateStudyAreaFailedFormat", ex.Message);
        }
        finally
        {
            _creating = false;
        }
    }

    protected void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
