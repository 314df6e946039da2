// Stand-in for ArcGIS Pro (the host program, which can't be had here): ArcGIS.Desktop.Mapping and
// ArcGIS.Desktop.Mapping.Events. Maps, group layers, feature/raster layers and standalone tables are held
// in memory where the code puts them; each member keeps its CIM definition object (name, visibility, data
// connection, renderer, custom properties). Nothing is drawn. Layer and map changes publish the matching
// events. MapView.Active is settable (the stand-in's seam for a host); so is a layer's selection
// (BasicFeatureLayer.SetSelection).
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Events;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping.Events;

namespace ArcGIS.Desktop.Mapping
{
    public enum Basemap { Default, None }
    public enum MapMemberPosition { AutoArrange, AddToTop, AddToBottom }
    public enum FeatureRendererTarget { Default }

    public sealed class TimeRange
    {
    }

    public interface ILayerContainer
    {
        IReadOnlyList<Layer> Layers { get; }
    }

    public interface ILayerContainerEdit : ILayerContainer { }

    public interface IStandaloneTableContainer
    {
        IReadOnlyList<StandaloneTable> StandaloneTables { get; }
    }

    public interface IStandaloneTableContainerEdit : IStandaloneTableContainer { }

    /// <summary>What a map and a group layer hold.</summary>
    internal sealed class Members
    {
        /// <summary>One lock for all maps' content.</summary>
        public static readonly object Gate = new();

        public readonly List<Layer> Layers = [];
        public readonly List<StandaloneTable> Tables = [];

        public static Members Of(object container) => container switch
        {
            Map m => m.Content,
            GroupLayer g => g.Content,
            _ => throw new ArgumentException("The container must be a map or a group layer of the stand-in.", nameof(container)),
        };

        public static IEnumerable<Layer> Flatten(IEnumerable<Layer> layers) =>
            layers.SelectMany(l => l is GroupLayer g ? Flatten(g.Content.Layers).Prepend(l) : [l]);
    }

    /// <summary>
    /// None of these members checks the calling thread. In ArcGIS Pro, setters such as SetName,
    /// SetVisibility, SetDataConnection and SetDefinition throw CalledOnWrongThreadException unless
    /// they run inside QueuedTask.Run. Code that works against this stub may therefore still fail
    /// in Pro.
    /// </summary>
    public abstract class MapMember
    {
        private static int _counter;

        private protected MapMember(CIMDefinition definition)
        {
            Definition = definition;
            var slug = new string((definition.Name ?? "member").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            URI = $"CIMPATH=map/{slug}{Interlocked.Increment(ref _counter)}.json";
        }

        internal CIMDefinition Definition { get; set; }
        internal object Container { get; set; }

        public string Name => Definition.Name;
        public string URI { get; }

        /// <summary>The map the member is in (through its group layers), or null once removed.</summary>
        public Map Map => Container switch { Map m => m, MapMember parent => parent.Map, _ => null };

        public void SetName(string name)
        {
            Definition.Name = name;
            Changed(MapMemberEventHint.Name);
        }

        public CIMDataConnection GetDataConnection() => Definition switch
        {
            CIMBasicFeatureLayer f => f.FeatureTable?.DataConnection,
            CIMRasterLayer r => r.DataConnection,
            CIMStandaloneTable t => t.DataConnection,
            _ => null,
        };

        /// <summary>Points the member at another dataset (the dataset is looked up when the member's data is read).</summary>
        public void SetDataConnection(CIMDataConnection dataConnection, bool validate = false)
        {
            // The validate argument is ignored: the connection is stored as given and only looked
            // up when the data is read. Pro checks the new data source when validate is true.
            switch (Definition)
            {
                case CIMBasicFeatureLayer f: (f.FeatureTable ??= new CIMFeatureTable()).DataConnection = dataConnection; break;
                case CIMRasterLayer r: r.DataConnection = dataConnection; break;
                case CIMStandaloneTable t: t.DataConnection = dataConnection; break;
                default: throw new InvalidOperationException($"'{Name}' has no data connection.");
            }
            Changed(MapMemberEventHint.DataSource);
        }

        private protected void Changed(params MapMemberEventHint[] hints) =>
            MapMemberPropertiesChangedEvent.Publish(new MapMemberPropertiesChangedEventArgs([this], hints));

        private protected (GdbStore Store, DatasetData Data) ResolveData() => Data.Resolve(GetDataConnection());

        public override string ToString() => Name;
    }

