/*
 * Imports a model file into the provenance store as a snapshot. ImportFromFileAsync reads the
 * whole file, derives a normalized model kind, hashes the bytes and asks the first matching
 * summary builder for JSON. It then builds a snapshot with defaults chosen by kind, and returns
 * whatever the repository's get-or-create call yields. NormalizeModelKind is public and static;
 * the snapshot materializer reuses it to choose an edit path.
 */
using Emds.Core.Domain;
using Emds.Core.Provenance;
using Emds.Data.Repositories;

namespace Emds.AddIn.Services.Provenance;

public sealed class ModelSnapshotService : IModelSnapshotService
{
    private readonly IProvenanceRepository _provenance;
    private readonly IReadOnlyList<IModelSummaryBuilder> _summaryBuilders;
    private readonly Func<string> _currentUser;
    private readonly Func<DateTime> _utcNow;

    public ModelSnapshotService(
        IProvenanceRepository provenance,
        IEnumerable<IModelSummaryBuilder>? summaryBuilders = null,
        Func<string>? currentUser = null,
        Func<DateTime>? utcNow = null)
    {
        _provenance = provenance;
        // The builders are copied to a list once, so their order is fixed. That order decides
        // which builder wins when several can handle a kind.
        _summaryBuilders = (summaryBuilders ?? Array.Empty<IModelSummaryBuilder>()).ToList();
        // The user name and clock default to the environment user and the UTC system time.
        // Supplying them pins CreatedBy and CreatedAt.
        _currentUser = currentUser ?? (() => Environment.UserName);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public async Task<ModelSnapshot> ImportFromFileAsync(
        string modelPath,
        string engineKind,
        string? registryId = null,
        string? registryVersion = null,
        string? authoringTool = null,
        string? authoringToolVersion = null,
        string? schemaVersion = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
            throw new ArgumentException("Model path is required.", nameof(modelPath));
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("Model file was not found.", modelPath);

        var bytes = await File.ReadAllBytesAsync(modelPath, ct).ConfigureAwait(false);
        // The file path is passed as well, so an empty or unrecognised engine kind can still
        // resolve from the file extension.
        var modelKind = NormalizeModelKind(engineKind, modelPath);
        // The hash covers exactly the bytes stored in ContentBlob.
        var contentSha = Sha256Hasher.HashBytes(bytes);
        var summaryJson = await BuildSummaryJsonAsync(modelKind, modelPath, contentSha, ct).ConfigureAwait(false);

        var snapshot = new ModelSnapshot
        {
            ModelKind = modelKind,
            DisplayName = Path.GetFileName(modelPath),
            SourcePath = modelPath,
            SourceFormat = NormalizeExtension(Path.GetExtension(modelPath)),
            ContentSha256 = contentSha,
            ContentBlob = bytes,
            ByteSize = bytes.LongLength,
            SchemaVersion = schemaVersion ?? DefaultSchemaVersion(modelKind),
            AuthoringTool = authoringTool ?? DefaultAuthoringTool(modelKind),
            AuthoringToolVersion = authoringToolVersion,
            EngineVersion = null,
            ModelSummaryJson = summaryJson,
            RegistryId = registryId,
            RegistryVersion = registryVersion,
            FileMtime = File.GetLastWriteTimeUtc(modelPath),
            CreatedAt = _utcNow(),
            CreatedBy = _currentUser(),
        };

        return await _provenance.GetOrCreateModelSnapshotAsync(snapshot, ct).ConfigureAwait(false);
    }

    private async Task<string?> BuildSummaryJsonAsync(
        string modelKind,
        string modelPath,
        string contentSha,
        CancellationToken ct)
    {
        // Only the first builder whose CanBuild accepts the kind is used, and no other builder is
        // tried if it fails.
        var builder = _summaryBuilders.FirstOrDefault(b => b.CanBuild(modelKind));
        if (builder == null)
            return null;

        // Any exception from the builder yields a null summary, so the import carries on without
        // one.
        try
        {
            return await builder.BuildSummaryJsonAsync(modelPath, contentSha, ct).ConfigureAwait(false);
        }
        catch
        {
            // Summary is useful scenario metadata, but never blocks the binary snapshot or run.
            return null;
        }
    }

    public static string NormalizeModelKind(string? engineKind, string? modelPath = null)
    {
        // Known aliases are checked first and take precedence over the extension, so "nw" with a
        // .cdpx path still gives "netweaver".
        var normalized = (engineKind ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized is "netweaver" or "nw" or "nw3") return "netweaver";
        if (normalized is "cdp" or "cdp6") return "cdp";
        if (normalized == "zallevex") return "zallevex";
        if (normalized == "portfolio") return "portfolio";

        // Extension fallback examples: an empty kind with "a.cdpx" gives "cdp", "Foo" with "a.txt"
        // gives "foo", and empty input with no known extension gives "unknown".
        var ext = Path.GetExtension(modelPath ?? string.Empty).ToLowerInvariant();
        return ext switch
        {
            ".nw" or ".nw2" => "netweaver",
            ".cdp" or ".cdpx" => "cdp",
            _ => normalized is { Length: > 0 } ? normalized : "unknown",
        };
    }

    /// <summary>
    /// Kinds other than CDP get a null default unless the caller supplies a value.
    /// </summary>
    private static string? DefaultSchemaVersion(string modelKind) => modelKind switch
    {
        "cdp" => "6",
        _ => null,
    };

    private static string? DefaultAuthoringTool(string modelKind) => modelKind switch
    {
        "cdp" => "CDP6",
        "netweaver" => "NetWeaver Developer 3",
        _ => null,
    };

    private static string? NormalizeExtension(string? ext)
        => string.IsNullOrWhiteSpace(ext) ? null : ext.Trim().ToLowerInvariant();
}
