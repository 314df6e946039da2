using System.Collections.Generic;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace Emds.AddIn.Services;

/// <summary>
/// A snapshot of the active map: its layers, name, spatial reference, extent,
/// basemap layers and the state of the project.
/// </summary>
internal sealed record WorkspaceMapSnapshot(
    IReadOnlyList<WorkspaceLayerFacts> Layers,
    string? MapName,
    string? SpatialReferenceWkt,
    string? Extent,
    IReadOnlyList<CIMLayerDocument>? Basemap,
    string? ProjectPath = null,
    bool ProjectIsDirty = false);
