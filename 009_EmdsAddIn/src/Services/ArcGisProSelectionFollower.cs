using ArcGIS.Core.Data;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Emds.AddIn.ViewModels.Hotlinks;
using Telerik.Windows.Controls;
using System.Data;
using System.Windows.Threading;
using UiResources = Emds.AddIn.Properties.Resources;

namespace Emds.AddIn.Services;

/// <summary>
/// Keeps an open hotlink window synced to the map's selection while the window stays open. Selection
/// changes are debounced and reseed the window in place.
/// </summary>
internal static class ArcGisProSelectionFollower
{
    /// <summary>
    /// Shows the current selection once, then re-reads and reapplies it after each settled
    /// selection change until the window closes. The window and host must not be null.
    /// </summary>
    public static async Task AttachAsync(RadWindow window, IHotlinkSelectionHost host, ResultLayerKey key)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(host);

        var text = UiResources.ResourceString;

        // One query for both the first frame and the first comparison below — a second one would
        // race against a selection change landing between window open and subscription.
        var last = await ReadAsync(key, host.ResultTable).ConfigureAwait(true);
        HotlinkSelectionSeed.Apply(host, last, text);

        // Coalesces the burst of selection events a single pick can fire.
        var debounce = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(150),
        };

        // Closed state lives in a flag set in Closed and read by both callbacks.
        var closed = false;

        debounce.Tick += async (_, _) =>
        {
            debounce.Stop();
            // The window may have closed while this tick was already queued.
            if (closed)
            {
                return;
            }

            var current = await ReadAsync(key, host.ResultTable).ConfigureAwait(true);
            // The window can close during the read, so the flag is checked again. An unchanged
            // seed is not reapplied.
            if (closed || current == last)
            {
                return;
            }

            last = current;
            HotlinkSelectionSeed.Apply(host, current, text);
        };

        var token = MapSelectionChangedEvent.Subscribe(_ =>
        {
            // Subscribers run off the UI thread; the timer is restarted on the window's dispatcher.
            window.Dispatcher.BeginInvoke(() =>
            {
                if (closed)
                {
                    return;
                }

                // Stopping and then starting restarts the 150 ms interval, so only the last event
                // of a burst leads to a read.
                debounce.Stop();
                debounce.Start();
            });
        }, false);

        window.Closed += (_, _) =>
        {
            closed = true;
            debounce.Stop();
            // Any failure while unsubscribing is swallowed, so it never escapes the Closed
            // handler.
            try
            {
                MapSelectionChangedEvent.Unsubscribe(token);
            }
            catch
            {
            }
        };
    }

    /// <summary>
    /// The selection translated into a seed, read on the MCT.
    /// </summary>
    internal static Task<HotlinkSeed> ReadAsync(ResultLayerKey key, DataTable table) => QueuedTask.Run(() =>
    {
        try
        {
            var (ids, anyMatched) = SelectedObjectIds(key);
            return HotlinkSelectionSeed.Choose(ids, table, anyMatched);
        }
        catch (Exception)
        {
            // Any failure while reading the selection gives an empty seed, so the tick handler's
            // await does not fault.
            return new HotlinkSeed(null, 0, false);
        }
    });

    /// <summary>Every feature id currently selected across the map's layers over this result.</summary>
    internal static Task<IReadOnlyList<int>> ReadSelectedObjectIdsAsync(ResultLayerKey key, DataTable table)
        => QueuedTask.Run<IReadOnlyList<int>>(() =>
        {
            try
            {
                var (ids, _) = SelectedObjectIds(key);
                return HotlinkSelectionSeed.Present(ids, table);
            }
            catch (Exception)
            {
                return [];
            }
        });

    private static (List<long> Ids, bool AnyMatched) SelectedObjectIds(ResultLayerKey key)
    {
        var map = ArcGisMapLayers.ResolveMap();
        if (map is null)
        {
            return ([], false);
        }

        var layers = ResultLayerMatcher.Match(ArcGisMapLayers.Snapshot(map), key);
        var ids = new List<long>();
        foreach (var layer in layers)
        {
            // Matched layers that no longer resolve, or that are not feature layers, add no ids.
            // Ids found on several layers are kept as duplicates.
            if (map.FindLayer(layer.Uri, true) is BasicFeatureLayer feature)
            {
                ids.AddRange(feature.GetSelection().GetObjectIDs());
            }
        }

        // AnyMatched is true whenever some layer matched the key, even if nothing on it is
        // selected.
        return (ids, layers.Count > 0);
    }
}
