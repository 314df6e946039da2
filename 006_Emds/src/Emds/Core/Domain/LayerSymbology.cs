namespace Emds.Core.Domain;

/// <summary>
/// Per-layer cached symbology, keyed by layer name + workspace.
/// </summary>
public class LayerSymbology
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public Workspace? Workspace { get; set; }

    public string LayerName { get; set; } = string.Empty;
    /// <summary>
    /// Empty array rather than null when nothing is cached.
    /// </summary>
    public byte[] LayerSerialized { get; set; } = Array.Empty<byte>();
}
