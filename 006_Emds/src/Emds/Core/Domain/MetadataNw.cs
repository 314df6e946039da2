/*
 * Links one NodeWeighting task, through the required TaskId, to the names of its influence,
 * influence rank and influence rank summary tables, with optional symbology and comments.
 */
namespace Emds.Core.Domain;

/// <summary>
/// Task-scoped metadata for a NodeWeighting step.
/// </summary>
public class MetadataNw
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public EmdsTask? Task { get; set; }

    public string? InfluenceTableName { get; set; }
    public string? InfluenceRankTableName { get; set; }
    public string? InfluenceRankSummaryTableName { get; set; }
    public string? Symbology { get; set; }
    public string? Comments { get; set; }
    public string? Misc { get; set; }
}
