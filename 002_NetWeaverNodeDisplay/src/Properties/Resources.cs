using System.Globalization;
using System.Reflection;
using System.Resources;

namespace NetWeaverNodeDisplay.Properties;

/// <summary>
/// Strongly-typed access to the embedded string resources.
/// </summary>
public static class Resources
{
	/// <summary>
	/// The base name must match the embedded resource name. If no resources are found under it,
	/// GetString throws MissingManifestResourceException instead of returning null.
	/// </summary>
	private static ResourceManager ResourceManager { get; } =
		new("NetWeaverNodeDisplay.Properties.Resources", typeof(Resources).Assembly);

	/// <summary>
	/// Culture used for resource lookups; the current UI culture is used when not set.
	/// </summary>
	public static CultureInfo Culture { get; set; }

	/// <summary>
	/// A key with no entry returns the key itself, so a missing string shows up as its name rather
	/// than as null.
	/// </summary>
	public static string ResourceString(string name)
	{
		return ResourceManager.GetString(name, Culture) ?? name;
	}

	public static string Format(string name, params object[] args)
	{
		// Always formats with CurrentUICulture, even when Culture is set to another culture, so
		// the text and its number formatting can come from different cultures. Too few arguments
		// for the placeholders throw FormatException.
		return string.Format(CultureInfo.CurrentUICulture, ResourceString(name), args);
	}

    /// <summary>
    ///   Looks up a localized string similar to Calculation Nodes.
    /// </summary>
    public static string CalculationNodes => ResourceString(nameof(CalculationNodes));

    /// <summary>
    ///   Looks up a localized string similar to Name.
    /// </summary>
    public static string CellName => ResourceString(nameof(CellName));

    /// <summary>
    ///   Looks up a localized string similar to Conditional Ignore.
    /// </summary>
    public static string ConditionalIgnore => ResourceString(nameof(ConditionalIgnore));

    /// <summary>
    ///   Looks up a localized string similar to Data Assignments.
    /// </summary>
    public static string DataAssignments => ResourceString(nameof(DataAssignments));

    /// <summary>
    ///   Looks up a localized string similar to Dependency Networks - Goals.
    /// </summary>
    public static string DependencyNetworksGoals => ResourceString(nameof(DependencyNetworksGoals));

    /// <summary>
    ///   Looks up a localized string similar to Dependency Overview.
    /// </summary>
    public static string DependencyOverview => ResourceString(nameof(DependencyOverview));

    /// <summary>
    ///   Looks up a localized string similar to Goals View.
    /// </summary>
    public static string GoalsView => ResourceString(nameof(GoalsView));

    /// <summary>
    ///   Looks up a localized string similar to Graph View.
    /// </summary>
    public static string GraphView => ResourceString(nameof(GraphView));

    /// <summary>
    ///   Looks up a localized string similar to Graphical View.
    /// </summary>
    public static string GraphicalView => ResourceString(nameof(GraphicalView));

    /// <summary>
    ///   Looks up a localized string similar to NetWeaver Viewer.
    /// </summary>
    public static string NetWeaverViewer => ResourceString(nameof(NetWeaverViewer));

    /// <summary>
    ///   Looks up a localized string similar to NetWeaver Views.
    /// </summary>
    public static string NetWeaverViews => ResourceString(nameof(NetWeaverViews));

    /// <summary>
    ///   Looks up a localized string similar to NetWeaver Visualizer.
    /// </summary>
    public static string NetWeaverVisualizer => ResourceString(nameof(NetWeaverVisualizer));

    /// <summary>
    ///   Looks up a localized string similar to Node Operations.
    /// </summary>
    public static string NodeOperations => ResourceString(nameof(NodeOperations));

    /// <summary>
    ///   Looks up a localized string similar to Outline View.
    /// </summary>
    public static string OutlineView => ResourceString(nameof(OutlineView));

    /// <summary>
    ///   Looks up a localized string similar to Permanent Ignore.
    /// </summary>
    public static string PermanentIgnore => ResourceString(nameof(PermanentIgnore));

    /// <summary>
    /// Each property looks up the key equal to its own name. Renaming a property also renames the
    /// key, so the resource entry must be renamed with it or the bare name is displayed.
    /// </summary>
    public static string SelectItemsMode => ResourceString(nameof(SelectItemsMode));
    public static string DrillDownMode => ResourceString(nameof(DrillDownMode));
    public static string SelectModeShort => ResourceString(nameof(SelectModeShort));
    public static string DrillDownModeShort => ResourceString(nameof(DrillDownModeShort));
    public static string SelectModeToolTip => ResourceString(nameof(SelectModeToolTip));
    public static string DrillDownToolTip => ResourceString(nameof(DrillDownToolTip));

    public static string ZoomInLabel => ResourceString(nameof(ZoomInLabel));
    public static string ZoomOutLabel => ResourceString(nameof(ZoomOutLabel));
    public static string ZoomFitLabel => ResourceString(nameof(ZoomFitLabel));

    public static string BackLabel => ResourceString(nameof(BackLabel));
    public static string FullViewerLabel => ResourceString(nameof(FullViewerLabel));
    public static string FullViewerToolTip => ResourceString(nameof(FullViewerToolTip));

    public static string VariableColumnHeader => ResourceString(nameof(VariableColumnHeader));
    public static string VariableValueHeader => ResourceString(nameof(VariableValueHeader));
    public static string BackToolTip => ResourceString(nameof(BackToolTip));

    public static string DetailsLabel => ResourceString(nameof(DetailsLabel));
    public static string NodeDetailsHeader => ResourceString(nameof(NodeDetailsHeader));
    public static string ChildrenHeader => ResourceString(nameof(ChildrenHeader));
    public static string NoSelectionHint => ResourceString(nameof(NoSelectionHint));
    public static string DrillHint => ResourceString(nameof(DrillHint));

    public static string ToggleConditionalIgnoreFlag => ResourceString(nameof(ToggleConditionalIgnoreFlag));
    public static string TogglePermanentIgnoreFlag => ResourceString(nameof(TogglePermanentIgnoreFlag));

    public static string Variables => ResourceString(nameof(Variables));
    /// <summary>
    /// Returned unformatted. Any placeholders are filled only when the key is passed through
    /// Format.
    /// </summary>
    public static string CurrentViewLabelFormat => ResourceString(nameof(CurrentViewLabelFormat));

    /// <summary>
    /// Looked up again on every read, so a change to Culture takes effect the next time the
    /// property is read.
    /// </summary>
    public static string ViewDocuments
    {
        get { return ResourceString(nameof(ViewDocuments)); }
    }
}
