/*
 * Turns the loaded criteria, weights, alternatives and rule tables into one compact JSON string
 * whose key order and array order depend only on the data. Each table is first read into a list
 * sorted by ids or by ordinal name, so the row order of the input does not change the output. The
 * weights table supplies each criterion's parent, and the lowest-criteria table supplies its leaf
 * flag. Missing columns and null cells read as 0 or an empty string, so partial or empty tables
 * still produce a complete object.
 */
using System.Buffers;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Builds the canonical per-model summary JSON
/// for a parsed <c>.cdp</c> model, from the already-loaded NWEng data tables.
/// Deterministic key order (UTF-8 via <c>ArrayBufferWriter</c>) so the byte image can be hashed.
/// </summary>
public static class CdpModelSummaryJsonFactory
{
    /// <summary>
    /// Emit canonical per-model summary JSON for <c>modelKind=cdp</c>.
    /// Leaf criteria are emitted as <c>lowest_criteria</c> and flagged in <c>criteria</c> with <c>is_lowest = true</c>.
    /// </summary>
    public static string Build(string modelName, string schemaVersion, DataTable allCriteria,
        DataTable lowestCriteria, DataTable weights, DataTable alternatives,
        IReadOnlyList<CdpRuleSummary>? rules = null)
    {
        // Maps each sub-criterion id to its parent criterion id; a weights row with CriterionID 1
        // and SubCriterionID 4 gives criterion 4 a parent_hblock_id of 1. If an id appears twice,
        // the later row wins, and negative sub ids are skipped.
        var parentOf = new Dictionary<int, int>();
        foreach (var wr in Rows(weights))
        {
            var sub = AsInt(wr, "SubCriterionID");
            var crit = AsInt(wr, "CriterionID");
            if (sub >= 0)
            {
                parentOf[sub] = crit;
            }
        }

        // Duplicate leaf ids collapse to one entry, and the set gives a quick lookup for
        // is_lowest.
        var lowestIds = new HashSet<int>(Rows(lowestCriteria).Select(row => AsInt(row, "HBlockID")));

        // OrderBy is stable, so criteria with equal ids keep their table order and the output
        // stays repeatable.
        var criteria = Rows(allCriteria)
            .Select(row =>
            {
                var id = AsInt(row, "HBlockID");
                return new
                {
                    hblock_id = id,
                    name = AsString(row, "Name"),
                    level = AsInt(row, "Level"),
                    parent = parentOf.TryGetValue(AsInt(row, "HBlockID"), out var p) ? (int?)p : null,
                    is_lowest = lowestIds.Contains(id),
                };
            })
            .OrderBy(c => c.hblock_id)
            .ToList();

        var lowestCriteriaList = Rows(lowestCriteria)
            .Select(row => new
            {
                hblock_id = AsInt(row, "HBlockID"),
                name = AsString(row, "Name"),
            })
            .OrderBy(c => c.hblock_id)
            .ToList();

        // Sorted by parent and then by child, so the weights order does not depend on how the
        // engine returned its rows.
        var weightList = Rows(weights)
            .Select(row => new
            {
                criterion_id = AsInt(row, "CriterionID"),
                sub_criterion_id = AsInt(row, "SubCriterionID"),
                weight = AsDouble(row, "PriorityValue"),
            })
            .OrderBy(w => w.criterion_id)
            .ThenBy(w => w.sub_criterion_id)
            .ToList();

        // Ordinal sorting keeps the order the same under every culture.
        var alternativeNames = Rows(alternatives)
            .Select(row => AsString(row, "AltHBName"))
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();

        // The using block disposes the writer, which flushes its bytes into the buffer before
        // WrittenSpan is read at the end.
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            // This is the layout version of the summary itself, separate from the model's
            // schema_version below.
            writer.WriteNumber("summary_schema_version", 1);
            writer.WriteString("model_kind", "cdp");
            writer.WriteString("name", (modelName ?? string.Empty).Trim());
            // A blank schema version falls back to "6".
            writer.WriteString("schema_version", string.IsNullOrWhiteSpace(schemaVersion) ? "6" : schemaVersion.Trim());

            writer.WritePropertyName("criteria");
            writer.WriteStartArray();
            foreach (var c in criteria)
            {
                writer.WriteStartObject();
                writer.WriteNumber("hblock_id", c.hblock_id);
                writer.WriteString("name", c.name);
                writer.WriteNumber("level", c.level);
                // The key is left out, rather than written as null, when no weights row names this
                // criterion as a sub-criterion.
                if (c.parent is { } p)
                {
                    writer.WriteNumber("parent_hblock_id", p);
                }

                writer.WriteBoolean("is_lowest", c.is_lowest);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            writer.WritePropertyName("lowest_criteria");
            writer.WriteStartArray();
            foreach (var lc in lowestCriteriaList)
            {
                writer.WriteStartObject();
                writer.WriteNumber("hblock_id", lc.hblock_id);
                writer.WriteString("name", lc.name);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            writer.WritePropertyName("weights");
            writer.WriteStartArray();
            foreach (var w in weightList)
            {
                writer.WriteStartObject();
                writer.WriteNumber("criterion_id", w.criterion_id);
                writer.WriteNumber("sub_criterion_id", w.sub_criterion_id);
                writer.WritePropertyName("weight");
                // Written raw so every weight has exactly six decimals, for example 0.3333333
                // becomes 0.333333 and 0.5 becomes 0.500000, instead of the writer's shortest
                // form.
                writer.WriteRawValue(Fixed6(w.weight), skipInputValidation: true);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            writer.WritePropertyName("alternatives");
            writer.WriteStartArray();
            foreach (var alt in alternativeNames)
            {
                writer.WriteStartObject();
                writer.WriteString("name", alt);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            writer.WritePropertyName("rules");
            writer.WriteStartArray();
            // A null rule list still produces an empty rules array, so the key is always present.
            if (rules is not null)
            {
                // Rules with the same name keep their input order because OrderBy is stable.
                foreach (var rule in rules.OrderBy(r => r.Name, StringComparer.Ordinal))
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", rule.Name);
                    writer.WriteString("rule_type", rule.RuleType);
                    writer.WriteEndObject();
                }
            }

            writer.WriteEndArray();

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static IEnumerable<DataRow> Rows(DataTable? table) =>
        table?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>();

    private static bool Has(DataRow row, string columnName) =>
        row.Table.Columns.Contains(columnName);

    /// <summary>
    /// Reads the cell through its invariant string form, so a long 5 or a double 2.0 becomes 5 or
    /// 2, while 2.5 fails the integer parse and becomes 0, as do missing columns and null cells.
    /// </summary>
    private static int AsInt(DataRow row, string columnName) =>
        Has(row, columnName) && row[columnName] is not (null or DBNull)
        && int.TryParse(Convert.ToString(row[columnName], CultureInfo.InvariantCulture),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Works like AsInt but accepts decimals and exponents, for example a decimal 0.25 read as
    /// "0.25"; anything unparsable becomes 0.
    /// </summary>
    private static double AsDouble(DataRow row, string columnName) =>
        Has(row, columnName) && row[columnName] is not (null or DBNull)
        && double.TryParse(Convert.ToString(row[columnName], CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0d;

    /// <summary>
    /// Trims values, so names that differ only by surrounding spaces produce the same JSON.
    /// </summary>
    private static string AsString(DataRow row, string columnName) =>
        Has(row, columnName) ? (Convert.ToString(row[columnName], CultureInfo.InvariantCulture) ?? string.Empty).Trim() : string.Empty;

    /// <summary>
    /// Rounding to six places before formatting fixes the value that the hashed bytes show.
    /// </summary>
    private static string Fixed6(double value) =>
        Math.Round(value, 6).ToString("F6", CultureInfo.InvariantCulture);

    public sealed record CdpRuleSummary(string Name, string RuleType);
}
