/*
 * Checks a workflow artifact's table against the JSON schema it carries, then computes two SHA-256
 * fingerprints: one of a re-serialized canonical form of the schema and one of the table contents.
 * Validate parses and checks the schema, compares it position by position with the DataTable's
 * columns, and turns every cell into canonical bytes through CanonicalValue. It then sorts rows by
 * their stable key so the content hash does not depend on row order. Every rejection is raised
 * through Error as a WorkflowArtifactPersistenceException carrying a machine-readable code.
 */
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Emds.Core.Domain;

namespace Emds.AddIn.Services;

/// <summary>
/// Validates durable workflow artifact metadata and computes content hashes.
/// </summary>
public sealed class WorkflowArtifactValidator : IWorkflowArtifactValidator
{
    /// <summary>
    /// Property names must match exactly and any unknown property makes deserialization throw,
    /// which Validate reports as ARTIFACT_SCHEMA_INVALID. Never-ignore means nulls and defaults are
    /// still written, so the canonical JSON always has the same set of properties.
    /// </summary>
    private static readonly JsonSerializerOptions SchemaJsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// The thirteen accepted logical type names, compared with ordinal case. They must stay in step
    /// with the switches in CanonicalValue and IsCompatibleClrType, because a name missing from
    /// those switches is rejected or throws there.
    /// </summary>
    private static readonly HashSet<string> LogicalTypes = new(StringComparer.Ordinal)
    {
        "string", "int16", "int32", "int64", "float32", "float64", "decimal",
        "boolean", "date", "time", "datetime_utc", "guid", "binary"
    };

    /// <inheritdoc />
    public WorkflowArtifactTableValidation Validate(WorkflowArtifact artifact, DataTable table)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(table);

        // Only contract version 1 is accepted; any other number fails before the schema is read.
        if (artifact.ContractVersion != 1)
            throw Error("ARTIFACT_CONTRACT_UNSUPPORTED", $"Artifact contract version {artifact.ContractVersion} is unsupported.");
        if (!WorkflowArtifactKinds.IsSupported(artifact.ArtifactKind))
            throw Error("ARTIFACT_KIND_UNSUPPORTED", $"Artifact kind '{artifact.ArtifactKind}' is unsupported.");

