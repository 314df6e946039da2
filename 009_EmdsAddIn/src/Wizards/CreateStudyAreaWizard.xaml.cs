using Emds.AddIn.ViewModels.Wizards;

namespace Emds.AddIn.Wizards;

/// <summary>The vector study-area wizard (<see cref="StudyAreaWizardWindow"/>).</summary>
public partial class CreateStudyAreaWizard : StudyAreaWizardWindow
{
    public CreateStudyAreaWizard(CreateStudyAreaViewModel vm) : base(vm) => InitializeComponent();
}
