using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Nts;
using Mapsui.Widgets;
using Mapsui.Widgets.InfoWidgets;

namespace Emds.EmbeddedMap
{
    /// <summary>
    /// Mapsui-backed embedded map control. Loads a DataTable with a geometry
    /// column, renders it on one or more memory layers, and exposes an API
    /// compatible with our existing feature-map contract
    /// (LoadFromWkt / SelectByFids / GetSelectedFids / SelectionChanged event).
    /// </summary>
    public partial class MapsuiFeatureMap : UserControl
    {
        private MemoryLayer? _featureLayer;
        private MemoryLayer? _rasterLayer;

        private enum InputMode { Pan, RectangleSelect }
        private InputMode _mode = InputMode.Pan;

        private bool _dragging;
        private System.Windows.Point _dragStart;
        private System.Windows.Point? _panClickStart;

        // Bounds accepted by SphericalMercator.FromLonLat.
        private const double MaxLonLatLongitude = 360.0;
        private const double MaxLonLatLatitude = 89.9;

        /// <summary>
        /// Set by each Apply*Symbology overload to a closure that recolors
        /// _featureCache using the most-recent parameters. Called after bulk
        /// attribute updates so the colors follow the new values.
        /// </summary>
        private Action? _reapplySymbology;

        /// <summary>
        /// Raised after every selection change, including programmatic ones and a clear of an
        /// already empty selection.
        /// </summary>
        public event EventHandler<IReadOnlyList<int>>? SelectionChanged;

        /// <summary>
        /// Holds ids as ReadOid yields them: OBJECTID where the feature carries a numeric one,
        /// otherwise the loader's Fid.
        /// </summary>
        private readonly List<long> _selectedFids = new();

        /// <summary>
        /// These are the same instances as the inner layer's Features list. Styles set on cache
        /// entries therefore show in the layer. Order is load order, and hit-testing returns the
        /// first match in that order.
        /// </summary>
        private readonly List<IFeature> _featureCache = new();

        public int SkippedFeatureCount { get; private set; }

        public MapsuiFeatureMap()
        {
            InitializeComponent();

            HostMap.Map = new Mapsui.Map();
            DisableDiagnosticOverlays(HostMap.Map);

            // Preview handlers on the UserControl run before MapControl's own handlers. Marking
            // the event handled in select mode therefore keeps the map from panning during a
            // rubber-band drag.
            PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            PreviewMouseMove += OnPreviewMouseMove;
            PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        }

        private static void DisableDiagnosticOverlays(Mapsui.Map map)
        {
            // This is a static setting, so it applies to every map in the process, not just this
            // one.
            LoggingWidget.ShowLoggingInMap = ActiveMode.OnlyInDebugMode;

            foreach (var widget in map.Widgets)
            {
                if (widget is LoggingWidget or PerformanceWidget)
                {
                    widget.Enabled = false;
                }
            }
        }

        // ===== Loading feature data =====

        public void LoadHelloPolygon()
        {
            var wktFactory = new GeometryFactory();

            var coords = new[]
            {
                ToMercatorCoord(-110.7, 44.6),
                ToMercatorCoord(-110.5, 44.6),
                ToMercatorCoord(-110.5, 44.8),
                ToMercatorCoord(-110.7, 44.8),
                ToMercatorCoord(-110.7, 44.6),
            };

            var geom = wktFactory.CreatePolygon(coords);

            var feature = new GeometryFeature(geom);

            MemoryLayer layer = new()
            {
                Name = "HelloPolygon",
                Features = new[] { feature },
                Style = BuildDefaultPolygonStyle(),
            };

            HostMap.Map.Layers.Clear();
            HostMap.Map.Layers.Add(layer);

            var ext = layer.Extent;
            if (ext is not null)
            {
                // The margin is 10% of the width on each side. For example, a 2000 m wide extent
                // gets 200 m all round.
                HostMap.Map.Navigator.ZoomToBox(ext.Grow(ext.Width * 0.1));
            }

            _featureLayer = layer;

            // Symbology not relevant for the hello fixture; clear any
            // handler stored by a prior symbology apply on a different
            // layer instance.
            _reapplySymbology = null;
        }

