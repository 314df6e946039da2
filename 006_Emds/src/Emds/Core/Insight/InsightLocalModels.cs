using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Emds.Core.Insight;
/// <summary>Hardware-aware selection and download of the local model catalog.</summary>
public static class InsightLocalModels
{
    public static readonly IReadOnlyList<string> Tiers = ["small", "standard", "large"];
    /// <summary>
    /// Parsed once on first access to Catalog. Lazy caches a failure, so a missing resource or
    /// malformed catalog throws again on every later access.
    /// </summary>
    private static readonly Lazy<InsightModelCatalog> Embedded = new(() => ParseCatalog(ReadEmbeddedCatalog()));
    private const long LockStaleSeconds = 6 * 60 * 60;
    private const int Chunk = 1024 * 1024;
    /// <summary>
    /// 512 MiB, which is 536,870,912 bytes, kept free on top of the bytes still to fetch.
    /// </summary>
    private static readonly long FreeSpaceMargin = 512L * 1024 * 1024;
    private static readonly TimeSpan[] RetryWaits = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10)];
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);
    private const int StrikesPerHost = 3;
    private const string Mismatch = "The downloaded model does not match its pinned hash; it was discarded.";
    /// <summary>The models published with this ArcGIS release.</summary>
    public static InsightModelCatalog Catalog => Embedded.Value;
    public static string ReadEmbeddedCatalog()
    {
        using var stream = typeof(InsightLocalModels).Assembly.GetManifestResourceStream("insight-models.json")
            ?? throw new InvalidOperationException("The embedded local AI model catalog is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    public static InsightModelCatalog ParseCatalog(string json)
    {
        // A missing required property throws KeyNotFoundException. "bytes" and "sha256" must be
        // present but may be null, which leaves the entry unpinned.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var recommendation = root.GetProperty("recommendation");
        return new(
            root.GetProperty("base_url").GetString()!,
            recommendation.GetProperty("mac_small_below_gib").GetDouble(),
            recommendation.GetProperty("mac_large_from_gib").GetDouble(),
            recommendation.GetProperty("gpu").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal),
            recommendation.GetProperty("cpu").GetString()!,
            root.GetProperty("models").EnumerateArray().Select(m => new InsightModelEntry(
                m.GetProperty("tier").GetString()!,
                m.GetProperty("id").GetString()!,
                m.GetProperty("display_name").GetString()!,
                m.GetProperty("file").GetString()!,
                m.GetProperty("bytes").ValueKind == JsonValueKind.Number ? m.GetProperty("bytes").GetInt64() : null,
                m.GetProperty("sha256").ValueKind == JsonValueKind.String ? m.GetProperty("sha256").GetString() : null,
                m.GetProperty("license").GetString()!)).ToList())
        {
            FallbackBaseUrls = root.TryGetProperty("fallback_base_urls", out var fallbacks)
                ? fallbacks.EnumerateArray().Select(url => url.GetString()!).ToList() : [],
        };
    }
    /// <summary>
    /// Models sit in a "models" folder beside the runtime lock file.
    /// </summary>
    public static string ModelsDirectory() =>
        Path.Combine(Path.GetDirectoryName(InsightAiRuntimeLock.DefaultPath())!, "models");
    /// <summary>The tier suggested for this machine before any benchmark has been run.</summary>
    public static string RecommendTier(InsightHostSnapshot snapshot, bool useGpu, bool useGpuSet, InsightModelCatalog catalog)
    {
        // On macOS the tier depends on total RAM alone, and GPU settings are ignored. For example,
        // a threshold of 16 becomes 17,179,869,184 bytes.
        if (snapshot.OsName == "darwin")
        {
            // Gibibytes.
            const double gib = 1024.0 * 1024 * 1024;
            if (snapshot.TotalRam < (long)(catalog.MacSmallBelowGib * gib)) return "small";
            return snapshot.TotalRam >= (long)(catalog.MacLargeFromGib * gib) ? "large" : "standard";
        }
        var (eligible, _) = InsightMemoryPolicy.EligibleGpu(snapshot);
        if (eligible is not null)
        {
            var tier = InsightHardware.ClassifyTotalVram(eligible.Total);
            // Falls through to the CPU tier when the GPU is not wanted or the catalog maps no tier
            // for this VRAM class.
            if (InsightHardware.WantsGpu(tier, useGpu, useGpuSet) && catalog.GpuTiers.TryGetValue(tier, out var byGpu)) return byGpu;
        }
        return catalog.CpuTier;
    }
    /// <summary>The preferred tier first, then the others nearest in size, smaller ones before larger. Tiers without a pinned hash are skipped.</summary>
    public static IReadOnlyList<InsightModelEntry> DownloadOrder(string tier, InsightModelCatalog catalog)
    {
        var index = Tiers.IndexOf(tier);
        // A tier name outside Tiers, including one from the catalog's GPU or CPU mapping, throws
        // here.
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(tier), tier, null);
        // For "standard" the order is standard, small, large. For "large" it is large, standard,
        // small.
        IEnumerable<string> sequence = new[] { tier }.Concat(Tiers.Take(index).Reverse()).Concat(Tiers.Skip(index + 1));
        // A catalog listing the same tier twice throws ArgumentException.
        var byTier = catalog.Models.ToDictionary(entry => entry.Tier, StringComparer.Ordinal);
        return [.. sequence.Where(name => byTier.TryGetValue(name, out var entry) && !string.IsNullOrEmpty(entry.Sha256)).Select(name => byTier[name])];
    }
    private static int IndexOf(this IReadOnlyList<string> list, string value)
    {
        for (var index = 0; index < list.Count; index++) if (list[index] == value) return index;
        return -1;
    }
    /// <summary>The installed path for an entry, or null when it is absent or its manifest records a different hash.</summary>
    public static string? InstalledPath(InsightModelEntry entry, string? directory = null)
    {
        // An unpinned entry never counts as installed.
        if (string.IsNullOrEmpty(entry.Sha256)) return null;
        var path = Path.Combine(directory ?? ModelsDirectory(), entry.File);
        try
        {
            // The size is compared only when the catalog records one.
            if (!File.Exists(path) || (entry.Bytes is { } bytes && new FileInfo(path).Length != bytes)) return null;
            using var manifest = JsonDocument.Parse(File.ReadAllText(path + ".manifest.json"));
            return manifest.RootElement.TryGetProperty("sha256", out var recorded) && recorded.ValueKind == JsonValueKind.String
                && string.Equals(recorded.GetString(), entry.Sha256, StringComparison.OrdinalIgnoreCase) ? path : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    /// <summary>The best installed model for a tier, preferring the exact hardware file over the fallback.</summary>
    public static string InstalledModelPath(string tier, InsightModelCatalog catalog, string? directory = null) =>
        DownloadOrder(tier, catalog).Select(entry => InstalledPath(entry, directory)).FirstOrDefault(path => path is not null) ?? "";
    /// <summary>The base file, the fast floor, or the bigger quality model each repoints EMDS at a machine-local LLM.</summary>
    public static bool HasConfiguredModel(InsightRuntimeSettings settings) =>
        new[] { settings.ModelPath, settings.FloorModelPath, settings.QualityModelPath }
            .Any(path => !string.IsNullOrEmpty(path) && File.Exists(path));
    /// <summary>Fills gaps in the effective settings with the bundled server and the best installed catalog model.</summary>
    public static InsightRuntimeSettings WithLocalDefaults(InsightRuntimeSettings settings, Func<InsightHostSnapshot> snapshot,
        string bundledServerPath, InsightModelCatalog? catalog = null, string? directory = null)
    {
        catalog ??= Catalog;
        var result = settings;
        if (string.IsNullOrEmpty(settings.ServerPath) && !string.IsNullOrEmpty(bundledServerPath) && File.Exists(bundledServerPath))
            result = result with { ServerPath = bundledServerPath };
        // Any configured path blocks the automatic pick, even one whose file no longer exists.
        // NeedsDownload then still reports no model.
        if (string.IsNullOrEmpty(settings.ModelPath) && string.IsNullOrEmpty(settings.FloorModelPath) && string.IsNullOrEmpty(settings.QualityModelPath))
        {
            var tier = RecommendTier(snapshot(), settings.UseGpu, settings.UseGpuSet, catalog);
            var path = InstalledModelPath(tier, catalog, directory);
            if (path.Length > 0) result = result with { ModelPath = path };
        }
        return result;
    }
    public static bool NeedsDownload(InsightRuntimeSettings effective)
        => effective.Enabled && string.IsNullOrEmpty(effective.EndpointOverride) && !HasConfiguredModel(effective);
    /// <summary>The copy listed as primary, then each fallback, deduplicated, each validated as HTTPS without user info.</summary>
    private static List<Uri> ModelUrls(InsightModelCatalog catalog, InsightModelEntry entry)
    {
        var urls = new List<Uri>();
        foreach (var root in new[] { catalog.BaseUrl }.Concat(catalog.FallbackBaseUrls))
        {
            // The root is joined as is, so each base URL must end with "/". Escaping also turns
            // "/" in the file name into "%2F", which keeps the name to a single path segment.
            var url = new Uri(root + Uri.EscapeDataString(entry.File));
            // One invalid root throws for the whole list instead of being skipped.
            if (url.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(url.UserInfo))
                throw new InvalidOperationException("Local AI models download only over HTTPS from the EMDS site.");
            if (!urls.Contains(url)) urls.Add(url);
        }
        return urls;
    }
    /// <summary>Appends the remaining bytes, resuming from the partial file.</summary>
    private static async Task FetchAsync(HttpClient client, Uri url, string part, long total,
        IProgress<(long Done, long Total)>? progress, CancellationToken cancellationToken)
    {
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This first deadline covers connecting and the response headers.
        stall.CancelAfter(StallTimeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("EMDS-ArcGIS");
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        if (!response.IsSuccessStatusCode) throw new StatusException(response.StatusCode);
        // A server that ignores Range answers 200 with the full body, so the part file is
        // truncated and counting restarts at zero.
        var append = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!append) have = 0;
        await using var body = await response.Content.ReadAsStreamAsync(stall.Token);
        await using var output = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[Chunk];
        var done = have;
        while (true)
        {
            // The token covers connect and response headers, so it must be renewed before every read.
            stall.CancelAfter(StallTimeout);
            int read;
            try { read = await body.ReadAsync(buffer, stall.Token); }
            catch (IOException exception) { throw new DroppedException($"the connection failed at {done} of {total} bytes", exception); }
            if (read == 0) break;
            // The write uses only the caller's token, so a slow disk does not count as a stalled
            // connection.
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            done += read;
            progress?.Report((done, total));
        }
        if (done < total) throw new DroppedException($"the connection closed at {done} of {total} bytes");
    }
    private static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
    }
    /// <summary>Downloads, verifies, and installs one entry, keeping the shipped copy unless this one hashes correctly.</summary>
    public static async Task<string> DownloadAsync(InsightModelEntry entry, InsightModelCatalog catalog,
        string? directory = null,
        IProgress<(long Done, long Total)>? progress = null,
        CancellationToken cancellationToken = default,
        HttpMessageHandler? handler = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // URLs are validated before the pin check, so a non-HTTPS catalog fails even for an
        // unpinned entry.
        var urls = ModelUrls(catalog, entry);
        if (entry.Sha256 is null || entry.Bytes is null) throw new InvalidOperationException($"{entry.File} has no pinned hash yet.");
        var total = entry.Bytes.Value;
        directory ??= ModelsDirectory();
        Directory.CreateDirectory(directory);
        delay ??= Task.Delay;
        var part = Path.Combine(directory, entry.File + ".part");
        long Have() => File.Exists(part) ? new FileInfo(part).Length : 0L;
        // Acquired outside the try, so failing to get the lock never deletes another process's
        // lock file.
        var lockPath = AcquireLock(directory);
        try
        {
            // Cancellation must unwind with OperationCanceledException, not be retried or reported as a dropped connection.
            cancellationToken.ThrowIfCancellationRequested();
            var destination = Path.Combine(directory, entry.File);
            // An already installed copy returns without touching the network.
            if (InstalledPath(entry, directory) is { } installed) return installed;
            // A partial file from a larger replace of this model must not survive: storage is checked against bytes not yet held.
            if (Have() >= total) File.Delete(part);
            // For example, total 4,000,000,000 with 1,000,000,000 held needs 3,536,870,912 bytes,
            // reported as "3537 MB".
            if (new DriveInfo(Path.GetFullPath(directory)).AvailableFreeSpace < total - Have() + FreeSpaceMargin)
                throw new IOException($"Free space: {entry.DisplayName} needs about {(total - Have() + FreeSpaceMargin) / 1e6:F0} MB free here.");
            // Redirects are not followed. With the default handler a 3xx becomes a non-retryable
            // status and ends the download. The overall timeout is disabled because the per-read
            // stall timer bounds each wait instead.
            using var client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
                { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("EMDS-ArcGIS");
            var urlIndex = 0;
            var strikes = 0;
            while (true)
            {
                try
                {
                    await FetchAsync(client, urls[urlIndex], part, total, progress, cancellationToken);
                    break;
                }
                catch (Exception exception) when (exception is HttpRequestException or DroppedException or TaskCanceledException or IOException
                    && exception is not StatusException { Retryable: false } or StatusException { Status: HttpStatusCode.NotFound }
                    && Have() < total && !cancellationToken.IsCancellationRequested)
                {
                    // A new host after the retries are spent, starting over instead of resuming from its different copy.
                    if (exception is StatusException { Status: HttpStatusCode.NotFound } || ++strikes >= StrikesPerHost)
                    {
                        // After the last host is used up, its final error is rethrown.
                        if (++urlIndex >= urls.Count) throw;
                        File.Delete(part);
                        strikes = 0;
                        continue;
                    }
                    // strikes is 1 or 2 here, giving waits of 2 s then 10 s. A third strike
                    // changes host instead, and a 404 changes host at once without counting
                    // strikes.
                    await delay(RetryWaits[strikes - 1], cancellationToken);
                }
            }
            var actual = await Sha256Async(part, cancellationToken);
            if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The rejected bytes are removed so the next attempt starts from zero rather than
                // resuming corrupt data.
                File.Delete(part);
                throw new IOException(Mismatch);
            }
            // The manifest is written after the move. A crash in between leaves a file
            // InstalledPath rejects unless an existing manifest already records this same hash.
            File.Move(part, destination, overwrite: true);
            // Recorded for every model, floor and quality alike, so an installed file is accepted by hash, not by presence.
            var manifest = new FileStream(destination + ".manifest.json", FileMode.Create, FileAccess.Write, FileShare.None);
            await using (manifest)
                await JsonSerializer.SerializeAsync(manifest, new { tier = entry.Tier, id = entry.Id,
                    display_name = entry.DisplayName, file = entry.File, bytes = total, sha256 = actual, license = entry.License },
                    cancellationToken: cancellationToken);
            return destination;
        }
        finally { File.Delete(lockPath); }
    }
    /// <summary>One live download per machine, so several ArcGIS copies do not fetch the same gigabytes in parallel.</summary>
    private static string AcquireLock(string directory)
    {
        var path = Path.Combine(directory, "download.lock");
        try
        {
            // A crash must not freeze every install forever; six hours is far longer than any real transfer.
            if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromSeconds(LockStaleSeconds)) File.Delete(path);
        }
        catch (IOException) { }
        try
        {
            // CreateNew fails if the file exists, which makes taking the lock a single atomic
            // step.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(System.Text.Encoding.ASCII.GetBytes($"ArcGIS pid={Environment.ProcessId}"));
        }
        catch (IOException exception) when (File.Exists(path)) { throw new InsightDownloadBusyException("A local AI model download is already in progress.", exception); }
        return path;
    }
    /// <summary>The server answered with a non-success status, which decides whether resuming is worthwhile.</summary>
    private sealed class StatusException(HttpStatusCode status) : IOException($"The server returned {(int)status}.")
    {
        public HttpStatusCode Status { get; } = status;
        /// <summary>
        /// 5xx, 408 and 429 are worth retrying on the same host. 404 is handled by the caller, and
        /// every other status ends the download.
        /// </summary>
        public bool Retryable => (int)Status is >= 500 or 408 or 429;
    }
    /// <summary>The connection ended early; the partial file is kept because resuming is preferable to starting over.</summary>
    private sealed class DroppedException(string message, Exception? inner = null) : IOException(message, inner);
}
/// <summary>Another process is already downloading; the caller reports it instead of starting a second copy.</summary>
public sealed class InsightDownloadBusyException(string message, Exception inner) : IOException(message, inner);
