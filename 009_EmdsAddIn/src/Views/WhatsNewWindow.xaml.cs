/*
 * Defines a window whose only code-behind behavior is closing itself from a button handler.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

public partial class WhatsNewWindow : RadWindow
{
    public WhatsNewWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
