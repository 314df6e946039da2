// Stand-in for ArcGIS Pro (the host program, which can't be had here): ArcGIS.Core (the disposable
// base of the data objects), ArcGIS.Core.Events (a static publish/subscribe hub per event type) and
// ArcGIS.Core.CIM (the cartographic information model as plain settable classes that are only held,
// never drawn).
namespace ArcGIS.Core
{
    /// <summary>Disposable base of the data objects. Disposing only marks the handle; the data stays in memory.</summary>
    public abstract class CoreObjectsBase : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }
    }
}

namespace ArcGIS.Core.Events
{
    /// <summary>Returned by Subscribe; hand it to Unsubscribe.</summary>
    public sealed class SubscriptionToken
    {
        internal SubscriptionToken(Type eventType) => EventType = eventType;

        public Type EventType { get; }
    }

    /// <summary>Base of the event types; the static Subscribe/Unsubscribe live on <see cref="StandInEvent{TSelf, TPayload}"/>.</summary>
    public abstract class CompositePresentationEvent<TPayload> { }

    /// <summary>
    /// The stand-in's own event hub: one subscriber list per event type. Publish calls the handlers
    /// synchronously on the publishing thread; a handler's exception is written to the trace and the
    /// remaining handlers still run. Subscribers are always held strongly (keepSubscriberAlive is ignored).
    /// </summary>
    public abstract class StandInEvent<TSelf, TPayload> : CompositePresentationEvent<TPayload>
        where TSelf : StandInEvent<TSelf, TPayload>
    {
        private static readonly object Gate = new();
        private static readonly List<(SubscriptionToken Token, Action<TPayload> Action)> Handlers = [];

        public static SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberAlive = false)
        {
            ArgumentNullException.ThrowIfNull(action);
            var token = new SubscriptionToken(typeof(TSelf));
            lock (Gate) Handlers.Add((token, action));
            return token;
        }

        public static void Unsubscribe(SubscriptionToken token)
        {
            lock (Gate) Handlers.RemoveAll(h => ReferenceEquals(h.Token, token));
        }

        /// <summary>Raises the event (the stand-in does so when its own state changes; a host or test may too).</summary>
        public static void Publish(TPayload args)
        {
            Action<TPayload>[] handlers;
            lock (Gate) handlers = Handlers.Select(h => h.Action).ToArray();
            foreach (var handler in handlers)
            {
                try { handler(args); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[ArcGIS stand-in] {typeof(TSelf).Name} subscriber threw: {ex}"); }
            }
        }
    }
}

namespace ArcGIS.Core.CIM
{
    public enum ClassBreakType { GraduatedColor, GraduatedSymbol }
    public enum MapType { Map, Scene }
    public enum MapViewingMode { Map, SceneGlobal, SceneLocal }
    public enum WorkspaceFactory { FileGDB, SDE, Shapefile, Raster }
    public enum esriDatasetType { esriDTFeatureClass, esriDTTable, esriDTRasterDataset }

    public abstract class CIMObject { }

    public abstract class CIMDefinition : CIMObject
    {
        public string Name { get; set; }
    }

    public class CIMStringMap : CIMObject
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public abstract class CIMBaseLayer : CIMDefinition
    {
        public CIMStringMap[] CustomProperties { get; set; }
        public bool Visibility { get; set; } = true;
    }

    public class CIMGroupLayer : CIMBaseLayer
    {
        public bool Expanded { get; set; }
    }

    public class CIMBasicFeatureLayer : CIMBaseLayer
    {
        public CIMFeatureTable FeatureTable { get; set; }
    }

    public class CIMFeatureLayer : CIMBasicFeatureLayer
    {
        public CIMRenderer Renderer { get; set; }
    }

    public class CIMRasterLayer : CIMBaseLayer
    {
        public CIMDataConnection DataConnection { get; set; }
    }

    public class CIMMosaicLayer : CIMBaseLayer { }

    public class CIMImageServiceLayer : CIMBaseLayer { }

    public class CIMStandaloneTable : CIMDefinition
    {
        public CIMDataConnection DataConnection { get; set; }
    }

