using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Xml.Linq;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Emds.AddIn;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;

namespace Emds.Tests.AddIn;

/// <summary>The add-in's start: the classes Config.daml names, and the module's project bookkeeping.</summary>
[Collection(ArcGisHost.Name)]
public sealed class AddInStartTests : IDisposable
{
    private static readonly XNamespace Daml = "http://schemas.esri.com/DADF/Registry";
    private static readonly Assembly AddIn = typeof(EmdsModule).Assembly;
    private readonly string _folder = Directory.CreateTempSubdirectory("emds-start-").FullName;

    public void Dispose()
    {
        FrameworkApplication.UnloadModules();
        Project.CloseCurrent();
        ProjectWorkspaceContext.ClearCurrentProject(null);
        Directory.Delete(_folder, true);
    }

    /// <summary>Config.daml as the build lays it out beside the add-in.</summary>
    private static XElement LoadDaml()
    {
        var path = Path.Combine(Path.GetDirectoryName(AddIn.Location)!, "Config.daml");
        Assert.True(File.Exists(path), $"Config.daml is not beside the add-in: {path}");
        return XDocument.Load(path).Root!;
    }

    /// <summary>The full type name of a DAML class name: written in full, or relative to the default namespace.</summary>
    private static string FullName(XElement root, string className)
    {
        var ns = (string)root.Attribute("defaultNamespace")!;
        return className.StartsWith(ns + ".", StringComparison.Ordinal) ? className : ns + "." + className;
    }

    [Fact]
    public void ConfigDaml_NamesTheModuleDockPaneAndButtons_WithTheBasesProNeeds()
    {
        var root = LoadDaml();
        Assert.Equal(AddIn.GetName().Name + ".dll", (string)root.Attribute("defaultAssembly"));

        var module = Assert.Single(root.Descendants(Daml + "insertModule"));
        Assert.Equal("true", (string)module.Attribute("autoLoad"));
        Assert.True(typeof(ArcGIS.Desktop.Framework.Contracts.Module).IsAssignableFrom(AddIn.GetType(FullName(root, (string)module.Attribute("className")!), true)));

        var buttons = root.Descendants(Daml + "controls").Elements(Daml + "button").ToList();
        Assert.Equal(
            ["Emds.AddIn.Commands.ShowCreateStudyAreaButton", "Emds.AddIn.Commands.ShowEmdsMainButton",
             "Emds.AddIn.Commands.ShowPipelineBuilderButton", "Emds.AddIn.Commands.ShowTaskChoicesButton"],
            buttons.Select(b => FullName(root, (string)b.Attribute("className")!)).Order());
        foreach (var button in buttons)
            Assert.True(typeof(Button).IsAssignableFrom(AddIn.GetType(FullName(root, (string)button.Attribute("className")!), true)));
        // Every button sits in a group that a tab shows.
        var shownGroups = root.Descendants(Daml + "tab").Elements(Daml + "group").Select(g => (string)g.Attribute("refID")).ToHashSet();
        var placed = root.Descendants(Daml + "groups").Elements(Daml + "group")
            .Where(g => shownGroups.Contains((string)g.Attribute("id")))
            .SelectMany(g => g.Elements(Daml + "button").Select(b => (string)b.Attribute("refID")));
        Assert.Equal(buttons.Select(b => (string)b.Attribute("id")).Order(), placed.Order());

        var pane = Assert.Single(root.Descendants(Daml + "dockPane"));
        Assert.Equal("Emds_AddIn_MainDockpane", (string)pane.Attribute("id"));
        Assert.True(typeof(DockPane).IsAssignableFrom(AddIn.GetType(FullName(root, (string)pane.Attribute("className")!), true)));

        // The content view is a WPF UserControl: loading it needs WPF, which this runtime lacks, so its
        // base is read from the assembly's metadata.
        var content = FullName(root, (string)pane.Element(Daml + "content")!.Attribute("className")!);
        Assert.Equal("System.Windows.Controls.UserControl", BaseTypeNameFromMetadata(content));
    }

    private static string BaseTypeNameFromMetadata(string fullName)
    {
        using var pe = new PEReader(File.OpenRead(AddIn.Location));
        var md = pe.GetMetadataReader();
        foreach (var handle in md.TypeDefinitions)
        {
            var type = md.GetTypeDefinition(handle);
            if (md.GetString(type.Namespace) + "." + md.GetString(type.Name) != fullName)
                continue;
            Assert.Equal(HandleKind.TypeReference, type.BaseType.Kind);
            var baseType = md.GetTypeReference((TypeReferenceHandle)type.BaseType);
            return md.GetString(baseType.Namespace) + "." + md.GetString(baseType.Name);
        }
        throw new Xunit.Sdk.XunitException($"{fullName} is not defined in {AddIn.GetName().Name}");
    }

    [Fact]
    public async Task Module_FollowsTheOpenProject_IntoTheWorkspaceContext()
    {
        Assert.True(FrameworkApplication.RegisterModule("Emds_AddIn_Module", new EmdsModule()));

        var first = await Project.CreateAsync(new CreateProjectSettings { Name = "forest", LocationPath = _folder });
        Assert.True(WorkspaceProjectAssociationResolver.SamePath(first.URI, ProjectWorkspaceContext.CurrentProjectPath));

        var second = await Project.CreateAsync(new CreateProjectSettings { Name = "river", LocationPath = _folder });
        Assert.True(WorkspaceProjectAssociationResolver.SamePath(second.URI, ProjectWorkspaceContext.CurrentProjectPath));

        Project.CloseCurrent();
        Assert.Null(ProjectWorkspaceContext.CurrentProjectPath);

        await Project.OpenAsync(first.URI);
        Assert.True(WorkspaceProjectAssociationResolver.SamePath(first.URI, ProjectWorkspaceContext.CurrentProjectPath));

        // Unloaded, the module no longer follows the project.
        FrameworkApplication.UnloadModules();
        Project.CloseCurrent();
        Assert.True(WorkspaceProjectAssociationResolver.SamePath(first.URI, ProjectWorkspaceContext.CurrentProjectPath));
    }

    [Fact]
    public void StartupScreens_WhatsNewOncePerVersion_UpdatePromptOncePerNewVersion()
    {
        Assert.True(EmdsModule.ShouldShowWhatsNew(null));
        Assert.True(EmdsModule.ShouldShowWhatsNew("9.0.0"));
        Assert.False(EmdsModule.ShouldShowWhatsNew(Emds.Core.VersionInfo.SemVer));

        var newer = new UpdateCheckResult(new UpdateFeed("10.1.0", "https://updates.example/emds.msi", null), true, "10.1.0 is available");
        Assert.True(EmdsModule.ShouldPromptForUpdate(newer, null));
        Assert.True(EmdsModule.ShouldPromptForUpdate(newer, "10.0.5"));
        Assert.False(EmdsModule.ShouldPromptForUpdate(newer, "10.1.0"));
        Assert.False(EmdsModule.ShouldPromptForUpdate(new UpdateCheckResult(new UpdateFeed("10.0.0", null, null), false, "up to date"), null));
        Assert.False(EmdsModule.ShouldPromptForUpdate(new UpdateCheckResult(null, false, "check failed"), null));
    }
}
