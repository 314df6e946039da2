using System.Windows;

using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Custom delete confirmation dialog styled by Telerik XAML.
/// A branded modal that respects the active Telerik theme and surfaces the
/// exact items being destroyed (scrolling when the list is long). An optional
/// warning renders as a red-tinted banner above the Delete / Cancel row.
/// </summary>
/// <example>
/// <code>
/// var dlg = new DeleteWindow(
///     intro:    "Delete the following record(s) from Analysis?",
///     lines:    names,
///     warning:  null);
/// dlg.Owner = Window.GetWindow(this);
/// if (dlg.ShowDialog() == true)
/// {
///     // user picked Delete
/// }
/// </code>
/// </example>
public partial class DeleteWindow : RadWindow
{
    /// <summary>
    /// Build and initialise the window.
    /// </summary>
    /// <param name="intro">Single sentence above the list ("Delete the following record(s) from …?").</param>
    /// <param name="lines">Items to delete; rendered one per line inside a bordered scroll host.</param>
    /// <param name="warning">Optional red-tinted warning shown above the Delete / Cancel row.</param>
    public DeleteWindow(string intro, IReadOnlyList<string> lines, string? warning)
    {
        InitializeComponent();

        IntroText.Text = intro;
        // Lines are shown as given, without sorting or removing duplicates. An empty list shows an
        // empty bordered box.
        LinesList.ItemsSource = lines;
        // A null or whitespace-only warning keeps the banner collapsed.
        if (!string.IsNullOrWhiteSpace(warning))
        {
            WarningText.Text = warning;
            WarningText.Visibility = Visibility.Visible;
        }

        // Focus starts on Cancel, and Delete is not the default button, so pressing Enter does not
        // confirm the deletion.
        Loaded += (_, _) => CancelButton.Focus();
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // Only this handler returns true. Closing by Escape or Cancel returns false.
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
