namespace NetWeaverNodeDisplay.Properties
{
    public static class Resources
    {
        private static readonly System.Resources.ResourceManager ResourceManager
            = new System.Resources.ResourceManager("NetWeaverNodeDisplay.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        public static System.Globalization.CultureInfo Culture { get; set; }

        public static string ResourceString(string name)
            => ResourceManager.GetString(name, Culture) ?? name;

        public static string Format(string name, params object[] args)
            => string.Format(System.Globalization.CultureInfo.CurrentUICulture, ResourceString(name), args);

        /// <summary>
        ///   Looks up a localized string similar to Calculation Nodes.
        /// </summary>
        public static string CalculationNodes
            => ResourceString("CalculationNodes");

        /// <summary>
        ///   Looks up a localized string similar to : .
        /// </summary>
        public static string CellName
            => ResourceString("CellName");

        /// <summary>
        ///   Looks up a localized string similar to Conditional Ignore.
        /// </summary>
        public static string ConditionalIgnore
            => ResourceString("ConditionalIgnore");

        /// <summary>
        ///   Looks up a localized string similar to Data Assignments.
        /// </summary>
        public static string DataAssignments
            => ResourceString("DataAssignments");

        /// <summary>
        ///   Looks up a localized string similar to Dependency Networks and Goals.
        /// </summary>
        public static string DependencyNetworksGoals
            => ResourceString("DependencyNetworksGoals");

        /// <summary>
        ///   Looks up a localized string similar to NetWeaver Dependency Overview.
        /// </summary>
        public static string DependencyOverview
            => ResourceString("DependencyOverview");

        /// <summary>
        ///   Looks up a localized string similar to NetWeaver Goals.
        /// </summary>
        public static string GoalsView
            => ResourceString("GoalsView");

        /// <summary>
        ///   Looks up a localized string similar to Dependency Network Graph View.
        /// </summary>
        public static string GraphView
            => ResourceString("GraphView");
        /// <summary>
        ///   Looks up a localized string similar to Graphical View.
        /// </summary>
        public static string GraphicalView
            => ResourceString("GraphicalView");

        /// <summary>
        ///   Looks up a localized string similar to NetWeaver View.
        /// </summary>
        public static string NetWeaverViewer
            => ResourceString("NetWeaverViewer");

        /// <summary>
        ///   Looks up a localized string similar to NetWeaver Views.
        /// </summary>
        public static string NetWeaverViews
            => ResourceString("NetWeaverViews");

        /// <summary>
        ///   Looks up a localized string similar to NetWeaver Visualizer.
        /// </summary>
        public static string NetWeaverVisualizer
            => ResourceString("NetWeaverVisualizer");

        /// <summary>
        ///   Looks up a localized string similar to Node Operations.
        /// </summary>
        public static string NodeOperations
            => ResourceString("NodeOperations");

        /// <summary>
        ///   Looks up a localized string similar to NetWeaver Views.
        /// </summary>
        public static string OutlineView
            => ResourceString("OutlineView");

        /// <summary>
        ///   Looks up a localized string similar to Permanent Ignore.
        /// </summary>
        public static string PermanentIgnore
            => ResourceString("PermanentIgnore");

        /// <summary>
        ///   Looks up a localized string similar to Select Items.
        /// </summary>
        public static string SelectItemsMode
            => ResourceString("SelectItemsMode");

        /// <summary>
        ///   Looks up a localized string similar to Drilldown items.
        /// </summary>
        public static string DrillDownMode
            => ResourceString("DrillDownMode");

        /// <summary>
        ///   Looks up a localized string similar to Toggle Conditional Ignore.
        /// </summary>
        public static string ToggleConditionalIgnoreFlag
            => ResourceString("ToggleConditionalIgnoreFlag");

        /// <summary>
        ///   Looks up a localized string similar to Toggle Permanant Ignore.
        /// </summary>
        public static string TogglePermanentIgnoreFlag
            => ResourceString("TogglePermanentIgnoreFlag");

        /// <summary>
        ///   Looks up a localized string similar to Variables.
        /// </summary>
        public static string Variables
            => ResourceString("Variables");

        /// <summary>
        ///   Looks up a localized string similar to View Documents.
        /// </summary>
        public static string ViewDocuments
            => ResourceString("ViewDocuments");
    }
}
