// Does ArcGIS Pro's part for the add-in, over the ArcGIS stand-in (stubs/ArcGIS): reads the add-in's
// Config.daml, loads its module, opens a project, creates the buttons and the dock pane the DAML names and
// shows them in one window; the add-in's messages are shown in WPF message boxes. Usage: EmdsHost [project.aprx]
// (without one, a new project in a temp folder).
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Xml.Linq;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Module = ArcGIS.Desktop.Framework.Contracts.Module;

namespace Emds.Examples.EmdsHost;

public static class Program
{
    private static readonly XNamespace Daml = "http://schemas.esri.com/DADF/Registry";

    [STAThread]
    public static void Main(string[] args)
    {
        // Pro shuts down when its own window closes; the add-in's windows (the splash first) must not end it.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The add-in's messages and confirmations are asked of the user (the buttons and icon by their WPF names).
        ArcGIS.Desktop.Framework.Dialogs.MessageBox.Prompt = (text, caption, buttons, icon) => MessageBox.Show(text, caption,
            Enum.TryParse<MessageBoxButton>(buttons, out var set) ? set : MessageBoxButton.OK,
            Enum.TryParse<MessageBoxImage>(icon, out var image) ? image : MessageBoxImage.None).ToString();
        app.Startup += async (_, _) =>
        {
            try
            {
                await StartAsync(app, args.FirstOrDefault());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "EMDS host");
                app.Shutdown(1);
            }
        };
        app.Exit += (_, _) => FrameworkApplication.UnloadModules();
        app.Run();
    }

    private static async Task StartAsync(Application app, string? projectPath)
    {
        // The DAML beside the host (the add-in's build copies it there) names the assembly and the classes.
        var root = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml")).Root!;
        var assembly = Assembly.Load(Path.GetFileNameWithoutExtension((string)root.Attribute("defaultAssembly")!));
        var defaultNamespace = (string)root.Attribute("defaultNamespace")!;
        object Create(XElement element)
        {
            var className = (string)element.Attribute("className")!;
            var fullName = className.StartsWith(defaultNamespace + ".", StringComparison.Ordinal) ? className : defaultNamespace + "." + className;
            return Activator.CreateInstance(assembly.GetType(fullName, throwOnError: true)!, nonPublic: true)!;
        }

        var module = root.Descendants(Daml + "insertModule").Single();
        FrameworkApplication.RegisterModule((string)module.Attribute("id")!, (Module)Create(module));

        if (projectPath is not null)
            await Project.OpenAsync(Path.GetFullPath(projectPath));
        else
            await Project.CreateAsync(new CreateProjectSettings
            {
                Name = "EmdsHost",
                LocationPath = Directory.CreateTempSubdirectory("emds-host-").FullName,
            });

        // The buttons in the order the tabs and groups place them; Pro polls their OnUpdate, so does the host.
        var controls = root.Descendants(Daml + "controls").Elements(Daml + "button").ToDictionary(b => (string)b.Attribute("id")!);
        var groups = root.Descendants(Daml + "groups").Elements(Daml + "group").ToDictionary(g => (string)g.Attribute("id")!);
        var toolbar = new ToolBar();
        var plugIns = new List<PlugIn>();
        foreach (var groupRef in root.Descendants(Daml + "tab").Elements(Daml + "group"))
        foreach (var buttonRef in groups[(string)groupRef.Attribute("refID")!].Elements(Daml + "button"))
        {
            var daml = controls[(string)buttonRef.Attribute("refID")!];
            var plugIn = (PlugIn)Create(daml);
            plugIns.Add(plugIn);
            var button = new System.Windows.Controls.Button
            {
                Content = (string)daml.Attribute("caption"),
                ToolTip = (string)daml.Element(Daml + "tooltip"),
            };
            button.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(PlugIn.Enabled)) { Source = plugIn });
            button.Click += (_, _) => plugIn.Click();
            toolbar.Items.Add(button);
        }
        var poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        poll.Tick += (_, _) => plugIns.ForEach(p => p.Update());
        poll.Start();

        // The dock pane: its view model registered under its DAML id, its content view bound to it and shown
        // while the pane is (the EMDS button activates it).
        var paneDaml = root.Descendants(Daml + "dockPane").Single();
        var pane = (DockPane)Create(paneDaml);
        FrameworkApplication.DockPaneManager.Register((string)paneDaml.Attribute("id")!, pane);
        var view = (FrameworkElement)Create(paneDaml.Element(Daml + "content")!);
        view.DataContext = pane;
        view.SetBinding(UIElement.VisibilityProperty,
            new Binding(nameof(DockPane.IsVisible)) { Source = pane, Converter = new BooleanToVisibilityConverter() });

        var layout = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        layout.Children.Add(toolbar);
        layout.Children.Add(view);
        var window = new Window
        {
            Title = $"{(string)paneDaml.Attribute("caption")} — {Project.Current?.URI}",
            Content = layout,
            Width = 1100,
            Height = 800,
        };
        window.Closed += (_, _) => app.Shutdown();
        app.MainWindow = window;
        window.Show();
    }
}