    public abstract class Layer : MapMember
    {
        private double _transparency;

        private protected Layer(CIMBaseLayer definition) : base(definition) { }

        /// <summary>The map or group layer the layer is in.</summary>
        public ILayerContainer Parent => Container as ILayerContainer;
        public bool IsVisible => ((CIMBaseLayer)Definition).Visibility;
        public double Transparency => _transparency;

        public void SetVisibility(bool visible)
        {
            ((CIMBaseLayer)Definition).Visibility = visible;
            Changed(MapMemberEventHint.Visibility);
        }

        /// <summary>0 (opaque) to 100 (invisible).</summary>
        public void SetTransparency(double transparency)
        {
            _transparency = Math.Clamp(transparency, 0, 100);
            Changed(MapMemberEventHint.Transparency);
        }

        public void SetExpanded(bool expand)
        {
            if (Definition is CIMGroupLayer g) g.Expanded = expand;
        }

        /// <summary>The layer's own definition object (not a copy): change it, then hand it back through SetDefinition.</summary>
        public CIMBaseLayer GetDefinition() => (CIMBaseLayer)Definition;

        public void SetDefinition(CIMBaseLayer definition)
        {
            ArgumentNullException.ThrowIfNull(definition);
            if (!Accepts(definition)) throw new ArgumentException($"A {definition.GetType().Name} does not fit a {GetType().Name}.", nameof(definition));
            Definition = definition;
            Changed(MapMemberEventHint.Definition, MapMemberEventHint.Name, MapMemberEventHint.Visibility);
        }

        private protected virtual bool Accepts(CIMBaseLayer definition) => true;
    }

    public sealed class GroupLayer : Layer, ILayerContainerEdit, IStandaloneTableContainerEdit
    {
        internal GroupLayer(CIMGroupLayer definition) : base(definition) { }

        internal Members Content { get; } = new();

        public IReadOnlyList<Layer> Layers { get { lock (Members.Gate) return Content.Layers.ToList(); } }
        public IReadOnlyList<StandaloneTable> StandaloneTables { get { lock (Members.Gate) return Content.Tables.ToList(); } }

        public IReadOnlyList<Layer> GetLayersAsFlattenedList() { lock (Members.Gate) return Members.Flatten(Content.Layers).ToList(); }

        private protected override bool Accepts(CIMBaseLayer definition) => definition is CIMGroupLayer;
    }

    public abstract class BasicFeatureLayer : Layer
    {
        private IReadOnlyList<long> _selection = [];

        private protected BasicFeatureLayer(CIMBasicFeatureLayer definition) : base(definition) { }

        public Selection GetSelection() => new(_selection);

        /// <summary>The stand-in's seam: what a user's selection in the map does (raises MapSelectionChangedEvent).</summary>
        public void SetSelection(IEnumerable<long> objectIds)
        {
            _selection = objectIds?.Distinct().ToList() ?? [];
            MapSelectionChangedEvent.Publish(new MapSelectionChangedEventArgs(Map));
        }

        private protected override bool Accepts(CIMBaseLayer definition) => definition is CIMBasicFeatureLayer;
    }

    public sealed class FeatureLayer : BasicFeatureLayer
    {
        internal FeatureLayer(CIMBasicFeatureLayer definition) : base(definition) { }

        /// <summary>The feature class the data connection points at, or null when it cannot be found.</summary>
        public FeatureClass GetFeatureClass() =>
            ResolveData() is ({ } store, { Kind: DatasetKind.FeatureClass } data) ? new FeatureClass(store, data) : null;

        public CIMRenderer GetRenderer(FeatureRendererTarget renderingTarget = FeatureRendererTarget.Default) => (Definition as CIMFeatureLayer)?.Renderer;

        public void SetRenderer(CIMRenderer renderer, FeatureRendererTarget renderingTarget = FeatureRendererTarget.Default)
        {
            if (Definition is not CIMFeatureLayer definition)
                Definition = definition = new CIMFeatureLayer
                {
                    Name = Definition.Name, Visibility = IsVisible, CustomProperties = GetDefinition().CustomProperties,
                    FeatureTable = (Definition as CIMBasicFeatureLayer)?.FeatureTable,
                };
            definition.Renderer = renderer;
            Changed(MapMemberEventHint.Renderer);
        }
    }

