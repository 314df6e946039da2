namespace NetWeaverNodeDisplay
{
    /// <summary>
    /// Plain data holder for one node: a display name, a name for the database side, and icon
    /// paths.
    /// </summary>
    public class NetweaverNode
    {
        public int Id { get; set; }

        public string DisplayName { get; set; }

        public string DatabaseName { get; set; }

        public string DocumentIcon { get; set; }

        public string Icon { get; set; }
    }

    /// <summary>
    /// Plain data holder for one cell and the database name it maps to.
    /// </summary>
    public class CellTemplate
    {
        public int CellId { get; set; }

        public string CellName { get; set; }

        public string DatabaseMappedName { get; set; }

        public string CellDocumentIcon { get; set; }

        public string CurrentValue { get; set; }
    }

    /// <summary>
    /// One row of the goal and calculation lists: name, value text, colour swatch and tooltip.
    /// </summary>
    public class NodeListItem
    {
        public string Name { get; set; }

        public string ValueText { get; set; }

        public System.Windows.Media.Brush Swatch { get; set; }

        public string ToolTipText { get; set; }
    }

    /// <summary>
    /// One node of the knowledge-base outline tree, with its child nodes.
    /// </summary>
    public class KbOutlineNode : NodeListItem
    {
        public bool IsExpanded { get; set; }

        public System.Collections.Generic.List<KbOutlineNode> Children { get; } = [];
    }
}
