/*
 * Sets up the splash window and fills its version label with a fixed text.
 */
using System.Windows;

namespace Emds.AddIn.Views;

public partial class SplashWindow
{
    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = "2026.11    •    2026.11.0";
    }
}
