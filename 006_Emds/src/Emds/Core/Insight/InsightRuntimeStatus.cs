namespace Emds.Core.Insight;

/// <summary>
/// The states the local-AI status label can show.
/// </summary>
public enum InsightStatusState
{
    /// <summary>Local AI switched off: the window is hidden.</summary>
    Off,

    /// <summary>Pack installed; the server loads on the first request.</summary>
    Ready,

    /// <summary>A request is running on the local server.</summary>
    Working,

    /// <summary>The model is loaded and answering.</summary>
    Loaded,

    /// <summary>The server is starting with the model.</summary>
    Loading,

    /// <summary>Pack verification at startup.</summary>
    CheckingModel,

    /// <summary>The add-in's name for <see cref="CheckingModel"/>.</summary>
    Checking = CheckingModel,

    /// <summary>Connected to another local server; its load state is unknown here.</summary>
    OwnServer,

    /// <summary>Another installation's server is using the AI at the moment.</summary>
    InUseElsewhere,

    /// <summary>A geoprocessing job is using the computer.</summary>
    Paused,

    /// <summary>This launch's published pack is not in the dedicated cache yet.</summary>
    Unpublished,

    /// <summary>No model installed.</summary>
    NotInstalled,

    /// <summary>The server engine is missing from the installed pack.</summary>
    RuntimeMissing,

    /// <summary>The last start stopped because not enough RAM was free.</summary>
    NotEnoughMemory,

    /// <summary>The server unloaded the model to give memory back to GIS.</summary>
    UnloadedForGis,

    /// <summary>A pack download is running.</summary>
    Downloading,

    /// <summary>The last download failed.</summary>
    DownloadFailed,

    /// <summary>A download request was already running.</summary>
    DownloadBusy,

    /// <summary>The last download was cancelled.</summary>
    DownloadCancelled,

    /// <summary>Any start failure with no more specific text.</summary>
    Failed,
}

/// <summary>
/// How the status label and symbol read against the panel.
/// </summary>
public enum InsightStatusTone
{
    /// <summary>Off: no symbol.</summary>
    None,

    /// <summary>Working, downloading, checking.</summary>
    Busy,

    /// <summary>Loaded, ready, or connected elsewhere.</summary>
    Ready,

    /// <summary>Waiting, absent, or locked elsewhere — not broken.</summary>
    Attention,

    /// <summary>Something failed.</summary>
    Problem,
}

/// <summary>
/// What the status mapping reads from a plugin.
/// </summary>
public sealed record InsightStatusInputs
{
    /// <summary>Local AI switched on; when off the window hides.</summary>
    public bool Enabled { get; init; }

    /// <summary>Connected to another server: its load state is unknown here.</summary>
    public bool EndpointOverride { get; init; }

    /// <summary>A geoprocessing job is using the machine right now.</summary>
    public bool GeoprocessingActive { get; init; }

    /// <summary>
    /// What the server last said.
    /// </summary>
    public InsightRuntimePhase Phase { get; init; }

    /// <summary>
    /// The last problem code; empty when there is none.
    /// </summary>
    public string LastProblem { get; init; } = "";

    /// <summary>In VRAM rather than RAM: the loaded label then reads "on the video card".</summary>
    public bool OnGpu { get; init; }

    /// <summary>Transient pack-download state.</summary>
    public string DownloadState { get; init; } = "idle";

    /// <summary>0-100 while downloading; unused for every other state.</summary>
    public int DownloadPercent { get; init; }

    /// <summary>
    /// Every file of the pack present.
    /// </summary>
    public bool ModelReady { get; init; }

    /// <summary>
    /// This launch's published pack is in the dedicated cache.
    /// </summary>
    public bool ModelPublished { get; init; } = true;

    /// <summary>The server engine itself is in the installed pack.</summary>
    public bool RuntimePresent { get; init; } = true;
}

/// <summary>
/// State, tone, the code, and the percent — not the text with it folded in.
/// Each shell composes "phrase + ' ' + percent + '%'" itself, in its own
/// resource catalog.
/// </summary>
public sealed record InsightStatus(
    InsightStatusState State,
    InsightStatusTone Tone,
    string Code = "",
    int Percent = 0)
{
    /// <summary>Off hides the whole label and symbol.</summary>
    public bool IsVisible => State != InsightStatusState.Off;
}

/// <summary>
/// The shared mapping for the status panel both plugins render, and the
/// one owner of its code sets.
/// </summary>
public static class InsightRuntimeStatus
{
    /// <summary>
    /// The code stored when another installation holds the AI lock.
    /// </summary>
    public const string LockHeldCode = "ai_lock_held";

    /// <summary>
    /// Starts that could not fit.
    /// </summary>
    public static readonly IReadOnlyList<string> MemoryCodes =
        ["ram_insufficient", "ram_unknown"];

    /// <summary>
    /// The server evicted the model (ram_headroom_lost /
    /// vram_headroom_lost) or refused to place it (gpu_unmeasurable).
    /// </summary>
    public static readonly IReadOnlyList<string> UnloadCodes =
        ["ram_headroom_lost", "vram_headroom_lost", "gpu_unmeasurable"];