    public sealed class RasterLayer : Layer
    {
        internal RasterLayer(CIMBaseLayer definition) : base(definition) { }

        /// <summary>A full raster of the dataset the data connection points at, or null when it cannot be found.</summary>
        public Raster GetRaster() =>
            ResolveData() is ({ } store, { Kind: DatasetKind.Raster } data) ? new RasterDataset(store, data).CreateFullRaster() : null;

        private protected override bool Accepts(CIMBaseLayer definition) => definition is CIMRasterLayer or CIMMosaicLayer or CIMImageServiceLayer;
    }

    public sealed class StandaloneTable : MapMember
    {
        internal StandaloneTable(CIMStandaloneTable definition) : base(definition) { }

    }

    public sealed class Map : ILayerContainerEdit, IStandaloneTableContainerEdit
    {
        private static int _counter;

        internal Map(string name)
        {
            Name = name;
            URI = $"CIMPATH=map{Interlocked.Increment(ref _counter)}/map.json";
        }

        internal Members Content { get; } = new();

        public string Name { get; }
        public string URI { get; }
        public SpatialReference SpatialReference { get; private set; }

        public IReadOnlyList<Layer> Layers { get { lock (Members.Gate) return Content.Layers.ToList(); } }
        public IReadOnlyList<StandaloneTable> StandaloneTables { get { lock (Members.Gate) return Content.Tables.ToList(); } }

        public void SetSpatialReference(SpatialReference spatialReference) => SpatialReference = spatialReference;

        /// <summary>All layers, each group layer followed by its content, top to bottom.</summary>
        public IReadOnlyList<Layer> GetLayersAsFlattenedList() { lock (Members.Gate) return Members.Flatten(Content.Layers).ToList(); }

        public Layer FindLayer(string layerURI, bool recursive = true) =>
            (recursive ? GetLayersAsFlattenedList() : Layers).FirstOrDefault(l => l.URI == layerURI);

        /// <summary>Removes the layer from wherever it sits in this map (raises LayersRemovedEvent).</summary>
        public void RemoveLayer(Layer layer)
        {
            if (layer?.Map != this) return;
            var members = Members.Of(layer.Container);
            lock (Members.Gate) members.Layers.Remove(layer);
            layer.Container = null;
            LayersRemovedEvent.Publish(new LayerEventsArgs([layer]));
        }

        internal static void Add(ILayerContainerEdit container, Layer layer, int index)
        {
            var members = Members.Of(container);
            lock (Members.Gate)
            {
                var list = members.Layers;
                list.Insert(index < 0 || index > list.Count ? list.Count : index, layer);
            }
            layer.Container = container;
            LayersAddedEvent.Publish(new LayerEventsArgs([layer]));
        }

        internal static void Add(object container, StandaloneTable table)
        {
            var members = Members.Of(container);
            lock (Members.Gate) members.Tables.Add(table);
            table.Container = container;
        }

        public override string ToString() => Name;
    }

    public sealed class MapProjectItem : Item
    {
        private readonly Map _map;

        internal MapProjectItem(Map map) { _map = map; Name = map.Name; Path = map.URI; }

        public Map GetMap() => _map;
    }

    public sealed class MapFactory
    {
        private MapFactory() { }

        public static MapFactory Instance { get; } = new();

        /// <summary>Adds an empty map (no basemap layer) to the current project.</summary>
        public Map CreateMap(string name, MapType mapType = MapType.Map, MapViewingMode defaultViewingMode = MapViewingMode.Map, Basemap basemap = Basemap.Default)
        {
            // Unlike Pro, no thread check is made here. Pro also adds the default basemap layer
            // when basemap is Basemap.Default, while this stub adds no basemap for any value.
            var project = Project.Current ?? throw new InvalidOperationException("No project is open.");
            var map = new Map(name);
            project.AddItem(new MapProjectItem(map));
            return map;
        }
    }

    /// <summary>The view of a map in a map pane. The stand-in has no drawing: Extent is where ZoomToAsync last went, or else the extent of the map's feature layers.</summary>
    public sealed class MapView
    {
        private static MapView _active;
        private Envelope _extent;

        public MapView(Map map) => Map = map ?? throw new ArgumentNullException(nameof(map));

        /// <summary>The active view. Settable: the stand-in's seam for a host (raises ActiveMapViewChangedEvent).</summary>
        public static MapView Active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                ActiveMapViewChangedEvent.Publish(new ActiveMapViewChangedEventArgs());
            }
        }