        /// <summary>
        /// Parse each row's WKT and add as a GeometryFeature. Optionally
        /// style the layer using the EMDS feature-type enum for default
        /// colors. Replaces any existing layer set.
        /// </summary>
        public void LoadFromWkt(DataTable table, string wktColumnName, string layerName,
            EmdsFeatureType featureType = EmdsFeatureType.Polygon)
        {
            if (table is null) { throw new ArgumentNullException(nameof(table)); }
            if (!table.Columns.Contains(wktColumnName))
            {
                throw new ArgumentException($"Column '{wktColumnName}' not found in table.", nameof(wktColumnName));
            }

            List<IFeature> features = new();
            var reader = new WKTReader();

            // DataColumnCollection.Contains ignores case, so a column named "ObjectId" also
            // matches here. The ordinal check further down does not match it, so that column is
            // also copied under its own spelling.
            var oidColumn = table.Columns.Contains("OBJECTID") ? "OBJECTID" : null;
            // Fid counts only features actually added, so it is dense over loaded features, not
            // the row index. For example, if row 1 of rows 0..4 has blank WKT, Fids 0,1,2,3 map to
            // rows 0,2,3,4.
            int nextFid = 0;
            // Only rows rejected by projection are counted. Blank WKT, a null parse result and a
            // parse exception are dropped without counting.
            int skipped = 0;

            foreach (DataRow row in table.Rows)
            {
                // A DBNull cell converts to an empty string and is skipped as blank.
                string wkt = Convert.ToString(row[wktColumnName]) ?? "";
                if (string.IsNullOrWhiteSpace(wkt)) { continue; }

                try
                {
                    var geom = reader.Read(wkt);
                    if (geom is null) { continue; }

                    var projected = ProjectToWebMercator(geom, table);
                    if (projected is null)
                    {
                        skipped++;
                        continue;
                    }

                    var feature = new GeometryFeature(projected);

                    // Feature id
                    feature["Fid"] = (long)nextFid;
                    if (oidColumn is not null)
                    {
                        // Stored as the raw cell value; ReadOid prefers it over Fid.
                        feature["OBJECTID"] = row[oidColumn];
                    }

                    // Copy every other column into the feature's attribute bag
                    // so our Attributes panel can display it lazily.
                    foreach (DataColumn col in table.Columns)
                    {
                        if (col.ColumnName == wktColumnName) { continue; }
                        if (col.ColumnName == oidColumn) { continue; }
                        // The feature indexer accepts a string key for both
                        // get and set.
                        feature[col.ColumnName] = row[col] ?? DBNull.Value;
                    }

                    features.Add(feature);
                    nextFid++;
                }
                catch
                {
                    // Skip rows with invalid WKT - don't crash on one bad geom.
                }
            }

            SkippedFeatureCount = skipped;

            MemoryLayer layer = new()
            {
                Name = layerName,
                Features = features,
                Style = BuildDefaultStyle(featureType),
            };

            // This removes every layer, including any raster added by LoadRaster.
            HostMap.Map.Layers.Clear();

            // RasterizingLayer pre-renders aggregate geometry to a tile
            // cache so pan doesn't redraw every feature on every frame.
            // We retain a reference to the inner MemoryLayer for
            // extent, selection and symbology, which all still want to
            // target the feature data + style.
            RasterizingLayer rasterizing = new(layer, minimalUpdateInterval: 1000,
                mapRenderer: null, pixelDensity: 1f,
                renderFormat: Mapsui.Rendering.RenderFormat.Png);
            HostMap.Map.Layers.Add(rasterizing);

            // The inner layer is kept rather than the wrapper, so its Name and Extent are the ones
            // used later.
            _featureLayer = layer;

            // Cache features so identify-on-click, after a
            // rasterize-cache flush, can find features without re-querying
            // the inner MemoryLayer's IEnumerable source.
            _featureCache.Clear();
            _featureCache.AddRange(features);

            // Brand-new layer: clear any symbology reapply handler that
            // a previous layer's Apply*Symbology call may still be
            // holding a closure from. Subsequent UpdateAttributeValues
            // on this fresh layer would otherwise recolor against the
            // wrong fields / breaks.
            _reapplySymbology = null;

            var ext = layer.Extent;
            if (ext is not null)
            {
                HostMap.Map.Navigator.ZoomToBox(ext.Grow(ext.Width * 0.1));
            }
        }

        // ===== Loading raster imagery =====

        /// <summary>
        /// Load a raster band from pre-rendered PNG bytes. Bounds are in
        /// WGS84 lat/lon (degrees) - they get projected to Web Mercator
        /// here. The raster becomes its own memory layer below any
        /// already-loaded feature layers.
        /// </summary>
        public void LoadRaster(
            byte[] imageBytes,
            double minX,
            double minY,
            double maxX,
            double maxY,
            string layerName = "Raster",
            bool boundsAreWgs84 = true,
            bool clearExisting = true)
        {
            if (imageBytes is null || imageBytes.Length == 0)
            {
                // A null array also raises ArgumentException here, not ArgumentNullException.
                throw new ArgumentException("Raster image bytes are required.", nameof(imageBytes));
            }

            MRect worldExtent;
            if (boundsAreWgs84)
            {
                // Project the corners. SphericalMercator.FromLonLat returns
                // a (X, Y) tuple in Web Mercator meters.
                var (lowerLeftX, lowerLeftY) = SphericalMercator.FromLonLat(minX, minY);
                var (upperRightX, upperRightY) = SphericalMercator.FromLonLat(maxX, maxY);
                worldExtent = new MRect(lowerLeftX, lowerLeftY, upperRightX, upperRightY);
            }
            else
            {
                worldExtent = new MRect(minX, minY, maxX, maxY);
            }

            RasterFeature raster = new(new MRaster(imageBytes, worldExtent));

            // The default styles are replaced with a single RasterStyle, which draws the image.
            raster.Styles.Clear();
            raster.Styles.Add(new RasterStyle());

            MemoryLayer layer = new()
            {
                Name = layerName,
                Features = new[] { raster },
            };

            if (clearExisting)
            {
                HostMap.Map.Layers.Clear();
                HostMap.Map.Layers.Add(layer);
                // Dropping the feature layer, cache and closure makes selection, symbology and
                // edits no-ops until features load again.
                _featureLayer = null;
                _featureCache.Clear();
                _reapplySymbology = null;
                HostMap.Map.Navigator.ZoomToBox(worldExtent.Grow(worldExtent.Width * 0.1));
            }
            else
            {
                // Insert at the bottom so any feature layers already loaded
                // draw on top of it.
                HostMap.Map.Layers.Insert(0, layer);
            }

            _rasterLayer = layer;
        }

        /// <summary>
        /// Convenience overload that takes the output of <see cref="EsriRasterRenderer"/>.
        /// </summary>
        public void LoadRaster(RasterImage image, string layerName, bool clearExisting = true)
        {
            ArgumentNullException.ThrowIfNull(image);
            LoadRaster(image.PngBytes, image.MinX, image.MinY, image.MaxX, image.MaxY,
                layerName, image.BoundsAreWgs84, clearExisting);
        }

        // ===== Selection API (compatible with existing EmdsMapMode helpers) =====

        public IReadOnlyList<int> GetSelectedFids()
        {
            return _selectedFids.Select(l => (int)l).ToList();
        }

