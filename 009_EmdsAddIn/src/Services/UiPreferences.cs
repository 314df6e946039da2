/*
 * Keeps one JSON-backed set of per-user add-in preferences in memory and writes the whole set back
 * to disk after each change. The constructor loads the file through LoadOrEmpty and Upgrade and
 * copies each value into a backing field. From then on every public setter normalizes its input,
 * updates its field via SetField, mirrors it into the private PrefsDoc and calls TrySave, so the
 * file always holds the full document rather than a delta. The shared instance reached through
 * Instance is the only one that may start model downloads, and the only one that layers machine
 * defaults into the Insight runtime settings unless an override is set. Derived read-only
 * properties such as InsightModelStatus and InsightHardwareSummary probe the hardware, the model
 * catalog and the downloader each time they are read.
 */
namespace Emds.AddIn.Services;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Emds.AddIn.ViewModels;
using Emds.Core.Insight;

/// <summary>
/// Add-in–side UI preferences persisted under <c>%LOCALAPPDATA%\Emds\ui-prefs.json</c>:
/// per-user font tier, main-pane UX, default folders, update checks and the local assistant.
/// </summary>
public sealed class UiPreferences : ViewModelBase
{
    /// <summary>
    /// Written into _schema_version on every save. A loaded file with a lower number gets the
    /// one-time fixes in Upgrade before any value is read from it.
    /// </summary>
    private const int CurrentSchemaVersion = 10;

    /// <summary>
    /// The in-memory copy of the file. Each setter updates both its backing field and this
    /// document, and TrySave serializes this object whole, so a value that is not mirrored here is
    /// lost on the next save.
    /// </summary>
    private readonly PrefsDoc _doc;
    private readonly string _preferencePath;
    private string? _lastPersistenceError;
    /// <summary>
    /// Set only by the private constructor behind Instance. It gates StartModelDownload and
    /// AppliesLocalDefaults, so an instance made from an arbitrary path never reaches the installed
    /// bundle.
    /// </summary>
    private readonly bool _isShared;
    private bool _insightEnabled;
    private string _insightServerPath;
    private string _insightModelPath;
    private string _insightTier;
    private string _insightFloorModelPath;
    private string _insightQualityModelPath;
    private string _insightEndpointOverride;
    private bool _insightUseGpu;
    /// <summary>
    /// True once the user's GPU choice has differed from the hardware default. While it is false,
    /// InsightHardware.WantsGpu decides from the VRAM class alone.
    /// </summary>
    private bool _insightUseGpuSet;
    private int _copyPromptClicks;
    private bool _tipBannerDismissed;
    private bool _mainPaneAskExpanded;
    private bool _mainPaneFlowView;
    private bool _showWelcomeHeroOnEmpty;
    private string? _defaultOutputLocation;
    private string? _cdpRegistryPath;
    private string? _netWeaverRegistryPath;
    private string? _cdpEditorExecutablePath;
    private string? _netWeaverEditorExecutablePath;
    private FontSizeTier _fontSizeTier;
    private MainPaneExperience _mainPaneExperience;
    private bool _enableAutomaticUpdateChecks;
    private string _updateFeedUrl;
    private DateTimeOffset? _lastUpdateCheckUtc;
    private string? _lastUpdateStatus;
    private string? _lastAvailableUpdateVersion;
    private string? _lastAvailableUpdateDownloadUrl;
    private string? _lastAvailableUpdateReleaseNotesUrl;
    private string? _lastStartupPromptedUpdateVersion;
    private string? _lastWhatsNewShownVersion;

    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the shared instance once and thread-safely on first
    /// read, so the first reader pays for the file load.
    /// </summary>
    public static UiPreferences Instance => Shared.Value;

    /// <summary>
    /// Holds the message of the last failed load or save, and the next successful save clears it to
    /// null. Bindings can use it to show why preferences are not sticking.
    /// </summary>
    public string? LastPersistenceError
    {
        get => _lastPersistenceError;
        private set => SetField(ref _lastPersistenceError, value);
    }

    /// <summary>
    /// Chains to the path constructor with the per-user file, so loading finishes before _isShared
    /// is set and before the downloader subscription is added.
    /// </summary>
    private UiPreferences()
        : this(PrefsPath)
    {
        // Marking the instance shared here rather than in the path constructor keeps every
        // instance created with an explicit path non-shared.
        _isShared = true;
        // Repaint the Insight row as the bundle downloads — the row reads the live
        // status only at render time, so without this it stays "Downloading ..." until
        // something else re-binds it.
        InsightModelDownloader.StatusChanged += (_, _) => OnPropertyChanged(nameof(InsightModelStatus));
    }

    /// <summary>
    /// Empty when the last typed endpoint was accepted or blank; otherwise it holds the localized
    /// rejection message.
    /// </summary>
    private string _insightEndpointOverrideError = string.Empty;

    /// <summary>Tests replace this probe; production uses the GPU-free vendor reader.</summary>
    internal Func<IReadOnlyList<InsightDeviceMemory>> VendorAdapterProbe { get; set; } =
        InsightHardware.VendorAdaptersCached;