        public Map Map { get; }

        public Envelope Extent => _extent ?? Map.GetLayersAsFlattenedList().OfType<FeatureLayer>()
            .Select(l => { using var fc = l.GetFeatureClass(); return fc?.GetDefinition().GetExtent(); })
            .Aggregate((Envelope)null, (all, e) => e is null ? all : all?.Union(e) ?? e);

        public Task<bool> ZoomToAsync(Geometry geometry, TimeSpan? duration = null, bool maintainViewDirection = false)
        {
            // The duration and maintainViewDirection arguments are ignored and the task is already
            // complete, so nothing animates. Pro moves the camera over the given duration.
            if (geometry?.Extent is not { } extent) return Task.FromResult(false);
            _extent = extent;
            return Task.FromResult(true);
        }
    }

    public interface IMapPane
    {
        MapView MapView { get; }
    }

    /// <summary>A map pane; activating it makes its view the active map view.</summary>
    public sealed class MapPane : Pane, IMapPane
    {
        internal MapPane(MapView mapView) => MapView = mapView;

        public MapView MapView { get; }

        public override void Activate()
        {
            base.Activate();
            MapView.Active = MapView;
        }
    }

    public class LayerCreationParams
    {
        public LayerCreationParams(Uri uri) => Uri = uri ?? throw new ArgumentNullException(nameof(uri));
        public LayerCreationParams(CIMLayerDocument layerDocument) => LayerDocument = layerDocument ?? throw new ArgumentNullException(nameof(layerDocument));
        private protected LayerCreationParams(FeatureClass featureClass) => FeatureClass = featureClass ?? throw new ArgumentNullException(nameof(featureClass));

        internal Uri Uri { get; }
        internal CIMLayerDocument LayerDocument { get; }
        internal FeatureClass FeatureClass { get; }

        public string Name { get; set; }
        public bool IsVisible { get; set; } = true;
        public MapMemberPosition MapMemberPosition { get; set; }
    }

    public class FeatureLayerCreationParams : LayerCreationParams
    {
        public FeatureLayerCreationParams(Uri uri) : base(uri) { }
        public FeatureLayerCreationParams(FeatureClass featureClass) : base(featureClass) { }
    }

    public class StandaloneTableCreationParams
    {
        public StandaloneTableCreationParams(Uri uri) => Uri = uri ?? throw new ArgumentNullException(nameof(uri));

        internal Uri Uri { get; }
        public string Name { get; set; }
    }

    /// <summary>Makes layers from in-memory datasets (by path URI or FeatureClass) or from a layer document's definition.</summary>
    public sealed class LayerFactory
    {
        private LayerFactory() { }

        public static LayerFactory Instance { get; } = new();

        /// <summary>A feature or raster layer for the dataset at the path. A table's path adds a standalone table to the container instead and gives null.</summary>
        public Layer CreateLayer(Uri dataUri, ILayerContainerEdit container, int index = 0, string layerName = null)
        {
            ArgumentNullException.ThrowIfNull(dataUri);
            var (store, data) = Data.ResolveUri(dataUri);
            if (data.Kind == DatasetKind.Table)
            {
                Map.Add(container, new StandaloneTable(new CIMStandaloneTable { Name = layerName ?? data.Name, DataConnection = Data.Connection(store, data) }));
                return null;
            }
            var layer = FromData(store, data, layerName ?? data.Name);
            Map.Add(container, layer, index);
            return layer;
        }

        public T CreateLayer<T>(LayerCreationParams layerParams, ILayerContainerEdit container) where T : Layer
        {
            ArgumentNullException.ThrowIfNull(layerParams);
            Layer layer;
            if (layerParams.LayerDocument is { } document)
            {
                var definition = document.LayerDefinitions?.OfType<CIMBaseLayer>().FirstOrDefault()
                    ?? throw new ArgumentException("The layer document holds no layer definition.", nameof(layerParams));
                layer = definition switch
                {
                    CIMGroupLayer g => new GroupLayer(g),
                    CIMBasicFeatureLayer f => new FeatureLayer(f),
                    CIMRasterLayer or CIMMosaicLayer or CIMImageServiceLayer => new RasterLayer(definition),
                    _ => throw new ArgumentException($"The stand-in cannot make a layer from a {definition.GetType().Name}.", nameof(layerParams)),
                };
                if (layerParams.Name is { } name) definition.Name = name;
            }
            else
            {
                var (store, data) = layerParams.FeatureClass is { } fc ? (fc.Store, fc.Data) : Data.ResolveUri(layerParams.Uri);
                if (data.Kind == DatasetKind.Table && typeof(T).IsAssignableFrom(typeof(Layer)))
                {
                    Map.Add(container, new StandaloneTable(new CIMStandaloneTable { Name = layerParams.Name ?? data.Name, DataConnection = Data.Connection(store, data) }));
                    return null;
                }
                layer = FromData(store, data, layerParams.Name ?? data.Name);
            }
            if (layer is not T typed) throw new ArgumentException($"The data makes a {layer.GetType().Name}, not a {typeof(T).Name}.", nameof(layerParams));
            ((CIMBaseLayer)layer.Definition).Visibility = layerParams.IsVisible;
            // Only AddToBottom is honoured. AutoArrange and AddToTop both insert at index 0, so
            // AutoArrange does not place layers by geometry type as it does in Pro.
            Map.Add(container, layer, layerParams.MapMemberPosition == MapMemberPosition.AddToBottom ? -1 : 0);
            return typed;
        }

        /// <summary>An empty group layer; an index outside the container's layers puts it at the bottom.</summary>
        public GroupLayer CreateGroupLayer(ILayerContainerEdit container, int index, string layerName)
        {
            var group = new GroupLayer(new CIMGroupLayer { Name = layerName });
            Map.Add(container, group, index);
            return group;
        }

        private static Layer FromData(GdbStore store, DatasetData data, string name) => data.Kind switch
        {
            DatasetKind.FeatureClass => new FeatureLayer(new CIMFeatureLayer
            {
                Name = name,
                FeatureTable = new CIMFeatureTable { DataConnection = Data.Connection(store, data) },
                Renderer = new CIMSimpleRenderer { Symbol = SymbolFactory.Instance.DefaultSymbol(data.ShapeType).MakeSymbolReference() },
            }),
            DatasetKind.Raster => new RasterLayer(new CIMRasterLayer { Name = name, DataConnection = Data.Connection(store, data) }),
            _ => throw new ArgumentException($"'{data.Name}' is a table, not layer data."),
        };
    }

    public sealed class StandaloneTableFactory
    {
        private StandaloneTableFactory() { }

        public static StandaloneTableFactory Instance { get; } = new();

        public StandaloneTable CreateStandaloneTable(StandaloneTableCreationParams tableParams, IStandaloneTableContainerEdit container)
        {
            ArgumentNullException.ThrowIfNull(tableParams);
            var (store, data) = Data.ResolveUri(tableParams.Uri);
            var table = new StandaloneTable(new CIMStandaloneTable { Name = tableParams.Name ?? data.Name, DataConnection = Data.Connection(store, data) });
            Map.Add(container, table);
            return table;
        }
    }

    /// <summary>Between data connections and the in-memory geodatabases.</summary>
    internal static class Data
    {
        public static CIMStandardDataConnection Connection(GdbStore store, DatasetData data) => new()
        {
            WorkspaceConnectionString = "DATABASE=" + store.Path,
            WorkspaceFactory = WorkspaceFactory.FileGDB,
            Dataset = data.Name,
            DatasetType = data.Kind switch
            {
                DatasetKind.FeatureClass => esriDatasetType.esriDTFeatureClass,
                DatasetKind.Raster => esriDatasetType.esriDTRasterDataset,
                _ => esriDatasetType.esriDTTable,
            },
        };

        public static (GdbStore Store, DatasetData Data) Resolve(CIMDataConnection connection)
        {
            var database = DatabaseOf(connection);
            return string.IsNullOrWhiteSpace(database) || connection is not CIMStandardDataConnection { Dataset: { } dataset }
                ? (null, null) : GdbStore.Resolve(Path.Combine(database, dataset));
        }

        /// <summary>The DATABASE= folder of a standard data connection, or null.</summary>
        public static string DatabaseOf(CIMDataConnection connection) =>
            ((connection as CIMStandardDataConnection)?.WorkspaceConnectionString ?? "").Split(';')
                .Select(part => part.Trim()).FirstOrDefault(part => part.StartsWith("DATABASE=", StringComparison.OrdinalIgnoreCase))?[9..];

        public static (GdbStore Store, DatasetData Data) ResolveUri(Uri uri)
        {
            var (store, data) = GdbStore.Resolve(GdbStore.PathOf(uri));
            return data is null ? throw new ArgumentException($"No in-memory dataset at '{GdbStore.PathOf(uri)}'.", nameof(uri)) : (store, data);
        }
    }

    public sealed class ColorFactory
    {
        private ColorFactory() { }

        public static ColorFactory Instance { get; } = new();

        /// <summary>Components 0-255, alpha 0-100.</summary>
        public CIMColor CreateRGBColor(double red, double green, double blue, double alpha = 100) => new CIMRGBColor { Values = [red, green, blue, alpha] };
    }

    /// <summary>Symbols as CIM objects: polygon = outline stroke + solid fill; point = vector marker with a filled shape; line = solid stroke.</summary>
    public sealed class SymbolFactory
    {
        private SymbolFactory() { }

        public static SymbolFactory Instance { get; } = new();

        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color) => new()
        {
            SymbolLayers = [new CIMSolidStroke { Color = ColorFactory.Instance.CreateRGBColor(110, 110, 110), Width = 0.7 }, new CIMSolidFill { Color = color }],
        };

        public CIMPointSymbol ConstructPointSymbol(CIMColor color, double size) => new()
        {
            SymbolLayers = [new CIMVectorMarker { Size = size, MarkerGraphics = [new CIMMarkerGraphic { Symbol = ConstructPolygonSymbol(color) }] }],
        };

        public CIMLineSymbol ConstructLineSymbol(CIMColor color, double width) => new()
        {
            SymbolLayers = [new CIMSolidStroke { Color = color, Width = width }],
        };

        internal CIMSymbol DefaultSymbol(GeometryType shapeType)
        {
            var grey = ColorFactory.Instance.CreateRGBColor(130, 130, 130);
            return shapeType switch
            {
                GeometryType.Point or GeometryType.Multipoint => ConstructPointSymbol(grey, 6),
                GeometryType.Polyline => ConstructLineSymbol(grey, 1),
                _ => ConstructPolygonSymbol(grey),
            };
        }
    }

    public static class SymbolExtensionMethods
    {
        public static CIMSymbolReference MakeSymbolReference(this CIMSymbol symbol) => new() { Symbol = symbol };
    }
}

