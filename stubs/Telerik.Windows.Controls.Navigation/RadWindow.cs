// Stand-in for Telerik UI for WPF: RadWindow, a WPF Window whose Header is its title, whose Closed event
// carries WindowClosedEventArgs and whose SizeToContent takes Telerik's True/False as well as WPF's names.
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls;

public class WindowClosedEventArgs : EventArgs { }

public class RadWindow : Window
{
    private object? _header;

    /// <summary>Whether the window is shown.</summary>
    public bool IsOpen => IsVisible;

    /// <summary>Brings the window in front of the others.</summary>
    public void BringToFront() => Activate();

    public object? Header
    {
        get => _header;
        set
        {
            _header = value;
            Title = value?.ToString() ?? string.Empty;
        }
    }

    /// <summary>Registered on RadWindow so that XAML sets it here (with the converter below) and not on
    /// Window's own property.</summary>
    public static new readonly DependencyProperty SizeToContentProperty = DependencyProperty.Register(
        nameof(SizeToContent), typeof(SizeToContent), typeof(RadWindow),
        new PropertyMetadata(SizeToContent.Manual, (d, e) => ((Window)d).SizeToContent = (SizeToContent)e.NewValue));

    [TypeConverter(typeof(SizeToContentConverter))]
    public new SizeToContent SizeToContent
    {
        get => base.SizeToContent;
        set
        {
            SetValue(SizeToContentProperty, value);
            base.SizeToContent = value;
        }
    }

    public new event EventHandler<WindowClosedEventArgs>? Closed;

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Closed?.Invoke(this, new WindowClosedEventArgs());
    }
}

/// <summary>Reads "True" as WidthAndHeight and "False" as Manual, other text as a SizeToContent name.</summary>
public class SizeToContentConverter() : EnumConverter(typeof(SizeToContent))
{
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string text && bool.TryParse(text.Trim(), out var on)
            ? (on ? SizeToContent.WidthAndHeight : SizeToContent.Manual)
            : base.ConvertFrom(context, culture, value);
}
