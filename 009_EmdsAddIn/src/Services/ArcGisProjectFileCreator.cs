/*
 * Builds ArcGIS Pro projects and maps from datasets copied into a file geodatabase. A caller
 * creates a .aprx project and can make the copied geodatabase the project default. It then either
 * builds a new map from a list of copied layers, or adds single feature or raster layers to the
 * active map under a group path. A new map can use CIM layer documents pointed at the copies,
 * nested groups and basemap layers. Map and layer edits run inside QueuedTask.Run, while pane
 * creation, project saves and the final zoom run after it on the awaited context. Most failures
 * are swallowed, so callers see a null or missing layer rather than an exception.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Emds.Core.Domain;

namespace Emds.AddIn.Services
{
    public sealed class ArcGisProjectFileCreator : IProjectFileCreator
    {
        /// <summary>
        /// Returns the URI of the new project, or null when either argument is blank or
        /// Project.CreateAsync yields no project. The file name is the workspace name plus ".aprx",
        /// so "Survey" becomes "Survey.aprx" inside locationPath.
        /// </summary>
        public async Task<string?> CreateProjectAsync(string workspaceName, string locationPath, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(workspaceName) ||
                string.IsNullOrWhiteSpace(locationPath))
            {
                return null;
            }

            // CreateDirectory does nothing if the folder already exists, so repeat calls with the
            // same location are fine.
            Directory.CreateDirectory(locationPath);

            CreateProjectSettings settings = new CreateProjectSettings
            {
                LocationPath = locationPath,
                Name = $"{workspaceName}.aprx"
            };

            // The project is created but not saved here; later methods save through
            // Project.Current.
            return (await Project.CreateAsync(settings).ConfigureAwait(true))?.URI;
        }

        /// <summary>
        /// Does nothing, not even a save, when the path is blank or the folder does not exist on
        /// disk.
        /// </summary>
        public async Task SetDefaultGeodatabaseAsync(string fgdbPath, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(fgdbPath) || !Directory.Exists(fgdbPath))
            {
                return;
            }

            // The cast to Action selects the no-result overload of QueuedTask.Run, because the
            // lambda only returns early.
            await QueuedTask.Run((Action)(() =>
            {
                Project? activeProject = Project.Current;
                if (activeProject is null)
                {
                    return;
                }

                activeProject.SetDefaultGeoDatabasePath(fgdbPath);
            })).ConfigureAwait(true);

            // Project.Current is read again after the queued task, so the save covers the
            // default-geodatabase change made inside it.
            Project? current = Project.Current;
            if (current is not null)
            {
                await current.SaveAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Creates a map, opens a pane for it, and fills a "Base Layers" group from the copied
        /// datasets in Order sequence. It then saves the project and zooms to the extent of the
        /// first feature layer that was created. The map variable is set inside the first queued
        /// task and read in the second, so the two tasks must run in this order.
        /// </summary>
        public async Task PopulateMapAsync(
            string mapName,
            string fgdbPath,
            IReadOnlyList<CopiedWorkspaceLayer> copiedLayers,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(fgdbPath) || !Directory.Exists(fgdbPath))
            {
                return;
            }

            Map? map = null;
            await QueuedTask.Run((Action)(() =>
            {
                map = MapFactory.Instance.CreateMap(mapName);
            })).ConfigureAwait(true);

            if (map is null)
            {
                return;
            }

            // Opening the pane happens between the two queued tasks, once the map exists; the
            // pane's MapView is used only for the final zoom.
            IMapPane mapPane = await FrameworkApplication.Panes.CreateMapPaneAsync(map).ConfigureAwait(true);

            GroupLayer? baseLayersGroup = null;
            Envelope? zoomExtent = null;
            await QueuedTask.Run((Action)(() =>
            {
                // Index 0 puts the group at the top of the new map; every copied layer goes inside
                // it.
                GroupLayer groupLayer = LayerFactory.Instance.CreateGroupLayer(map, 0, "Base Layers");
                baseLayersGroup = groupLayer;

                using Geodatabase geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fgdbPath)));

                FeatureLayer? firstFeatureLayer = null;

                // OrderBy is a stable sort, so layers with equal Order keep their input order.
                foreach (CopiedWorkspaceLayer layer in copiedLayers.OrderBy(l => l.Order))
                {
                    string fcName = layer.FeatureClassName;
                    if (string.IsNullOrWhiteSpace(fcName))
                    {
                        continue;
                    }

                    try
                    {
                        // Tables and rasters are added by path because OpenDataset<FeatureClass>
                        // would throw for them; a raster goes below the layers already added.
                        if (layer.DataKind is LayerDataKind.StandaloneTable or LayerDataKind.Raster)
                        {
                            // The insert index equals the group's current child count, so each
                            // table or raster is appended after whatever was added before it.
                            LayerFactory.Instance.CreateLayer(
                                new Uri(Path.Combine(fgdbPath, fcName)),
                                groupLayer, groupLayer.Layers.Count);
                            continue;
                        }

                        using FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(fcName);

                        FeatureLayerCreationParams creationParams = new FeatureLayerCreationParams(featureClass)
                        {
                            Name = string.IsNullOrWhiteSpace(layer.SourceLayerName) ? fcName : layer.SourceLayerName,
                            IsVisible = true,
                            MapMemberPosition = MapMemberPosition.AddToBottom
                        };

                        FeatureLayer created = LayerFactory.Instance.CreateLayer<FeatureLayer>(
                            creationParams,
                            groupLayer);

                        // Only the first feature layer created in Order sequence supplies the zoom
                        // extent; tables and rasters never do.
                        if (firstFeatureLayer is null)
                        {
                            firstFeatureLayer = created;
                        }
                    }
                    catch (Exception)
                    {
                        // Skip layers that fail to instantiate (e.g. geometry-less
                        // tables that did not come through as standalone tables).
                    }
                }

                try
                {
                    groupLayer.SetExpanded(true);
                }
                catch (Exception) { }

                // The extent comes from the feature class definition, so it covers the whole
                // dataset as stored. If reading it fails, the map is still saved but not zoomed.
                if (firstFeatureLayer is not null)
                {
                    try
                    {
                        using FeatureClass zoomFeatureClass = firstFeatureLayer.GetFeatureClass();
                        FeatureClassDefinition definition = zoomFeatureClass.GetDefinition();
                        zoomExtent = definition.GetExtent();
                    }
                    catch (Exception) { }
                }
            })).ConfigureAwait(true);

            Project? current = Project.Current;
            if (current is not null)
            {
                await current.SaveAsync().ConfigureAwait(true);
            }

            // The half-second duration animates the zoom; a failed zoom is ignored because the map
            // and its layers are already saved.
            if (zoomExtent is not null && mapPane is not null)
            {
                MapView? mapView = mapPane.MapView;
                if (mapView is not null)
                {
                    try
                    {
                        await mapView.ZoomToAsync(zoomExtent, TimeSpan.FromSeconds(0.5)).ConfigureAwait(true);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Builds a map whose optional spatial reference comes from WKT. Each copied layer is
        /// placed under a nested group path inside "Base Layers", built from its layer document
        /// where one can be pointed at the copy, else from the dataset itself. All groups are then
        /// expanded and the basemap layers are added beneath the group. The project is then saved
        /// and the map zoomed to the first feature layer's extent.
        /// </summary>
        public async Task PopulateWorkspaceMapAsync(
            string mapName,
            string fgdbPath,
            IReadOnlyList<CopiedWorkspaceLayer> copiedLayers,
            IReadOnlyDictionary<string, CIMLayerDocument> layerDocuments,
            string? spatialReferenceWkt,
            IReadOnlyList<CIMLayerDocument> basemap,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(fgdbPath) || !Directory.Exists(fgdbPath))
            {
                return;
            }

            Map? map = null;
            await QueuedTask.Run((Action)(() =>
            {
                map = MapFactory.Instance.CreateMap(mapName);
                // An invalid WKT is ignored, leaving the map with whatever spatial reference it
                // was created with.
                if (!string.IsNullOrWhiteSpace(spatialReferenceWkt))
                {
                    try
                    {
                        map.SetSpatialReference(SpatialReferenceBuilder.CreateSpatialReference(spatialReferenceWkt));
                    }
                    catch (Exception)
                    {
                    }
                }
            })).ConfigureAwait(true);

            if (map is null)
            {
                return;
            }

            IMapPane mapPane = await FrameworkApplication.Panes.CreateMapPaneAsync(map).ConfigureAwait(true);

            Envelope? zoomExtent = null;
            await QueuedTask.Run((Action)(() =>
            {
                GroupLayer baseLayers = LayerFactory.Instance.CreateGroupLayer(map, 0, "Base Layers");
                // The cache maps a joined path key to its group. The empty key stands for "Base
                // Layers", so an empty GroupPath places the layer directly in it.
                Dictionary<string, GroupLayer> groups = new Dictionary<string, GroupLayer>(StringComparer.Ordinal)
                {
                    [string.Empty] = baseLayers
                };

                GroupLayer EnsureWorkspaceGroup(IReadOnlyList<string> path)
                {
                    GroupLayer parentGroup = baseLayers;
                    string key = string.Empty;
                    foreach (string segment in path)
                    {
                        // The unit-separator character joins segments, so a segment name
                        // containing ordinary separators cannot make two different paths share a
                        // key.
                        key = key + "\u001F" + segment;
                        if (!groups.TryGetValue(key, out GroupLayer? group))
                        {
                            group = LayerFactory.Instance.CreateGroupLayer(parentGroup, parentGroup.Layers.Count, segment);
                            groups[key] = group;
                        }

                        parentGroup = group;
                    }

                    return parentGroup;
                }

                // The geodatabase is opened once for all layers and released in the finally block,
                // even if building the layers throws.
                Geodatabase geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fgdbPath)));
                try
                {
                    foreach (CopiedWorkspaceLayer layer in copiedLayers.OrderBy(l => l.Order))
                    {
                        // Cancellation only stops adding copied layers; group expansion, basemap
                        // layers, the save and the zoom still run on what was added.
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }

                        if (string.IsNullOrWhiteSpace(layer.FeatureClassName))
                        {
                            continue;
                        }

                        GroupLayer parent = EnsureWorkspaceGroup(layer.GroupPath);
                        Uri datasetUri = new Uri(Path.Combine(fgdbPath, layer.FeatureClassName));

                        try
                        {
                            // Standalone tables go through the table factory and skip the renaming
                            // and extent steps below.
                            if (layer.IsStandaloneTable)
                            {
                                StandaloneTableFactory.Instance.CreateStandaloneTable(
                                    new StandaloneTableCreationParams(datasetUri)
                                    {
                                        Name = layer.SourceLayerName
                                    },
                                    parent);
                                continue;
                            }

                            Layer? created = null;
                            string? sourceUri = layer.SourceUri;
                            // PointAtCopy changes the document stored in layerDocuments in place.
                            // Two copied layers with the same SourceUri share one document, and
                            // each call points it at the current layer's dataset.
                            if (sourceUri is not null && layerDocuments.TryGetValue(sourceUri, out CIMLayerDocument? document)
                                && PointAtCopy(document, fgdbPath, layer))
                            {
                                try
                                {
                                    // A layer built from the document keeps the document's
                                    // definition, with only its data connection and filters
                                    // changed by PointAtCopy.
                                    created = LayerFactory.Instance.CreateLayer<Layer>(
                                        new LayerCreationParams(document)
                                        {
                                            MapMemberPosition = MapMemberPosition.AddToBottom
                                        },
                                        parent);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // Used when no document applies, or when building from it threw.
                            // Tables marked by DataKind are added by path; all other kinds are
                            // opened as feature classes. That open throws for non-feature
                            // datasets, and the outer catch then skips the layer.
                            if (created is null && layer.DataKind == LayerDataKind.StandaloneTable)
                            {
                                created = LayerFactory.Instance.CreateLayer<Layer>(
                                    new LayerCreationParams(datasetUri)
                                    {
                                        MapMemberPosition = MapMemberPosition.AddToBottom
                                    },
                                    parent);
                            }
                            else if (created is null)
                            {
                                using FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(layer.FeatureClassName);
                                created = LayerFactory.Instance.CreateLayer<FeatureLayer>(
                                    new FeatureLayerCreationParams(featureClass)
                                    {
                                        Name = layer.SourceLayerName,
                                        IsVisible = true,
                                        MapMemberPosition = MapMemberPosition.AddToBottom
                                    },
                                    parent);
                            }

                            // Forces the map name to the source layer name, whichever path built
                            // the layer.
                            if (created is not null && created.Name != layer.SourceLayerName)
                            {
                                created.SetName(layer.SourceLayerName);
                            }

                            // Only the first feature layer in Order sequence sets the extent. An
                            // exception here is caught below, but the layer already added stays in
                            // the map.
                            if (zoomExtent is null && created is FeatureLayer featureLayer)
                            {
                                using FeatureClass zoomFeatureClass = featureLayer.GetFeatureClass();
                                zoomExtent = zoomFeatureClass?.GetDefinition().GetExtent();
                            }
                        }
                        catch (Exception)
                        {
                            // Skip a layer that fails to instantiate or does
                            // not come through as a table.
                        }
                    }

                    // Every group in the cache is expanded, including "Base Layers" itself.
                    foreach (GroupLayer group in groups.Values)
                    {
                        TryExpand(group);
                    }

                    // Basemap documents are added to the map itself rather than to a group.
                    // AddToBottom puts each one below "Base Layers" and below the basemap layer
                    // before it.
                    foreach (CIMLayerDocument document in basemap)
                    {
                        try
                        {
                            LayerFactory.Instance.CreateLayer<Layer>(
                                new LayerCreationParams(document)
                                {
                                    MapMemberPosition = MapMemberPosition.AddToBottom
                                },
                                map);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                finally
                {
                    geodatabase?.Dispose();
                }
            })).ConfigureAwait(true);

            Project? current = Project.Current;
            if (current is not null)
            {
                await current.SaveAsync().ConfigureAwait(true);
            }

            if (zoomExtent is not null && mapPane is not null)
            {
                MapView? mapView = mapPane.MapView;
                if (mapView is not null)
                {
                    try
                    {
                        await mapView.ZoomToAsync(zoomExtent, TimeSpan.FromSeconds(0.5)).ConfigureAwait(true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Points each feature or raster definition in the document at the copied dataset with the
        /// same name in fgdbPath. Returns true if at least one was pointed. Returns false for a
        /// document with no definitions, or with no definition this method can point. Also returns
        /// false as soon as a mosaic or image service layer appears, even if earlier definitions
        /// were already changed.
        /// </summary>
        private static bool PointAtCopy(CIMLayerDocument document, string fgdbPath, CopiedWorkspaceLayer copied)
        {
            CIMDefinition[]? definitions = document.LayerDefinitions;
            if (definitions is null || definitions.Length == 0)
            {
                return false;
            }

            bool repointed = false;
            foreach (CIMDefinition definition in definitions)
            {
                if (definition is CIMBasicFeatureLayer featureLayer)
                {
                    CIMFeatureTable? table = featureLayer.FeatureTable;
                    if (table is null)
                    {
                        continue;
                    }

                    // The FeatureClassName is asserted non-null; callers reach this only after
                    // rejecting blank names.
                    table.DataConnection = Connection(fgdbPath, copied.FeatureClassName!, esriDatasetType.esriDTFeatureClass);
                    // Clearing the definition query and its filter choices makes the layer show
                    // every row of the copy instead of a subset carried over from the document.
                    table.DefinitionExpression = null;
                    table.DefinitionFilterChoices = null;
                    repointed = true;
                    continue;
                }

                // Returning false here sends the caller to its path-based fallback.
                if (definition is CIMMosaicLayer or CIMImageServiceLayer)
                {
                    return false;
                }

                if (definition is CIMRasterLayer rasterLayer)
                {
                    rasterLayer.DataConnection = Connection(fgdbPath, copied.FeatureClassName!, esriDatasetType.esriDTRasterDataset);
                    repointed = true;
                }
            }

            return repointed;
        }

        /// <summary>
        /// Builds a file-geodatabase connection in the "DATABASE=&lt;folder&gt;" form, naming the
        /// dataset and its type within that workspace.
        /// </summary>
        private static CIMStandardDataConnection Connection(string fgdbPath, string dataset, esriDatasetType type)
            => new CIMStandardDataConnection
            {
                WorkspaceConnectionString = $"DATABASE={fgdbPath}",
                WorkspaceFactory = WorkspaceFactory.FileGDB,
                Dataset = dataset,
                DatasetType = type
            };

        /// <summary>
        /// Convenience form with no placement and no stamps; the URI of the added layer is
        /// discarded.
        /// </summary>
        public Task AddRasterLayerToActiveMapAsync(
            string fgdbPath,
            string rasterDatasetName,
            string displayName,
            CancellationToken ct = default)
            => AddRasterLayerToActiveMapAsync(fgdbPath, rasterDatasetName, displayName, null, ct);

        /// <summary>
        /// Adds a raster dataset from the geodatabase to the active map, inside the placement's
        /// group when there is one. Returns the new layer's URI. Returns null when inputs are
        /// blank, the folder is missing, no map resolves or creation throws. The project is saved
        /// in every case that passes the input checks.
        /// </summary>
        public async Task<string?> AddRasterLayerToActiveMapAsync(
            string fgdbPath,
            string rasterDatasetName,
            string displayName,
            ArcGisLayerPlacement? placement,
            CancellationToken ct = default,
            IReadOnlyDictionary<string, string>? layerStamps = null)
        {
            if (string.IsNullOrWhiteSpace(fgdbPath) || !Directory.Exists(fgdbPath))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(rasterDatasetName))
            {
                return null;
            }

            string? addedUri = null;
            await QueuedTask.Run(() =>
            {
                // A null map only ends the queued task; the save below still runs and null is
                // returned.
                Map? activeMap = ArcGisMapLayers.ResolveMap();
                if (activeMap is null)
                {
                    return;
                }

                try
                {
                    GroupLayer? group = EnsureGroupPath(activeMap, placement);

                    Layer raster;
                    Uri uri = new Uri(Path.Combine(fgdbPath, rasterDatasetName));
                    if (group is null)
                    {
                        raster = LayerFactory.Instance.CreateLayer(uri, activeMap);
                    }
                    else
                    {
                        raster = LayerFactory.Instance.CreateLayer(uri, group);
                        TryExpand(group);
                    }

                    if (raster is not null && !string.IsNullOrWhiteSpace(displayName))
                    {
                        raster.SetName(displayName);
                    }

                    if (raster is not null)
                    {
                        // Explicit stamps take precedence over the placement's stamps; both may be
                        // null.
                        ArcGisMapLayers.WriteStamps(raster, layerStamps ?? placement?.LayerStamps);
                        addedUri = raster.URI;
                    }
                }
                catch (Exception)
                {
                    // Mosaic dataset opener, legend symbol handling, etc. are
                    // ArcGIS-internal exceptions we cannot enumerate.
                }
            }).ConfigureAwait(true);

            Project? current = Project.Current;
            if (current is not null)
            {
                await current.SaveAsync().ConfigureAwait(true);
            }

            return addedUri;
        }

        /// <summary>
        /// Convenience form with no placement, no stamps and no stale-layer replacement; the result
        /// URI is discarded.
        /// </summary>
        public Task AddLayerToActiveMapAsync(
            string fgdbPath,
            string featureClassName,
            string displayName,
            CancellationToken ct = default)
            => AddLayerToActiveMapAsync(fgdbPath, featureClassName, displayName, null, ct, null, false);

        /// <summary>
        /// Adds a feature class to the active map, optionally under a placement group. If a layer
        /// with the same name and data source already exists in that scope, it reuses that layer.
        /// Returns the resulting layer's URI, or null on blank input, a missing folder, no active
        /// map or any thrown exception.
        /// </summary>
        public async Task<string?> AddLayerToActiveMapAsync(
            string fgdbPath,
            string featureClassName,
            string displayName,
            ArcGisLayerPlacement? placement,
            CancellationToken ct = default,
            IReadOnlyDictionary<string, string>? layerStamps = null,
            bool replaceStaleInGroup = false)
        {
            if (string.IsNullOrWhiteSpace(fgdbPath) || !Directory.Exists(fgdbPath))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(featureClassName))
            {
                return null;
            }

            IReadOnlyDictionary<string, string>? stamps = layerStamps ?? placement?.LayerStamps;

            string? addedUri = null;
            await QueuedTask.Run(() =>
            {
                Map? activeMap = ArcGisMapLayers.ResolveMap();
                if (activeMap is null)
                {
                    return;
                }

                try
                {
                    using Geodatabase geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fgdbPath)));
                    using FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(featureClassName);

                    GroupLayer? group = EnsureGroupPath(activeMap, placement);

                    // Only done when a group exists. The organization helper picks stale children
                    // from the group's URI, the display name and the published source path, and
                    // each is removed from the map.
                    if (replaceStaleInGroup && group is not null)
                    {
                        string groupUri = group.URI;
                        string publishedSource = Path.Combine(fgdbPath, featureClassName);
                        IReadOnlyList<MapLayerSnapshot> children = ArcGisMapLayers.Children(group);
                        foreach (MapLayerSnapshot child in ArcGisLayerOrganization.StaleLayersToReplace(children, groupUri, displayName, publishedSource))
                        {
                            // The second argument makes FindLayer search nested layers too, so
                            // stale layers inside subgroups are found by URI.
                            Layer? stale = activeMap.FindLayer(child.Uri, true);
                            if (stale is not null)
                            {
                                activeMap.RemoveLayer(stale);
                            }
                        }
                    }

                    // The duplicate check looks only at the group's direct children, or at the
                    // map's top-level layers when there is no group.
                    IEnumerable<FeatureLayer> scopedLayers = group is null
                        ? activeMap.Layers.OfType<FeatureLayer>()
                        : group.Layers.OfType<FeatureLayer>();

                    foreach (FeatureLayer candidate in scopedLayers)
                    {
                        // Names match case-insensitively, so "Roads" and "roads" count as the same
                        // name here.
                        if (!string.Equals(candidate.Name, displayName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        bool isSameLayer;
                        try
                        {
                            using FeatureClass? candidateFc = candidate.GetFeatureClass();
                            // Only file-backed sources are compared; a candidate whose data cannot
                            // be read is skipped rather than failing the whole add.
                            Uri? candidatePath = candidateFc?.GetPath();
                            isSameLayer = candidatePath is not null
                                && candidatePath.IsFile
                                && ArcGisLayerOrganization.IsSamePublishedLayer(
                                    candidate.Name, candidatePath.LocalPath, displayName, Path.Combine(fgdbPath, featureClassName));
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        if (isSameLayer)
                        {
                            // Idempotent: surface the existing layer rather than
                            // adding a duplicate when the same dataset+name are
                            // re-published.
                            candidate.SetVisibility(true);
                            ArcGisMapLayers.WriteStamps(candidate, stamps);
                            addedUri = candidate.URI;
                            if (group is not null)
                            {
                                TryExpand(group);
                            }

                            // Returning leaves the queued task early with the reused layer's URI;
                            // the save below still runs.
                            return;
                        }
                    }

                    FeatureLayerCreationParams creationParams = new FeatureLayerCreationParams(featureClass)
                    {
                        Name = displayName,
                        IsVisible = true,
                        MapMemberPosition = MapMemberPosition.AddToTop
                    };

                    FeatureLayer? created = group is null
                        ? LayerFactory.Instance.CreateLayer<FeatureLayer>(creationParams, activeMap)
                        : LayerFactory.Instance.CreateLayer<FeatureLayer>(creationParams, group);

                    if (group is not null)
                    {
                        TryExpand(group);
                    }

                    if (created is not null)
                    {
                        ArcGisMapLayers.WriteStamps(created, stamps);
                        addedUri = created.URI;
                    }
                }
                catch (Exception)
                {
                }
            }).ConfigureAwait(true);

            Project? current = Project.Current;
            if (current is not null)
            {
                await current.SaveAsync().ConfigureAwait(true);
            }

            return addedUri;
        }

        /// <summary>
        /// Explicit interface form: callers through IProjectFileCreator get the full method with no
        /// stamps and no stale replacement.
        /// </summary>
        Task IProjectFileCreator.AddLayerToActiveMapAsync(
            string fgdbPath,
            string featureClassName,
            string displayName,
            ArcGisLayerPlacement? placement,
            CancellationToken ct)
            => AddLayerToActiveMapAsync(fgdbPath, featureClassName, displayName, placement, ct, null, false);

        /// <summary>
        /// Resolves or creates the group chain for a placement and returns the innermost group.
        /// Returns null when the placement yields an empty path, and the caller then adds to the
        /// map directly. Configured segments are used only when their count equals the built path's
        /// length; otherwise groups are matched by name.
        /// </summary>
        private static GroupLayer? EnsureGroupPath(Map map, ArcGisLayerPlacement? placement)
        {
            IReadOnlyList<string> path = ArcGisLayerOrganization.BuildGroupPath(placement);
            if (path.Count == 0)
            {
                return null;
            }

            IReadOnlyList<ArcGisGroupSegment>? configured = placement?.Segments;
            if (configured is not null && configured.Count == path.Count)
            {
                return EnsureSegmentPath(map, configured);
            }

            string rootName = path[0];
            // Name matching is case-insensitive, and the first matching top-level group wins if
            // several share a name.
            GroupLayer? group = map.Layers.OfType<GroupLayer>()
                .FirstOrDefault(g => string.Equals(g.Name, rootName, StringComparison.OrdinalIgnoreCase));
            if (group is null)
            {
                // A missing root group is inserted at the index the organization helper computes
                // from the current top-level layer names.
                group = LayerFactory.Instance.CreateGroupLayer(map, TopContentIndex(map), rootName);
            }

            TryExpand(group);
            foreach (string segment in path.Skip(1))
            {
                GroupLayer? child = group.Layers.OfType<GroupLayer>()
                    .FirstOrDefault(g => string.Equals(g.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (child is null)
                {
                    // A missing child group is inserted at index 0, the top of its parent. For a
                    // path ["Project","Results"], an existing "project" group is reused and
                    // "Results" is created at its top if absent.
                    child = LayerFactory.Instance.CreateGroupLayer(group, 0, segment);
                }

                TryExpand(child);
                group = child;
            }

            return group;
        }

        /// <summary>
        /// For each segment, the organization helper chooses among the group layers at the current
        /// level. It gets each group's list index, name and stamps, and a flag that is true for
        /// every segment after the first. The chosen group is reused, and renamed or stamped if the
        /// choice says so; otherwise a new group is created. Each resolved group becomes the parent
        /// for the next segment.
        /// </summary>
        private static GroupLayer? EnsureSegmentPath(Map map, IReadOnlyList<ArcGisGroupSegment> segments)
        {
            GroupLayer? group = null;
            for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
            {
                ArcGisGroupSegment segment = segments[segmentIndex];
                List<GroupLayer> peers = (group is null ? map.Layers : group.Layers).OfType<GroupLayer>().ToList();
                ArcGisGroupChoice choice = ArcGisLayerOrganization.ChooseGroup(
                    peers.Select((candidate, index) => new ArcGisGroupCandidate(index, candidate.Name, ArcGisMapLayers.ReadStamps(candidate))).ToList(),
                    segment,
                    segmentIndex > 0);
                GroupLayer resolved;
                if (choice.Index is int match)
                {
                    // The match is an index into peers, and the candidate list was built from
                    // peers in the same order.
                    resolved = peers[match];
                    if (choice.Rename)
                    {
                        resolved.SetName(segment.Name);
                    }
                }
                else
                {
                    // New top-level groups use the computed content index; nested ones go at index
                    // 0, the top of the parent.
                    resolved = group is null
                        ? LayerFactory.Instance.CreateGroupLayer(map, TopContentIndex(map), segment.Name)
                        : LayerFactory.Instance.CreateGroupLayer(group, 0, segment.Name);
                }

                // Stamping applies to reused and new groups alike, whenever the choice asks for
                // it.
                if (choice.Stamp)
                {
                    ArcGisMapLayers.WriteStamps(resolved, segment.Stamps);
                }

                TryExpand(resolved);
                group = resolved;
            }

            return group;
        }

        private static int TopContentIndex(Map map)
        {
            // Passes the names of the map's top-level layers to the organization helper, which
            // returns the insert position for a new top-level group.
            return ArcGisLayerOrganization.TopLevelGroupInsertIndex(map.Layers.Select(l => l.Name).ToList());
        }

        /// <summary>
        /// Expansion only changes how the Contents pane shows the group, so a failure is ignored
        /// and the layer work continues.
        /// </summary>
        private static void TryExpand(GroupLayer groupLayer)
        {
            try { groupLayer.SetExpanded(true); } catch (Exception) { }
        }
    }
}
