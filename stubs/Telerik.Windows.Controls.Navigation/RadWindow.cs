// Stand-in for Telerik UI for WPF: RadWindow, a WPF Window whose Header is its title and whose Closed event
// carries WindowClosedEventArgs.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls;

public class WindowClosedEventArgs : EventArgs { }

public class RadWindow : Window
{
    private object? _header;

    public object? Header
    {
        get => _header;
        set
        {
            _header = value;
            Title = value?.ToString() ?? string.Empty;
        }
    }

    public new event EventHandler<WindowClosedEventArgs>? Closed;

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Closed?.Invoke(this, new WindowClosedEventArgs());
    }
}
