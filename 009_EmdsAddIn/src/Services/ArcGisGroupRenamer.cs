/*
 * Renames group layers in the resolved map from a list of renames and returns how many were
 * renamed. RenameService.MatchingGroups picks the targets from a snapshot of the map's layers, and
 * each matched path is then looked up again and renamed on the QueuedTask thread.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace Emds.AddIn.Services;

internal static class ArcGisGroupRenamer
{
    public static Task<int> ApplyAsync(IReadOnlyList<GroupRename> renames)
    {
        // An empty list returns 0 without queueing any work.
        if (renames.Count == 0)
            return Task.FromResult(0);

        return QueuedTask.Run(() =>
        {
            var map = ArcGisMapLayers.ResolveMap();
            if (map is null)
                return 0;

            int applied = 0;
            var matches =
                RenameService.MatchingGroups(ArcGisMapLayers.Snapshot(map), renames);
            foreach (var (path, newName) in matches)
            {
                var group = map.FindLayer(path, true);
                // Paths that no longer resolve to a layer are skipped and not counted.
                if (group is not null)
                {
                    group.SetName(newName);
                    applied++;
                }
            }
            return applied;
        });
    }
}
