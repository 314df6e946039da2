using System.Diagnostics;

namespace Emds.Core.Insight;

/// <summary>
/// One owner for the local-AI runtime in the GIS process.
///
/// Both plugins use the same llama-server on its one default port. Owning the
/// runtime separately in each assembly would start it twice and leave the later
/// owner unable to stop the first process. Plugins and any in-process
/// compatibility loader acquire this holder while they need the runtime; no
/// packaged plugin should start <see cref="InsightLlamaServerRuntime"/>
/// directly. The last holder going away stops the runtime after one full
/// supervised shutdown.
/// </summary>
public static class InsightRuntimeOwner
{
    /// <summary>
    /// Default for WatchInterval: the first watchdog pass runs 30 s after the timer starts, then
    /// every 30 s.
    /// </summary>
    public const int WatchIntervalSeconds = 30;

    private static readonly object Gate = new();
    /// <summary>
    /// Holders are counted by identity. Two holder objects that compare equal by value still count
    /// as two, and acquiring the same object twice counts once.
    /// </summary>
    private static readonly HashSet<object> Holders =
        new(ReferenceEqualityComparer.Instance);
    private static InsightLlamaServerRuntime? _runtime;
    private static Timer? _watchdog;

    /// <summary>
    /// Fires from <em>arbitrary</em> threads — the watchdog timer and
    /// background holders raise it off the UI thread. Handlers that touch
    /// WPF or ArcGIS objects must marshal their own work onto the right
    /// dispatcher; keeping that sync belongs to the client, not here.
    /// </summary>
    public static event EventHandler? StateChanged;

    internal static void RaiseStateChanged()
    {
        // The local copy keeps an unsubscribe on another thread from nulling the delegate between
        // the check and the calls.
        var handlers = StateChanged;
        if (handlers is null)
        {
            return;
        }

        // Each handler runs on its own so one throwing handler still lets the rest see the change.
        foreach (EventHandler handler in handlers.GetInvocationList())
        {
            try
            {
                handler(null, EventArgs.Empty);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Trace.TraceWarning("EMDS local AI status handler failed: {0}", exception.Message);
            }
        }
    }

    public static InsightLlamaServerRuntime Acquire(object holder, InsightRuntimeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(holder);
        ArgumentNullException.ThrowIfNull(settings);

        InsightLlamaServerRuntime runtime;
        lock (Gate)
        {
            if (_runtime is not null && _runtime.Settings != settings)
            {
                // A runtime with other settings is stopped, not abandoned:
                // losing this static reference while the child still ran
                // would orphan it until process exit.
                _runtime.Shutdown();
                _runtime.Dispose();
                _runtime = null;
            }

            _runtime ??= RuntimeFactory(settings);
            // Re-adding a present holder is a no-op, so one Release frees it however many times it
            // acquired.
            Holders.Add(holder);
            StartWatchdog();
            runtime = _runtime;
        }

        // Raised after Gate is released, so handlers never run while the lock is held.
        RaiseStateChanged();
        return runtime;
    }

