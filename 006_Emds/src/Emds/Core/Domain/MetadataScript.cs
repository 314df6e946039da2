/*
 * Stores a script step for one task through the required TaskId. The script text can be kept
 * inline in ScriptCode, beside its file name and engine type, and all of these are optional.
 */
namespace Emds.Core.Domain;

/// <summary>
/// Task-scoped metadata for a Script workflow step.
/// </summary>
public class MetadataScript
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public EmdsTask? Task { get; set; }

    public string? ScriptName { get; set; }
    public string? ScriptCode { get; set; }
    public string? ScriptFileName { get; set; }
    public string? ScriptEngineType { get; set; }
    public string? Symbology { get; set; }
    public string? Comments { get; set; }
    public string? Misc { get; set; }
}