        /// <summary>
        /// Returns OBJECTID when it converts to a long, otherwise the loader's Fid. Every
        /// selection, edit and identify id in this class comes from here. For example, OBJECTID
        /// "A7" fails Convert.ToInt64 and falls back to Fid.
        /// </summary>
        private static long? ReadOid(Mapsui.IFeature f)
        {
            // Try OBJECTID first (may be null / DBNull for some sources),
            // fall back to "Fid" (always set by the WKT loader).
            var oid = f["OBJECTID"];
            if (oid is not null && oid is not DBNull)
            {
                try { return Convert.ToInt64(oid); }
                catch { /* fall through */ }
            }

            var fid = f["Fid"];
            if (fid is long l) { return l; }

            if (fid is not null && fid is not DBNull)
            {
                try { return Convert.ToInt64(fid); }
                catch { return null; }
            }
            return null;
        }

        public void SetPanMode() => _mode = InputMode.Pan;

        public void SetSelectMode() => _mode = InputMode.RectangleSelect;

        public void SelectAll()
        {
            _selectedFids.Clear();
            foreach (var f in _featureCache)
            {
                if (ReadOid(f) is { } oid) { _selectedFids.Add(oid); }
            }
            UpdateSelectionHighlight();
            SelectionChanged?.Invoke(this, GetSelectedFids());
        }

        public void ClearSelection()
        {
            _selectedFids.Clear();
            UpdateSelectionHighlight();
            SelectionChanged?.Invoke(this, GetSelectedFids());
        }

        public void ZoomToFullExtent()
        {
            MRect? ext = _featureLayer?.Extent;
            if (ext is not null)
            {
                HostMap.Map.Navigator.ZoomToBox(ext.Grow(ext.Width * 0.1));
            }
        }

        public void ZoomIn() => HostMap.Map.Navigator.ZoomIn();
        public void ZoomOut() => HostMap.Map.Navigator.ZoomOut();

        public void SelectByFids(IReadOnlyList<int> fids)
        {
            // Ids that match no cached feature are dropped. A null or empty list clears the
            // selection and still raises SelectionChanged.
            _selectedFids.Clear();
            if (fids is not null && fids.Count > 0)
            {
                var wanted = new HashSet<long>(fids.Select(i => (long)i));
                foreach (var f in _featureCache)
                {
                    if (ReadOid(f) is { } oid && wanted.Contains(oid))
                    {
                        _selectedFids.Add(oid);
                    }
                }
            }
            UpdateSelectionHighlight();
            SelectionChanged?.Invoke(this, GetSelectedFids());
        }

        public void ZoomToFids(IReadOnlyList<int> fids)
        {
            // An empty list returns without changing the view.
            if (fids is null || fids.Count == 0) { return; }

            var wanted = new HashSet<long>(fids.Select(i => (long)i));
            Envelope? bounds = null;
            foreach (var f in _featureCache)
            {
                if (ReadOid(f) is not { } oid || !wanted.Contains(oid)) { continue; }
                // Raster features have no geometry envelope and are skipped.
                if (f is not GeometryFeature gf) { continue; }

                var env = gf.Geometry?.EnvelopeInternal;
                if (env is null) { continue; }

                if (bounds is null)
                {
                    // The envelope is copied, because ExpandToInclude would otherwise change the
                    // geometry's own cached envelope.
                    bounds = new Envelope(env);
                }
                else
                {
                    bounds.ExpandToInclude(env);
                }
            }

            if (bounds is null || bounds.IsNull) { return; }

            var rect = new MRect(bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
            // The margin is 10% of the larger side. For example, a 1000 by 200 m box grows 100 m
            // on every side. A single point has zero size, so the box gets no margin.
            var padded = rect.Grow(Math.Max(rect.Width, rect.Height) * 0.1);
            HostMap.Map.Navigator.ZoomToBox(padded);
        }

        // ===== Graduated (choropleth) symbology =====

        /// <summary>
        /// Paint every loaded feature by graduated bucket of the named
        /// numeric field. <paramref name="breaks"/> must be ascending.
        /// <paramref name="rampColors"/> must have exactly
        /// breaks.Count + 1 entries (the +1 is the "&gt; last break"
        /// catch-all). Re-symbolize any time the break thresholds or
        /// color ramp changes by calling again.
        /// </summary>
        public void ApplyGraduatedSymbology(
            string fieldName,
            IReadOnlyList<double> breaks,
            IReadOnlyList<System.Drawing.Color> rampColors,
            System.Drawing.Color? nullColor = null)
        {
            // When nothing is loaded, no closure is recorded, so a later UpdateAttributeValues has
            // nothing to rerun.
            if (_featureLayer is null || _featureCache.Count == 0) { return; }

            // Closure for post-edit reapply - captures the parameters as
            // passed in so a subsequent UpdateAttributeValues call can
            // recolor against the updated values.
            _reapplySymbology = () => ApplyGraduatedSymbology(fieldName, breaks, rampColors, nullColor);

            // The feature's field lookup is case-sensitive, so a field
            // name that differs in case from the column's actual name
            // would miss. Resolve case-insensitively against the first
            // cached feature's field bag and pass the resolved name into
            // the per-feature read below.
            var resolved = ResolveFieldNameCaseInsensitive(fieldName) ?? fieldName;

            foreach (var feature in _featureCache)
            {
                var raw = feature[resolved];
                var v = TryReadDouble(raw);
                var color = PickGraduatedColor(v, breaks, rampColors, nullColor);
                AssignFeatureStyle(feature, color);
            }

            // AssignFeatureStyle clears every style on the feature, including the selection
            // outline. This call puts the outline back on selected features and rebuilds the layer
            // chain so the cached tiles show the new colours. It must stay after the loop.
            UpdateSelectionHighlight();
        }

        /// <summary>
        /// Paint every loaded feature by categorical match of the named
        /// field. Values are compared with object.Equals after a small
        /// numeric coercion (so 1.0 matches 1.0 if both are doubles).
        /// </summary>
        public void ApplyCategoricalSymbology(
            string fieldName,
            IReadOnlyDictionary<object, System.Drawing.Color> categories)
        {
            if (_featureLayer is null || _featureCache.Count == 0) { return; }

            // Closure for post-edit reapply (see ApplyGraduatedSymbology).
            _reapplySymbology = () => ApplyCategoricalSymbology(fieldName, categories);

            // Case-insensitive lookup (see ApplyGraduatedSymbology).
            var resolved = ResolveFieldNameCaseInsensitive(fieldName) ?? fieldName;

            foreach (var feature in _featureCache)
            {
                var raw = feature[resolved];
                var color = PickCategoricalColor(raw, categories);
                AssignFeatureStyle(feature, color);
            }

            UpdateSelectionHighlight();
        }

        /// <summary>
        /// Resolve <paramref name="fieldName"/> against the field bag of
        /// the first cached feature, case-insensitively. Returns the actual
        /// field name as stored on the feature (so the rest of the renderer's
        /// case-sensitive <c>feature[name]</c> lookup still hits), or
        /// null when no cached feature carries the field.
        /// </summary>
        private string? ResolveFieldNameCaseInsensitive(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName)) { return null; }
            if (_featureCache.Count == 0) { return null; }
            foreach (var key in _featureCache[0].Fields)
            {
                if (string.Equals(key, fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    return key;
                }
            }
            return null;
        }