        ArtifactTableSchema schema;
        try
        {
            // A JSON literal null deserializes to null, so it is turned into a JsonException to
            // get the same schema-invalid code.
            schema = JsonSerializer.Deserialize<ArtifactTableSchema>(artifact.SchemaJson, SchemaJsonOptions)
                     ?? throw new JsonException("Schema is null.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw Error("ARTIFACT_SCHEMA_INVALID", "Artifact schema_json is not a valid Phase 7 table schema.", ex);
        }

        ValidateSchema(schema);
        // Re-serializing the parsed record fixes property order and whitespace. For example, input
        // with key_columns written before columns still serializes as schema_version, columns,
        // key_columns, geometry, so both spellings give the same schemaSha.
        var canonicalSchemaJson = JsonSerializer.Serialize(schema, SchemaJsonOptions);
        var schemaSha = HexSha256(Encoding.UTF8.GetBytes(canonicalSchemaJson));
        // A missing or blank stored hash skips the comparison; a present one must match the
        // computed hex, ignoring case.
        if (!string.IsNullOrWhiteSpace(artifact.SchemaSha256) &&
            !string.Equals(artifact.SchemaSha256, schemaSha, StringComparison.OrdinalIgnoreCase))
        {
            throw Error("ARTIFACT_SCHEMA_HASH_MISMATCH", "Artifact schema_sha256 does not match canonical schema_json.");
        }

        if (table.Columns.Count != schema.Columns.Count)
        {
            throw Error(
                "ARTIFACT_SCHEMA_MISMATCH",
                $"Expected {schema.Columns.Count} columns but found {table.Columns.Count}.");
        }

        // Columns are matched by position, not by name lookup, so a table with the right columns
        // in a different order is rejected.
        for (var ordinal = 0; ordinal < schema.Columns.Count; ordinal++)
        {
            var expected = schema.Columns[ordinal];
            var actual = table.Columns[ordinal];

            if (!string.Equals(expected.Name, actual.ColumnName, StringComparison.Ordinal))
            {
                throw Error(
                    "ARTIFACT_SCHEMA_MISMATCH",
                    $"Column {ordinal} must be '{expected.Name}', not '{actual.ColumnName}'.");
            }

            if (!IsCompatibleClrType(expected.LogicalType, actual.DataType))
            {
                throw Error(
                    "ARTIFACT_SCHEMA_MISMATCH",
                    $"Column '{expected.Name}' has incompatible CLR type '{actual.DataType.Name}' for '{expected.LogicalType}'.");
            }
        }

        // Because the loop above proved that table column i has schema column i's exact name, each
        // ordinal found here also indexes schema.Columns, which the key loop below relies on.
        var keyOrdinals = schema.KeyColumns.Select(key => table.Columns[key].Ordinal).ToArray();
        var canonicalRows = new List<CanonicalRow>(table.Rows.Count);
        var uniqueKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (DataRow row in table.Rows)
        {
            var keyBuilder = new StringBuilder();
            foreach (var ordinal in keyOrdinals)
            {
                var value = row[ordinal];
                // Key columns are checked for null here, before the nullable check in the hashing
                // loop, so a null key always reports ARTIFACT_NULL_KEY.
                if (value is null or DBNull)
                    throw Error("ARTIFACT_NULL_KEY", $"Key column '{table.Columns[ordinal].ColumnName}' contains null.");

                var canonical = CanonicalValue(schema.Columns[ordinal].LogicalType, value);
                // Base64 output never contains the U+001F separator, so joined key parts cannot
                // run together. For example, string keys "a|b" and "a" give "YXxi" and "YQ=="
                // followed by the separator, which stay distinct.
                keyBuilder.Append(Convert.ToBase64String(canonical)).Append('\u001F');
            }

            var key = keyBuilder.ToString();
            if (!uniqueKeys.Add(key))
                throw Error("ARTIFACT_DUPLICATE_KEY", "Artifact contains duplicate stable-key values.");

            canonicalRows.Add(new CanonicalRow(key, row));
        }

        // Ordinal sorting on the encoded key gives a deterministic row order. Two tables holding
        // the same rows in any order therefore produce the same content hash.
        canonicalRows.Sort((a, b) => StringComparer.Ordinal.Compare(a.Key, b.Key));

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The hash first takes in the canonical schema, so identical rows under a different schema
        // give a different content hash.
        AppendLengthAndBytes(hash, Encoding.UTF8.GetBytes(canonicalSchemaJson));
        foreach (var canonicalRow in canonicalRows)
        {
            for (var ordinal = 0; ordinal < schema.Columns.Count; ordinal++)
            {
                var definition = schema.Columns[ordinal];
                var value = canonicalRow.Row[ordinal];
                // The logical type name is hashed before every cell, tying each value to how it
                // was encoded.
                AppendLengthAndBytes(hash, Encoding.UTF8.GetBytes(definition.LogicalType));

                if (value is null or DBNull)
                {
                    if (!definition.Nullable)
                        throw Error("ARTIFACT_NULL_NOT_ALLOWED", $"Column '{definition.Name}' does not allow null values.");
                    // A one-byte marker separates null (0) from a present value (1), so a null
                    // string and an empty string hash differently.
                    hash.AppendData([0]);
                }
                else
                {
                    hash.AppendData([1]);
                    AppendLengthAndBytes(hash, CanonicalValue(definition.LogicalType, value));
                }
            }
        }

        return new WorkflowArtifactTableValidation(
            table,
            canonicalSchemaJson,
            schemaSha,
            Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(),
            table.Rows.Count,
            table.Columns.Count);
    }