    public static void Release(object holder)
    {
        lock (Gate)
        {
            Holders.Remove(holder);
            if (Holders.Count == 0)
            {
                // If the child survives its stop, the runtime and watchdog both stay, and Tick
                // keeps reaching the process.
                StopRuntime();
            }
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Re-reads the settings of the live runtime. Called by either plugin's
    /// settings setter once its config has been saved.
    /// </summary>
    /// <remarks>
    /// A save whose settings differ from the running runtime's drops that
    /// runtime and stops a running model child with the normal teardown.
    /// The child never reloads config, so without the drop an edit would
    /// only take effect on the next process start. After a stop every
    /// holder's next call pays the normal model load again.
    /// </remarks>
    public static void ApplySettings(InsightRuntimeSettings settings)
    {
        // With no runtime or equal settings nothing is stopped, yet StateChanged is still raised.
        // A failed stop keeps the old runtime, so the next Acquire with the new settings tries the
        // stop again.
        lock (Gate)
        {
            // The reference goes only after a full stop; a model child that
            // survived stays reachable, so a later load cannot start a second
            // model process beside an orphaned one.
            if (_runtime is not null &&
                _runtime.Settings != settings &&
                StopChild(_runtime))
            {
                _runtime.Dispose();
                _runtime = null;
            }
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Test seam: releases every holder, stops the runtime, and stops the
    /// watchdog. Production holders own their release via their plugin-side
    /// supervisor Stop/Dispose.
    /// </summary>
    public static void Shutdown()
    {
        lock (Gate)
        {
            // Holders cleared here that call Release later find the set empty and only repeat
            // StopRuntime.
            Holders.Clear();
            StopRuntime();
        }

        RaiseStateChanged();
    }

    /// <remarks>
    /// Returns a LIVE reference: the next <see cref="ApplySettings"/> can
    /// replace or drop it after the caller's lock is gone. Callers that need
    /// the instance to stay stable — for example across an await — must bind
    /// it and drop it promptly; the old instance is disposed under the
    /// owner's lock.
    /// </remarks>
    public static InsightLlamaServerRuntime? Current
    {
        get
        {
            lock (Gate)
            {
                return _runtime;
            }
        }
    }

    internal static int HolderCountForTests
    {
        get
        {
            lock (Gate)
            {
                return Holders.Count;
            }
        }
    }

    internal static bool WatchdogRunningForTests
    {
        get
        {
            lock (Gate)
            {
                return _watchdog is not null;
            }
        }
    }

    /// <summary>
    /// Read only when the timer is created, so a change applies from the next StartWatchdog after a
    /// stop.
    /// </summary>
    internal static TimeSpan WatchInterval { get; set; } = TimeSpan.FromSeconds(WatchIntervalSeconds);

    /// <summary>
    /// Swappable for tests; only ever called while Gate is held.
    /// </summary>
    internal static Func<InsightRuntimeSettings, InsightLlamaServerRuntime> RuntimeFactory { get; set; } =
        settings => new InsightLlamaServerRuntime(settings);

    public static void Tick()
    {
        // The pass works outside Gate on this bound instance. An ApplySettings meanwhile can
        // dispose it, and any exception from that lands in the catch below.
        var runtime = Current;
        if (runtime is null)
        {
            return;
        }

        try
        {
            // Idle unloads have their own condition; the headroom checks only
            // ever act on a warm process.
            if (runtime.MaybeUnload())
            {
                Trace.TraceInformation(
                    "EMDS local AI unloaded after {0} s idle",
                    runtime.IdleSeconds);
                // An idle unload ends the pass; headroom is checked again on the next tick.
                return;
            }

            // An empty result means nothing was unloaded.
            var lost = runtime.CheckHeadroomOrUnload();
            if (lost.Length > 0)
            {
                Trace.TraceInformation(
                    "EMDS local AI unloaded to keep memory free for GIS ({0})",
                    lost);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A timer callback must never take the host down; log and stay
            // running.
            Trace.TraceWarning(
                "EMDS local AI watchdog pass failed: {0}", exception.Message);
        }
    }

    /// <summary>
    /// Triggers one full supervised stop of a runtime that is about to lose
    /// its last reference. A child that refuses to die surfaces as
    /// <see cref="InvalidOperationException"/> and the caller keeps the
    /// reference, so the still-running process stays reachable and
    /// stoppable instead of being orphaned.
    /// </summary>
    private static bool StopChild(InsightLlamaServerRuntime runtime)
    {
        // Only InvalidOperationException is taken as "still running". Any other exception reaches
        // the caller with the reference untouched.
        try
        {
            runtime.Shutdown();
            return true;
        }
        catch (InvalidOperationException exception)
        {
            Trace.TraceWarning(
                "EMDS local AI could not stop its model process; it keeps the AI lock: {0}",
                exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Callers hold Gate.
    /// </summary>
    private static void StopRuntime()
    {
        // The reference goes only after a full stop: StopWatchdog ends the
        // last chance to reach the process, so a surviving child must stay
        // reachable.
        if (_runtime is not null && StopChild(_runtime))
        {
            _runtime.Dispose();
            _runtime = null;
        }

        if (_runtime is null)
        {
            StopWatchdog();
        }
    }

    private static void StartWatchdog()
    {
        // One timer at most. A pass that takes longer than the interval can overlap the next one
        // on the thread pool.
        _watchdog ??= new Timer(_ => Tick(), null, WatchInterval, WatchInterval);
    }

    private static void StopWatchdog()
    {
        // A pass already in flight may still finish after this. It then finds the live runtime or
        // null.
        _watchdog?.Dispose();
        _watchdog = null;
    }
}