        // ===== Post-edit recolor =====

        /// <summary>
        /// Batch-update stored attribute values on cached Mapsui features by
        /// OBJECTID and recompute symbology for any reapply closure
        /// recorded by the previous Apply{Graduated|Categorical}Symbology
        /// call. OBJECTID values that don't match any cached feature are
        /// silently ignored so the caller can pass the full staged-edit
        /// vector without pre-filtering.
        /// </summary>
        public int UpdateAttributeValues(
            string layerName,
            string fieldName,
            IReadOnlyDictionary<int, object?> valuesByFid)
        {
            ArgumentNullException.ThrowIfNull(fieldName);
            ArgumentNullException.ThrowIfNull(valuesByFid);
            return UpdateAttributeValues(layerName,
                new Dictionary<string, IReadOnlyDictionary<int, object?>>
                {
                    [fieldName] = valuesByFid,
                });
        }

        /// <summary>
        /// Multi-field variant of <see cref="UpdateAttributeValues(string, string, IReadOnlyDictionary{int, object?})"/>.
        /// Returns the number of features that received at least one value.
        /// </summary>
        public int UpdateAttributeValues(
            string layerName,
            IReadOnlyDictionary<string, IReadOnlyDictionary<int, object?>> valuesByField)
        {
            ArgumentNullException.ThrowIfNull(layerName);
            ArgumentNullException.ThrowIfNull(valuesByField);

            if (_featureLayer is null || _featureCache.Count == 0) { return 0; }

            // The name is compared, ignoring case, with the inner MemoryLayer's name, which is the
            // layerName passed to LoadFromWkt. With only a raster loaded the method has already
            // returned 0 above.
            if (!string.Equals(_featureLayer.Name, layerName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    $"Layer '{layerName}' is not the loaded layer ('{_featureLayer.Name}').", nameof(layerName));
            }

            if (valuesByField.Count == 0) { return 0; }

            var resolvedEdits = new List<(string Field, IReadOnlyDictionary<int, object?> Values)>(valuesByField.Count);
            foreach (var (field, values) in valuesByField)
            {
                if (string.IsNullOrEmpty(field))
                {
                    throw new ArgumentException("Field names must be non-empty.", nameof(valuesByField));
                }
                if (values is null)
                {
                    throw new ArgumentException($"FID map for field '{field}' is null.", nameof(valuesByField));
                }
                // Each field is resolved once against the first cached feature. A name with no
                // match is written as given, which adds a new attribute to the features.
                resolvedEdits.Add((ResolveFieldNameCaseInsensitive(field) ?? field, values));
            }

            int updated = 0;
            foreach (var feature in _featureCache)
            {
                if (ReadOid(feature) is not { } oid) { continue; }

                // Edit keys are matched against ReadOid, so callers must key by OBJECTID when the
                // table had one.
                int fid = (int)oid;
                bool touched = false;
                foreach (var (field, values) in resolvedEdits)
                {
                    if (values.TryGetValue(fid, out var value))
                    {
                        // A null value is stored as DBNull. TryReadDouble and PickCategoricalColor
                        // then read it as missing and paint the null colour.
                        feature[field] = value ?? DBNull.Value;
                        touched = true;
                    }
                }

                // Counts features touched, not individual values, so two fields edited on one
                // feature count once.
                if (touched) { updated++; }
            }

            if (updated > 0)
            {
                // The recorded closure reruns the last symbology in full, even if the edited field
                // is not the one it colours. Nothing is reapplied when no feature matched.
                _reapplySymbology?.Invoke();
            }

            return updated;
        }

        // ---------- Clickable identify ----------

        /// <summary>
        /// Fires when the user clicks on a feature (LMB without drag).
        /// Args: FID + a dictionary of string->object attributes.
        /// Click-identify only runs while a handler is attached.
        /// </summary>
        public event EventHandler<(int fid, IReadOnlyDictionary<string, object?> attributes)>? FeatureClicked;

        private void TryFireFeatureClicked(System.Windows.Point screen)
        {
            if (_featureCache.Count == 0) { return; }

            // Convert WPF screen position -> Mapsui viewport world coords
            // (the same coordinate space as the cached feature envelopes).
            try
            {
                // GetPosition(this) gives control coordinates. HostMap fills the Root grid with no
                // margin, so these equal the map's screen coordinates.
                var mapPt = HostMap.Map.Navigator.Viewport.ScreenToWorld(screen.X, screen.Y);
                if (HitTestWorld(mapPt.X, mapPt.Y) is { } hit)
                {
                    FeatureClicked?.Invoke(this, hit);
                }
            }
            catch (Exception)
            {
                // Hit-test failure shouldn't crash the click handler.
            }
        }

