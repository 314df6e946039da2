/*
 * Reads model versions from a SQLite registry file, writes a chosen version's stored bytes out as
 * a temporary source file, and records a version as a provenance model snapshot. Every query first
 * goes through OpenRegistryAsync. That method refuses to open the file if it is missing, has a
 * conflicted sync copy beside it, or fails SQLite's quick integrity check. ListVersionsAsync turns
 * each joined version and model row into a ModelRegistryVersion record. FindVersionAsync,
 * MaterializeVersionAsync and ImportSnapshotAsync then take those records as input. The file
 * extension is resolved the same way for materialized files and snapshots: the normalized stored
 * format, or else a default chosen from the model kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Emds.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// One stored version of a model, including its full content bytes; IsCurrent is true when this
/// version is the one its model's current_version_id points at.
/// </summary>
public sealed record ModelRegistryVersion(
    string VersionId,
    string ModelId,
    string ModelKind,
    string ModelName,
    string Version,
    byte[] ContentBlob,
    string ContentSha256,
    string? SourceFormat,
    string? SchemaVersion,
    string? AuthoringTool,
    string? AuthoringToolVersion,
    string? ModelSummaryJson,
    bool IsCurrent);

/// <summary>
/// Reads the shared model registry database, materializes stored model versions as source files
/// for import and records them as <see cref="ModelSnapshot"/> entries.
/// </summary>
public sealed class SharedModelRegistryService
{
    /// <summary>
    /// Used both to open the database and as the SourcePath of every imported snapshot.
    /// </summary>
    private readonly string _registryPath;

    public SharedModelRegistryService(string registryPath)
    {
        if (string.IsNullOrWhiteSpace(registryPath)) throw new ArgumentException("Registry path is required.", nameof(registryPath));
        _registryPath = registryPath;
    }

    /// <summary>
    /// Returns every version of models of the given kind, newest created_at first, with ties broken
    /// by version text descending; an unknown kind yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ModelRegistryVersion>> ListVersionsAsync(string modelKind, CancellationToken ct = default)
    {
        var normalizedKind = ModelSnapshotService.NormalizeModelKind(modelKind);
        await using var conn = await OpenRegistryAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT
                v.id AS version_id,
                m.id AS model_id,
                m.model_kind,
                m.name AS model_name,
                m.current_version_id,
                v.version,
                v.content_blob,
                v.content_sha256,
                v.source_format,
                v.schema_version,
                v.authoring_tool,
                v.authoring_tool_version,
                v.model_summary_json,
                v.created_at
            FROM model_versions v
            JOIN models m ON m.id = v.model_id
            WHERE lower(m.model_kind) = lower($model_kind)
            ORDER BY v.created_at DESC, v.version DESC;
            """;
        // The SQL lowers both sides, so the match ignores case even if normalization leaves case
        // intact.
        cmd.Parameters.AddWithValue("$model_kind", normalizedKind);

        var versions = new List<ModelRegistryVersion>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var versionId = reader.GetString(reader.GetOrdinal("version_id"));
            // A model with no current version has a null here, so none of its versions is flagged
            // current.
            var currentVersionId = GetNullableString(reader, "current_version_id");
            versions.Add(new ModelRegistryVersion(
                versionId,
                reader.GetString(reader.GetOrdinal("model_id")),
                ModelSnapshotService.NormalizeModelKind(reader.GetString(reader.GetOrdinal("model_kind"))),
                reader.GetString(reader.GetOrdinal("model_name")),
                reader.GetString(reader.GetOrdinal("version")),
                reader.GetFieldValue<byte[]>(reader.GetOrdinal("content_blob")),
                reader.GetString(reader.GetOrdinal("content_sha256")),
                NormalizeSourceFormat(GetNullableString(reader, "source_format")),
                GetNullableString(reader, "schema_version"),
                GetNullableString(reader, "authoring_tool"),
                GetNullableString(reader, "authoring_tool_version"),
                GetNullableString(reader, "model_summary_json"),
                string.Equals(versionId, currentVersionId, StringComparison.OrdinalIgnoreCase)));
        }
        return versions;
    }

    public async Task<ModelRegistryVersion?> FindVersionAsync(string modelKind, string versionId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(versionId)) return null;
        // Loads every version of the kind, blobs included, and filters in memory; a missing id
        // returns null.
        var versions = await ListVersionsAsync(modelKind, ct).ConfigureAwait(false);
        return versions.FirstOrDefault(v => string.Equals(v.VersionId, versionId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes the version's bytes to a new file and returns its path; nothing here deletes the file
    /// afterwards.
    /// </summary>
    public async Task<string> MaterializeVersionAsync(ModelRegistryVersion version, string? tempRoot = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(version);

        var root = string.IsNullOrWhiteSpace(tempRoot)
            ? Path.Combine(Path.GetTempPath(), "emds-registry-models")
            : tempRoot;
        // Creates the folder if needed so a first run or a fresh custom root still works.
        Directory.CreateDirectory(root);

        // For example, a stored format of " CDPX" becomes ".cdpx"; a null format falls back to the
        // default for the model kind.
        var extension = NormalizeSourceFormat(version.SourceFormat) ?? DefaultSourceFormat(version.ModelKind);
        // The random GUID suffix keeps repeated materializations of the same version from
        // overwriting each other.
        var filePath = Path.Combine(
            root,
            $"emds-registry-{SanitizeFileName(version.ModelName)}-{SanitizeFileName(version.VersionId)}-{Guid.NewGuid():N}{SanitizeFileName(extension)}");
        await File.WriteAllBytesAsync(filePath, version.ContentBlob, ct).ConfigureAwait(false);
        return filePath;
    }

    /// <summary>
    /// Builds a snapshot from the registry version and lets the repository return an existing
    /// matching snapshot or store this one; the user and clock delegates can be passed in so
    /// callers control both values.
    /// </summary>
    public async Task<ModelSnapshot> ImportSnapshotAsync(
        IProvenanceRepository provenance,
        ModelRegistryVersion version,
        Func<string?>? currentUser = null,
        Func<DateTime>? utcNow = null,
        CancellationToken ct = default)
    {
        currentUser ??= () => Environment.UserName;
        utcNow ??= () => DateTime.UtcNow;

        var snapshot = new ModelSnapshot
        {
            ModelKind = version.ModelKind,
            DisplayName = version.ModelName,
            SourcePath = _registryPath,
            SourceFormat = NormalizeSourceFormat(version.SourceFormat) ?? DefaultSourceFormat(version.ModelKind),
            ContentSha256 = version.ContentSha256,
            ContentBlob = version.ContentBlob,
            ByteSize = version.ContentBlob.LongLength,
            SchemaVersion = version.SchemaVersion,
            AuthoringTool = version.AuthoringTool,
            AuthoringToolVersion = version.AuthoringToolVersion,
            ModelSummaryJson = version.ModelSummaryJson,
            RegistryId = version.ModelId,
            RegistryVersion = version.Version,
            CreatedAt = utcNow(),
            CreatedBy = currentUser(),
        };

        return await provenance.GetOrCreateModelSnapshotAsync(snapshot, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Order matters: existence, then conflicted copies, then open, then journal mode, then the
    /// integrity check; any failure throws before a connection is handed out.
    /// </summary>
    private async Task<SqliteConnection> OpenRegistryAsync(CancellationToken ct)
    {
        if (!File.Exists(_registryPath)) throw new FileNotFoundException("Model registry database was not found.", _registryPath);
        ThrowIfConflictedCopyExists(_registryPath);

        // Pooling is off so disposing the connection closes the file instead of keeping it open in
        // a pool.
        var conn = new SqliteConnection($"Data Source={_registryPath};Pooling=False");
        await conn.OpenAsync(ct).ConfigureAwait(false);

        // Force rollback-journal mode so every reader sees the content written to the
        // database file itself rather than content held only in a WAL file.
        await ExecuteScalarTextAsync(conn, "PRAGMA journal_mode=DELETE;", ct).ConfigureAwait(false);

        // quick_check returns the single row "ok" when no problems are found; any other text is
        // the first reported problem.
        var quickCheck = await ExecuteScalarTextAsync(conn, "PRAGMA quick_check;", ct).ConfigureAwait(false);
        if (!string.Equals(quickCheck, "ok", StringComparison.OrdinalIgnoreCase))
        {
            // The caller never receives this connection, so it must be disposed here before
            // throwing.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException($"Model registry quick_check failed: {quickCheck}");
        }
        return conn;
    }

    private static async Task<string?> ExecuteScalarTextAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return result?.ToString();
    }

    /// <summary>
    /// Throws if a sibling file whose name starts with the registry's base name contains
    /// "conflicted copy"; for "models.db", a file named "models (conflicted copy).db" would trigger
    /// it.
    /// </summary>
    private static void ThrowIfConflictedCopyExists(string registryPath)
    {
        var directory = Path.GetDirectoryName(registryPath);
        // A bare file name without a resolvable existing folder skips the check entirely.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;

        var baseName = Path.GetFileNameWithoutExtension(registryPath);
        var conflicts = Directory
            .EnumerateFiles(directory, baseName + "*", SearchOption.TopDirectoryOnly)
            .Where(p => !string.Equals(Path.GetFullPath(p), Path.GetFullPath(registryPath), StringComparison.OrdinalIgnoreCase))
            .Where(p => Path.GetFileName(p).Contains("conflicted copy", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (conflicts.Length > 0)
        {
            throw new InvalidOperationException("Conflicted model registry copies were found: " + string.Join(", ", conflicts));
        }
    }

    /// <summary>
    /// Maps SQL NULL to null instead of letting GetString throw.
    /// </summary>
    private static string? GetNullableString(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    /// <summary>
    /// Trims, lowercases and ensures a leading dot: "JSON" becomes ".json", ".Nw2" becomes ".nw2",
    /// and blank becomes null.
    /// </summary>
    private static string? NormalizeSourceFormat(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim().ToLowerInvariant();
        return trimmed.StartsWith('.') ? trimmed : "." + trimmed;
    }

    /// <summary>
    /// Any kind other than the two listed, including null if normalization returns it unchanged,
    /// gets ".model".
    /// </summary>
    private static string DefaultSourceFormat(string? modelKind)
        => ModelSnapshotService.NormalizeModelKind(modelKind) switch
        {
            "cdp" => ".cdpx",
            "netweaver" => ".nw2",
            _ => ".model",
        };

    /// <summary>
    /// Replaces each invalid file-name character with '-', so "a/b" becomes "a-b" on any platform;
    /// an empty or all-space result becomes "model".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Select(c => invalid.Contains(c) ? '-' : c).ToArray();
        var sanitized = new string(chars).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "model" : sanitized;
    }
}
