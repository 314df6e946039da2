/*
 * Holds the details of one CDP prioritization step, linked to a single task through the required
 * TaskId. Every count is a nullable int, so an unset count stays distinct from zero. The
 * validation figures come in pairs, such as ValidationUnknownCount and ValidationUnknown. The
 * database connection type and connection string are kept as plain text.
 */
namespace Emds.Core.Domain;

/// <summary>
/// Task-scoped metadata for a CDP prioritization step.
/// </summary>
public class MetadataCdp
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public EmdsTask? Task { get; set; }

    public string? PrioritizationName { get; set; }
    public int? ValidationUnratedCount { get; set; }
    public int? ValidationUnrated { get; set; }
    public int? ValidationUnknownCount { get; set; }
    public int? ValidationUnknown { get; set; }
    public int? ValidationOffScaleCount { get; set; }
    public int? ValidationOffScale { get; set; }
    public int? RecordCount { get; set; }
    public int? OffScaleCount { get; set; }
    public int? UnratedCount { get; set; }
    public int? FieldsCount { get; set; }
    public int? NumberOfRules { get; set; }
    public string? PaDatabaseConnectionType { get; set; }
    public string? PaDatabaseConnectionString { get; set; }
    public string? OriginalInputTableName { get; set; }
    public string? InputTableUpdated { get; set; }
    public string? DisplayField { get; set; }
    public string? Symbology { get; set; }
    public string? Comments { get; set; }
    public string? Misc { get; set; }
}