    /// <summary>
    /// Injected failures, present-check failures, not-ready refusals, and
    /// contract drift (purpose_unknown / tier_unknown). Any code not listed
    /// here still lands on the catch-all <see cref="InsightStatusState.Failed"/>.
    /// </summary>
    public static readonly IReadOnlyList<string> FailureCodes =
        [
            "server_exited",
            "pack_rejected",
            "job_unavailable",
            "cleanup_incomplete",
            "controls_missing",
            "no_model",
            "runtime_missing",
            "purpose_unknown",
            "tier_unknown",
            "start_failed",
        ];

    /// <summary>
    /// The AI window's status label. Stored problem codes come before the
    /// runtime phase, the phase before the download state, and the download
    /// state before the pack checks.
    /// </summary>
    public static InsightStatus Map(InsightStatusInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // Disabled wins over everything, including a stored problem code.
        if (!inputs.Enabled)
        {
            return new(InsightStatusState.Off, InsightStatusTone.None);
        }

        // With an override, stored codes, phase, download state and pack checks are never
        // consulted.
        if (inputs.EndpointOverride)
        {
            return new(InsightStatusState.OwnServer, InsightStatusTone.Ready);
        }

        // The machine's own work comes first.
        if (inputs.GeoprocessingActive)
        {
            // Paused outranks the lock, memory and failure codes below.
            return new(InsightStatusState.Paused, InsightStatusTone.Attention);
        }

        // A null code is read as empty, the same as no problem.
        var problem = inputs.LastProblem ?? "";

        // Held by another installation.
        if (problem == LockHeldCode)
        {
            return new(InsightStatusState.InUseElsewhere, InsightStatusTone.Attention, problem);
        }

        // Starts that could not fit may have STOPPED until a try-again.
        if (MemoryCodes.Contains(problem))
        {
            return new(InsightStatusState.NotEnoughMemory, InsightStatusTone.Attention, problem);
        }

        // The server takes memory back without stopping — the model unloads
        // and the next request pays the load again, normal behaviour.
        if (UnloadCodes.Contains(problem))
        {
            return new(InsightStatusState.UnloadedForGis, InsightStatusTone.Attention, problem);
        }

        // ANY non-empty code reads as a problem, not only the ones listed.
        if (problem.Length > 0)
        {
            // The code is kept on the result, for example "server_exited" gives Failed, Problem,
            // "server_exited". FailureCodes is not consulted here.
            return new(InsightStatusState.Failed, InsightStatusTone.Problem, problem);
        }

        // Any phase not listed falls through to the download state.
        switch (inputs.Phase)
        {
            case InsightRuntimePhase.Working:
                return new(InsightStatusState.Working, InsightStatusTone.Busy);
            case InsightRuntimePhase.Loaded:
                // Code carries the placement here, not a problem: "gpu" or "cpu".
                return new(
                    InsightStatusState.Loaded,
                    InsightStatusTone.Ready,
                    Code: inputs.OnGpu ? "gpu" : "cpu");
            case InsightRuntimePhase.Loading:
                return new(InsightStatusState.Loading, InsightStatusTone.Busy);
            case InsightRuntimePhase.CheckingModel:
                return new(InsightStatusState.CheckingModel, InsightStatusTone.Busy);
        }

        switch (inputs.DownloadState)
        {
            case "downloading":
                // Shown even when the pack is already complete. The percent is clamped, so 130
                // reads 100 and -5 reads 0.
                return new(
                    InsightStatusState.Downloading,
                    InsightStatusTone.Busy,
                    Percent: Math.Clamp(inputs.DownloadPercent, 0, 100));
            // Once the pack is complete, a leftover failed, busy or cancelled state is ignored and
            // falls to the pack checks. "idle" and any other string fall through too.
            case "failed" when !inputs.ModelReady:
                return new(InsightStatusState.DownloadFailed, InsightStatusTone.Problem);
            case "busy" when !inputs.ModelReady:
                return new(InsightStatusState.DownloadBusy, InsightStatusTone.Busy);
            case "cancelled" when !inputs.ModelReady:
                return new(InsightStatusState.DownloadCancelled, InsightStatusTone.Attention);
        }

        if (!inputs.ModelReady)
        {
            // ModelPublished defaults to true, so inputs that never set it read NotInstalled.
            return inputs.ModelPublished
                ? new(InsightStatusState.NotInstalled, InsightStatusTone.Attention)
                : new(InsightStatusState.Unpublished, InsightStatusTone.Attention);
        }

        // Checked only after the pack is complete: a pack missing files shows NotInstalled even
        // without its engine.
        if (!inputs.RuntimePresent)
        {
            return new(InsightStatusState.RuntimeMissing, InsightStatusTone.Problem);
        }

        // Reached only when enabled, with no override or geoprocessing, no code, no active phase,
        // and a complete pack with its engine present.
        return new(InsightStatusState.Ready, InsightStatusTone.Ready);
    }
}
