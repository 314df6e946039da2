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
    }
}