        /// <summary>
        /// Public hit-test entry point. Looks up the topmost cached
        /// feature whose envelope contains the given Web Mercator
        /// coordinate and returns its (fid, attributes) tuple, or
        /// null on miss. Fires FeatureClicked when requested. Intended for
        /// testing + programmatic invocation; the WPF mouse handler
        /// uses TryFireFeatureClicked.
        /// </summary>
        public (int fid, IReadOnlyDictionary<string, object?> attributes)? IdentifyAt(double mapX, double mapY, bool raiseFeatureClicked = false)
        {
            var hit = HitTestWorld(mapX, mapY);
            if (raiseFeatureClicked && hit is { } r)
            {
                FeatureClicked?.Invoke(this, r);
            }
            return hit;
        }

        private (int fid, IReadOnlyDictionary<string, object?> attributes)? HitTestWorld(double mapX, double mapY)
        {
            // Hit-test by envelope containment first (cheap), then by
            // polygon containment to choose among overlapping polygon
            // envelopes. Point/line features fall through to envelope.
            if (_featureCache.Count == 0) { return null; }

            var point = new GeometryFactory().CreatePoint(new Coordinate(mapX, mapY));

            foreach (var f in _featureCache)
            {
                if (f is not Mapsui.Nts.GeometryFeature gf) { continue; }
                if (gf.Geometry is null) { continue; }

                // Envelope containment includes the boundary, while Geometry.Contains below
                // excludes it. A click exactly on a polygon edge therefore misses that polygon.
                // Line features match anywhere inside their bounding box.
                var envelope = new Envelope(gf.Geometry.EnvelopeInternal);
                // A few pixels of slack let points and thin lines be hit.
                envelope.ExpandBy(HostMap.Map.Navigator.Viewport.Resolution * 3);
                if (!envelope.Contains(point.Coordinate))
                {
                    continue;
                }

                // Polygon point-in-polygon refinement.
                if (gf.Geometry is Polygon || gf.Geometry is MultiPolygon)
                {
                    if (!gf.Geometry.Contains(point)) { continue; }
                }

                var oid = ReadOid(f);
                // A feature with no readable id is reported as fid 0.
                int fid = oid.HasValue ? (int)oid.Value : 0;
                var attrs = new Dictionary<string, object?>();
                // Attributes are copied into a new dictionary, so a handler that changes it does
                // not touch the feature.
                foreach (var key in f.Fields)
                {
                    attrs[key] = f[key];
                }
                return (fid, attrs);
            }

            return null;
        }

        // ---------- Helpers ----------

        private static double? TryReadDouble(object? raw)
        {
            // Numeric strings also convert, using the current culture.
            if (raw is null || raw is DBNull) { return null; }
            try { return Convert.ToDouble(raw); }
            catch { return null; }
        }

        private static System.Drawing.Color PickGraduatedColor(
            double? v,
            IReadOnlyList<double> breaks,
            IReadOnlyList<System.Drawing.Color> rampColors,
            System.Drawing.Color? nullColor = null)
        {
            // Null, NaN or an empty ramp gets the null colour. Infinity falls through to the last
            // ramp colour.
            if (v is null || double.IsNaN(v.Value) || rampColors.Count == 0)
            {
                return nullColor ?? System.Drawing.Color.LightGray;
            }

            // Each break is an inclusive upper bound. For example, with breaks [10,20] and ramp
            // [A,B,C]: 5→A, 10→A, 15→B, 25→C. A ramp shorter than breaks.Count+1 clamps to its
            // last colour.
            for (int i = 0; i < breaks.Count; i++)
            {
                if (v.Value <= breaks[i])
                {
                    return rampColors[Math.Min(i, rampColors.Count - 1)];
                }
            }
            return rampColors[Math.Min(breaks.Count, rampColors.Count - 1)];
        }

        private static System.Drawing.Color PickCategoricalColor(
            object? raw,
            IReadOnlyDictionary<object, System.Drawing.Color> categories)
        {
            if (raw is null || raw is DBNull)
            {
                return System.Drawing.Color.LightGray;
            }

            // Direct hit when raw matches a dictionary key with object.Equals.
            if (categories.TryGetValue(raw, out var direct))
            {
                return direct;
            }

            // Numeric-coercion fallback so e.g. raw=2.0 (double) still
            // matches a key of 2 (int) or vice versa - XML loaders return
            // unboxed numerics whose runtime type can drift from the test
            // harness's literal types.
            try
            {
                var rd = Convert.ToDouble(raw);
                foreach (var kvp in categories)
                {
                    try
                    {
                        var kd = Convert.ToDouble(kvp.Key);
                        if (Math.Abs(kd - rd) < 1e-9)
                        {
                            return kvp.Value;
                        }
                    }
                    catch { /* non-numeric key, skip */ }
                }
            }
            catch { /* non-numeric raw, fall through */ }

            return System.Drawing.Color.LightGray;
        }

        private static void AssignFeatureStyle(IFeature feature, System.Drawing.Color color)
        {
            var fill = new Mapsui.Styles.Color(color.R, color.G, color.B,
                                                color.A == 0 ? (byte)200 : color.A);
            var style = new VectorStyle
            {
                Fill = new Mapsui.Styles.Brush(fill),
                Outline = new Mapsui.Styles.Pen(new Mapsui.Styles.Color(30, 30, 30, 255), 0.6),
            };
            feature.Styles.Clear();
            feature.Styles.Add(style);
        }

