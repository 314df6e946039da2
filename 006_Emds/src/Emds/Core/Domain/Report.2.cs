namespace Emds.Core.Domain;

/// <summary>
/// Metadata-derived stakeholder documentation generated at task or analysis
/// level.
/// </summary>
public class Report
{
    /// <summary>
    /// Not linked to a task or analysis by any key here.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? ReportName { get; set; }
    public string? ReportAuthor { get; set; }
    public string? ReportType { get; set; }
    public string? ReportDefinition { get; set; }
}
