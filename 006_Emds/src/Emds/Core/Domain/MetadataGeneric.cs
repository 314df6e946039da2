namespace Emds.Core.Domain;

/// <summary>
/// Task-scoped metadata for a Generic workflow step.
/// </summary>
public class MetadataGeneric
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public EmdsTask? Task { get; set; }

    /// <summary>
    /// All fields optional; a generic step needs no set structure.
    /// </summary>
    public string? StepName { get; set; }
    public string? StepDetails { get; set; }
    public string? StepDescription { get; set; }
    public string? Comments { get; set; }
    public string? Misc { get; set; }
}
