/*
 * Shortens an XML-serialized DataTable to its first previewLimit rows. The input string is
 * returned unchanged when it is blank, when the limit is zero or less, when the row count is
 * already within the limit, or when reading or writing throws.
 */
using System.Data;

namespace Emds.AddIn.Services;

public static class WorkflowInputPreviewLimiter
{
    public static string? ApplyLimit(string? inputTableXml, int previewLimit)
    {
        if (string.IsNullOrWhiteSpace(inputTableXml) || previewLimit <= 0) return inputTableXml;
        try
        {
            var source = new DataTable();
            using (var reader = new StringReader(inputTableXml))
                source.ReadXml(reader);
            // For example, a limit of 50 and 30 rows returns the original string as it is.
            if (source.Rows.Count <= previewLimit) return inputTableXml;

            // Clone copies columns and schema but no rows. A table with no name is written as
            // "Input".
            var preview = source.Clone();
            preview.TableName = string.IsNullOrWhiteSpace(source.TableName) ? "Input" : source.TableName;
            for (var index = 0; index < previewLimit && index < source.Rows.Count; index++)
                preview.ImportRow(source.Rows[index]);

            using var writer = new StringWriter();
            // WriteSchema embeds the schema so the preview can be read back with its column types.
            preview.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }
        catch
        {
            return inputTableXml;
        }
    }
}
