namespace Emds.Core.Domain;

/// <summary>
/// A container grouping related tasks and persisting the output layer group
/// reference for map rehydration.
/// </summary>
public class Analysis
{
    /// <summary>
    /// A fresh ID is generated on construction, so loading code must overwrite it with the stored
    /// value.
    /// </summary>
    public Guid AnalysisId { get; set; } = Guid.NewGuid();
    public Guid StudyId { get; set; }
    public Study? Study { get; set; }
    public Guid WorkspaceId { get; set; }
    public Workspace? Workspace { get; set; }

    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Metadata { get; set; }
    public string? OutputLayerName { get; set; }
    /// <summary>
    /// Both timestamps are UTC, and nothing here updates UpdatedAt on change.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public List<EmdsTask> Tasks { get; set; } = new();
}
