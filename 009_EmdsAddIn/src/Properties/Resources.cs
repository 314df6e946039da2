using System.Globalization;
using System.Resources;

namespace Emds.AddIn.Properties;

/// <summary>
/// Strongly-typed access to the add-in's string resources (Properties/Resources.resx).
/// </summary>
public static class Resources
{
    private static ResourceManager ResourceManager { get; } =
        new("Emds.AddIn.Properties.Resources", typeof(Resources).Assembly);

    /// <summary>Culture used for resource lookups; the current UI culture is used when not set.</summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>A key with no entry returns the key itself, so a missing string shows up as its name.</summary>
    public static string ResourceString(string name) => ResourceManager.GetString(name, Culture) ?? name;

    public static string Format(string name, params object?[] args)
        => string.Format(Culture ?? CultureInfo.CurrentUICulture, ResourceString(name), args);

    public static string ScenarioBuilderTitle => ResourceString(nameof(ScenarioBuilderTitle));
    public static string ScenarioBuilderPathDescription => ResourceString(nameof(ScenarioBuilderPathDescription));
    public static string ScenarioBuilderPreviewPathDescription => ResourceString(nameof(ScenarioBuilderPreviewPathDescription));
    public static string ScenarioBuilderPreviewRunNotes => ResourceString(nameof(ScenarioBuilderPreviewRunNotes));
    public static string ScenarioBuilderPromotedScenarioLabel => ResourceString(nameof(ScenarioBuilderPromotedScenarioLabel));
    public static string ScenarioBuilderTaskPathLabel => ResourceString(nameof(ScenarioBuilderTaskPathLabel));
    public static string ScenarioBuilderTaskPathRunNotes => ResourceString(nameof(ScenarioBuilderTaskPathRunNotes));
    public static string ScenarioBuilderWorkflowPathDescription => ResourceString(nameof(ScenarioBuilderWorkflowPathDescription));
    public static string PipelineBuilderPromotedScenarioNotes => ResourceString(nameof(PipelineBuilderPromotedScenarioNotes));
    public static string LoadingWorkspaces => ResourceString(nameof(LoadingWorkspaces));
    public static string NoWorkspaces => ResourceString(nameof(NoWorkspaces));
    public static string WorkspaceSingular => ResourceString(nameof(WorkspaceSingular));
    public static string WorkspacePlural => ResourceString(nameof(WorkspacePlural));
}
