/*
 * A study groups analyses inside one workspace, with optional output and reference layer names and
 * a JSON metadata string; both timestamps start at the UTC construction time.
 */
namespace Emds.Core.Domain;
public class Study
{
    public Guid StudyId { get; set; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public Workspace Workspace { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public string? Comments { get; set; }
    public string? OutputLayerName { get; set; }

    public string? ReferenceLayerName { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // JSON blob for study metadata
    public string? Metadata { get; set; }

    // Collection of analyses within this study
    public List<Analysis> Analyses { get; set; } = new();
}
