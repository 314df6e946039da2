using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Emds.Core.Domain;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// Lists the layers of the active map as study-area wizard rows: every feature layer as a vector
/// row and every raster layer as a raster row, group layers flattened, each name once.
/// </summary>
public static class ActiveMapStudyLayerLister
{
    public static Task<IReadOnlyList<StudyLayerRow>> ListAsync()
    {
        // Map members are read on the ArcGIS worker thread.
        return QueuedTask.Run<IReadOnlyList<StudyLayerRow>>(() =>
        {
            var map = MapView.Active?.Map;
            if (map is null)
                return Array.Empty<StudyLayerRow>();

            var rows = new List<StudyLayerRow>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var layer in map.GetLayersAsFlattenedList())
            {
                LayerDataKind? kind = layer switch
                {
                    FeatureLayer => LayerDataKind.Vector,
                    RasterLayer => LayerDataKind.Raster,
                    _ => null,
                };
                // Group layers and other layer kinds are not study inputs; a name that repeats
                // is listed once, as the first layer of that name.
                if (kind is null || string.IsNullOrWhiteSpace(layer.Name) || !seen.Add(layer.Name))
                    continue;
                rows.Add(new StudyLayerRow(layer.Name, kind.Value));
            }
            return rows;
        });
    }
}
