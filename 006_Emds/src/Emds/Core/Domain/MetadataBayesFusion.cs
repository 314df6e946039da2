/*
 * Attaches BayesFusion details to one task through the required TaskId. The model file names,
 * descriptions, answer table names and symbology are each kept as one nullable string.
 */
namespace Emds.Core.Domain;

/// <summary>
/// Task-scoped metadata for a graphical BayesFusion bundle entry.
/// </summary>
public class MetadataBayesFusion
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public EmdsTask? Task { get; set; }

    public string? ModelFileNames { get; set; }
    public string? Descriptions { get; set; }
    public string? AnswerTableNames { get; set; }
    public string? Symbology { get; set; }
    public string? Comments { get; set; }
    public string? Misc { get; set; }
}
