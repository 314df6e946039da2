using Emds.EmbeddedMap;

namespace Emds.AddIn.Controls;

/// <summary>
/// The map embedded in the hotlink windows: the shared Mapsui feature map (WKT features, raster
/// preview, graduated and categorical symbology, selection by feature id, FeatureClicked), under
/// the name the windows' XAML uses.
/// </summary>
public class EmbeddedMapView : MapsuiFeatureMap
{
}