    /// <summary>
    /// Enforces the structural rules that the deserializer cannot check. Because the record
    /// defaults Columns and KeyColumns to empty arrays, omitting them in the JSON fails here.
    /// </summary>
    private static void ValidateSchema(ArtifactTableSchema schema)
    {
        if (schema.SchemaVersion != 1)
            throw Error("ARTIFACT_SCHEMA_INVALID", "schema_version must be 1.");
        // Any non-null geometry value is rejected, whatever its content.
        if (schema.Geometry is not null)
            throw Error("ARTIFACT_GEOMETRY_UNSUPPORTED", "Phase 7 durable workflow artifacts must be nonspatial tables.");
        if (schema.Columns.Count == 0)
            throw Error("ARTIFACT_SCHEMA_INVALID", "At least one column is required.");
        if (schema.KeyColumns.Count == 0)
            throw Error("ARTIFACT_SCHEMA_INVALID", "At least one stable key column is required.");

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var column in schema.Columns)
        {
            if (string.IsNullOrWhiteSpace(column.Name) || !names.Add(column.Name))
                throw Error("ARTIFACT_SCHEMA_INVALID", "Column names must be non-empty and unique using ordinal comparison.");
            if (!LogicalTypes.Contains(column.LogicalType))
                throw Error("ARTIFACT_SCHEMA_INVALID", $"Logical type '{column.LogicalType}' is unsupported.");
        }

