/*
 * Maps workflow tabular artifacts to tables in a file geodatabase folder inside a workspace
 * directory, and delegates the actual table I/O to an injected IArcGisArtifactTableProvider. Each
 * artifact gets a deterministic final table name built from its run id, iteration index, binding
 * name and artifact id, plus a staging name that adds a fixed prefix. Callers write to staging,
 * optionally read it back, then promote it by renaming it to the final name. Reconciliation can
 * list and delete only staging tables. Values are converted between logical column types, taken
 * from the artifact's schema_json, and the physical field types stored in the table.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Emds.Core.Domain;

namespace Emds.AddIn.Services;

/// <summary>
/// ArcGIS Pro file geodatabase (.gdb) table store for workflow tabular artifacts.
/// </summary>
public sealed class ArcGisFileGeodatabaseArtifactStore : IWorkflowArtifactStore
{
    /// <summary>
    /// IsStagingName relies on this literal followed by "emds_", so the two must change
    /// together.
    /// </summary>
    public const string StagingPrefix = "__emds_staging_";
    /// <summary>
    /// Upper bound on both final and staging table names; GetFinalObjectName sizes the binding part
    /// so the final name fits, and GetStagingObjectName trims again after adding the prefix.
    /// </summary>
    private const int MaxObjectNameLength = 160;

    /// <summary>
    /// Every existence check, write, read, rename, delete and list call goes through this provider;
    /// the store itself only builds names, paths and converted tables.
    /// </summary>
    private readonly IArcGisArtifactTableProvider _provider;

    /// <summary>
    /// Uses the ArcGIS SDK-backed provider built by CreateDefaultProvider.
    /// </summary>
    public ArcGisFileGeodatabaseArtifactStore() : this(CreateDefaultProvider())
    {
    }

    public ArcGisFileGeodatabaseArtifactStore(IArcGisArtifactTableProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <summary>
    /// Locators must carry exactly this provider string (ordinal comparison) or
    /// ParseAndValidateLocator rejects them.
    /// </summary>
    public string Provider => "arcgis_file_geodatabase";

    public string GetStagingObjectName(WorkflowArtifact artifact)
    {
        // The staging name always begins "__emds_staging_emds_", which is the form
        // IsStagingName matches. When it would exceed MaxObjectNameLength, the binding part
        // is shortened and the "_" + artifact id suffix (33 characters) is kept.
        string final = GetFinalObjectName(artifact);
        string staging = StagingPrefix + final;
        // Worked example: a 160-character final name gives a 175-character staging name, so excess
        // is 15 and keep is 160 - 33 - 15 = 112, yielding 15 + 112 + 33 = 160 characters.
        int excess = staging.Length - MaxObjectNameLength;
        if (excess > 0)
        {
            int keep = Math.Max(0, final.Length - 33 - excess);
            staging = StagingPrefix + final[..keep] + final[^33..];
        }
        return staging;
    }

    /// <summary>
    /// Builds "emds_" + the first 8 hex digits of RunId + "_i" + the iteration index + "_" +
    /// sanitized binding + "_" + the 32-hex-digit artifact id. Negative iteration indexes become 0,
    /// and "D4" zero-pads to at least four digits, so 7 becomes "0007" while 12345 stays "12345".
    /// </summary>
    public string GetFinalObjectName(WorkflowArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        string runToken = artifact.RunId.ToString("N")[..8];
        string iteration = Math.Max(0, artifact.IterationIndex).ToString("D4", CultureInfo.InvariantCulture);
        string token = artifact.Id.ToString("N");
        string prefix = "emds_" + runToken + "_i" + iteration + "_";
        string suffix = "_" + token;
        // With a four-digit iteration the prefix is 20 characters and the suffix 33, so the
        // binding may use 160 - 20 - 33 = 107 characters; Math.Max keeps at least one character if
        // a longer iteration pushes the budget below one.
        int budget = Math.Max(1, MaxObjectNameLength - prefix.Length - suffix.Length);
        string binding = SanitizeIdentifier(artifact.BindingName);
        if (binding.Length > budget)
        {
            binding = binding[..budget];
        }
        return prefix + binding + suffix;
    }

    public async Task WriteStagingAsync(
        WorkflowArtifact artifact,
        WorkflowArtifactStoreLocation location,
        DataTable table,
        CancellationToken ct = default)
    {
        // Unlike the read and exists methods, writing requires the resolved container directory to
        // already exist. It then refuses to write if either the final or the staging table is
        // present, so a staging table is never overwritten and an artifact is never staged after
        // it was promoted.
        string container = ResolveContainer(location);
        if (!Directory.Exists(container))
        {
            throw new DirectoryNotFoundException(container);
        }
        string staging = GetStagingObjectName(artifact);
        string final = GetFinalObjectName(artifact);
        if (await _provider.ExistsAsync(container, final, ct).ConfigureAwait(false))
        {
            throw Error(
                "ARTIFACT_FINAL_ALREADY_EXISTS",
                "Final artifact table '" + final + "' already exists.");
        }
        if (await _provider.ExistsAsync(container, staging, ct).ConfigureAwait(false))
        {
            throw Error(
                "ARTIFACT_STAGING_ALREADY_EXISTS",
                "Staging artifact table '" + staging + "' already exists.");
        }

        // The caller's logical table is converted to the physical field names and types before the
        // provider sees it.
        DataTable physical = ToPhysicalTable(artifact, table);
        await _provider.WriteAsync(container, staging, physical, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the staging table and converts it back to logical names and types through ReadAsync;
    /// ReadFinalAsync does the same for the final name.
    /// </summary>
    public async Task<DataTable> ReadStagingAsync(
        WorkflowArtifact artifact,
        WorkflowArtifactStoreLocation location,
        CancellationToken ct = default)
    {
        return await ReadAsync(
            artifact,
            location,
            GetStagingObjectName(artifact),
            ct).ConfigureAwait(false);
    }

    public async Task<DataTable> ReadFinalAsync(
        WorkflowArtifact artifact,
        WorkflowArtifactStoreLocation location,
        CancellationToken ct = default)
    {
        return await ReadAsync(
            artifact,
            location,
            GetFinalObjectName(artifact),
            ct).ConfigureAwait(false);
    }

    public Task<bool> StagingExistsAsync(
        WorkflowArtifact artifact,
        WorkflowArtifactStoreLocation location,
        CancellationToken ct = default)
    {
        // Only the container path is validated here; the check itself is a plain provider
        // existence query, and FinalExistsAsync works the same way.
        string container = ResolveContainer(location);
        return _provider.ExistsAsync(container, GetStagingObjectName(artifact), ct);
    }

    public Task<bool> FinalExistsAsync(
        WorkflowArtifact artifact,
        WorkflowArtifactStoreLocation location,
        CancellationToken ct = default)
    {
        string container = ResolveContainer(location);
        return _provider.ExistsAsync(container, GetFinalObjectName(artifact), ct);
    }

    public async Task PromoteAsync(
        WorkflowArtifact artifact,
        WorkflowArtifactStoreLocation location,
        CancellationToken ct = default)
    {
        // Promotion needs the final table absent and the staging table present, checked in that
        // order, and then renames staging to final, so the staged data becomes the final table
        // under its deterministic name.
        string container = ResolveContainer(location);
        string staging = GetStagingObjectName(artifact);
        string final = GetFinalObjectName(artifact);
        if (await _provider.ExistsAsync(container, final, ct).ConfigureAwait(false))
        {
            throw Error(
                "ARTIFACT_PROMOTION_COLLISION",
                "Promotion refused because '" + final + "' already exists.");
        }
        if (!await _provider.ExistsAsync(container, staging, ct).ConfigureAwait(false))
        {
            throw Error(
                "ARTIFACT_STAGING_MISSING",
                "Staging table '" + staging + "' is missing.");
        }

        await _provider.RenameAsync(container, staging, final, ct).ConfigureAwait(false);
    }

    public async Task DeleteStagingAsync(
        WorkflowArtifact artifact,
        WorkflowArtifactStoreLocation location,
        CancellationToken ct = default)
    {
        string container = ResolveContainer(location);
        string staging = GetStagingObjectName(artifact);
        // Deleting a staging table that does not exist is a no-op, so this can be repeated during
        // cleanup without error.
        if (await _provider.ExistsAsync(container, staging, ct).ConfigureAwait(false))
        {
            await _provider.DeleteAsync(container, staging, ct).ConfigureAwait(false);
        }
    }

    public async Task DeleteObjectAsync(
        string objectName,
        WorkflowArtifactStoreLocation location,
        CancellationToken ct = default)
    {
        // The name check runs before the path is resolved, so any name without the
        // "__emds_staging_emds_" prefix, including a final table name, is refused before the
        // provider is touched.
        if (!IsStagingName(objectName))
        {
            throw Error(
                "ARTIFACT_DELETE_SCOPE_VIOLATION",
                "Only Phase 7 staging tables may be deleted by reconciliation.");
        }
        string container = ResolveContainer(location);
        if (await _provider.ExistsAsync(container, objectName, ct).ConfigureAwait(false))
        {
            await _provider.DeleteAsync(container, objectName, ct).ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<WorkflowArtifactStoreObject>> ListStagingAsync(
        WorkflowArtifactStoreLocation location,
        CancellationToken ct = default)
    {
        string container = ResolveContainer(location);
        IReadOnlyList<WorkflowArtifactStoreObject> objects = await _provider
            .ListAsync(container, ct)
            .ConfigureAwait(false);
        // Only objects whose names carry the staging prefix are returned; final tables and any
        // other tables in the container are filtered out.
        return objects.Where(item => IsStagingName(item.Name)).ToArray();
    }

    public string CreateFinalLocatorJson(WorkflowArtifact artifact, WorkflowArtifactStoreLocation location)
    {
        // Called only for its validation, so a locator is never produced for a container that
        // escapes the workspace; the resolved path is discarded and the locator stores the
        // normalized relative path.
        ResolveContainer(location);
        // Only the container path and the final object name are set here; the remaining locator
        // properties keep the values the locator type gives them.
        WorkflowArtifactStoreLocator locator = new()
        {
            ContainerRelativePath = NormalizeRelativePath(location.ContainerRelativePath),
            ObjectName = GetFinalObjectName(artifact)
        };
        return JsonSerializer.Serialize(locator);
    }

    public WorkflowArtifactStoreLocator ParseAndValidateLocator(
        string locatorJson,
        WorkflowArtifactStoreLocation location)
    {
        WorkflowArtifactStoreLocator locator;
        try
        {
            // Property names must match exactly in case; a JSON literal null is turned into a
            // JsonException so it reports the same ARTIFACT_LOCATOR_INVALID code as malformed
            // JSON.
            locator = JsonSerializer.Deserialize<WorkflowArtifactStoreLocator>(
                locatorJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = false })
                ?? throw new JsonException("Locator is null.");
        }
        catch (JsonException ex)
        {
            throw Error("ARTIFACT_LOCATOR_INVALID", "Artifact locator JSON is invalid.", ex);
        }

        // Version 1, this store's provider string, object kind "table" and "workspace_owned"
        // portability are all required, each compared ordinally.
        if (locator.LocatorSchemaVersion != 1
            || !string.Equals(locator.Provider, Provider, StringComparison.Ordinal)
            || !string.Equals(locator.ObjectKind, "table", StringComparison.Ordinal)
            || !string.Equals(locator.Portability, "workspace_owned", StringComparison.Ordinal))
        {
            throw Error("ARTIFACT_LOCATOR_INVALID", "Artifact locator contract is unsupported.");
        }

        string expectedContainer = NormalizeRelativePath(location.ContainerRelativePath);
        string actualContainer = NormalizeRelativePath(locator.ContainerRelativePath);
        // Both paths go through NormalizeRelativePath, so rooted or traversal paths throw before
        // this comparison, and the comparison itself ignores case.
        if (!string.Equals(expectedContainer, actualContainer, StringComparison.OrdinalIgnoreCase))
        {
            throw Error("ARTIFACT_LOCATOR_INVALID", "Artifact locator does not target this workspace data container.");
        }
        // The object name must be non-blank and contain neither kind of slash, so it names a
        // single table inside the container.
        if (string.IsNullOrWhiteSpace(locator.ObjectName)
            || locator.ObjectName.IndexOfAny(['/', '\\']) >= 0)
        {
            throw Error("ARTIFACT_LOCATOR_INVALID", "Artifact object_name is invalid.");
        }
        // Resolving the locator's own container confirms it still lands inside the workspace; the
        // locator is returned as parsed, not normalized.
        ResolveContainer(location with { ContainerRelativePath = actualContainer });
        return locator;
    }

    private async Task<DataTable> ReadAsync(
        WorkflowArtifact artifact,
        WorkflowArtifactStoreLocation location,
        string objectName,
        CancellationToken ct)
    {
        // A template table with the expected physical field names and types is built from
        // schema_json and handed to the provider, which returns the stored rows.
        IReadOnlyList<LogicalColumn> logicalColumns = ReadLogicalColumns(artifact.SchemaJson);
        DataTable physical = new(objectName);
        foreach (LogicalColumn column in logicalColumns)
        {
            physical.Columns.Add(ToPhysicalFieldName(column.Name, logicalColumns), column.PhysicalDataType);
        }

        DataTable raw = await _provider.ReadAsync(
            ResolveContainer(location),
            objectName,
            physical,
            ct).ConfigureAwait(false);
        // Only the field count is checked; values are then copied by position, so field i of the
        // stored table is treated as schema column i.
        if (raw.Columns.Count != logicalColumns.Count)
        {
            throw Error(
                "ARTIFACT_PHYSICAL_SCHEMA_MISMATCH",
                "Stored table '" + objectName + "' has the wrong number of fields.");
        }

        DataTable logical = new(artifact.LogicalName);
        foreach (LogicalColumn column in logicalColumns)
        {
            logical.Columns.Add(column.Name, column.LogicalDataType);
        }
        foreach (DataRow row in raw.Rows)
        {
            DataRow target = logical.NewRow();
            for (int i = 0; i < logicalColumns.Count; i++)
            {
                // DBNull stays DBNull; every other value is converted from its stored form back to
                // the logical type.
                target[i] = row[i] is DBNull
                    ? DBNull.Value
                    : FromPhysicalValue(logicalColumns[i].LogicalType, row[i]);
            }
            logical.Rows.Add(target);
        }
        return logical;
    }

    private static DataTable ToPhysicalTable(WorkflowArtifact artifact, DataTable logical)
    {
        // The caller's table is read by column index, not name, so its columns must follow the
        // schema_json column order and number at least as many as the schema lists.
        IReadOnlyList<LogicalColumn> columns = ReadLogicalColumns(artifact.SchemaJson);
        DataTable physical = new(logical.TableName);
        foreach (LogicalColumn column in columns)
        {
            physical.Columns.Add(ToPhysicalFieldName(column.Name, columns), column.PhysicalDataType);
        }

        foreach (DataRow row in logical.Rows)
        {
            DataRow target = physical.NewRow();
            for (int i = 0; i < columns.Count; i++)
            {
                target[i] = row[i] is DBNull
                    ? DBNull.Value
                    : ToPhysicalValue(columns[i].LogicalType, row[i]);
            }
            physical.Rows.Add(target);
        }

        return physical;
    }

    private static IReadOnlyList<LogicalColumn> ReadLogicalColumns(string schemaJson)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(schemaJson);
            // Expects a root object with a "columns" array whose elements each have "name" and
            // "logical_type"; a null name becomes an empty string, which SanitizeIdentifier later
            // turns into "value".
            JsonElement columns = document.RootElement.GetProperty("columns");
            return columns.EnumerateArray()
                .Select(column => new LogicalColumn(
                    column.GetProperty("name").GetString() ?? string.Empty,
                    column.GetProperty("logical_type").GetString() ?? string.Empty,
                    MapLogicalType(column.GetProperty("logical_type").GetString()),
                    MapPhysicalType(column.GetProperty("logical_type").GetString())))
                .ToArray();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A missing property, a non-array "columns" or a non-string value surfaces here as
            // ARTIFACT_SCHEMA_INVALID. An unsupported logical type already throws that code from
            // the Map methods and passes through this filter unchanged.
            throw Error(
                "ARTIFACT_SCHEMA_INVALID",
                "Cannot create physical field mapping from schema_json.",
                ex);
        }
    }

    private static string ToPhysicalFieldName(string logicalName, IReadOnlyList<LogicalColumn> allColumns)
    {
        // Field names are capped at 64 characters after sanitizing.
        string baseName = SanitizeIdentifier(logicalName);
        if (baseName.Length > 64)
        {
            baseName = baseName[..64];
        }
        // Counts the columns whose sanitized, 64-character name matches this one without regard to
        // case; the column itself is always counted, so a unique name gives 1. "Total Cost" and
        // "total-cost" both become Total_Cost ignoring case, so each gets a suffix.
        int collisions = allColumns.Count(
            c => string.Equals(SanitizeIdentifier(c.Name).Take(64).AsString(), baseName, StringComparison.OrdinalIgnoreCase));
        // OBJECTID is the field every new table already has, so a column of that name is suffixed too.
        if (collisions <= 1 && !string.Equals(baseName, "OBJECTID", StringComparison.OrdinalIgnoreCase))
        {
            return baseName;
        }
        // The suffix is "_" plus the first 8 lowercase hex digits of the SHA-256 of the original
        // logical name, so colliding columns get different, stable names. The base is trimmed to
        // 55 characters so the result stays within 64.
        string suffix = "_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(logicalName)))[..8].ToLowerInvariant();
        int prefixLength = Math.Min(baseName.Length, 64 - suffix.Length);
        return baseName[..prefixLength] + suffix;
    }

    private static string SanitizeIdentifier(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "value";
        }
        // Trims the input and replaces every character that is not a letter, digit or underscore
        // with an underscore; a leading digit then gets an underscore prepended, so "  2024 total
        // " becomes "_2024_total". Blank input returns "value".
        StringBuilder builder = new(raw.Length + 1);
        string text = raw.Trim();
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            builder.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
        }
        if (builder.Length == 0)
        {
            builder.Append("value");
        }
        if (char.IsDigit(builder[0]))
        {
            builder.Insert(0, '_');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Gives the in-memory .NET type callers see for each logical type; "date" and "datetime_utc"
    /// share DateTime and differ only in conversion.
    /// </summary>
    private static Type MapLogicalType(string? logicalType)
    {
        return logicalType switch
        {
            "string" => typeof(string),
            "int16" => typeof(short),
            "int32" => typeof(int),
            "int64" => typeof(long),
            "float32" => typeof(float),
            "float64" => typeof(double),
            "decimal" => typeof(decimal),
            "boolean" => typeof(bool),
            "date" or "datetime_utc" => typeof(DateTime),
            "time" => typeof(TimeSpan),
            "guid" => typeof(Guid),
            "binary" => typeof(byte[]),
            _ => throw Error("ARTIFACT_SCHEMA_INVALID", "Logical type '" + logicalType + "' is unsupported.")
        };
    }

    /// <summary>
    /// Gives the stored field type; decimal and time are kept as strings and boolean as a 16-bit
    /// integer, while the other types are stored as they are.
    /// </summary>
    private static Type MapPhysicalType(string? logicalType)
    {
        return logicalType switch
        {
            "string" or "decimal" or "time" => typeof(string),
            "int16" => typeof(short),
            "int32" => typeof(int),
            "int64" => typeof(long),
            "float32" => typeof(float),
            "float64" => typeof(double),
            "boolean" => typeof(short),
            "date" or "datetime_utc" => typeof(DateTime),
            "guid" => typeof(Guid),
            "binary" => typeof(byte[]),
            _ => throw Error("ARTIFACT_SCHEMA_INVALID", "Logical type '" + logicalType + "' is unsupported.")
        };
    }

    private static object ToPhysicalValue(string logicalType, object value)
    {
        // Conversions use invariant culture. Booleans become 1 or 0; dates become midnight
        // DateTime values from DateOnly, DateTime or a parsed string; TimeOnly uses
        // "HH:mm:ss.fffffff" and TimeSpan the "c" format. Types without a case pass through
        // unchanged.
        return logicalType switch
        {
            "decimal" => Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("G29", CultureInfo.InvariantCulture),
            "boolean" => (short)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0),
            "date" => value is DateOnly onlyDate ? onlyDate.ToDateTime(TimeOnly.MinValue) : value is DateTime dateTime ? dateTime.Date : DateOnly.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture).ToDateTime(TimeOnly.MinValue),
            "time" => value is TimeOnly timeOnly ? timeOnly.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture) : value is TimeSpan timeSpan ? timeSpan.ToString("c", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture)!,
            "datetime_utc" => ToUtcDateTime(value),
            "guid" => value is Guid guid ? guid : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!),
            _ => value
        };
    }

    private static object FromPhysicalValue(string logicalType, object value)
    {
        // Reverses ToPhysicalValue: decimal and time strings are parsed with invariant culture,
        // any nonzero short is true, dates are truncated to midnight and datetime values are
        // normalized to UTC.
        return logicalType switch
        {
            "decimal" => decimal.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture),
            "boolean" => Convert.ToInt16(value, CultureInfo.InvariantCulture) != 0,
            "date" => Convert.ToDateTime(value, CultureInfo.InvariantCulture).Date,
            "time" => TimeSpan.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture),
            "datetime_utc" => ToUtcDateTime(value),
            "guid" => value is Guid guid ? guid : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!),
            _ => value
        };
    }

    private static DateTime ToUtcDateTime(object value)
    {
        DateTime dateTime = value is DateTime dt
            ? dt
            : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        // UTC values are kept, local ones converted, and unspecified ones are relabeled as UTC
        // without shifting, so an unspecified 10:00 is read as 10:00 UTC.
        return dateTime.Kind switch
        {
            DateTimeKind.Utc => dateTime,
            DateTimeKind.Local => dateTime.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
        };
    }

    private static string ResolveContainer(WorkflowArtifactStoreLocation location)
    {
        if (string.IsNullOrWhiteSpace(location.WorkspaceDirectory))
        {
            throw Error("ARTIFACT_WORKSPACE_INVALID", "Workspace directory is required.");
        }
        string root = Path.GetFullPath(location.WorkspaceDirectory);
        string relative = NormalizeRelativePath(location.ContainerRelativePath);
        // The combined path is made absolute, which collapses any remaining relative parts, and is
        // then compared against the workspace root.
        string resolved = Path.GetFullPath(Path.Combine(root, relative));
        string rootWithSeparator = root.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Adding a trailing separator to the root means a sibling such as "C:\ws2" does not pass
        // as inside "C:\ws", and the root itself also fails; the comparison ignores case.
        if (!resolved.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw Error("ARTIFACT_PATH_ESCAPE", "Artifact container resolves outside the workspace directory.");
        }
        return resolved;
    }

    private static string NormalizeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
        {
            throw Error("ARTIFACT_LOCATOR_INVALID", "Container path must be workspace-relative.");
        }
        string trimmed = path.Replace(
            Path.AltDirectorySeparatorChar,
            Path.DirectorySeparatorChar);
        // After alternate separators are converted, any ".", ".." or empty segment is rejected, so
        // "a//b", "a/" and "a/../b" all throw ARTIFACT_PATH_ESCAPE.
        if (trimmed.Split(Path.DirectorySeparatorChar).Any(segment => segment is ".." or "." or ""))
        {
            throw Error("ARTIFACT_PATH_ESCAPE", "Container path contains invalid traversal segments.");
        }
        return trimmed;
    }

    private static bool IsStagingName(string name)
    {
        // Matches names built by GetStagingObjectName, whose final part always starts with
        // "emds_".
        return name.StartsWith("__emds_staging_emds_", StringComparison.Ordinal);
    }

    private static WorkflowArtifactPersistenceException Error(
        string code,
        string message,
        Exception? inner = null)
    {
        // Every failure raised by this store carries a code string plus a message, with an
        // optional inner exception.
        return new WorkflowArtifactPersistenceException(code, message, inner);
    }

    private static IArcGisArtifactTableProvider CreateDefaultProvider()
    {
        return new ArcGisSdkArtifactTableProvider();
    }

    /// <summary>
    /// Pairs each schema column's name and raw logical type string with its in-memory and stored
    /// .NET types.
    /// </summary>
    private sealed record LogicalColumn(
        string Name,
        string LogicalType,
        Type LogicalDataType,
        Type PhysicalDataType);
}

internal static class EnumerableNameExtensions
{
    /// <summary>
    /// Turns a character sequence back into a string; ToPhysicalFieldName uses it after Take(64) to
    /// compare truncated names.
    /// </summary>
    public static string AsString(this IEnumerable<char> value)
    {
        return new string(value.ToArray());
    }
}