    public class CIMFeatureTable : CIMObject
    {
        public CIMDataConnection DataConnection { get; set; }
        public string DefinitionExpression { get; set; }
        public object[] DefinitionFilterChoices { get; set; }
    }

    public abstract class CIMDataConnection : CIMObject { }

    public class CIMStandardDataConnection : CIMDataConnection
    {
        /// <summary>For a file geodatabase "DATABASE=&lt;folder of the .gdb&gt;".</summary>
        public string WorkspaceConnectionString { get; set; }
        public WorkspaceFactory WorkspaceFactory { get; set; }
        public string Dataset { get; set; }
        public esriDatasetType DatasetType { get; set; }
    }

    /// <summary>The content of a layer file, held as objects (no .lyrx reading or writing).</summary>
    public class CIMLayerDocument : CIMObject
    {
        public CIMDefinition[] LayerDefinitions { get; set; }
    }

    public abstract class CIMRenderer : CIMObject { }

    public class CIMSimpleRenderer : CIMRenderer
    {
        public CIMSymbolReference Symbol { get; set; }
    }

    public class CIMClassBreaksRenderer : CIMRenderer
    {
        public ClassBreakType ClassBreakType { get; set; }
        public string Field { get; set; }
        public double MinimumBreak { get; set; }
        public CIMClassBreak[] Breaks { get; set; }
    }

    public class CIMClassBreak : CIMObject
    {
        public double UpperBound { get; set; }
        public string Label { get; set; }
        public CIMSymbolReference Symbol { get; set; }
    }

    public class CIMUniqueValueRenderer : CIMRenderer
    {
        public string[] Fields { get; set; }
        public CIMUniqueValueGroup[] Groups { get; set; }
        public bool UseDefaultSymbol { get; set; }
        public string DefaultLabel { get; set; }
        public CIMSymbolReference DefaultSymbol { get; set; }
    }

    public class CIMUniqueValueGroup : CIMObject
    {
        public string Heading { get; set; }
        public CIMUniqueValueClass[] Classes { get; set; }
    }

    public class CIMUniqueValueClass : CIMObject
    {
        public string Label { get; set; }
        public bool Visible { get; set; }
        public CIMSymbolReference Symbol { get; set; }
        public CIMUniqueValue[] Values { get; set; }
    }

    public class CIMUniqueValue : CIMObject
    {
        public string[] FieldValues { get; set; }
    }

    public class CIMSymbolReference : CIMObject
    {
        public CIMSymbol Symbol { get; set; }
    }

    public abstract class CIMSymbol : CIMObject { }

    public abstract class CIMMultiLayerSymbol : CIMSymbol
    {
        public CIMSymbolLayer[] SymbolLayers { get; set; }
    }

    public class CIMPolygonSymbol : CIMMultiLayerSymbol { }

    public class CIMLineSymbol : CIMMultiLayerSymbol { }

    public class CIMPointSymbol : CIMMultiLayerSymbol { }

    public abstract class CIMSymbolLayer : CIMObject { }

    public abstract class CIMFill : CIMSymbolLayer { }

    public class CIMSolidFill : CIMFill
    {
        public CIMColor Color { get; set; }
    }

    public abstract class CIMStroke : CIMSymbolLayer
    {
        /// <summary>In points.</summary>
        public double Width { get; set; }
    }

    public class CIMSolidStroke : CIMStroke
    {
        public CIMColor Color { get; set; }
    }

    public abstract class CIMMarker : CIMSymbolLayer
    {
        /// <summary>In points.</summary>
        public double Size { get; set; }
    }

    public class CIMVectorMarker : CIMMarker
    {
        public CIMMarkerGraphic[] MarkerGraphics { get; set; }
    }

    public class CIMMarkerGraphic : CIMObject
    {
        public CIMSymbol Symbol { get; set; }
    }

    public abstract class CIMColor : CIMObject
    {
        /// <summary>The colour's components followed by its alpha (0-100).</summary>
        public double[] Values { get; set; }
    }

    /// <summary>Values are R, G, B (0-255) and alpha (0-100).</summary>
    public class CIMRGBColor : CIMColor { }
}
