/*
 * Lets the user type a folder or pick one with the system folder picker into the combo box. OK
 * copies the combo text into SelectedDirectory and closes with DialogResult true, while Cancel
 * leaves it empty.
 */
using System.Windows;
using Microsoft.Win32;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Dialog for choosing an output directory.
/// </summary>
public partial class SelectOutputDirectoryDialog : RadWindow
{
    public string SelectedDirectory { get; private set; } = string.Empty;

    public SelectOutputDirectoryDialog()
    {
        InitializeComponent();
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() == true)
        {
            // Browsing only fills the combo text, and nothing is committed until OK is clicked.
            DirCombo.Text = dialog.FolderName;
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // A null combo text becomes an empty string, so callers never get null.
        SelectedDirectory = DirCombo.Text ?? string.Empty;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
