using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.AddIn.ViewModels;
using Emds.Core.Insight;

namespace Emds.AddIn.Services;

/// <summary>
/// Behind-chat local-AI status. It holds NO state of its own: it recomputes from the actual
/// runtime on the events the runtime owner, downloader and preferences raise. A single
/// already-posted refresh absorbs event storms from the server drain thread.
/// </summary>
internal sealed class LocalAiStatusPresenter : ViewModelBase, IDisposable
{
    /// <summary>
    /// _readInputs is the only source of state; _status just caches its last mapped result.
    /// </summary>
    private readonly Func<InsightStatusInputs> _readInputs;
    private readonly Action<Action> _post;
    private readonly Func<string, string> _text;
    private readonly Func<string?> _loadedTier;
    /// <summary>
    /// 1 while a refresh is posted but has not yet run, 0 otherwise; only changed through
    /// Interlocked.
    /// </summary>
    private int _refreshPending;
    private bool _disposed;
    private InsightStatus _status = new(InsightStatusState.Off, InsightStatusTone.None);

    internal LocalAiStatusPresenter(
        Func<InsightStatusInputs> readInputs,
        Action<Action> post,
        Func<string, string>? text = null,
        Func<string?>? loadedTier = null,
        bool subscribe = true)
    {
        _readInputs = readInputs;
        _post = post;
        _text = text ?? Properties.Resources.ResourceString;
        // Without a tier source, Loaded always shows the device-only sentence.
        _loadedTier = loadedTier ?? (() => null);
        // With subscribe false nothing attaches, so the status changes only when Refresh is called
        // directly.
        if (subscribe)
        {
            // Unsubscribed from in Dispose; these events are static, so without the
            // unsubscribe old listeners would leak.
            InsightRuntimeOwner.StateChanged += OnStateChanged;
            InsightModelDownloader.StatusChanged += OnStateChanged;
            UiPreferences.Instance.PropertyChanged += OnPreferenceChanged;
        }
        // Runs synchronously on the constructing thread, not through _post, so Status is set
        // before the first binding reads it.
        Refresh();
    }

    internal static LocalAiStatusPresenter CreateForPane() =>
        new(ReadInputs, PostToDispatcher, null, LoadedTier);

    /// <summary>The exact computed tone/sentence — readable by tests and the UI uniformly.</summary>
    public InsightStatus Status => _status;
    public bool IsVisible => _status.IsVisible;
    public string Tone => _status.Tone.ToString();

    /// <summary>
    /// Calls _loadedTier on every read, so the tier text reflects the running plan at read time,
    /// not at refresh time.
    /// </summary>
    public string Text => Describe(_status, _text, _loadedTier());

    /// <summary>The base explanation, plus — when the state is not simply working — the
    /// specific reason the last start failed, in plain words.</summary>
    public string ToolTip => ToolTipFor(_status, _text);

