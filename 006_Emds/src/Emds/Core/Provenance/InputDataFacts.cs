using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;

namespace Emds.Core.Provenance;

/// <summary>
/// The schema shape of a data source: its row count, and its field names with types once
/// collapsed to a small set of families. A source is the input an action read, or the data a
/// process state produced. The actions inspect the data they read already; this recomputes
/// nothing and invokes nothing external. Shape is all that is recorded, so no value — and no
/// observation — ever reaches a profile, the log, or the package.
/// </summary>
public static class InputDataFacts
{
    /// <summary>
    /// The field families: closed, because the comparison depends on naming the same family
    /// the same way in every run. New types map into an existing family where that describes
    /// them; a field whose type maps to none is said to be "other" rather than invented a name.
    /// </summary>
    public static readonly IReadOnlyList<string> Families =
        ["integer", "real", "text", "date", "bool", "other"];

    /// <summary>
    /// Geometry and identity fields: they name nothing the data records, and the rows that
    /// carry them are already counted. Excluded case-insensitively everywhere the fields are
    /// produced, read, and hashed, so the fingerprint describes the same set in every mode.
    /// </summary>
    private static readonly HashSet<string> Excluded = new(StringComparer.Ordinal)
    {
        "wkt", "shape", "geometry", "geom", "the_geom",
        "fid", "objectid", "ogc_fid", "oid",
        "shape_length", "shape_area", "shape_leng",
    };

    /// <summary>The keys a source summary carries. A summary without all three was recorded before they existed.</summary>
    public static readonly IReadOnlyList<string> Keys =
        ["input_row_count", "input_fields", "input_fields_fingerprint"];

