using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;

namespace Emds.AddIn.Services;

/// <summary>
/// Watches the active ArcGIS map and, when the layer stack or a layer's visibility or name
/// changes, hands a fresh snapshot of the layers to a callback. The events are debounced, and
/// the layers are read on the Main CIM Thread.
/// </summary>
internal sealed class ArcGisMapSyncService : IDisposable
{
    private readonly Action<IReadOnlyList<MapLayerSnapshot>> _onSnapshot;
    private readonly System.Windows.Threading.DispatcherTimer _debounce;
    private readonly List<Action> _unsubscribe = [];
    private int _generation;
    private bool _disposed;

    /// <summary>
    /// The caller MUST get the Dispatcher on its own (UI) thread and pass it in. The
    /// DispatcherTimer is bound to that Dispatcher, so this object can be built on any thread.
    /// </summary>
    public ArcGisMapSyncService(Action<IReadOnlyList<MapLayerSnapshot>> onSnapshot,
        System.Windows.Threading.Dispatcher dispatcher)
    {
        _onSnapshot = onSnapshot;
        // Each Arm restarts the 200 ms interval. For example, events at 0, 150 and 300 ms give a
        // single refresh at about 500 ms.
        _debounce = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background, dispatcher)
            { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += async (_, _) =>
        {
            // Stopped before the await, so the timer does not tick again while this refresh runs.
            // An Arm during the refresh starts it anew.
            _debounce.Stop();
            await RefreshNowAsync().ConfigureAwait(true);
        };

        var visibility = MapMemberPropertiesChangedEvent.Subscribe(args =>
        {
            // Only a change of visibility or name triggers a refresh; other property changes are ignored.
            if (args.EventHints.Any(hint => hint is MapMemberEventHint.Visibility or MapMemberEventHint.Name)) Arm();
        }, false);
        _unsubscribe.Add(() => MapMemberPropertiesChangedEvent.Unsubscribe(visibility));

        var added = LayersAddedEvent.Subscribe(_ => Arm(), false);
        _unsubscribe.Add(() => LayersAddedEvent.Unsubscribe(added));
        var removed = LayersRemovedEvent.Subscribe(_ => Arm(), false);
        _unsubscribe.Add(() => LayersRemovedEvent.Unsubscribe(removed));
        // Property-change events do not report that layers were reordered, so a manual drag in
        // the TOC is caught here.
        var moved = LayersMovedEvent.Subscribe(_ => Arm(), false);
        _unsubscribe.Add(() => LayersMovedEvent.Unsubscribe(moved));
        // A project can hold several maps, so a switch of the active map also needs a refresh.
        var view = ActiveMapViewChangedEvent.Subscribe(_ => Arm(), false);
        _unsubscribe.Add(() => ActiveMapViewChangedEvent.Unsubscribe(view));
        // When a map is closed or removed, there may be no map left; the pane must be refreshed
        // so it does not keep showing stale content.
        var mapRemoved = MapRemovedEvent.Subscribe(_ => Arm(), false);
        _unsubscribe.Add(() => MapRemovedEvent.Unsubscribe(mapRemoved));
        var mapClosed = MapClosedEvent.Subscribe(_ => Arm(), false);
        _unsubscribe.Add(() => MapClosedEvent.Unsubscribe(mapClosed));
    }

    private void Arm()
    {
        // Checked again inside the posted action, because Dispose can run between the post and its
        // execution.
        if (_disposed) return;
        // ArcGIS event callbacks can run on any thread, so the timer is reached through its own Dispatcher.
        _debounce.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_disposed) return;
            // Stop followed by Start resets the interval, which turns a burst of events into one
            // tick.
            _debounce.Stop();
            _debounce.Start();
        }));
    }

    public async Task RefreshNowAsync()
    {
        if (_disposed) return;
        // RefreshNowAsync is public and can overlap a timer tick. The counter lets only the last
        // started read reach the callback.
        var generation = ++_generation;
        IReadOnlyList<MapLayerSnapshot>? snapshot = null;
        try
        {
            snapshot = await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() =>
            {
                var map = ArcGisMapLayers.ResolveMap();
                return map == null ? null : ArcGisMapLayers.Snapshot(map);
            }).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Soft-fail: the snapshot stays null.
        }

        // A stale read (a newer refresh was started while this one was running) is dropped.
        if (_disposed || generation != _generation) return;
        // Null is passed when no map resolves or the read fails, so the pane can clear stale
        // content.
        _onSnapshot(snapshot);
    }

    /// <summary>
    /// Applies a set of layer visibilities, keyed by layer URI. The URIs are looked up in the map
    /// on the Main CIM Thread, where the writes must run. A layer that is not found or fails is
    /// skipped.
    /// </summary>
    public async Task ApplyAsync(IReadOnlyList<(string Uri, bool Visible)> plan)
    {
        // An empty plan returns without queuing work on the Main CIM Thread.
        if (plan.Count == 0) return;
        await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() =>
        {
            var map = ArcGisMapLayers.ResolveMap();
            if (map == null) return;
            foreach (var (uri, visible) in plan)
            {
                // The search includes nested groups. A URI that is not found gives null and is
                // skipped.
                try { map.FindLayer(uri, true)?.SetVisibility(visible); }
                catch (Exception) { /* soft-fail per layer */ }
            }
        }).ConfigureAwait(true);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before unsubscribing, so events that arrive during teardown no longer arm the timer.
        _disposed = true;
        _debounce.Stop();
        foreach (var unsubscribe in _unsubscribe)
        {
            try { unsubscribe(); } catch { /* best-effort teardown */ }
        }
        _unsubscribe.Clear();
    }
}
