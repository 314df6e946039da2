/*
 * Builds an Office Open XML workbook by hand as a zip package. ExportTablesToXlsxAsync writes the
 * content-types list, the package and workbook relationship parts, the workbook, the styles and
 * then one worksheet part per table. Parts are numbered in table order, so sheetN.xml, its
 * Override entry, relationship rIdN and sheetId N all refer to the Nth table. SheetNames, CellRef
 * and Cell turn names, positions and values into legal sheet names, cell references and typed
 * cells. ToDataTable lets object lists reach the same export.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security;

namespace Emds.AddIn.Services;

/// <summary>
/// Writes DataTables as worksheets of one Excel workbook (.xlsx, Office Open XML), one sheet per
/// table named after it; numbers and dates stay numbers, everything else is text.
/// </summary>
public static class SpreadsheetExportService
{
    /// <summary>
    /// A table of the items' public properties (one column per property, in declaration order),
    /// for grids bound to plain objects rather than a DataView.
    /// </summary>
    public static DataTable ToDataTable(IEnumerable items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var table = new DataTable();
        // The column set comes from the first non-null item and is fixed from then on; an empty or
        // all-null sequence gives a table with no columns and no rows.
        PropertyInfo[]? properties = null;
        foreach (var item in items)
        {
            // Null items add no row.
            if (item is null) continue;
            if (properties is null)
            {
                properties = item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToArray();
                foreach (var property in properties)
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    // Nullable types are unwrapped, so an int? property becomes an int column
                    // holding DBNull for nulls. Types IsCellType rejects, such as enums or
                    // TimeSpan, get a string column.
                    table.Columns.Add(property.Name, IsCellType(type) ? type : typeof(string));
                }
            }
            var row = table.NewRow();
            foreach (var property in properties)
            {
                // A later item whose type does not carry a property declared on the first item's
                // type gets DBNull in that column instead of a reflection exception.
                var value = property.DeclaringType!.IsInstanceOfType(item) ? property.GetValue(item) : null;
                var column = table.Columns[property.Name]!;
                // Values bound for a string column are converted with the current culture, so a
                // TimeSpan or an enum is stored as its display text.
                row[column] = value is null ? DBNull.Value
                    : column.DataType == typeof(string) && value is not string ? Convert.ToString(value, CultureInfo.CurrentCulture) ?? ""
                    : value;
            }
            table.Rows.Add(row);
        }
        return table;
    }

    /// <summary>Writes the tables as the sheets of a new workbook at <paramref name="path"/> (replacing it).</summary>
    public static async Task ExportTablesToXlsxAsync(IReadOnlyList<DataTable> tables, string path, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // An empty list is rejected before any file is created.
        if (tables.Count == 0) throw new ArgumentException("At least one table is needed.", nameof(tables));

        var names = SheetNames(tables.Select(t => t.TableName));
        // Everything goes to a sibling .tmp file first. If writing throws or is cancelled, the
        // file at path is left as it was.
        var temp = path + ".tmp";
        await using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            // The content-types part must list every sheet part, so it is built from the table
            // count.
            await WriteEntryAsync(zip, "[Content_Types].xml", ContentTypes(tables.Count), ct);
            await WriteEntryAsync(zip, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>", ct);
            await WriteEntryAsync(zip, "xl/workbook.xml", Workbook(names), ct);
            // Sheet relationships are rId1..rIdN in table order, matching the r:id values Workbook
            // writes.
            await WriteEntryAsync(zip, "xl/_rels/workbook.xml.rels", WorkbookRels(tables.Count), ct);
            await WriteEntryAsync(zip, "xl/styles.xml", Styles, ct);
            for (var i = 0; i < tables.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // The part name sheet{i + 1} matches the Override and relationship built for the
                // same index.
                var entry = zip.CreateEntry($"xl/worksheets/sheet{i + 1}.xml", CompressionLevel.Optimal);
                await using var stream = entry.Open();
                // UTF8Encoding(false) writes no byte-order mark before the XML declaration.
                await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
                await WriteSheetAsync(writer, tables[i], ct);
            }
        }
        // The overwrite flag replaces an existing workbook only after the package is complete.
        File.Move(temp, path, true);
    }

    /// <summary>Excel's sheet-name rules: at most 31 characters, none of []:*?/\, unique ignoring case.</summary>
    internal static IReadOnlyList<string> SheetNames(IEnumerable<string?> wanted)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        var index = 0;
        foreach (var raw in wanted)
        {
            index++;
            // Forbidden and control characters are dropped, then apostrophes and spaces are
            // trimmed from both ends. For example, "Q1/Q2 'Scores'" becomes "Q1Q2 'Scores".
            var name = new string((raw ?? "").Where(c => "[]:*?/\\".IndexOf(c) < 0 && !char.IsControl(c)).ToArray()).Trim('\'', ' ');
            // index counts every input, blanks included, so a blank third table name becomes
            // "Sheet3".
            if (name.Length == 0) name = "Sheet" + index;
            if (name.Length > 31) name = name[..31];
            var candidate = name;
            // A duplicate, ignoring case, gets " (2)", " (3)" and so on. The base is cut short so
            // the result still fits in 31 characters: a 31-character name keeps 27 characters plus
            // " (2)". A generated "Sheet3" that collides with a real name is suffixed the same
            // way.
            for (var n = 2; !used.Add(candidate); n++)
            {
                var suffix = " (" + n + ")";
                candidate = (name.Length + suffix.Length > 31 ? name[..(31 - suffix.Length)] : name) + suffix;
            }
            names.Add(candidate);
        }
        return names;
    }

    private static async Task WriteSheetAsync(StreamWriter writer, DataTable table, CancellationToken ct)
    {
        // The header row is row 1, with each column name written as bold text (style 1).
        await writer.WriteAsync("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        var columns = table.Columns.Cast<DataColumn>().ToList();
        await writer.WriteAsync("<row r=\"1\">");
        for (var c = 0; c < columns.Count; c++)
            await writer.WriteAsync(TextCell(CellRef(c, 1), columns[c].ColumnName, 1));
        await writer.WriteAsync("</row>");
        // r counts only the rows actually written, so skipping a deleted row leaves no gap in row
        // numbers.
        var r = 1;
        foreach (DataRow row in table.Rows)
        {
            // Deleted rows are skipped because reading a deleted DataRow's current values throws.
            if (row.RowState == DataRowState.Deleted) continue;
            ct.ThrowIfCancellationRequested();
            r++;
            await writer.WriteAsync($"<row r=\"{r}\">");
            for (var c = 0; c < columns.Count; c++)
                await writer.WriteAsync(Cell(CellRef(c, r), row[columns[c]]));
            await writer.WriteAsync("</row>");
        }
        await writer.WriteAsync("</sheetData></worksheet>");
    }

    /// <summary>
    /// Null and DBNull produce no element at all, so the cell stays blank. Dates become OLE
    /// Automation serial numbers with date style 2. NaN and infinities are written as text, because
    /// a numeric cell cannot hold them, and these cases must come before the general numeric case.
    /// Numbers use the invariant culture so the decimal separator is always a period. Anything
    /// else, chars included, becomes current-culture text.
    /// </summary>
    private static string Cell(string reference, object? value) => value switch
    {
        null or DBNull => string.Empty,
        bool flag => $"<c r=\"{reference}\" t=\"b\"><v>{(flag ? 1 : 0)}</v></c>",
        DateTime date => $"<c r=\"{reference}\" s=\"2\"><v>{date.ToOADate().ToString("R", CultureInfo.InvariantCulture)}</v></c>",
        double d when !double.IsFinite(d) => TextCell(reference, d.ToString(CultureInfo.InvariantCulture), 0),
        float f when !float.IsFinite(f) => TextCell(reference, f.ToString(CultureInfo.InvariantCulture), 0),
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal =>
            $"<c r=\"{reference}\"><v>{Convert.ToString(value, CultureInfo.InvariantCulture)}</v></c>",
        _ => TextCell(reference, Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty, 0),
    };

    /// <summary>
    /// Inline strings avoid a shared-strings part. Style 0 is the default, so no s attribute is
    /// written.
    /// </summary>
    private static string TextCell(string reference, string text, int style) =>
        $"<c r=\"{reference}\" t=\"inlineStr\"{(style == 0 ? "" : $" s=\"{style}\"")}><is><t xml:space=\"preserve\">{Escape(text)}</t></is></c>";

    /// <summary>XML-escaped, with characters XML 1.0 cannot carry left out.</summary>
    private static string Escape(string text) =>
        SecurityElement.Escape(new string(text.Where(c => c is '\t' or '\n' or '\r' || c >= ' ' && c != '\uFFFE' && c != '\uFFFF').ToArray())) ?? "";

    /// <summary>A1-style reference: column index 0 → A, 26 → AA.</summary>
    internal static string CellRef(int column, int row)
    {
        // Bijective base 26, where each step takes (n - 1) % 26 as a letter. Column 27: n = 28
        // gives 'B' and then n = 1, which gives 'A', so the result is "AB". Column 25: n = 26
        // gives 'Z' and then n = 0, so the result is "Z".
        var letters = string.Empty;
        for (var n = column + 1; n > 0; n = (n - 1) / 26)
            letters = (char)('A' + (n - 1) % 26) + letters;
        return letters + row.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// IsPrimitive admits bool, char and the integer and floating types, so these keep their own
    /// column type; Cell then writes chars as text.
    /// </summary>
    private static bool IsCellType(Type type) => type.IsPrimitive || type == typeof(decimal) || type == typeof(string) || type == typeof(DateTime);

    private static async Task WriteEntryAsync(ZipArchive zip, string name, string content, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // In create mode a ZipArchive allows only one open entry at a time, so each stream is
        // disposed before the next entry is created.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
        await writer.WriteAsync(content);
    }

    private static string ContentTypes(int sheets) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
        "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
        "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
        "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
        string.Concat(Enumerable.Range(1, sheets).Select(i =>
            $"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) +
        "</Types>";

    private static string Workbook(IReadOnlyList<string> names) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>" +
        string.Concat(names.Select((name, i) => $"<sheet name=\"{Escape(name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) +
        "</sheets></workbook>";

    /// <summary>
    /// The styles relationship takes rId{sheets + 1}, just past the last sheet, so it never
    /// collides with a sheet's id.
    /// </summary>
    private static string WorkbookRels(int sheets) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
        string.Concat(Enumerable.Range(1, sheets).Select(i =>
            $"<Relationship Id=\"rId{i}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>")) +
        $"<Relationship Id=\"rId{sheets + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>";

    // Style 0: default; 1: bold header; 2: date (built-in number format 22, "m/d/yy h:mm").
    private const string Styles =
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
        "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
        "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
        "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
        "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
        "<cellXfs count=\"3\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
        "<xf numFmtId=\"22\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/></cellXfs>" +
        "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>";
}
