/*
 * Exposes the add-in's localized strings as static properties, each looking itself up by its own
 * name through one shared ResourceManager over this assembly's embedded resources. Every lookup
 * goes through ResourceString, which applies the settable Culture. Format adds composite
 * formatting on top of it. Nothing is cached, so a change to Culture applies to the very next
 * read.
 */
using System.Globalization;
using System.Resources;

namespace Emds.AddIn.Properties;

/// <summary>
/// Strongly-typed access to the add-in's string resources (Properties/Resources.resx).
/// </summary>
public static class Resources
{
    /// <summary>
    /// The base name must match the embedded resource's manifest name. If it does not, the
    /// ResourceManager finds no neutral resources and GetString throws
    /// MissingManifestResourceException instead of falling back to the key.
    /// </summary>
    private static ResourceManager ResourceManager { get; } =
        new("Emds.AddIn.Properties.Resources", typeof(Resources).Assembly);

    /// <summary>Culture used for resource lookups; the current UI culture is used when not set.</summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>A key with no entry returns the key itself, so a missing string shows up as its name.</summary>
    public static string ResourceString(string name) => ResourceManager.GetString(name, Culture) ?? name;

    /// <summary>
    /// The template comes from ResourceString, and its arguments are formatted with Culture or else
    /// the UI culture, not CurrentCulture. For a template such as "{0} of {1}", args 2 and 5 give
    /// "2 of 5". A template with more placeholders than args throws FormatException. A missing key
    /// yields the bare name as the template, so the args are not shown.
    /// </summary>
    public static string Format(string name, params object?[] args)
        => string.Format(Culture ?? CultureInfo.CurrentUICulture, ResourceString(name), args);

    /// <summary>
    /// Each property passes nameof of itself as the key, so renaming a property also renames the
    /// key it reads. The resx entry must be renamed with it, or the property returns its own name.
    /// </summary>
    public static string ScenarioBuilderTitle => ResourceString(nameof(ScenarioBuilderTitle));
    public static string ScenarioBuilderPathDescription => ResourceString(nameof(ScenarioBuilderPathDescription));
    public static string ScenarioBuilderPreviewPathDescription => ResourceString(nameof(ScenarioBuilderPreviewPathDescription));
    public static string ScenarioBuilderPreviewRunNotes => ResourceString(nameof(ScenarioBuilderPreviewRunNotes));
    public static string ScenarioBuilderPromotedScenarioLabel => ResourceString(nameof(ScenarioBuilderPromotedScenarioLabel));
    public static string ScenarioBuilderTaskPathLabel => ResourceString(nameof(ScenarioBuilderTaskPathLabel));
    // Scenario sandbox window
    public static string ScenarioBuilderCompareFailed => ResourceString(nameof(ScenarioBuilderCompareFailed));
    public static string ScenarioBuilderCompareOpenFailed => ResourceString(nameof(ScenarioBuilderCompareOpenFailed));
    public static string ScenarioBuilderEditTaskSettingsFailed => ResourceString(nameof(ScenarioBuilderEditTaskSettingsFailed));
    public static string ScenarioBuilderOpenPipelineFailed => ResourceString(nameof(ScenarioBuilderOpenPipelineFailed));
    public static string ScenarioBuilderOpeningCompare => ResourceString(nameof(ScenarioBuilderOpeningCompare));
    public static string ScenarioBuilderOpeningTaskSettings => ResourceString(nameof(ScenarioBuilderOpeningTaskSettings));
    public static string ScenarioBuilderOpeningTestCompare => ResourceString(nameof(ScenarioBuilderOpeningTestCompare));
    public static string ScenarioBuilderPreparingPreview => ResourceString(nameof(ScenarioBuilderPreparingPreview));
    public static string ScenarioBuilderPreparingScenario => ResourceString(nameof(ScenarioBuilderPreparingScenario));
    public static string ScenarioBuilderPreparingTest => ResourceString(nameof(ScenarioBuilderPreparingTest));
    public static string ScenarioBuilderPreviewCompleted => ResourceString(nameof(ScenarioBuilderPreviewCompleted));
    public static string ScenarioBuilderPreviewFailed => ResourceString(nameof(ScenarioBuilderPreviewFailed));
    public static string ScenarioBuilderRunFailedMessage => ResourceString(nameof(ScenarioBuilderRunFailedMessage));
    public static string ScenarioBuilderRunPreviewFirst => ResourceString(nameof(ScenarioBuilderRunPreviewFirst));
    public static string ScenarioBuilderRunTestFirst => ResourceString(nameof(ScenarioBuilderRunTestFirst));
    public static string ScenarioBuilderScenarioCompleted => ResourceString(nameof(ScenarioBuilderScenarioCompleted));
    public static string ScenarioBuilderScenarioFailed => ResourceString(nameof(ScenarioBuilderScenarioFailed));
    public static string ScenarioBuilderTaskSettingsFailed => ResourceString(nameof(ScenarioBuilderTaskSettingsFailed));
    public static string ScenarioBuilderTaskSettingsUnchanged => ResourceString(nameof(ScenarioBuilderTaskSettingsUnchanged));
    public static string ScenarioBuilderTestFailed => ResourceString(nameof(ScenarioBuilderTestFailed));
    public static string ScenarioBuilderTestRunFailedMessage => ResourceString(nameof(ScenarioBuilderTestRunFailedMessage));
    public static string ScenarioBuilderTaskPathRunNotes => ResourceString(nameof(ScenarioBuilderTaskPathRunNotes));
    public static string ScenarioBuilderWorkflowPathDescription => ResourceString(nameof(ScenarioBuilderWorkflowPathDescription));
    /// <summary>
    /// This key is named for the pipeline builder but is read through the same lookup as the
    /// scenario strings around it.
    /// </summary>
    public static string PipelineBuilderPromotedScenarioNotes => ResourceString(nameof(PipelineBuilderPromotedScenarioNotes));
    public static string LoadingWorkspaces => ResourceString(nameof(LoadingWorkspaces));
    public static string NoWorkspaces => ResourceString(nameof(NoWorkspaces));
    /// <summary>
    /// Singular and plural are two separate keys, and nothing here picks one by count.
    /// </summary>
    public static string WorkspaceSingular => ResourceString(nameof(WorkspaceSingular));
    public static string WorkspacePlural => ResourceString(nameof(WorkspacePlural));
}
