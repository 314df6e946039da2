using System.Collections.Generic;

namespace Emds.AddIn.Services;

/// <summary>
/// Everything the workspace-copy shell ever learns about one layer / standalone
/// table, read off the ArcGIS object once at click time — plain values only, so
/// the classification, cap check, and destination-name work above never see an
/// ArcGIS type. A faked instance drives every test.
/// </summary>
/// <param name="Uri">The layer's stable URI — the reliable identity for a lineage row.</param>
/// <param name="Name">The layer's display name at read time.</param>
/// <param name="GroupPath">Names of the enclosing group layers, outermost first ("Dept > Trails"); empty when unnested.</param>
/// <param name="Order">Table-of-contents order index; lower stages first so the copy's order matches the contents.</param>
/// <param name="Class">Which ArcGIS object this is; drives tool choice and refusals.</param>
/// <param name="Store">The data store behind the dataset; drives notes and lineage kind.</param>
/// <param name="IsBroken">ArcGIS marks the layer's data source broken — no dataset to export.</param>
/// <param name="DatasetName">
/// The layer's dataset name where ArcGIS reports one; null otherwise. Unlike
/// <paramref name="SourcePath"/>'s final segment, it names the dataset itself
/// even for a database-store layer.
/// </param>
/// <param name="SourcePath">
/// The dataset's own path, where one was read; null otherwise.
/// </param>
/// <param name="HasDefinitionQuery">
/// The layer carries a definition query. A boolean rather than the query
/// string: the classifier only needs "copied everything from the source" vs
/// "copied a filtered view".
/// </param>
/// <param name="SelectionCount">
/// The layer's selection count — a count, since the selection's contents are
/// not something a copy could replicate per-item anyway.
/// </param>
/// <param name="ShapefileHasPrj">
/// Shapefile layers only: whether the source dataset's .prj exists. False
/// triggers a note and is deliberately NOT a refusal. Defaults true so
/// non-Shapefile facts need not pass it.
/// </param>
/// <param name="FeatureCount">
/// The table's row count. Null when the count read failed.
/// </param>
/// <param name="Raster">
/// Raster layers only: the source raster's shape. Null for every non-raster
/// class, and for a raster whose shape read failed.
/// </param>
/// <param name="SpatialReferenceWkt">
/// The layer's spatial reference as WKT. Null when it could not be read.
/// </param>
public sealed record WorkspaceLayerFacts(
    string Uri,
    string Name,
    IReadOnlyList<string> GroupPath,
    int Order,
    WorkspaceLayerClass Class,
    WorkspaceDataStore Store,
    bool IsBroken = false,
    string? DatasetName = null,
    string? SourcePath = null,
    bool HasDefinitionQuery = false,
    long SelectionCount = 0,
    bool ShapefileHasPrj = true,
    long? FeatureCount = null,
    WorkspaceRasterShape? Raster = null,
    string? SpatialReferenceWkt = null);