        foreach (var key in schema.KeyColumns)
        {
            // Keys are resolved by exact ordinal name; SingleOrDefault cannot see duplicates
            // because the loop above already made names unique.
            var column = schema.Columns.SingleOrDefault(c => string.Equals(c.Name, key, StringComparison.Ordinal));
            if (column is null)
                throw Error("ARTIFACT_SCHEMA_INVALID", $"Key column '{key}' does not exist.");
            if (column.Nullable)
                throw Error("ARTIFACT_SCHEMA_INVALID", $"Key column '{key}' must be non-nullable.");
        }
    }

    /// <summary>
    /// Maps a non-null cell to the bytes used for both key comparison and hashing. Numbers and
    /// booleans are re-formatted with the invariant culture, while string-typed date, time and guid
    /// cells are kept as given or only normalized where the code shows it. Conversion and parse
    /// failures become ARTIFACT_VALUE_INVALID; errors raised by FormatFinite are not in the filter
    /// and pass through with their own code.
    /// </summary>
    private static byte[] CanonicalValue(string logicalType, object value)
    {
        try
        {
            // Decimal uses G29, which drops trailing zeros, so 1.50m and 1.5m both encode as
            // "1.5". Guids are written in lowercase D form whether they arrive as Guid or as
            // string.
            return logicalType switch
            {
                "string" => Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty),
                "int16" => Encoding.UTF8.GetBytes(Convert.ToInt16(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)),
                "int32" => Encoding.UTF8.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)),
                "int64" => Encoding.UTF8.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)),
                "float32" => Encoding.UTF8.GetBytes(FormatFinite(Convert.ToSingle(value, CultureInfo.InvariantCulture))),
                "float64" => Encoding.UTF8.GetBytes(FormatFinite(Convert.ToDouble(value, CultureInfo.InvariantCulture))),
                "decimal" => Encoding.UTF8.GetBytes(Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("G29", CultureInfo.InvariantCulture)),
                "boolean" => Encoding.UTF8.GetBytes(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "true" : "false"),
                "date" => Encoding.UTF8.GetBytes(value is DateOnly date
                    ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : value is DateTime dateTime
                        ? dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty),
                "time" => Encoding.UTF8.GetBytes(value is TimeOnly time
                    ? time.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture)
                    : value is TimeSpan span
                        ? span.ToString("c", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty),
                "datetime_utc" => Encoding.UTF8.GetBytes(ToUtcDateTime(value).ToString("O", CultureInfo.InvariantCulture)),
                "guid" => Encoding.UTF8.GetBytes((value is Guid guid ? guid : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!)).ToString("D").ToLowerInvariant()),
                "binary" => value is byte[] bytes ? bytes : throw new InvalidCastException(),
                _ => throw new InvalidOperationException($"Unsupported logical type '{logicalType}'.")
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            throw Error("ARTIFACT_VALUE_INVALID", $"Value cannot be represented as logical type '{logicalType}'.", ex);
        }
    }

    /// <summary>
    /// A Local value is converted to UTC, while an Unspecified value, including one parsed from a
    /// string without an offset, is relabelled as UTC without shifting its clock time.
    /// </summary>
    private static DateTime ToUtcDateTime(object value)
    {
        var parsed = value is DateTime dateTime
            ? dateTime
            : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        return parsed.Kind switch
        {
            DateTimeKind.Utc => parsed,
            DateTimeKind.Local => parsed.ToUniversalTime(),
            _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// float32 values arrive here widened to double, so they are formatted with the double's
    /// round-trip digits. The zero branch makes -0.0 and 0.0 both encode as "0".
    /// </summary>
    private static string FormatFinite(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw Error("ARTIFACT_NONFINITE_VALUE", "NaN and infinity are not valid artifact values.");
        if (value == 0)
            return "0";
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Requires exact CLR types with no widening, so an int column does not satisfy int64. Only
    /// date, time, datetime_utc and guid also accept string columns, whose values CanonicalValue
    /// parses or passes through.
    /// </summary>
    private static bool IsCompatibleClrType(string logicalType, Type type) => logicalType switch
    {
        "string" => type == typeof(string),
        "int16" => type == typeof(short),
        "int32" => type == typeof(int),
        "int64" => type == typeof(long),
        "float32" => type == typeof(float),
        "float64" => type == typeof(double),
        "decimal" => type == typeof(decimal),
        "boolean" => type == typeof(bool),
        "date" => type == typeof(DateOnly) || type == typeof(DateTime) || type == typeof(string),
        "time" => type == typeof(TimeOnly) || type == typeof(TimeSpan) || type == typeof(string),
        "datetime_utc" => type == typeof(DateTime) || type == typeof(string),
        "guid" => type == typeof(Guid) || type == typeof(string),
        "binary" => type == typeof(byte[]),
        _ => false
    };

    /// <summary>
    /// Writes a 4-byte big-endian length before the data, so field boundaries are unambiguous. For
    /// example, "ab" then "c" hashes as 00 00 00 02 61 62 00 00 00 01 63, which differs from "a"
    /// then "bc".
    /// </summary>
    private static void AppendLengthAndBytes(IncrementalHash hash, byte[] bytes)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Used only for the schema hash; lowercase hex is compared to the stored value without regard
    /// to case.
    /// </summary>
    private static string HexSha256(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static WorkflowArtifactPersistenceException Error(string code, string message, Exception? inner = null) =>
        new(code, message, inner);

    /// <summary>
    /// Pairs each row with its encoded key so rows can be sorted by key without recomputing it.
    /// </summary>
    private sealed record CanonicalRow(string Key, DataRow Row);

    /// <summary>
    /// Mirrors the snake_case schema JSON. Declaration order here sets property order in the
    /// canonical JSON, so reordering these properties changes every schema hash and content hash.
    /// </summary>
    private sealed record ArtifactTableSchema
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; init; }

        [JsonPropertyName("columns")]
        public IReadOnlyList<ArtifactTableColumn> Columns { get; init; } = Array.Empty<ArtifactTableColumn>();

        [JsonPropertyName("key_columns")]
        public IReadOnlyList<string> KeyColumns { get; init; } = Array.Empty<string>();

        [JsonPropertyName("geometry")]
        public JsonElement? Geometry { get; init; }
    }

    /// <summary>
    /// Nullable defaults to false when omitted, so columns are non-nullable unless the schema says
    /// otherwise.
    /// </summary>
    private sealed record ArtifactTableColumn
    {
        [JsonPropertyName("name")]
        public string Name { get; init; } = string.Empty;

        [JsonPropertyName("logical_type")]
        public string LogicalType { get; init; } = string.Empty;

        [JsonPropertyName("nullable")]
        public bool Nullable { get; init; }
    }
}
