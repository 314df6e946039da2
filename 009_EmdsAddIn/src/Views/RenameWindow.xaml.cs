using System;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Prompts for a new name and applies it through a caller-supplied delegate. A null delegate
/// result closes the dialog (renamed); a string result is a problem to show, keeping it open
/// for a retry.
/// </summary>
public partial class RenameWindow : RadWindow
{
    private readonly Func<string, Task<string?>> _apply;

    public RenameWindow(string prompt, string currentName, Func<string, Task<string?>> apply)
    {
        InitializeComponent();
        _apply = apply;
        PromptText.Text = prompt;
        NameBox.Text = currentName;
        // Focus waits for Loaded, because the box can't take focus before the window is shown.
        // Selecting all lets typing replace the current name.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private async void OnRenameClick(object sender, RoutedEventArgs e)
    {
        // Disabling the button while the delegate runs keeps a second click or Enter from applying
        // twice. The finally re-enables it even if the delegate throws.
        RenameButton.IsEnabled = false;
        try
        {
            var problem = await _apply(NameBox.Text);
            if (problem == null)
            {
                // Only a null result counts as renamed and closes the dialog.
                DialogResult = true;
                Close();
                return;
            }

            ProblemText.Text = problem;
            ProblemText.Visibility = Visibility.Visible;
        }
        finally
        {
            RenameButton.IsEnabled = true;
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
