/*
 * Runs at most one background model download per process and publishes its progress as a status
 * record guarded by one lock. Start claims the "downloading" state under the lock, then on a
 * thread-pool task fills the settings with local defaults, picks the recommended tier and
 * downloads the first entry of that tier's download order. Cancel signals the token source that
 * Start created, and Reset clears the state. StatusChanged is raised outside the lock after the
 * status is updated.
 */
namespace Emds.Core.Insight;

/// <summary>State, tier and display name describe the download; done and total are bytes.</summary>
public sealed record InsightModelDownloadStatus(string State, string Tier, string DisplayName, long Done, long Total, string Message)
{
    /// <summary>
    /// Initial and reset state; the worker also reuses it with only State (and Tier) replaced for
    /// the "present" and "unpublished" outcomes.
    /// </summary>
    public static InsightModelDownloadStatus Idle { get; } = new("idle", "", "", 0, 0, "");
}

public static class InsightModelDownloader
{
    private static readonly object Gate = new();
    private static InsightModelDownloadStatus _status = InsightModelDownloadStatus.Idle;
    private static CancellationTokenSource? _cancel;

    public static event EventHandler? StatusChanged;
    public static InsightModelDownloadStatus Status { get { lock (Gate) return _status; } }

    private static void Set(InsightModelDownloadStatus status)
    {
        lock (Gate) _status = status;
        StatusChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Starts the download of the recommended tier unless one is already running. Returns false when nothing was started.</summary>
    public static bool Start(InsightRuntimeSettings settings, Func<InsightHostSnapshot> snapshot,
        string bundledServerPath, Action? onDone = null,
        InsightModelCatalog? catalog = null, string? directory = null,
        HttpMessageHandler? handler = null)
    {
        // Returns false without touching the status when local AI is disabled or an endpoint
        // override is set.
        if (!settings.Enabled || !string.IsNullOrEmpty(settings.EndpointOverride)) return false;
        CancellationTokenSource cancel;
        lock (Gate)
        {
            // Testing and setting the state inside one lock keeps two concurrent calls from both
            // starting. Only "downloading" blocks, so a finished, failed or cancelled run can be
            // started again.
            if (_status.State == "downloading") return false;
            // Tier and display name from the previous run remain until the worker sets the new
            // entry.
            _status = _status with { State = "downloading", Done = 0, Total = 0, Message = "" };
            cancel = _cancel = new CancellationTokenSource();
        }
        catalog ??= InsightLocalModels.Catalog;
        _ = Task.Run(async () =>
        {
            try
            {
                var effective = InsightLocalModels.WithLocalDefaults(settings, snapshot, bundledServerPath, catalog, directory);
                if (!InsightLocalModels.NeedsDownload(effective)) { Set(InsightModelDownloadStatus.Idle with { State = "present" }); return; }
                // Only order[0] is downloaded; the other entries in the order are not tried here.
                var tier = InsightLocalModels.RecommendTier(snapshot(), settings.UseGpu, settings.UseGpuSet, catalog);
                var order = InsightLocalModels.DownloadOrder(tier, catalog);
                // An empty order means no tier reachable from this one has a pinned hash.
                if (order.Count == 0) { Set(InsightModelDownloadStatus.Idle with { State = "unpublished", Tier = tier }); return; }
                var entry = order[0];
                Set(new InsightModelDownloadStatus("downloading", entry.Tier, entry.DisplayName, 0, entry.Bytes ?? 0, ""));
                var lastReport = DateTime.MinValue;
                var finished = false;
                await InsightLocalModels.DownloadAsync(entry, catalog, directory, progress: new Progress<(long Done, long Total)>(p =>
                {
                    // A report within 250 ms of the last one is dropped unless it is the final
                    // one, where Done has reached Total.
                    if ((DateTime.UtcNow - lastReport).TotalMilliseconds < 250 && p.Done < p.Total) return;
                    lastReport = DateTime.UtcNow;
                    lock (Gate)
                    {
                        // Progress callbacks are posted asynchronously and can arrive after
                        // DownloadAsync returns; this flag stops a late one from overwriting
                        // "done".
                        if (finished) return;
                        _status = new InsightModelDownloadStatus("downloading", entry.Tier, entry.DisplayName, p.Done, p.Total, "");
                    }
                    StatusChanged?.Invoke(null, EventArgs.Empty);
                }), cancellationToken: cancel.Token, handler: handler).ConfigureAwait(false);
                lock (Gate) finished = true;
                Set(new InsightModelDownloadStatus("done", entry.Tier, entry.DisplayName, entry.Bytes ?? 0, entry.Bytes ?? 0, ""));
                onDone?.Invoke();
            }
            catch (InsightDownloadBusyException exception) { Set(Status with { State = "busy", Message = exception.Message }); }
            catch (OperationCanceledException) { Set(Status with { State = "cancelled", Message = "" }); }
            catch (Exception exception) { Set(Status with { State = "failed", Message = exception.Message }); }
        });
        return true;
    }

    public static void Cancel()
    {
        // Only signals the token; the worker sets "cancelled" once DownloadAsync throws
        // OperationCanceledException.
        lock (Gate) _cancel?.Cancel();
    }

    internal static void Reset()
    {
        // The token source is dropped without being cancelled, so a task that is still running
        // keeps its token.
        lock (Gate) { _cancel = null; _status = InsightModelDownloadStatus.Idle; }
    }
}
