namespace Emds.AddIn.Presentation;

/// <summary>Topic ids of the pane's help (MainPaneHelpCatalog).</summary>
internal static class MainPaneHelpTopicKeys
{
    public const string Workspace = "workspace";
}