        // Instance-level rasterize-cache toggle. Default ON: RasterizingLayer
        // pre-renders the inner MemoryLayer's tiles so pan/zoom frames draw
        // fast even with 1000+ features. Setting this OFF strips the
        // RasterizingLayer wrapper and adds the inner MemoryLayer directly,
        // so the renderer walks every feature on every frame. Useful for
        // A/B comparison and for verifying that any absolute feature
        // coordinates downstream of the viewport transform are accurate
        // (i.e. that rasterize caching isn't masking a stale-coordinate
        // bug). The flag is switched off via SetDirectRendering() at runtime.
        private bool _useRasterCache = true;

        /// <summary>
        /// Rebuild the host map's layer chain to match the current value of
        /// <see cref="_useRasterCache"/>: wrap the inner MemoryLayer in a
        /// fresh RasterizingLayer when ON, otherwise add the inner
        /// MemoryLayer directly. Clears every layer present before adding,
        /// keeping a loaded raster layer at the bottom.
        /// </summary>
        private void RebuildLayerChain()
        {
            if (_featureLayer is null) { return; }

            bool keepRaster = _rasterLayer is not null && HostMap.Map.Layers.Contains(_rasterLayer);
            HostMap.Map.Layers.Clear();
            if (keepRaster)
            {
                HostMap.Map.Layers.Add(_rasterLayer!);
            }

            // A fresh RasterizingLayer starts with an empty tile cache. This is what makes style
            // changes visible.
            if (_useRasterCache)
            {
                HostMap.Map.Layers.Add(new RasterizingLayer(
                    _featureLayer,
                    minimalUpdateInterval: 1000,
                    mapRenderer: null,
                    pixelDensity: 1f,
                    renderFormat: Mapsui.Rendering.RenderFormat.Png));
            }
            else
            {
                HostMap.Map.Layers.Add(_featureLayer);
            }

            HostMap.RefreshGraphics();
        }

        /// <summary>
        /// Switch off the Mapsui RasterizingLayer wrapper and render the
        /// inner MemoryLayer directly without the tile cache.
        ///
        /// Public convenience entry for tests + any debug affordance; the
        /// underlying switch is <see cref="_useRasterCache"/>.
        /// </summary>
        public void SetDirectRendering()
        {
            // Nothing in this class sets the flag back, so once set, every later rebuild adds the
            // layer directly.
            _useRasterCache = false;
            RebuildLayerChain();
        }

        private void UpdateSelectionHighlight()
        {
            if (_featureCache.Count == 0) { return; }

            var selectedSet = new HashSet<long>(_selectedFids);
            foreach (var f in _featureCache)
            {
                bool shouldBeSelected = ReadOid(f) is { } oid && selectedSet.Contains(oid);
                // Contains and Remove match by reference against the shared
                // SelectionHighlightStyle. Add and remove run only on a state change, so a feature
                // never gets two outlines.
                bool isSelected = f.Styles.Contains(SelectionHighlightStyle);

                if (shouldBeSelected && !isSelected)
                {
                    f.Styles.Add(SelectionHighlightStyle);
                }
                else if (!shouldBeSelected && isSelected)
                {
                    f.Styles.Remove(SelectionHighlightStyle);
                }
            }

            // Rebuild the layer chain so the rasterized tile cache is
            // discarded and the next frame re-renders with the updated
            // selection styles. Without this, the cached tiles would keep
            // showing the pre-selection outline.
            RebuildLayerChain();
        }

        /// <summary>
        /// This single shared instance marks a feature as selected. UpdateSelectionHighlight finds
        /// and removes it by reference, so building a new instance per call would leave outlines
        /// that can never be removed.
        /// </summary>
        private static readonly IStyle SelectionHighlightStyle = new VectorStyle
        {
            Fill = null,
            Outline = new Mapsui.Styles.Pen(new Mapsui.Styles.Color(255, 215, 0, 255), 3),
        };

        private static IStyle BuildDefaultPolygonStyle() => new VectorStyle
        {
            Fill = new Mapsui.Styles.Brush(new Mapsui.Styles.Color(120, 180, 220, 180)),
            Outline = new Mapsui.Styles.Pen(new Mapsui.Styles.Color(30, 30, 30, 255), 0.8),
        };

        private static IStyle BuildDefaultStyle(EmdsFeatureType featureType) => featureType switch
        {
            EmdsFeatureType.Polygon => BuildDefaultPolygonStyle(),

            EmdsFeatureType.Line => new VectorStyle
            {
                Line = new Mapsui.Styles.Pen(new Mapsui.Styles.Color(30, 30, 30, 255), 1.5),
            },

            EmdsFeatureType.Point or EmdsFeatureType.MultiPoint => new SymbolStyle
            {
                Fill = new Mapsui.Styles.Brush(new Mapsui.Styles.Color(70, 130, 180, 255)),
                Outline = new Mapsui.Styles.Pen(new Mapsui.Styles.Color(30, 30, 30, 255), 1),
                SymbolType = SymbolType.Ellipse,
                SymbolScale = 0.6,
            },

            _ => BuildDefaultPolygonStyle(),
        };

        /// <summary>
        /// Project a geometry to Web Mercator based on the WKT's original
        /// coordinate system (carried by caller via table.ExtendedProperties
        /// "EsriWkt"). Web Mercator inputs pass through untouched.
        /// Lat/lon (WGS84) geometries are reprojected via Mapsui's SphericalMercator.
        /// Unknown projections return null so the caller can skip rather than
        /// render in the wrong coordinate space.
        /// </summary>
        internal static Geometry? ProjectToWebMercator(Geometry geom, DataTable? table)
        {
            // With no "EsriWkt" property the string is empty, and geometry is treated as WGS84
            // lon/lat and projected.
            string wkt = table?.ExtendedProperties?["EsriWkt"] as string ?? string.Empty;

            // The Web Mercator test runs first because its WKT also names the WGS 1984 datum. A
            // geographic test placed first would still reject it, because a projected WKT does not
            // begin with GEOGCS.
            if (IsWebMercatorWkt(wkt))
            {
                return geom;
            }

            // Any non-empty CRS text that is neither Web Mercator nor a GEOGCS on WGS 84 yields
            // null. LoadFromWkt then counts the row in SkippedFeatureCount.
            if (wkt.Length > 0 && !IsWgs84GeographicWkt(wkt))
            {
                return null;
            }

            return geom switch
            {
                Polygon p => ProjectPolygon(p),
                MultiPolygon mp => ProjectMultiPolygon(mp),
                NetTopologySuite.Geometries.Point pt => ProjectPoint(pt),
                LineString ls => ProjectLineString(ls),
                MultiPoint mpt => ProjectMultiPoint(mpt),
                MultiLineString mls => ProjectMultiLineString(mls),
                _ => geom,
            };
        }

