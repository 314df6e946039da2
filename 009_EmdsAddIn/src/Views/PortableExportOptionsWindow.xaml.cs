using System.Windows;
using Emds.AddIn.Properties;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Options for `Export Project…`: the analyst picks whether to include the human-readable
/// `activity_log.md` beside the archive members. Off by default.
/// </summary>
public partial class PortableExportOptionsWindow : RadWindow
{
    /// <summary>
    /// The check box starts unchecked, so history is left out unless the analyst opts in.
    /// </summary>
    public PortableExportOptionsWindow() => InitializeComponent();

    /// <summary>True when the analyst opted in to writing the adjacent human-readable activity log.</summary>
    public bool IncludeActivityHistory => IncludeHistory.IsChecked ?? false;

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        // IncludeActivityHistory reports false for an unchecked or indeterminate box.
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