    /// <summary>
    /// Reads the file only once. Later edits to the file on disk are not picked up, and the next
    /// save from this instance overwrites them with its own document.
    /// </summary>
    internal UiPreferences(string preferencePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(preferencePath);
        // Path.GetFullPath resolves a relative path against the current directory now, so a later
        // change of working directory cannot move where saves land.
        _preferencePath = Path.GetFullPath(preferencePath);
        _doc = LoadOrEmpty();
        // For keys missing from the file, these values come from the PrefsDoc initializers, so a
        // new user starts with those defaults.
        _tipBannerDismissed = _doc.TipBannerDismissed;
        _showWelcomeHeroOnEmpty = _doc.ShowWelcomeHeroOnEmpty;
        // Backward compatibility: the per-Ask expander was replaced by a pane-level
        // setting. A doc saved before the setting existed (Set == false) keeps the old
        // behavior (expanded); once the user touches the setting, persist it (Set == true)
        // so reopening the dock applies their choice immediately.
        _mainPaneAskExpanded = !_doc.MainPaneAskExpandedSet || _doc.MainPaneAskExpanded;
        _mainPaneFlowView = _doc.MainPaneFlowView;
        _defaultOutputLocation = _doc.DefaultOutputLocation;
        _cdpRegistryPath = _doc.CdpRegistryPath;
        _netWeaverRegistryPath = _doc.NetWeaverRegistryPath;
        _cdpEditorExecutablePath = _doc.CdpEditorExecutablePath;
        _netWeaverEditorExecutablePath = _doc.NetWeaverEditorExecutablePath;
        _fontSizeTier = _doc.FontSizeTier;
        // Values outside the two supported experiences become WorkspaceNavigator. The normalized
        // value is also written back into the document, so the next save stores it even if this
        // setter is never called.
        _mainPaneExperience = NormalizeMainPaneExperience(_doc.MainPaneExperience);
        _doc.MainPaneExperience = _mainPaneExperience;
        _insightEnabled = _doc.InsightEnabled;
        _insightServerPath = _doc.InsightServerPath ?? string.Empty;
        _insightModelPath = _doc.InsightModelPath ?? string.Empty;
        _insightEndpointOverride = _doc.InsightEndpointOverride ?? string.Empty;
        // A missing or blank tier reads as "auto", which is the same default the setter applies.
        _insightTier = string.IsNullOrWhiteSpace(_doc.InsightTier) ? "auto" : _doc.InsightTier;
        _insightFloorModelPath = _doc.InsightFloorModelPath ?? string.Empty;
        _insightQualityModelPath = _doc.InsightQualityModelPath ?? string.Empty;
        _insightUseGpu = _doc.InsightUseGpu;
        _insightUseGpuSet = _doc.InsightUseGpuSet;
        _enableAutomaticUpdateChecks = _doc.EnableAutomaticUpdateChecks;
        // A blank saved feed falls back to the built-in feed address, the same default the setter
        // and PrefsDoc use.
        _updateFeedUrl = string.IsNullOrWhiteSpace(_doc.UpdateFeedUrl) ? "https://updates.example/downloads/emds-arcgis-update.json" : _doc.UpdateFeedUrl;
        _lastUpdateCheckUtc = _doc.LastUpdateCheckUtc;
        _lastUpdateStatus = _doc.LastUpdateStatus;
        _lastAvailableUpdateVersion = _doc.LastAvailableUpdateVersion;
        _lastAvailableUpdateDownloadUrl = _doc.LastAvailableUpdateDownloadUrl;
        _lastAvailableUpdateReleaseNotesUrl = _doc.LastAvailableUpdateReleaseNotesUrl;
        _lastStartupPromptedUpdateVersion = _doc.LastStartupPromptedUpdateVersion;
        _lastWhatsNewShownVersion = _doc.LastWhatsNewShownVersion;
        _copyPromptClicks = _doc.CopyPromptClicks;
    }

    /// <summary>
    /// Turning the assistant on saves first, then refreshes InsightModelStatus, then starts the
    /// download, so the status text reflects the new flag before the downloader reports progress.
    /// Turning it off makes no downloader call.
    /// </summary>
    public bool InsightEnabled
    {
        get => _insightEnabled;
        set
        {
            // SetField returns false when the value is unchanged, and then nothing is saved or
            // raised. Every setter below follows this pattern.
            if (!SetField(ref _insightEnabled, value))
            {
                return;
            }

            _doc.InsightEnabled = value;
            TrySave();
            OnPropertyChanged(nameof(InsightModelStatus));
            if (value)
            {
                // Turning the assistant on fetches its bundle now rather than at the
                // first tool window; the downloader skips a complete install and
                // coalesces, so the repeat click while it is on is free.
                StartModelDownload();
            }
        }
    }

    public string InsightServerPath
    {
        get => _insightServerPath;
        set
        {
            // The value is trimmed and null is stored as empty, so "  C:\x  " and "C:\x" compare
            // equal and do not trigger a save.
            var normalized = value?.Trim() ?? string.Empty;
            if (!SetField(ref _insightServerPath, normalized))
            {
                return;
            }

            _doc.InsightServerPath = normalized;
            TrySave();
        }
    }

