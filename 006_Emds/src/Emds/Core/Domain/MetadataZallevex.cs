/*
 * Ties one ZALLEVEX task, through the required TaskId, to text fields for its Prolog and KSL file
 * names, with optional symbology and comments.
 */
namespace Emds.Core.Domain;

/// <summary>
/// Task-scoped metadata for an ZALLEVEX step.
/// </summary>
public class MetadataZallevex
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public EmdsTask? Task { get; set; }

    public string? PrologFileNames { get; set; }
    public string? KslFileNames { get; set; }
    public string? Symbology { get; set; }
    public string? Comments { get; set; }
    public string? Misc { get; set; }
}
