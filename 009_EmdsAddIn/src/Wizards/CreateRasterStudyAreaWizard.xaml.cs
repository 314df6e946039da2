using Emds.AddIn.ViewModels.Wizards;

namespace Emds.AddIn.Wizards;

/// <summary>The raster study-area wizard (<see cref="StudyAreaWizardWindow"/>).</summary>
public partial class CreateRasterStudyAreaWizard : StudyAreaWizardWindow
{
    /// <summary>
    /// All behaviour comes from the base window; this class adds only its own XAML.
    /// </summary>
    public CreateRasterStudyAreaWizard(CreateStudyAreaViewModel vm) : base(vm) => InitializeComponent();
}