        /// <summary>
        /// Matches an ESRI name containing Web_Mercator or EPSG code 3857 in either bracket form.
        /// This is a substring test, not a parse.
        /// </summary>
        internal static bool IsWebMercatorWkt(string wkt) =>
            wkt.Contains("Web_Mercator", StringComparison.OrdinalIgnoreCase)
            || wkt.Contains(",3857]", StringComparison.Ordinal)
            || wkt.Contains("\"3857\"", StringComparison.Ordinal);

        internal static bool IsWgs84GeographicWkt(string wkt)
        {
            var trimmed = wkt.TrimStart();
            // Requires the text to begin with GEOGCS. A projected CRS on WGS 84 starts with PROJCS
            // and fails this test.
            return trimmed.StartsWith("GEOGCS", StringComparison.OrdinalIgnoreCase)
                && (wkt.Contains("WGS_1984", StringComparison.OrdinalIgnoreCase)
                    || wkt.Contains("WGS 84", StringComparison.OrdinalIgnoreCase));
        }

        private static Polygon? ProjectPolygon(Polygon polygon)
        {
            var factory = polygon.Factory;
            var extCoords = ProjectRing(polygon.ExteriorRing);
            if (extCoords is null) { return null; }

            var interiors = new List<LinearRing>(polygon.NumInteriorRings);
            for (int i = 0; i < polygon.NumInteriorRings; i++)
            {
                var ring = ProjectRing(polygon.GetInteriorRingN(i));
                // A rejected hole is dropped, so the polygon is kept but filled where the hole
                // was. Only a rejected exterior ring drops the polygon.
                if (ring is null) { continue; }
                interiors.Add(factory.CreateLinearRing(ring));
            }

            return factory.CreatePolygon(factory.CreateLinearRing(extCoords), interiors.ToArray());
        }

        private static MultiPolygon? ProjectMultiPolygon(MultiPolygon multi)
        {
            var polygons = new List<Polygon>(multi.NumGeometries);
            for (int i = 0; i < multi.NumGeometries; i++)
            {
                var p = ProjectPolygon((Polygon)multi.GetGeometryN(i));
                if (p is null) { continue; }
                polygons.Add(p);
            }
            // Bad parts are dropped one by one. The multipolygon becomes null only when no part
            // survives.
            return polygons.Count == 0 ? null : multi.Factory.CreateMultiPolygon(polygons.ToArray());
        }

        private static bool InLonLatRange(Coordinate c) =>
            double.IsFinite(c.X) && double.IsFinite(c.Y)
            && Math.Abs(c.X) <= MaxLonLatLongitude && Math.Abs(c.Y) <= MaxLonLatLatitude;

        private static NetTopologySuite.Geometries.Point? ProjectPoint(NetTopologySuite.Geometries.Point point)
        {
            if (point.IsEmpty) { return point; }
            var c = point.Coordinate;
            if (!InLonLatRange(c)) { return null; }
            return point.Factory.CreatePoint(ToMercatorCoord(c.X, c.Y));
        }

        private static LineString? ProjectLineString(LineString line)
        {
            var coords = line.Coordinates;
            var mercator = new Coordinate[coords.Length];
            for (int i = 0; i < coords.Length; i++)
            {
                if (!InLonLatRange(coords[i])) { return null; }
                mercator[i] = ToMercatorCoord(coords[i].X, coords[i].Y);
            }
            return line.Factory.CreateLineString(mercator);
        }

        private static MultiPoint? ProjectMultiPoint(MultiPoint multi)
        {
            var points = new List<NetTopologySuite.Geometries.Point>(multi.NumGeometries);
            for (int i = 0; i < multi.NumGeometries; i++)
            {
                var p = ProjectPoint((NetTopologySuite.Geometries.Point)multi.GetGeometryN(i));
                if (p is not null) { points.Add(p); }
            }
            return points.Count == 0 ? null : multi.Factory.CreateMultiPoint(points.ToArray());
        }

        private static MultiLineString? ProjectMultiLineString(MultiLineString multi)
        {
            var lines = new List<LineString>(multi.NumGeometries);
            for (int i = 0; i < multi.NumGeometries; i++)
            {
                var l = ProjectLineString((LineString)multi.GetGeometryN(i));
                if (l is not null) { lines.Add(l); }
            }
            return lines.Count == 0 ? null : multi.Factory.CreateMultiLineString(lines.ToArray());
        }

        // Mapsui's SphericalMercator.FromLonLat asserts on coordinates
        // outside its projection bounds (lon∈[-360,360], lat∈[-89.9,89.9]).
        // A ring holding such a vertex is rejected so a single malformed
        // vertex can't throw out of LoadFromWkt and bring the whole layer
        // down. NaN / Infinity also short-circuits to a null result so the
        // caller drops the ring cleanly.
        internal static Coordinate[]? ProjectRing(LineString ring)
        {
            var coords = ring.Coordinates;
            var mercator = new Coordinate[coords.Length];
            for (int i = 0; i < coords.Length; i++)
            {
                // The range test comes before FromLonLat, which would otherwise fail on the
                // vertex. For example, latitude 90 or longitude 400 rejects the whole ring.
                var c = coords[i];
                if (!InLonLatRange(c))
                {
                    return null;
                }
                mercator[i] = ToMercatorCoord(c.X, c.Y);
            }

            return SanitizeProjectedRing(mercator);
        }

