namespace Emds.AddIn.Views;

/// <summary>One editable row: a config key and its text value.</summary>
public sealed class PipelineRunOptionRow
{
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Settable so the grid's two-way Value column can write edits back. Name stays fixed once the
    /// row is built.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}
