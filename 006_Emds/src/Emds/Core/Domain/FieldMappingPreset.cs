namespace Emds.Core.Domain;

/// <summary>
/// A mapping between input table columns and EMDS canonical names
/// (e.g., ModelName, NodeName, Weight).
/// </summary>
public class FieldMappingPreset
{
    public Guid PresetId { get; set; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public Workspace? Workspace { get; set; }

    public string EngineType { get; set; } = string.Empty;
    /// <summary>
    /// Engine type, model and input table together pick the preset to apply.
    /// </summary>
    public string ModelIdentifier { get; set; } = string.Empty;
    public string InputTableName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty JSON array, so an unset preset still parses as no mappings.
    /// </summary>
    public string Payload { get; set; } = "[]";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