    public string InsightModelPath
    {
        get => _insightModelPath;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (!SetField(ref _insightModelPath, normalized))
            {
                return;
            }

            _doc.InsightModelPath = normalized;
            TrySave();
        }
    }

    public string InsightTier
    {
        get => _insightTier;
        set
        {
            // Blank input becomes "auto", and anything else is trimmed and lower-cased. So " Auto
            // " and "auto" are the same value and cause no save.
            var normalized = string.IsNullOrWhiteSpace(value) ? "auto" : value.Trim().ToLowerInvariant();
            if (!SetField(ref _insightTier, normalized))
            {
                return;
            }

            _doc.InsightTier = normalized;
            TrySave();
        }
    }

    public string InsightFloorModelPath
    {
        get => _insightFloorModelPath;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (!SetField(ref _insightFloorModelPath, normalized))
            {
                return;
            }

            _doc.InsightFloorModelPath = normalized;
            TrySave();
        }
    }

    public string InsightQualityModelPath
    {
        get => _insightQualityModelPath;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (!SetField(ref _insightQualityModelPath, normalized))
            {
                return;
            }

            _doc.InsightQualityModelPath = normalized;
            TrySave();
        }
    }

    public string InsightEndpointOverride
    {
        get => _insightEndpointOverride;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (!SetField(ref _insightEndpointOverride, normalized))
            {
                return;
            }
            // Same rule the runtime applies: rejected endpoints don't persist.
            var allowed = normalized.Length == 0 || IsLoopbackEndpoint(normalized);
            // The field already holds the new text even when it is rejected, so the box keeps what
            // the user typed while the error shows. The document keeps its last accepted endpoint,
            // and SavedInsightRuntimeSettings reads the endpoint from the document, so rejected
            // text never reaches the runtime.
            InsightEndpointOverrideError =
                allowed ? string.Empty : Properties.Resources.ResourceString("LocalAiEndpointRejected");
            if (!allowed)
            {
                return;
            }

            // Clearing the box to empty is always accepted and persists as empty.
            _doc.InsightEndpointOverride = normalized;
            TrySave();
        }
    }

    public string InsightEndpointOverrideError
    {
        get => _insightEndpointOverrideError;
        private set => SetField(ref _insightEndpointOverrideError, value);
    }

    // Only InvalidOperationException from the validator means rejected.
    private static bool IsLoopbackEndpoint(string text)
    {
        // Any exception other than InvalidOperationException propagates through the setter to
        // whoever assigned InsightEndpointOverride.
        try
        {
            InsightLlamaServerRuntime.ValidateEndpointOverride(text);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The raw saved flag, not adjusted for hardware; InsightUseGpu below applies the VRAM class.
    /// </summary>
    public bool InsightUseGpuSet => _insightUseGpuSet;

    public bool InsightUseGpu
    {
        // Reports false on any host without a GPU choice, whatever was saved. Otherwise WantsGpu
        // combines the VRAM class with the saved choice and whether a choice was ever recorded.
        get => InsightGpuAllowed && InsightHardware.WantsGpu(InsightVramClass, _insightUseGpu, _insightUseGpuSet);
        set
        {
            // On hosts with no choice the write is ignored and nothing is saved, so the control
            // cannot record a preference the hardware has no use for.
            if (!InsightGpuAllowed)
            {
                return;
            }

            // Example: if the hardware default is GPU on and nothing was set, choosing off gives
            // (false, true). Choosing on again later gives (true, true), so the choice stays
            // recorded instead of falling back to the default.
            var (useGpu, useGpuSet) = ApplyUseGpuChoice(InsightVramClass, _insightUseGpuSet, value);

            // The new pair is compared with the stored fields rather than with the derived getter.
            // When neither flag would change, the save and notifications are skipped.
            if (useGpu == _insightUseGpu && useGpuSet == _insightUseGpuSet)
            {
                return;
            }

            _insightUseGpu = useGpu;
            _insightUseGpuSet = useGpuSet;
            _doc.InsightUseGpu = useGpu;
            _doc.InsightUseGpuSet = useGpuSet;
            // Both names are raised here explicitly because the fields are assigned directly, not
            // through SetField.
            OnPropertyChanged(nameof(InsightUseGpu));
            OnPropertyChanged(nameof(InsightUseGpuSet));
            TrySave();
            // The GPU flags feed RecommendTier, so the recommended model text and the model-path
            // watermark can change with them.
            OnPropertyChanged(nameof(InsightModelStatus));
            OnPropertyChanged(nameof(InsightModelPathWatermark));
            // The recommendation tracks this row, so the bundle the user was told will
            // install must be the one that installs.
            if (_insightEnabled)
            {
                StartModelDownload();
            }
        }
    }

    /// <summary>
    /// Pure rule for the row's two GPU controls. A choice is recorded once it
    /// moves the host off its hardware default — <c>WantsGpu</c> with neither
    /// flag — and a choice recorded earlier stays recorded.
    /// </summary>
    internal static (bool UseGpu, bool UseGpuSet) ApplyUseGpuChoice(
        string vramClass, bool wasSet, bool chosen)
        => (chosen,
            wasSet || chosen != InsightHardware.WantsGpu(vramClass, false, false));

    /// <summary>VRAM class of the host, from the vendor-adapter probe.</summary>
    public string InsightVramClass
    {
        get
        {
            // macOS is classed as "mac" before probing, so the vendor probe is never called there.
            if (OperatingSystem.IsMacOS())
            {
                return "mac";
            }
            // No adapters gives "none". Otherwise only the adapter with the most total memory is
            // classified, so a second, smaller card does not change the class.
            var probed = VendorAdapterProbe();
            return probed.Count == 0
                ? "none"
                : InsightHardware.ClassifyTotalVram(probed.Max(device => device.Total));
        }
    }

    /// <summary>
    /// Whether the GPU controls have anything to decide: only hosts in one of the
    /// GPU VRAM classes offer a choice.
    /// </summary>
    public bool InsightGpuAllowed
        => InsightVramClass is "vram8" or "vram12" or "vram16";

    /// <summary>SettingsControl.xaml HardwareSummary.Text: formats RAM/VRAM and VRAM class.</summary>
    public string InsightHardwareSummary
    {
        get
        {
            // Starts at 0 so that a failed RAM probe still produces a summary, with "0" shown for
            // RAM.
            var ramGiB = 0L;
            try
            {
                ramGiB = InsightHardware.ProbeRam().Item1;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
            {
                // Leave unknown RAM as 0 in the summary string.
            }

            // The probe's first value is divided by 2^30 and rounded to a whole number in the
            // current culture; for example, 17179869184 becomes "16".
            var ramText = (ramGiB / (double)(1L << 30)).ToString("0", System.Globalization.CultureInfo.CurrentCulture);
            string spec;
            var vramClass = InsightVramClass;
            switch (vramClass)
            {
                case "mac":
                    spec = Properties.Resources.Format("LocalAiHardwareMacFormat", ramText);
                    break;
                case "none":
                    spec = Properties.Resources.Format("LocalAiHardwareNoGpuFormat", ramText);
                    break;
                default:
                    // This branch is reached only after InsightVramClass saw at least one adapter.
                    // The probe is read again here to get the largest adapter's name and size, and
                    // a blank name is shown as "GPU".
                    var best = VendorAdapterProbe().MaxBy(device => device.Total);
                    // The "vram8" class is labeled with the half-GPU mode string, and every other
                    // GPU class gets the default mode label.
                    var mode = Properties.Resources.ResourceString(
                        vramClass == "vram8"
                            ? "LocalAiModeGpuHalf"
                            : "LocalAiModeGpuDefault");
                    spec = Properties.Resources.Format(
                        "LocalAiHardwareGpuFormat",
                        string.IsNullOrWhiteSpace(best.Name) ? "GPU" : best.Name,
                        (best.Total / (double)(1L << 30)).ToString("0", System.Globalization.CultureInfo.CurrentCulture),
                        ramText,
                        mode);
                    break;
            }
            return Properties.Resources.Format("LocalAiHardwareFormat", spec);
        }
    }

    /// <summary>
    /// Saved values, with the machine's local defaults layered in when the assistant
    /// is enabled and this instance may apply them.
    /// </summary>
    public InsightRuntimeSettings ToInsightRuntimeSettings()
    {
        var saved = SavedInsightRuntimeSettings();
        // If the assistant is disabled or the instance is isolated, exactly what was saved is
        // returned, with no machine paths added.
        if (!saved.Enabled || !AppliesLocalDefaults)
        {
            return saved;
        }

        // TierSnapshot is passed as a method group, so the hardware is probed only if
        // WithLocalDefaults invokes it. ModelsDirectory is null unless an override is set.
        return InsightLocalModels.WithLocalDefaults(saved, TierSnapshot, BundledInsightServerPath,
            directory: ModelsDirectory);
    }

    /// <summary>
    /// Saved values only: the form controls edit the settings before the pipeline
    /// starts, and layering machine defaults in while disabled would hide what the
    /// user actually saved.
    /// </summary>
    internal InsightRuntimeSettings SavedInsightRuntimeSettings()
        => new(_insightEnabled,
               _insightServerPath,
               _insightModelPath,
               _doc.InsightEndpointOverride ?? string.Empty,
               _insightTier,
               _insightFloorModelPath,
               _insightQualityModelPath,
               _insightUseGpu,
               _insightUseGpuSet);

    /// <summary>Test seams. They keep the bundle out of the tests: the built-in probe
    /// would find a real install under LocalAppData and resolve a usable server.</summary>
    internal string? BundledServerPathOverride { get; set; }

    /// <summary>
    /// A non-null value also turns on AppliesLocalDefaults, letting a non-shared instance use local
    /// defaults against a folder it chooses.
    /// </summary>
    internal string? ModelsDirectoryOverride { get; set; }

    /// <summary>
    /// Whether the machine's local defaults apply at all. Only the shared
    /// instance does: a preference file within reach must not be able to point
    /// <see cref="ToInsightRuntimeSettings"/> at an executable or model folder,
    /// so a UI test process given one cannot reach the runtime.
    /// </summary>
    private bool AppliesLocalDefaults => _isShared || BundledServerPathOverride != null || ModelsDirectoryOverride != null;

    /// <summary>
    /// Null unless overridden, so the InsightLocalModels calls that take this value receive null on
    /// the shared instance.
    /// </summary>
    private string? ModelsDirectory => ModelsDirectoryOverride;

    /// <summary>
    /// Resolves to llama-server.exe in an "insight" folder beside this assembly. If the assembly
    /// location yields no directory, the path becomes the relative "insight\llama-server.exe".
    /// </summary>
    public string BundledInsightServerPath
        => BundledServerPathOverride
           ?? Path.Combine(Path.GetDirectoryName(typeof(UiPreferences).Assembly.Location) ?? string.Empty,
               "insight", "llama-server.exe");

    /// <summary>
    /// Builds the host description that tier recommendation uses. A failed RAM probe leaves RAM at
    /// 0 instead of throwing, and the largest adapter's total (0 with no adapters) is passed as the
    /// last argument.
    /// </summary>
    internal InsightHostSnapshot TierSnapshot()
    {
        var devices = VendorAdapterProbe();
        var ram = 0L;
        try
        {
            ram = InsightHardware.ProbeRam().Item1;
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
        {
        }

        // The OS is reported as "darwin" on macOS and "windows" on every other platform, and the
        // same RAM figure fills both RAM arguments.
        return new InsightHostSnapshot(
            OperatingSystem.IsMacOS() ? "darwin" : "windows",
            ram,
            ram,
            Environment.ProcessorCount,
            devices,
            devices.Select(device => device.Total).DefaultIfEmpty(0L).Max());
    }

    /// <summary>
    /// Starts (or resumes) fetching this host's models through the same downloader
    /// the pipeline uses: already configured, already complete, and
    /// already in flight all end with no work and no status change.
    /// </summary>
    public void StartModelDownload()
    {
        // Non-shared instances return before anything is started or any status is raised.
        if (!_isShared)
        {
            // Only the machine's installed bundle can be installed into.
            return;
        }

        // Passes the saved settings rather than ToInsightRuntimeSettings, plus a callback that
        // re-raises InsightModelStatus so download progress repaints the settings row.
        InsightModelDownloader.Start(SavedInsightRuntimeSettings(), TierSnapshot, BundledInsightServerPath,
            () => OnPropertyChanged(nameof(InsightModelStatus)));
    }

    /// <summary>
    /// SettingsControl.xaml AutomaticResourcesStatus.Text: the recommended model for
    /// this host and the state of its files.
    /// </summary>
    public string InsightModelStatus
    {
        get
        {
            var catalog = InsightLocalModels.Catalog;
            string tier;
            try
            {
                // Errors from hardware probing fall back to the catalog's CPU tier, so reading the
                // status never fails on them.
                tier = InsightLocalModels.RecommendTier(TierSnapshot(), _insightUseGpu, _insightUseGpuSet, catalog);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
            {
                tier = catalog.CpuTier;
            }
            // First throws if the catalog has no entry for the chosen tier, so every tier
            // RecommendTier returns, and the CPU tier, must appear in catalog.Models.
            var entry = catalog.Models.First(model => model.Tier == tier);
            // Formats bytes as GiB with one decimal; for example, 2684354560 bytes gives "2.5" in
            // an English culture.
            static string GiB(long bytes) => (bytes / (double)(1L << 30)).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);

            // The tier label key is "LocalAiTier" plus the tier with its first letter upper-cased,
            // so a tier "abc" looks up "LocalAiTierAbc".
            var text = Properties.Resources.Format(
                "LocalAiModelForPcFormat",
                Properties.Resources.ResourceString("LocalAiTier" + char.ToUpperInvariant(tier[0]) + tier[1..]),
                entry.DisplayName);

            // An empty string means no installed model file was found for this tier.
            var installed = InsightLocalModels.InstalledModelPath(tier, catalog, ModelsDirectory);
            var download = InsightModelDownloader.Status;
            string line;
            // The branches run in priority order: explicit paths, then an installed model, then
            // the downloader's state, then whether the tier publishes any files. The
            // missing-download message with the expected size comes last.
            if (!string.IsNullOrWhiteSpace(_insightModelPath)
                || !string.IsNullOrWhiteSpace(_insightFloorModelPath)
                || !string.IsNullOrWhiteSpace(_insightQualityModelPath))
            {
                // The explicit paths win at runtime; describe them as configured rather
                // than implying the download remains the source of the model.
                line = Properties.Resources.ResourceString("LocalAiModelConfigured");
            }
            else if (installed.Length > 0)
            {
                line = Properties.Resources.ResourceString("LocalAiModelReady");
            }
            else if (download.State == "downloading")
            {
                // The percentage is truncated to a whole number; for example, Done 3 GiB of Total
                // 4 GiB shows 75. A zero Total shows 0 instead of dividing by zero.
                line = Properties.Resources.Format("LocalAiModelDownloadingFormat",
                    download.Total > 0 ? (int)(100 * download.Done / download.Total) : 0, GiB(download.Total));
            }
            else if (download.State == "failed")
            {
                line = Properties.Resources.Format("LocalAiModelFailedFormat", download.Message);
            }
            else if (download.State == "busy")
            {
                line = Properties.Resources.ResourceString("LocalAiModelBusy");
            }
            else if (InsightLocalModels.DownloadOrder(tier, catalog).Count == 0)
            {
                line = Properties.Resources.ResourceString("LocalAiModelUnpublished");
            }
            else
            {
                // A catalog entry without a size shows "0.0".
                line = Properties.Resources.Format("LocalAiModelMissingFormat", GiB(entry.Bytes ?? 0));
            }
            return text + Environment.NewLine + line;
        }
    }

    /// <summary>
    /// Whether this host's bundle has downloadable files at all.
    /// </summary>
    internal bool InsightModelPublished
    {
        get
        {
            // Uses the same tier choice and CPU fallback as InsightModelStatus, so both describe
            // the same bundle.
            var catalog = InsightLocalModels.Catalog;
            string tier;
            try
            {
                tier = InsightLocalModels.RecommendTier(TierSnapshot(), _insightUseGpu, _insightUseGpuSet, catalog);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
            {
                tier = catalog.CpuTier;
            }
            return InsightLocalModels.DownloadOrder(tier, catalog).Count > 0;
        }
    }

    /// <summary>SettingsControl.xaml AutomaticEngine.WatermarkText (empty when the bundle is absent).</summary>
    public string InsightServerPathWatermark => File.Exists(BundledInsightServerPath)
        ? Properties.Resources.Format("LocalAiPlaceholderBuiltInFormat", BundledInsightServerPath)
        : string.Empty;

    /// <summary>SettingsControl.xaml AutomaticModel.WatermarkText.</summary>
    public string InsightModelPathWatermark
    {
        get
        {
            var catalog = InsightLocalModels.Catalog;
            // Shows the installed path for the recommended tier, or empty text when that tier has
            // no installed file.
            var tier = InsightLocalModels.RecommendTier(TierSnapshot(), _insightUseGpu, _insightUseGpuSet, catalog);
            var path = InsightLocalModels.InstalledModelPath(tier, catalog, ModelsDirectory);
            return path.Length > 0
                ? Properties.Resources.Format("LocalAiPlaceholderAutomaticFormat", path)
                : string.Empty;
        }
    }

    /// <summary>
    /// Each distinct value is saved, so every increment rewrites the whole file.
    /// </summary>
    public int CopyPromptClicks
    {
        get => _copyPromptClicks;
        set
        {
            if (!SetField(ref _copyPromptClicks, value))
            {
                return;
            }

            _doc.CopyPromptClicks = value;
            TrySave();
        }
    }

    public bool TipBannerDismissed
    {
        get => _tipBannerDismissed;
        set
        {
            if (!SetField(ref _tipBannerDismissed, value))
            {
                return;
            }

            _doc.TipBannerDismissed = value;
            TrySave();
        }
    }

    public bool MainPaneAskExpanded
    {
        get => _mainPaneAskExpanded;
        set
        {
            if (!SetField(ref _mainPaneAskExpanded, value))
            {
                return;
            }

            // Setting the flag marks the state as the user's choice, so the constructor's rule (an
            // unset flag means expanded) no longer overrides a saved false.
            _doc.MainPaneAskExpanded = value;
            _doc.MainPaneAskExpandedSet = true;
            TrySave();
        }
    }

    public bool MainPaneFlowView
    {
        get => _mainPaneFlowView;
        set
        {
            if (!SetField(ref _mainPaneFlowView, value))
            {
                return;
            }

            _doc.MainPaneFlowView = value;
            TrySave();
        }
    }

    public bool ShowWelcomeHeroOnEmpty
    {
        get => _showWelcomeHeroOnEmpty;
        set
        {
            if (!SetField(ref _showWelcomeHeroOnEmpty, value))
            {
                return;
            }

            _doc.ShowWelcomeHeroOnEmpty = value;
            TrySave();
        }
    }

    /// <summary>Optional durable parent folder for new EMDS output exports.</summary>
    public string? DefaultOutputLocation
    {
        get => _defaultOutputLocation;
        set
        {
            // Normalized (trimmed) to match the pattern used by every other folder
            // preference: whitespace-only means "no preference" rather than a bogus
            // persisted path the output planner would have to reject at every run.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // Unchanged values cause no save, including a second blank entry that normalizes to
            // null again.
            if (!SetField(ref _defaultOutputLocation, normalized))
            {
                return;
            }

            _doc.DefaultOutputLocation = normalized;
            TrySave();
        }
    }

    /// <summary>Default CDP program folder for new CDP Automation rows.</summary>
    public string? CdpRegistryPath
    {
        get => _cdpRegistryPath;
        set
        {
            // Same normalization as DefaultOutputLocation: blank becomes null, so the key is
            // written as null rather than as an empty path.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (!SetField(ref _cdpRegistryPath, normalized))
            {
                return;
            }

            _doc.CdpRegistryPath = normalized;
            TrySave();
        }
    }

    /// <summary>Default NetWeaver cache folder for new NetWeaver Automation rows.</summary>
    public string? NetWeaverRegistryPath
    {
        get => _netWeaverRegistryPath;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (!SetField(ref _netWeaverRegistryPath, normalized))
            {
                return;
            }

            _doc.NetWeaverRegistryPath = normalized;
            TrySave();
        }
    }

    /// <summary>Default external CDP editor for new CDP Map Display rows.</summary>
    public string? CdpEditorExecutablePath
    {
        get => _cdpEditorExecutablePath;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (!SetField(ref _cdpEditorExecutablePath, normalized))
            {
                return;
            }

            _doc.CdpEditorExecutablePath = normalized;
            TrySave();
        }
    }

    /// <summary>Default external NetWeaver editor for new NetWeaver Map Display rows.</summary>
    public string? NetWeaverEditorExecutablePath
    {
        get => _netWeaverEditorExecutablePath;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (!SetField(ref _netWeaverEditorExecutablePath, normalized))
            {
                return;
            }

            _doc.NetWeaverEditorExecutablePath = normalized;
            TrySave();
        }
    }

    /// <summary>
    /// Unlike MainPaneExperience, no normalization is applied here: the enum value is saved as
    /// given.
    /// </summary>
    public FontSizeTier FontSizeTier
    {
        get => _fontSizeTier;
        set
        {
            if (!SetField(ref _fontSizeTier, value))
            {
                return;
            }

            _doc.FontSizeTier = value;
            TrySave();
        }
    }

    public MainPaneExperience MainPaneExperience
    {
        get => _mainPaneExperience;
        set
        {
            // An undefined enum value is stored as WorkspaceNavigator, so the field and the file
            // only ever hold one of the two supported experiences.
            var normalized = NormalizeMainPaneExperience(value);
            if (!SetField(ref _mainPaneExperience, normalized))
            {
                return;
            }

            _doc.MainPaneExperience = normalized;
            TrySave();
        }
    }

    public bool EnableAutomaticUpdateChecks
    {
        get => _enableAutomaticUpdateChecks;
        set
        {
            if (!SetField(ref _enableAutomaticUpdateChecks, value))
            {
                return;
            }

            _doc.EnableAutomaticUpdateChecks = value;
            TrySave();
        }
    }

    public string UpdateFeedUrl
    {
        get => _updateFeedUrl;
        set
        {
            // Clearing the feed box restores the built-in feed rather than storing an empty
            // address.
            var normalized = string.IsNullOrWhiteSpace(value) ? "https://updates.example/downloads/emds-arcgis-update.json" : value.Trim();
            if (!SetField(ref _updateFeedUrl, normalized))
            {
                return;
            }

            _doc.UpdateFeedUrl = normalized;
            TrySave();
        }
    }

    public DateTimeOffset? LastUpdateCheckUtc
    {
        get => _lastUpdateCheckUtc;
        // Written only through RecordUpdateCheck, which saves once after setting all the result
        // fields; this setter does not save on its own.
        private set
        {
            if (!SetField(ref _lastUpdateCheckUtc, value))
            {
                return;
            }

            // LastUpdateCheckSummary is derived from this value, so its binding is refreshed here.
            _doc.LastUpdateCheckUtc = value;
            OnPropertyChanged(nameof(LastUpdateCheckSummary));
        }
    }

    public string? LastUpdateStatus
    {
        get => _lastUpdateStatus;
        private set
        {
            if (!SetField(ref _lastUpdateStatus, value))
            {
                return;
            }

            _doc.LastUpdateStatus = value;
        }
    }

    /// <summary>
    /// Null whenever the last recorded check found no update.
    /// </summary>
    public string? LastAvailableUpdateVersion
    {
        get => _lastAvailableUpdateVersion;
        private set
        {
            if (!SetField(ref _lastAvailableUpdateVersion, value))
            {
                return;
            }

            _doc.LastAvailableUpdateVersion = value;
        }
    }

    public string? LastAvailableUpdateDownloadUrl
    {
        get => _lastAvailableUpdateDownloadUrl;
        private set
        {
            if (!SetField(ref _lastAvailableUpdateDownloadUrl, value))
            {
                return;
            }

            _doc.LastAvailableUpdateDownloadUrl = value;
            // HasAvailableUpdateDownload depends on this URL, so its binding is refreshed here.
            OnPropertyChanged(nameof(HasAvailableUpdateDownload));
        }
    }

    public string? LastAvailableUpdateReleaseNotesUrl
    {
        get => _lastAvailableUpdateReleaseNotesUrl;
        private set
        {
            if (!SetField(ref _lastAvailableUpdateReleaseNotesUrl, value))
            {
                return;
            }

            _doc.LastAvailableUpdateReleaseNotesUrl = value;
            OnPropertyChanged(nameof(HasAvailableUpdateReleaseNotes));
        }
    }

    /// <summary>
    /// Unlike the check results above, this is set by callers and saved immediately.
    /// </summary>
    public string? LastStartupPromptedUpdateVersion
    {
        get => _lastStartupPromptedUpdateVersion;
        set
        {
            if (!SetField(ref _lastStartupPromptedUpdateVersion, value))
            {
                return;
            }

            _doc.LastStartupPromptedUpdateVersion = value;
            TrySave();
        }
    }

    /// <summary>
    /// The add-in version whose what's-new window was last shown at start-up (EmdsModule shows it
    /// once per version). A file without this key shows it once.
    /// </summary>
    public string? LastWhatsNewShownVersion
    {
        get => _lastWhatsNewShownVersion;
        set
        {
            if (!SetField(ref _lastWhatsNewShownVersion, value))
            {
                return;
            }

            _doc.LastWhatsNewShownVersion = value;
            TrySave();
        }
    }

    /// <summary>
    /// A whitespace-only URL counts as no download.
    /// </summary>
    public bool HasAvailableUpdateDownload => !string.IsNullOrWhiteSpace(LastAvailableUpdateDownloadUrl);

    public bool HasAvailableUpdateReleaseNotes => !string.IsNullOrWhiteSpace(LastAvailableUpdateReleaseNotesUrl);

    /// <summary>
    /// Shows the stored instant in local time using the current culture's short date and time
    /// pattern; a null value gives the fixed text "Never checked.".
    /// </summary>
    public string LastUpdateCheckSummary =>
        LastUpdateCheckUtc is { } checkedAt
            ? checkedAt.ToLocalTime().ToString("g")
            : "Never checked.";

    /// <summary>
    /// Records one check. When the result has no update, all three offer fields are cleared to null
    /// so an earlier offer stops showing; a result with an update but no feed also leaves them
    /// null. The single TrySave at the end writes all five values together.
    /// </summary>
    public void RecordUpdateCheck(UpdateCheckResult result, DateTimeOffset checkedAt)
    {
        LastUpdateCheckUtc = checkedAt;
        LastUpdateStatus = result.Message;
        LastAvailableUpdateVersion = result.HasUpdate ? result.Feed?.Version : null;
        LastAvailableUpdateDownloadUrl = result.HasUpdate ? result.Feed?.DownloadUrl : null;
        LastAvailableUpdateReleaseNotesUrl = result.HasUpdate ? result.Feed?.ReleaseNotesUrl : null;
        TrySave();
    }

    /// <summary>First-run hint strip (MapDisplayViews.xaml IsTipDismissed binding).</summary>
    public static bool IsTipDismissed => Instance.TipBannerDismissed;

    /// <summary>Map Display tips close button.</summary>
    public static void SetTipDismissed(bool value) => Instance.TipBannerDismissed = value;

    /// <summary>
    /// A missing file, and a file whose JSON is the literal null, produce a fresh PrefsDoc with its
    /// defaults. I/O, access and JSON errors do the same but are also recorded in
    /// LastPersistenceError; any other exception escapes the constructor.
    /// </summary>
    private PrefsDoc LoadOrEmpty()
    {
        try
        {
            if (File.Exists(_preferencePath))
            {
                var text = File.ReadAllText(_preferencePath);
                var doc = JsonSerializer.Deserialize<PrefsDoc>(text);
                if (doc is not null)
                {
                    // The upgrade happens in memory only; its changes reach disk with the next
                    // setter that saves.
                    return Upgrade(doc);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LastPersistenceError = ex.Message;
            System.Diagnostics.Trace.TraceWarning("EMDS UI preference load failed: {0}", ex.Message);
        }

        return new PrefsDoc();
    }

    /// <summary>
    /// The schema bump runs once per older file. The migration and normalization after it run on
    /// every load and give the same result when repeated, because the legacy fields they read were
    /// cleared the first time.
    /// </summary>
    private static PrefsDoc Upgrade(PrefsDoc doc)
    {
        if (doc.SchemaVersion < CurrentSchemaVersion)
        {
            // Older files with a blank feed get the built-in feed address.
            if (string.IsNullOrWhiteSpace(doc.UpdateFeedUrl))
            {
                doc.UpdateFeedUrl = "https://updates.example/downloads/emds-arcgis-update.json";
            }

            doc.SchemaVersion = CurrentSchemaVersion;
        }

        MigrateLocalAiPreferences(doc);
        doc.MainPaneExperience = NormalizeMainPaneExperience(doc.MainPaneExperience);
        // A saved expanded state counts as an explicit choice. A saved false without the Set flag
        // is still read as expanded by the constructor.
        if (doc.MainPaneAskExpanded)
        {
            doc.MainPaneAskExpandedSet = true;
        }

        return doc;
    }

    /// <summary>
    /// Moves saved local-automation preferences from the original "workflow
    /// assistant" names to the current Insight names while keeping old
    /// preference files readable.
    /// </summary>
    private static void MigrateLocalAiPreferences(PrefsDoc doc)
    {
        // The legacy flag can turn the assistant on but never off.
        doc.InsightEnabled = doc.InsightEnabled || (doc.LegacyAssistantEnabled ?? false);
        // Each path keeps its current value unless that value is blank, in which case the trimmed
        // legacy value is used. For example, current "  " with legacy " D:\m " gives "D:\m", while
        // current null with a blank legacy value stays null.
        doc.InsightServerPath = LegacyValue(doc.InsightServerPath, doc.LegacyAssistantServerPath);
        doc.InsightModelPath = LegacyValue(doc.InsightModelPath, doc.LegacyAssistantModelPath);
        doc.InsightFloorModelPath = LegacyValue(doc.InsightFloorModelPath, doc.LegacyAssistantFloorModelPath);
        doc.InsightQualityModelPath = LegacyValue(doc.InsightQualityModelPath, doc.LegacyAssistantQualityModelPath);
        // A legacy tier only replaces a blank or "auto" current tier, so an explicit current
        // choice wins.
        if (string.IsNullOrWhiteSpace(doc.InsightTier) || doc.InsightTier == "auto")
        {
            if (!string.IsNullOrWhiteSpace(doc.LegacyAssistantTier))
            {
                doc.InsightTier = doc.LegacyAssistantTier.Trim().ToLowerInvariant();
            }
        }

        // "cpu" as a tier choice predates the GPU toggle: now the CPU bundle
        // is just UseGpu=false on a host whose recommendation is no weaker, and
        // a saved "cpu" there would pin a smaller model the toggle could not undo.
        if (string.Equals(doc.InsightTier?.Trim(), "cpu", StringComparison.OrdinalIgnoreCase))
        {
            // For example, a saved " CPU " becomes tier "auto" with UseGpu false and UseGpuSet
            // true, recording the CPU choice as a GPU-off choice.
            doc.InsightTier = "auto";
            doc.InsightUseGpu = false;
            doc.InsightUseGpuSet = true;
        }

        // Clearing the legacy fields drops them from the next save.
        doc.LegacyAssistantEnabled = null;
        doc.LegacyAssistantServerPath = null;
        doc.LegacyAssistantModelPath = null;
        doc.LegacyAssistantTier = null;
        doc.LegacyAssistantFloorModelPath = null;
        doc.LegacyAssistantQualityModelPath = null;
    }

    /// <summary>
    /// Anything other than the two supported values, such as an out-of-range number read from the
    /// file, becomes WorkspaceNavigator.
    /// </summary>
    private static MainPaneExperience NormalizeMainPaneExperience(MainPaneExperience value) =>
        value is MainPaneExperience.WorkspaceNavigator or MainPaneExperience.ClassicDock
            ? value
            : MainPaneExperience.WorkspaceNavigator;

    /// <summary>
    /// Writes the whole document synchronously on the calling thread. A failure is recorded and
    /// traced but never thrown, so the in-memory value stays changed even when the file was not
    /// written.
    /// </summary>
    private void TrySave()
    {
        try
        {
            // Creates the containing folder on the first save, so a fresh profile needs no setup.
            Directory.CreateDirectory(Path.GetDirectoryName(_preferencePath)!);
            // Stamps the current version so a later load does not rerun the upgrade branch.
            _doc.SchemaVersion = CurrentSchemaVersion;
            var json = JsonSerializer.Serialize(_doc, JsonOptions);
            File.WriteAllText(_preferencePath, json);
            LastPersistenceError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LastPersistenceError = ex.Message;
            System.Diagnostics.Trace.TraceWarning("EMDS UI preference save failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Resolved once per process from the user's local application data folder.
    /// </summary>
    private static readonly string PrefsDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Emds");
    private static readonly string PrefsPath = Path.Combine(PrefsDir, "ui-prefs.json");
    /// <summary>
    /// Indented output keeps the file readable by hand; property names come from the explicit
    /// JsonPropertyName attributes, not from any naming policy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// The factory calls the private constructor, which is the only way to get an instance with
    /// _isShared set.
    /// </summary>
    private static readonly Lazy<UiPreferences> Shared = new(() => new UiPreferences());

    /// <summary>First non-blank value of a current/legacy value pair.</summary>
    internal static string? LegacyValue(string? current, string? legacy)
        => !string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(legacy) ? current : legacy.Trim();

    /// <summary>
    /// Defines the on-disk format. The JSON names, not the C# names, are the contract, so renaming
    /// a JsonPropertyName makes existing files lose that value.
    /// </summary>
    private sealed class PrefsDoc
    {
        /// <summary>
        /// System.Text.Json keeps the initializer value for a missing key. A file without this key
        /// is therefore treated as current and skips the pre-version-10 upgrade branch.
        /// </summary>
        [JsonPropertyName("_schema_version")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        [JsonPropertyName("copy_prompt_clicks")]
        public int CopyPromptClicks { get; set; }

        [JsonPropertyName("tip_banner_dismissed")]
        public bool TipBannerDismissed { get; set; }

        [JsonPropertyName("main_pane_ask_expanded")]
        public bool MainPaneAskExpanded { get; set; }

        [JsonPropertyName("main_pane_ask_expanded_set")]
        public bool MainPaneAskExpandedSet { get; set; }

        [JsonPropertyName("main_pane_flow_view")]
        public bool MainPaneFlowView { get; set; }

        /// <summary>
        /// A missing key defaults to true, so older files still show the welcome hero.
        /// </summary>
        [JsonPropertyName("show_welcome_hero_on_empty")]
        public bool ShowWelcomeHeroOnEmpty { get; set; } = true;

        [JsonPropertyName("default_output_location")]
        public string? DefaultOutputLocation { get; set; }

        [JsonPropertyName("cdp_registry_path")]
        public string? CdpRegistryPath { get; set; }

        [JsonPropertyName("netweaver_registry_path")]
        public string? NetWeaverRegistryPath { get; set; }

        [JsonPropertyName("cdp_editor_executable_path")]
        public string? CdpEditorExecutablePath { get; set; }

        [JsonPropertyName("netweaver_editor_executable_path")]
        public string? NetWeaverEditorExecutablePath { get; set; }

        [JsonPropertyName("insight_enabled")]
        public bool InsightEnabled { get; set; }

        [JsonPropertyName("insight_server_path")]
        public string? InsightServerPath { get; set; }

        [JsonPropertyName("insight_model_path")]
        public string? InsightModelPath { get; set; }

        // Loopback URL override for an already-running local llama-server,
        // validated by InsightLlamaServerRuntime.
        [JsonPropertyName("insight_endpoint_override")]
        public string? InsightEndpointOverride { get; set; }

        /// <summary>
        /// A missing key reads as "auto", the same default the constructor and setter use for blank
        /// values.
        /// </summary>
        [JsonPropertyName("insight_tier")]
        public string InsightTier { get; set; } = "auto";

        [JsonPropertyName("insight_floor_model_path")]
        public string? InsightFloorModelPath { get; set; }

        [JsonPropertyName("insight_quality_model_path")]
        public string? InsightQualityModelPath { get; set; }

        /// <summary>
        /// Meaningful only together with insight_use_gpu_set; while that flag is false, the
        /// hardware default decides.
        /// </summary>
        [JsonPropertyName("insight_use_gpu")]
        public bool InsightUseGpu { get; set; }

        [JsonPropertyName("insight_use_gpu_set")]
        public bool InsightUseGpuSet { get; set; }

        /// <summary>
        /// Read only from older files. Migration clears these fields, and WhenWritingNull keeps
        /// them out of every saved file.
        /// </summary>
        [JsonPropertyName("workflow_assistant_enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? LegacyAssistantEnabled { get; set; }

        [JsonPropertyName("workflow_assistant_server_path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyAssistantServerPath { get; set; }

        [JsonPropertyName("workflow_assistant_model_path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyAssistantModelPath { get; set; }

        [JsonPropertyName("workflow_assistant_tier")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyAssistantTier { get; set; }

        [JsonPropertyName("workflow_assistant_floor_model_path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyAssistantFloorModelPath { get; set; }

        [JsonPropertyName("workflow_assistant_quality_model_path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyAssistantQualityModelPath { get; set; }

        /// <summary>
        /// Medium applies when the key is missing.
        /// </summary>
        [JsonPropertyName("font_size_tier")]
        public FontSizeTier FontSizeTier { get; set; } = FontSizeTier.Medium;

        [JsonPropertyName("main_pane_experience")]
        public MainPaneExperience MainPaneExperience { get; set; } = MainPaneExperience.WorkspaceNavigator;

        /// <summary>
        /// Update checks are on for files without this key.
        /// </summary>
        [JsonPropertyName("enable_automatic_update_checks")]
        public bool EnableAutomaticUpdateChecks { get; set; } = true;

        /// <summary>
        /// A missing key gets the built-in feed, matching the fallback in the constructor, the
        /// setter and Upgrade.
        /// </summary>
        [JsonPropertyName("update_feed_url")]
        public string UpdateFeedUrl { get; set; } = "https://updates.example/downloads/emds-arcgis-update.json";

        [JsonPropertyName("last_update_check_utc")]
        public DateTimeOffset? LastUpdateCheckUtc { get; set; }

        [JsonPropertyName("last_update_status")]
        public string? LastUpdateStatus { get; set; }

        [JsonPropertyName("last_available_update_version")]
        public string? LastAvailableUpdateVersion { get; set; }

        [JsonPropertyName("last_available_update_download_url")]
        public string? LastAvailableUpdateDownloadUrl { get; set; }

        [JsonPropertyName("last_available_update_release_notes_url")]
        public string? LastAvailableUpdateReleaseNotesUrl { get; set; }

        [JsonPropertyName("last_startup_prompted_update_version")]
        public string? LastStartupPromptedUpdateVersion { get; set; }

        [JsonPropertyName("last_whats_new_shown_version")]
        public string? LastWhatsNewShownVersion { get; set; }
    }
}