    internal void Refresh()
    {
        if (_disposed)
        {
            return;
        }
        // Returns at once after Dispose, so a refresh posted before Dispose becomes a no-op.
        var computed = InsightRuntimeStatus.Map(_readInputs());
        // Equality skips the redundant notifications a storm of unrelated events produces —
        // but never for Loaded: its tier text does not live in the record, so equal-state
        // refreshes still have to repaint it.
        if (computed == _status && computed.State != InsightStatusState.Loaded)
        {
            return;
        }
        _status = computed;
        // Text and ToolTip have no fields of their own; all five derive from _status, so all five
        // are raised together.
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(Tone));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(ToolTip));
    }

    internal static string Describe(
        InsightStatus status,
        Func<string, string> text,
        string? loadedTier = null)
    {
        var sentence = status.State switch
        {
            InsightStatusState.Off => string.Empty,
            InsightStatusState.OwnServer => text("LocalAiStatusOwnServer"),
            InsightStatusState.Paused => text("LocalAiStatusPaused"),
            InsightStatusState.InUseElsewhere => text("LocalAiStatusInUseElsewhere"),
            InsightStatusState.NotEnoughMemory => text("LocalAiStatusNotEnoughMemory"),
            // Deliberate, reversible hand-back to GIS work — distinct from "can't use it".
            InsightStatusState.UnloadedForGis => text("LocalAiStatusUnloadedForGis"),
            InsightStatusState.Failed => text("LocalAiStatusFailed"),
            InsightStatusState.Working => text("LocalAiStatusWorking"),
            // The ON state: the loaded tier + the cpu/gpu device. Without a tier the device
            // clause alone carries it.
            InsightStatusState.Loaded => DescribeLoaded(status, text, loadedTier),
            InsightStatusState.Loading => text("LocalAiStatusLoading"),
            InsightStatusState.Checking => text("LocalAiStatusChecking"),
            InsightStatusState.Downloading => Fmt(text, "LocalAiStatusDownloadingFormat", status.Percent),
            InsightStatusState.DownloadFailed => text("LocalAiStatusDownloadFailed"),
            InsightStatusState.DownloadBusy => text("LocalAiStatusDownloadBusy"),
            // A deliberate Stop of OUR download, distinct from completed/failed.
            InsightStatusState.DownloadCancelled => text("LocalAiStatusDownloadCancelled"),
            InsightStatusState.NotInstalled => text("LocalAiStatusNotInstalled"),
            InsightStatusState.Unpublished => text("LocalAiStatusUnpublished"),
            InsightStatusState.RuntimeMissing => text("LocalAiStatusRuntimeMissing"),
            InsightStatusState.Ready => text("LocalAiStatusReady"),
            _ => string.Empty,
        };
        // Off and unmapped states give an empty Text instead of the wrapper format around an empty
        // sentence.
        return sentence.Length != 0 ? Fmt(text, "LocalAiStatusFormat", sentence) : string.Empty;
    }

    private static string DescribeLoaded(InsightStatus status, Func<string, string> text, string? loadedTier)
    {
        // For Loaded, Code carries the device: only "gpu" picks the GPU wording; any other code,
        // empty included, reads as CPU.
        var device = text(status.Code == "gpu" ? "LocalAiDeviceGpu" : "LocalAiDeviceCpu");
        if (string.IsNullOrWhiteSpace(loadedTier))
        {
            return string.Format(CultureInfo.CurrentUICulture, text("LocalAiStatusLoadedDeviceFormat"), device);
        }
        // The tier title's resource key is the capitalized tier token.
        var tier = text($"LocalAiTier{char.ToUpperInvariant(loadedTier[0])}{loadedTier[1..]}");
        return string.Format(CultureInfo.CurrentUICulture, text("LocalAiStatusLoadedFormat"), device, tier);
    }

    /// <summary>The base explanation plus, when the state is not simply working, the specific
    /// reason the last start failed — in plain words, never the raw code.</summary>
    internal static string ToolTipFor(InsightStatus status, Func<string, string> text)
    {
        var baseTip = text("LocalAiStatusToolTip");
        // Loaded is excluded because its Code is the device, not a failure, and would otherwise
        // map to the generic start-failed text.
        if (status.Code.Length == 0 || status.State == InsightStatusState.Loaded)
        {
            return baseTip;
        }
        var problem = text(ProblemKey(status.Code));
        return baseTip + Environment.NewLine + string.Format(
            CultureInfo.CurrentUICulture, text("LocalAiStatusProblemFormat"), problem);
    }

    /// <summary>Stable resource key per last-problem code.</summary>
    internal static string ProblemKey(string code) => code switch
    {
        "ai_lock_held" => "LocalAiProblemAiLockHeld",
        "ram_insufficient" => "LocalAiProblemRamInsufficient",
        "ram_unknown" => "LocalAiProblemRamUnknown",
        "ram_headroom_lost" => "LocalAiProblemRamHeadroomLost",
        "vram_headroom_lost" => "LocalAiProblemVramHeadroomLost",
        "gpu_unmeasurable" => "LocalAiProblemGpuUnmeasurable",
        "server_exited" => "LocalAiProblemServerExited",
        "pack_rejected" => "LocalAiProblemPackRejected",
        "job_unavailable" => "LocalAiProblemJobUnavailable",
        "cleanup_incomplete" => "LocalAiProblemCleanupIncomplete",
        "controls_missing" => "LocalAiProblemControlsMissing",
        "no_model" => "LocalAiProblemNoModel",
        "runtime_missing" => "LocalAiProblemRuntimeMissing",
        _ => "LocalAiProblemStartFailed",
    };

    /// <summary>
    /// Reads the status inputs from the saved preferences, the running runtime and the model
    /// downloader. Called on events only.
    /// </summary>
    internal static InsightStatusInputs ReadInputs()
    {
        var prefs = UiPreferences.Instance;
        var savedSettings = prefs.SavedInsightRuntimeSettings();
        // When disabled, nothing else is read: the runtime, downloader and disk are never touched.
        if (!savedSettings.Enabled)
        {
            return new InsightStatusInputs { Enabled = false };
        }
        // Enabled and the endpoint override come from the saved settings; the server path and
        // model come from this conversion.
        var settings = prefs.ToInsightRuntimeSettings();
        var owner = InsightRuntimeOwner.Current;
        var plan = owner?.CurrentPlan;
        var downloadStatus = InsightModelDownloader.Status;
        // Ready means the configured runtime is actually on disk.
        var runtimePresent = File.Exists(settings.ServerPath);
        return new InsightStatusInputs
        {
            Enabled = true,
            EndpointOverride = !string.IsNullOrWhiteSpace(savedSettings.EndpointOverride),
            GeoprocessingActive = InsightLlamaServerRuntime.IsGeoprocessingActive,
            Phase = owner?.Phase ?? InsightRuntimePhase.Stopped,
            LastProblem = owner?.LastProblem ?? string.Empty,
            // Device "none" is CPU; anything else is GPU.
            OnGpu = plan is not null && !string.Equals(plan.Device, "none", StringComparison.OrdinalIgnoreCase),
            DownloadState = downloadStatus.State,
            DownloadPercent = downloadStatus.Total > 0 ? (int)(downloadStatus.Done * 100 / downloadStatus.Total) : 0,
            ModelReady = MainPaneLocalRuntimeHost.HasConfiguredModel(settings),
            ModelPublished = prefs.InsightModelPublished,
            RuntimePresent = runtimePresent,
        };
    }

    /// <summary>The loaded tier's token key — the running plan's model file mapped through
    /// the shared catalog; null when there is no plan to ask.</summary>
    private static string? LoadedTier()
    {
        var modelPath = InsightRuntimeOwner.Current?.CurrentPlan?.ModelPath;
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            return null;
        }
        // Only the file name is matched, case-insensitively; a model file absent from the catalog
        // yields null and the device-only sentence.
        var name = Path.GetFileName(modelPath);
        return InsightLocalModels.Catalog.Models.FirstOrDefault(
            model => string.Equals(model.File, name, StringComparison.OrdinalIgnoreCase))?.Tier;
    }

    /// <summary>Runs the action at once when already on the UI thread (or without an
    /// application); otherwise posts it to the UI dispatcher at background priority.
    /// Fire-and-forget is safe: the recomputation is idempotent.
    /// </summary>
    private static void PostToDispatcher(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without an application, or already on the UI thread, the action runs inline.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.BeginInvoke(action, DispatcherPriority.Background);
    }

    internal void OnStateChanged(object? sender, EventArgs e)
    {
        // Exchange returns the previous value: 1 means a refresh is already queued and will read
        // the newest inputs.
        if (Interlocked.Exchange(ref _refreshPending, 1) == 1)
        {
            return;    // a refresh is already queued; it will read the latest state
        }
        _post(() =>
        {
            // Cleared before Refresh so an event arriving during the refresh queues another pass
            // instead of being dropped.
            Interlocked.Exchange(ref _refreshPending, 0);
            Refresh();
        });
    }

    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null PropertyName does not trigger a refresh; only names starting with "Insight" do.
        if (e.PropertyName is not null && e.PropertyName.StartsWith("Insight", StringComparison.Ordinal))
        {
            OnStateChanged(sender, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before unsubscribing so any refresh already posted sees it and returns.
        _disposed = true;
        InsightRuntimeOwner.StateChanged -= OnStateChanged;
        InsightModelDownloader.StatusChanged -= OnStateChanged;
        UiPreferences.Instance.PropertyChanged -= OnPreferenceChanged;
    }

    /// <summary>
    /// Formats with the UI culture, matching the language of the resource strings.
    /// </summary>
    private static string Fmt(Func<string, string> text, string key, params object?[] values) =>
        string.Format(CultureInfo.CurrentUICulture, text(key), values);
}