namespace ArcGIS.Desktop.Mapping.Events
{
    public enum MapMemberEventHint { Name, Visibility, Transparency, Renderer, DataSource, Definition }

    public sealed class LayerEventsArgs(IReadOnlyList<Layer> layers) : EventArgs
    {
        public IReadOnlyList<Layer> Layers { get; } = layers;
    }

    public sealed class MapMemberPropertiesChangedEventArgs(IReadOnlyList<MapMember> mapMembers, IEnumerable<MapMemberEventHint> eventHints) : EventArgs
    {
        public IReadOnlyList<MapMember> MapMembers { get; } = mapMembers;
        public IEnumerable<MapMemberEventHint> EventHints { get; } = eventHints;
    }

    public sealed class ActiveMapViewChangedEventArgs : EventArgs { }

    public sealed class MapClosedEventArgs(Map map) : EventArgs
    {
        public Map Map { get; } = map;
    }

    public sealed class MapRemovedEventArgs(Map map) : EventArgs
    {
        public Map Map { get; } = map;
    }

    public sealed class MapSelectionChangedEventArgs(Map map) : EventArgs
    {
        public Map Map { get; } = map;
    }

    public sealed class LayersAddedEvent : StandInEvent<LayersAddedEvent, LayerEventsArgs> { }
    public sealed class LayersRemovedEvent : StandInEvent<LayersRemovedEvent, LayerEventsArgs> { }
    public sealed class LayersMovedEvent : StandInEvent<LayersMovedEvent, LayerEventsArgs> { }
    public sealed class MapMemberPropertiesChangedEvent : StandInEvent<MapMemberPropertiesChangedEvent, MapMemberPropertiesChangedEventArgs> { }
    public sealed class ActiveMapViewChangedEvent : StandInEvent<ActiveMapViewChangedEvent, ActiveMapViewChangedEventArgs> { }
    public sealed class MapClosedEvent : StandInEvent<MapClosedEvent, MapClosedEventArgs> { }
    public sealed class MapRemovedEvent : StandInEvent<MapRemovedEvent, MapRemovedEventArgs> { }
    public sealed class MapSelectionChangedEvent : StandInEvent<MapSelectionChangedEvent, MapSelectionChangedEventArgs> { }
}
