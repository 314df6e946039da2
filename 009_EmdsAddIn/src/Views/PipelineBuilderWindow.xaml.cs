/*
 * Code-behind for a Telerik RadWindow whose XAML content gets its data context from a
 * caller-supplied pipeline builder view model.
 */
using System.Windows;
using Telerik.Windows.Controls;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Views;

public partial class PipelineBuilderWindow : RadWindow
{
    public PipelineBuilderWindow()
    {
        InitializeComponent();
    }

    /// <summary>Attaches the ViewModel to the window's content.</summary>
    public void BindTo(PipelineBuilderViewModel vm)
    {
        // When Content is null or not a FrameworkElement, nothing is bound and no error is raised.
        if (Content is FrameworkElement fe)
            fe.DataContext = vm;
    }
}