    /// <summary>
    /// Builds a source's shape summary from the fields it carries and its row count.
    /// <paramref name="fields"/> are (raw name, .NET type) pairs in their own order; excluded
    /// geometry and identity fields are dropped before anything is recorded about them.
    /// </summary>
    public static Dictionary<string, object?> Facts(
        IEnumerable<(string Name, string Type)> fields,
        long rowCount)
    {
        // The lookup lower-cases the name against the all-lower-case Excluded entries, so "FID"
        // and "Shape_Area" are dropped as well. Sorting by lower-cased name, then by raw name,
        // makes the order independent of source order. For example, b, A, a become A, a, b.
        var usable = fields
            .Where(field => !Excluded.Contains(field.Name.ToLowerInvariant()))
            .Select(field => (Name: field.Name, Type: Families.Contains(field.Type) ? field.Type : "other"))
            .OrderBy(field => field.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .ThenBy(field => field.Name, StringComparer.Ordinal)
            .ToList();
        // The fingerprint uses lower-cased names, so a case-only rename keeps it unchanged. For
        // example, (Area, real) and (Name, text) hash "area:real\nname:text".
        var canonical = string.Join("\n", usable.Select(field => field.Name.ToLowerInvariant() + ":" + field.Type));
        return new Dictionary<string, object?>
        {
            ["input_row_count"] = rowCount,
            ["input_fields"] = usable.Select(field => (object?)new Dictionary<string, object?>
            {
                // The recorded name keeps its original case for display, while comparisons key on
                // the lower-cased form.
                ["name"] = field.Name,
                ["type"] = field.Type,
            }).ToList(),
            ["input_fields_fingerprint"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))),
        };
    }

    /// <summary>The field family of a .NET type, by the type itself rather than by anything a connector happens to print about it.</summary>
    public static string FamilyOf(Type type)
    {
        // Unwrapping Nullable lets int? map to integer instead of other.
        type = Nullable.GetUnderlyingType(type) ?? type;
        // An enum reports its underlying integral TypeCode, so it maps to integer. Guid,
        // DateTimeOffset and DateOnly report Object and reach the guarded arms.
        return Type.GetTypeCode(type) switch
        {
            TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16
                or TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 => "integer",
            TypeCode.Single or TypeCode.Double or TypeCode.Decimal => "real",
            TypeCode.Char or TypeCode.String => "text",
            TypeCode.DateTime => "date",
            TypeCode.Boolean => "bool",
            _ when type == typeof(Guid) => "text",
            _ when type == typeof(DateTimeOffset) || type == typeof(DateOnly) => "date",
            _ => "other",
        };
    }

    /// <summary>The shape of a materialised table: its rows and its columns, read from the .NET types the engine holds.</summary>
    public static Dictionary<string, object?>? FromDataTable(System.Data.DataTable? table) =>
        table is null
            ? null
            : Facts(
                table.Columns.Cast<System.Data.DataColumn>()
                    .Select(column => (column.ColumnName, FamilyOf(column.DataType))),
                table.Rows.Count);

    /// <summary>
    /// The shape a previous run wrote for its result: the table's columns, and the rows the
    /// stored data actually carried. A definition whose rows arrive element by element still
    /// materialises its XML schema in full, which is why columns come from the schema while the
    /// count is of the rows, namespaced by the table's own definition and nested exactly at the
    /// level the schema's rows occupy. Null where the text is no table at all.
    /// </summary>
    public static Dictionary<string, object?>? FromDataTableXml(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }
        try
        {
            var schema = new System.Data.DataTable();
            using (var reader = new StringReader(xml))
            {
                schema.ReadXmlSchema(reader);
            }
            // Element names in the data are the XML-encoded table name, so the schema's name must
            // be encoded the same way before matching.
            var tableName = XmlConvert.EncodeLocalName(schema.TableName);
            long rows = 0;
            // A DTD raises XmlException, which is caught below and yields null.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreWhitespace = true,
                IgnoreComments = true,
            };
            using var xmlReader = XmlReader.Create(new StringReader(xml), settings);
            xmlReader.MoveToContent();
            // Rows are the direct children of the document element.
            var rowLevel = xmlReader.Depth + 1;
            xmlReader.Read();
            while (!xmlReader.EOF)
            {
                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Depth == rowLevel)
                {
                    // The inline xs:schema sits at the row level too, so the XML Schema namespace
                    // is excluded.
                    if (xmlReader.LocalName == tableName && xmlReader.NamespaceURI != "http://www.w3.org/2001/XMLSchema")
                    {
                        rows++;
                    }
                    // Skip passes the whole row subtree, so nested elements sharing the table name
                    // are never counted. It also advances the reader itself.
                    xmlReader.Skip();
                }
                else
                {
                    xmlReader.Read();
                }
            }
            return Facts(
                schema.Columns.Cast<System.Data.DataColumn>()
                    .Select(column => (column.ColumnName, FamilyOf(column.DataType))),
                rows);
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The summary node a run records for an input: the map of <see cref="Facts"/>, or null where the data could not be read.</summary>
    public static string? ToJson(Dictionary<string, object?>? facts) =>
        facts is null ? null : JsonSerializer.Serialize(facts);

    /// <summary>
    /// Rewrites a completion of what the engine recorded when the analysis read its input, so
    /// that the provenance written afterwards still shows that input rather than what the action
    /// created from it. Everything else the completion carries — one entry per declared output —
    /// is kept.
    /// </summary>
    public static string? KeepInputKeys(string? existingJson, string? completionJson)
    {
        var existing = ParseObject(existingJson);
        // If the earlier record lacks any input key, the completion passes through unchanged,
        // including null.
        if (existing is null || !Keys.All(existing.ContainsKey))
        {
            return completionJson;
        }
        // An unreadable completion starts from an empty object, leaving only the input keys.
        var merged = ParseObject(completionJson) ?? [];
        foreach (var key in Keys)
        {
            // The input keys recorded earlier replace any the completion carries, which describe
            // the action's output. A JsonNode can have only one parent, so the node is cloned
            // before it is attached here.
            merged[key] = existing[key]!.DeepClone();
        }
        return merged.ToJsonString();
    }

    /// <summary>Whether a source summary carries the shape — the keys written when a source is first inspected.</summary>
    public static bool Recorded(string? summaryJson)
    {
        var facts = ParseObject(summaryJson);
        return facts is not null && Keys.All(facts.ContainsKey);
    }

    /// <summary>
    /// Compares the shape the latest source summary recorded against the one before it. The
    /// result is null where the latest one cannot be read as a shape at all (corrupt input or
    /// missing keys) or the analysis was never run — there is nothing to report — and says
    /// "not recorded" where the previous one is missing keys or is corrupt.
    /// </summary>
    public static InputDataChange? Compare(string? previousJson, string? latestJson, bool hasPrevious)
    {
        var latest = ParseObject(latestJson);
        // The latest record is checked first. An unreadable latest record yields null even when
        // there is no previous run.
        if (latest is null || !Keys.All(latest.ContainsKey) || !hasPrevious)
        {
            return null;
        }
        var previous = ParseObject(previousJson);
        if (previous is null || !Keys.All(previous.ContainsKey))
        {
            // Only Recorded is set; the counts and lists keep their defaults.
            return new InputDataChange(false);
        }
        var before = Fields(previous);
        var after = Fields(latest);
        // Keys are lower-cased names, so a case-only rename of the same family is neither added,
        // removed nor retyped. Listed names take the case from the side that has them.
        var added = after.Keys.Except(before.Keys)
            .Select(key => after[key].Name).OrderBy(name => name, StringComparer.Ordinal).ToList();
        var removed = before.Keys.Except(after.Keys)
            .Select(key => before[key].Name).OrderBy(name => name, StringComparer.Ordinal).ToList();
        var retyped = after.Keys.Intersect(before.Keys)
            .Where(key => after[key].Type != before[key].Type)
            .Select(key => after[key].Name).OrderBy(name => name, StringComparer.Ordinal).ToList();
        var rowsBefore = previous["input_row_count"]!.GetValue<long>();
        var rowsAfter = latest["input_row_count"]!.GetValue<long>();
        return new InputDataChange(
            Recorded: true,
            RowsBefore: rowsBefore,
            RowsAfter: rowsAfter,
            Added: added,
            Removed: removed,
            Retyped: retyped,
            Fields: after.Count,
            Changed: added.Count > 0 || removed.Count > 0 || retyped.Count > 0 || rowsBefore != rowsAfter);
    }

    /// <summary>
    /// The fields a logged input source summary carries, keyed by their lower-cased name, each
    /// with its name as recorded and its family.
    /// </summary>
    internal static Dictionary<string, (string Name, string Type)> Fields(JsonObject summary)
    {
        var fields = new Dictionary<string, (string Name, string Type)>(StringComparer.Ordinal);
        // Entries that are not objects are skipped.
        foreach (var node in summary["input_fields"]!.AsArray().OfType<JsonObject>())
        {
            var name = node["name"]!.GetValue<string>();
            // Names equal apart from case collapse, and the later entry wins.
            fields[name.ToLowerInvariant()] = (name, node["type"]!.GetValue<string>());
        }
        return fields;
    }

    /// <summary>
    /// What a comparison says, in the words the process's main pane shows. Nothing is concluded
    /// from anything but the recorded shape: that a type changed says the recorded family became
    /// a different one, and says nothing else about the values.
    /// </summary>
    public static IReadOnlyList<string> Describe(InputDataChange? change, Func<string, string> text)
    {
        if (change is null)
        {
            // A null comparison shows nothing, which is different from "not recorded".
            return [];
        }
        if (!change.Recorded)
        {
            return [text("MainPaneInputNotRecorded")];
        }
        if (!change.Changed)
        {
            // N0 groups digits by the current culture, for example 12345 becomes "12,345" in
            // en-US.
            return [Format("MainPaneInputUnchangedFormat",
                change.RowsAfter.ToString("N0", CultureInfo.CurrentCulture), change.Fields)];
        }
        var parts = new List<string>();
        // Parts keep this order: rows, added, removed, retyped. They are joined with "; " into one
        // line.
        if (change.RowsBefore != change.RowsAfter)
        {
            // The format string receives the new count first, then the old one.
            parts.Add(Format("MainPaneInputRowsFormat",
                change.RowsAfter.ToString("N0", CultureInfo.CurrentCulture),
                change.RowsBefore.ToString("N0", CultureInfo.CurrentCulture)));
        }
        if (change.Added is { Count: > 0 } added)
        {
            parts.Add(Format("MainPaneInputAddedFormat", string.Join(", ", added)));
        }
        if (change.Removed is { Count: > 0 } removed)
        {
            parts.Add(Format("MainPaneInputRemovedFormat", string.Join(", ", removed)));
        }
        if (change.Retyped is { Count: > 0 } retyped)
        {
            parts.Add(Format("MainPaneInputRetypedFormat", string.Join(", ", retyped)));
        }
        return [Format("MainPaneInputChangedFormat", string.Join("; ", parts))];

        string Format(string key, params object?[] values) =>
            string.Format(CultureInfo.CurrentCulture, text(key), values);
    }

    /// <summary>A text record as a JSON object for comparison, or null where the text is not one.</summary>
    private static JsonObject? ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            // Valid JSON that is not an object, such as an array or a scalar, yields null.
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            // Only parse failures are caught.
            return null;
        }
    }
}
