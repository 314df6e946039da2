/*
 * Plain record of a named report; each new instance gets a fresh random Id.
 */
namespace Emds.Core.Domain;

public class Report
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ReportName { get; set; } = null!;
    public string? ReportAuthor { get; set; }
    public string? ReportType { get; set; }
    public string? ReportDefinition { get; set; }
}