        // Ensure ring closure holds + still has at least 4 vertices (3
        // unique + closer). Returns null if the ring is degenerate.
        internal static Coordinate[]? SanitizeProjectedRing(Coordinate[] coords)
        {
            if (coords.Length == 0) { return null; }

            // Closure is tested in 2D. An open ring gets a copy of its first vertex appended. For
            // example, A,B,C becomes A,B,C,A (4 points, kept), while a closed A,B,A has 3 points
            // and is rejected.
            if (!coords[0].Equals2D(coords[coords.Length - 1]))
            {
                var stitched = new Coordinate[coords.Length + 1];
                Array.Copy(coords, stitched, coords.Length);
                // The copy keeps the first and last entries from being the same object.
                stitched[stitched.Length - 1] = coords[0].Copy();
                coords = stitched;
            }

            // NTS rejects a linear ring with 1 to 3 points. Returning null lets callers skip it
            // instead of catching that.
            return coords.Length < 4 ? null : coords;
        }

        private static Coordinate ToMercatorCoord(double lon, double lat)
        {
            var (x, y) = SphericalMercator.FromLonLat(lon, lat);
            return new Coordinate(x, y);
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mode == InputMode.Pan)
            {
                // Pan mode only records the start and leaves the event unhandled, so MapControl
                // still pans.
                _panClickStart = e.GetPosition(this);
                return;
            }

            e.Handled = true;

            _dragging = true;
            _dragStart = e.GetPosition(this);

            Canvas.SetLeft(RubberBand, _dragStart.X);
            Canvas.SetTop(RubberBand, _dragStart.Y);
            RubberBand.Width = 0;
            RubberBand.Height = 0;
            // OverlayCanvas is not hit-testable, so the band never takes mouse events from the
            // map.
            RubberBand.Visibility = Visibility.Visible;

            // Capture keeps the button-up arriving here even if it is released outside the
            // control.
            CaptureMouse();
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) { return; }

            var here = e.GetPosition(this);

            double left = Math.Min(_dragStart.X, here.X);
            double top = Math.Min(_dragStart.Y, here.Y);
            double width = Math.Abs(_dragStart.X - here.X);
            double height = Math.Abs(_dragStart.Y - here.Y);

            Canvas.SetLeft(RubberBand, left);
            Canvas.SetTop(RubberBand, top);
            RubberBand.Width = width;
            RubberBand.Height = height;
        }

        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Pan/identify click path: no drag was active, but a
            // potential click-identify point may be cached from the
            // mouse-down. Promote it to a FeatureClicked event only
            // if the cursor travelled less than ~3 pixels (otherwise
            // it was a reflexive pan-drag drift, not an identify click).
            if (!_dragging && _panClickStart.HasValue)
            {
                var startPt = _panClickStart.Value;
                var endPt = e.GetPosition(this);
                // The start point is cleared before the threshold test, so it can never be reused
                // by a later button-up.
                _panClickStart = null;

                double pdx = Math.Abs(endPt.X - startPt.X);
                double pdy = Math.Abs(endPt.Y - startPt.Y);

                // Only fire identify when the user clicked without
                // dragging - 3-pixel threshold rules out reflexive
                // pan-drift, which typically lands the cursor several
                // pixels away from the start point.
                if (pdx < 3 && pdy < 3 && FeatureClicked is not null)
                {
                    TryFireFeatureClicked(endPt);
                }
                return;
            }

            if (!_dragging) { return; }

            _dragging = false;
            ReleaseMouseCapture();

            var dragEnd = e.GetPosition(this);
            RubberBand.Visibility = Visibility.Collapsed;

            e.Handled = true;

            double left = Math.Min(_dragStart.X, dragEnd.X);
            double top = Math.Min(_dragStart.Y, dragEnd.Y);
            double right = Math.Max(_dragStart.X, dragEnd.X);
            double bottom = Math.Max(_dragStart.Y, dragEnd.Y);

            // The drag is ignored only when both sides are under 3 px, so a 2 by 50 px band still
            // selects. An ignored drag leaves the selection unchanged and raises no event.
            if (right - left < 3 && bottom - top < 3)
            {
                return;
            }

            try
            {
                var viewport = HostMap.Map.Navigator.Viewport;

                // Screen Y grows downward while world Y grows upward. The min/max below put the
                // corners in order whatever the names say.
                var lowerLeft = viewport.ScreenToWorld(left, top);
                var upperRight = viewport.ScreenToWorld(right, bottom);

                var selectionBox = new MRect(
                    Math.Min(lowerLeft.X, upperRight.X),
                    Math.Min(lowerLeft.Y, upperRight.Y),
                    Math.Max(lowerLeft.X, upperRight.X),
                    Math.Max(lowerLeft.Y, upperRight.Y));

                // A band selection replaces the previous one; it does not add to it.
                _selectedFids.Clear();
                foreach (var f in _featureCache)
                {
                    if (f is not GeometryFeature gf || gf.Geometry is null) { continue; }
                    // The NTS Envelope constructor takes (x1, x2, y1, y2). Features whose envelope
                    // merely touches the band are selected.
                    if (gf.Geometry.EnvelopeInternal.Intersects(new NetTopologySuite.Geometries.Envelope(
                        selectionBox.MinX, selectionBox.MaxX, selectionBox.MinY, selectionBox.MaxY)))
                    {
                        if (ReadOid(f) is { } oid)
                        {
                            _selectedFids.Add(oid);
                        }
                    }
                }

                UpdateSelectionHighlight();
                SelectionChanged?.Invoke(this, GetSelectedFids());
            }
            catch (Exception)
            {
            }
        }
    }
}
