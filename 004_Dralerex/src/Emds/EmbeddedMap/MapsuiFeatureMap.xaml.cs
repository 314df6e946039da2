using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Rendering;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Emds.EmbeddedMap
{
    /// <summary>
    /// Embedded map control.
    /// Renders feature layers (Polygon/Line/Point/MultiPolygon/...) parsed from the
    /// WKT column of a DataTable, and supports selection, symbology and a raster overlay.
    /// </summary>
    public partial class MapsuiFeatureMap : UserControl
    {
        private MemoryLayer? _featureLayer;
        private MemoryLayer? _rasterLayer; // Optional raster under the feature overlay.
        private readonly List<long> _selectedFids = new();
        private readonly List<IFeature> _featureCache = new();
        private bool _useRasterCache = true;
        private static readonly IStyle SelectionHighlightStyle = new VectorStyle
        {
            Fill = null,
            Outline = new Mapsui.Styles.Pen(new Mapsui.Styles.Color(255, 215, 0, 255), 3)
        };

        private enum InputMode { Pan, RectangleSelect }
        private InputMode _mode = InputMode.Pan;

        /// <summary>Raised when the selection changes; carries the selected feature ids.</summary>
        public event EventHandler<IReadOnlyList<int>>? SelectionChanged;

        public MapsuiFeatureMap()
        {
            InitializeComponent();
            // A fresh Map is set here so that the load methods can clear and add layers straight
            // away.
            HostMap.Map = new Map();
            PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            PreviewMouseMove += OnPreviewMouseMove;
            PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        }

        /// <summary>Debug: load a small polygon near Yellowstone to verify rendering.</summary>
        public void LoadHelloPolygon()
        {
            var coords = new[]
            {
                ToMercatorCoord(-110.70, 44.60),
                ToMercatorCoord(-110.50, 44.60),
                ToMercatorCoord(-110.50, 44.80),
                ToMercatorCoord(-110.70, 44.80),
                ToMercatorCoord(-110.70, 44.60),
            };

            var gf = new GeometryFactory();
            var poly = gf.CreatePolygon(coords);
            var feature = new GeometryFeature(poly);

            var layer = new MemoryLayer
            {
                Name = "HelloPolygon",
                Features = new[] { feature },
                Style = BuildDefaultPolygonStyle(),
            };

            HostMap.Map.Layers.Clear();
            HostMap.Map.Layers.Add(layer);

            var extent = layer.Extent;
            if (extent is not null)
            {
                // Grow pads by a tenth of the width. A box 1000 units wide gains 100 units of
                // margin.
                HostMap.Map.Navigator.ZoomToBox(extent.Grow(extent.Width * 0.1));
            }

            _featureLayer = layer;
        }

        /// <summary>
        /// Builds a feature layer from a SQL table.
        /// Each row's WKT is parsed, projected to Web Mercator, and a sequential
        /// `Fid` is stamped onto each feature's attributes along with the other
        /// columns before the MemoryLayer is handed to Mapsui.
        /// </summary>
        public void LoadFromWkt(DataTable table, string wktColumnName, string layerName,
            EmdsFeatureType featureType = EmdsFeatureType.Polygon)
        {
            if (table is null) throw new ArgumentNullException(nameof(table));
            if (!table.Columns.Contains(wktColumnName))
                throw new ArgumentException($"Column '{wktColumnName}' not found in table.", nameof(wktColumnName));

            var features = new List<IFeature>();
            var reader = new WKTReader();

            // OBJECTID is matched only by this exact name and is copied before the other columns.
            // It is excluded from the loop below so that it is written once.
            var oidColumn = table.Columns.Contains("OBJECTID") ? "OBJECTID" : null;
            var fidCounter = 0L;

            foreach (DataRow row in table.Rows)
            {
                var wktRaw = Convert.ToString(row[wktColumnName]);
                if (string.IsNullOrWhiteSpace(wktRaw)) continue;

                try
                {
                    var geom = reader.Read(wktRaw);
                    if (geom is null) continue;

                    var projected = ProjectToWebMercator(geom, table);

                    var feature = new GeometryFeature(projected);
                    // Fid counts only the rows that parse. Rows with blank or malformed WKT do not
                    // use up a number, so the Fids stay 0, 1, 2, ... with no gaps.
                    feature["Fid"] = fidCounter;
                    if (oidColumn is not null) feature["OBJECTID"] = row[oidColumn];

                    foreach (DataColumn col in table.Columns)
                    {
                        if (col.ColumnName == wktColumnName) continue;
                        if (col.ColumnName == oidColumn) continue;
                        // Column values are copied as they are, DBNull included. TryReadDouble and
                        // PickCategoricalColor treat DBNull as having no value.
                        feature[col.ColumnName] = row[col] ?? DBNull.Value;
                    }

                    features.Add(feature);
                    fidCounter++;
                }
                catch
                {
                    // ignored: malformed WKT
                }
            }

            var layer = new MemoryLayer
            {
                Name = layerName,
                Features = features,
                Style = BuildDefaultStyle(featureType),
            };

            HostMap.Map.Layers.Clear();
            // The map draws through a RasterizingLayer, while _featureLayer keeps the plain
            // MemoryLayer so that RebuildLayerChain can wrap it again later.
            var cachedLayer = new RasterizingLayer(layer);
            HostMap.Map.Layers.Add(cachedLayer);

            _featureLayer = layer;
            // _featureCache holds the same feature instances as the layer. Styles changed through
            // the cache therefore show up once the layer is redrawn.
            _featureCache.Clear();
            _featureCache.AddRange(features);

            var ext = layer.Extent;
            if (ext is not null)
                HostMap.Map.Navigator.ZoomToBox(ext.Grow(ext.Width * 0.1));
        }

        /// <summary>
        /// Render a PNG as a raster overlay.
        /// Bounds are accepted as either Web-Mercator (xmin/ymin/xmax/ymax) or
        /// WGS84 lon/lat — set <paramref name="boundsAreWgs84"/> accordingly.
        /// The image is wrapped as a Mapsui RasterFeature on a MemoryLayer and
        /// inserted at the bottom of the layer stack so polygon features draw
        /// on top. <paramref name="clearExisting"/> replaces whatever was
        /// loaded previously (default true).
        /// </summary>
        public void LoadRaster(
            byte[] imageBytes,
            double minX, double minY, double maxX, double maxY,
            string layerName = "Raster",
            bool boundsAreWgs84 = true,
            bool clearExisting = true)
        {
            // A null or empty image is rejected before any layer is changed.
            if (imageBytes is null || imageBytes.Length == 0)
                throw new ArgumentException("Raster image bytes are required.", nameof(imageBytes));

            MRect bbox;
            if (boundsAreWgs84)
            {
                // WGS84 corners are converted with spherical Mercator so that the raster lines up
                // with features projected by ToMercatorCoord.
                var (mxMin, myMin) = SphericalMercator.FromLonLat(minX, minY);
                var (mxMax, myMax) = SphericalMercator.FromLonLat(maxX, maxY);
                bbox = new MRect(mxMin, myMin, mxMax, myMax);
            }
            else
            {
                bbox = new MRect(minX, minY, maxX, maxY);
            }

            var raster = new Mapsui.MRaster(imageBytes, bbox);
            var rasterFeature = new Mapsui.Layers.RasterFeature(raster);
            rasterFeature.Styles.Clear();
            rasterFeature.Styles.Add(new Mapsui.Styles.RasterStyle());

            var layer = new MemoryLayer
            {
                Name = layerName,
                Features = new[] { rasterFeature },
            };

            // Clearing the layers also clears the feature layer and cache, which makes later
            // selection and symbology calls do nothing. Without clearing, index 0 puts the raster
            // at the bottom of the draw order.
            if (clearExisting)
            {
                HostMap.Map.Layers.Clear();
                HostMap.Map.Layers.Add(layer);
                _featureLayer = null;
                _featureCache.Clear();
                HostMap.Map.Navigator.ZoomToBox(bbox.Grow(bbox.Width * 0.1));
            }
            else
            {
                // Insert under any existing feature overlay so polygons stay on top.
                HostMap.Map.Layers.Insert(0, layer);
            }
            _rasterLayer = layer;
        }

        /// <summary>
        /// RasterImage overload. Unpacks the image and its bounds and passes
        /// them through to the flat-component implementation.
        /// </summary>
        public void LoadRaster(RasterImage image, string layerName, bool clearExisting = true)
        {
            ArgumentNullException.ThrowIfNull(image, nameof(image));
            LoadRaster(image.PngBytes, image.MinX, image.MinY, image.MaxX, image.MaxY,
                       layerName, image.BoundsAreWgs84, clearExisting);
        }

        /// <summary>The current selection — list of feature ids bound to selected features.</summary>
        public IReadOnlyList<int> GetSelectedFids() => _selectedFids.Select(l => (int)l).ToList();

        /// <summary>
        /// Read the feature key from a Mapsui feature.
        /// Prefers OBJECTID; falls back to the "Fid" that LoadFromWkt stamps
        /// onto each feature. Returns null when neither is present or numeric.
        /// </summary>
        private static long? ReadOid(IFeature f)
        {
            // OBJECTID takes priority over Fid. The keys stored in a selection therefore come from
            // OBJECTID whenever the table had that column, and from the row sequence number
            // otherwise.
            if (f["OBJECTID"] is object raw && raw is not DBNull)
            {
                try { return Convert.ToInt64(raw); } catch { /* fall through */ }
            }
            // Fid is stamped as a long, so this path avoids a conversion. The general path below
            // handles a Fid stored as some other type.
            if (f["Fid"] is long lfid) return lfid;
            if (f["Fid"] is { } rawFid && rawFid is not DBNull)
            {
                try { return Convert.ToInt64(rawFid); } catch { /* fall through */ }
            }
            return null;
        }

        public void SetPanMode()  => _mode = InputMode.Pan;
        public void SetSelectMode() => _mode = InputMode.RectangleSelect;

        public void SelectAll()
        {
            _selectedFids.Clear();
            foreach (var f in _featureCache)
            {
                if (ReadOid(f) is { } oid) _selectedFids.Add(oid);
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
            var ext = _featureLayer?.Extent;
            if (ext is not null)
                HostMap.Map.Navigator.ZoomToBox(ext.Grow(ext.Width * 0.1));
        }

        public void ZoomIn() => HostMap.Map.Navigator.ZoomIn();
        public void ZoomOut() => HostMap.Map.Navigator.ZoomOut();

        public void SelectByFids(IReadOnlyList<int> fids)
        {
            _selectedFids.Clear();
            if (fids is { Count: > 0 })
            {
                // Requested keys that match no cached feature are dropped. The event therefore
                // reports only the keys actually found.
                var set = new HashSet<long>(fids.Select(f => (long)f));
                foreach (var f in _featureCache)
                {
                    if (ReadOid(f) is { } oid && set.Contains(oid))
                        _selectedFids.Add(oid);
                }
            }
            UpdateSelectionHighlight();
            SelectionChanged?.Invoke(this, GetSelectedFids());
        }

        public void ZoomToFids(IReadOnlyList<int> fids)
        {
            // A null or empty list leaves the view unchanged.
            if (fids is null || fids.Count == 0) return;
            var set = new HashSet<long>(fids.Select(f => (long)f));
            Envelope? combined = null;
            foreach (var f in _featureCache)
            {
                if (ReadOid(f) is not { } oid || !set.Contains(oid)) continue;
                if (f is GeometryFeature gf && gf.Geometry?.EnvelopeInternal is { } env)
                {
                    if (combined is null) combined = new Envelope(env);
                    else combined.ExpandToInclude(env);
                }
            }
            // Returns without moving the view when none of the requested keys match a cached
            // feature that has a geometry.
            if (combined is null || combined.IsNull) return;
            var bbox = new MRect(combined.MinX, combined.MinY, combined.MaxX, combined.MaxY);
            // Padding uses the larger of width and height so that a tall, thin selection still
            // gets a margin. A single point gives a zero-size box, so it gets no padding.
            var padded = bbox.Grow(Math.Max(bbox.Width, bbox.Height) * 0.1);
            HostMap.Map.Navigator.ZoomToBox(padded);
        }

        /// <summary>
        /// Graduated symbology. Recolors every cached feature
        /// based on <paramref name="breaks"/> (N values → N+1 segments) and
        /// <paramref name="rampColors"/> (the last color is used if there are
        /// fewer than N+1 entries). Implemented by swapping each feature's
        /// IStyle (no per-feature layer rebuild needed).
        /// </summary>
        public void ApplyGraduatedSymbology(
            string fieldName,
            IReadOnlyList<double> breaks,
            IReadOnlyList<System.Drawing.Color> rampColors)
        {
            if (_featureLayer is null || _featureCache.Count == 0) return;
            // Match the field name case-insensitively against the feature's fields.
            var resolvedField = ResolveFieldNameCaseInsensitive(fieldName) ?? fieldName;
            foreach (var f in _featureCache)
            {
                var raw = f[resolvedField];
                var v = TryReadDouble(raw);
                var color = PickGraduatedColor(v, breaks, rampColors);
                AssignFeatureStyle(f, color);
            }
            UpdateSelectionHighlight();
        }

        /// <summary>
        /// Categorical symbology. Each feature whose
        /// <paramref name="fieldName"/> value appears as a key in
        /// <paramref name="categories"/> is recolored with its mapped color;
        /// unmapped values fall back to light gray.
        /// </summary>
        public void ApplyCategoricalSymbology(
            string fieldName,
            IReadOnlyDictionary<object, System.Drawing.Color> categories)
        {
            if (_featureLayer is null || _featureCache.Count == 0) return;
            var resolvedField = ResolveFieldNameCaseInsensitive(fieldName) ?? fieldName;
            foreach (var f in _featureCache)
            {
                var raw = f[resolvedField];
                var color = PickCategoricalColor(raw, categories);
                AssignFeatureStyle(f, color);
            }
            UpdateSelectionHighlight();
        }

        /// <summary>
        /// Resolve a requested field name against the fields of the first cached
        /// feature (case-insensitive). Returns null when nothing matches.
        /// </summary>
        private string? ResolveFieldNameCaseInsensitive(string fieldName)
        {
            // Field names are taken from the first cached feature only. Every loaded feature gets
            // the same columns from the table, so the first one is representative.
            if (string.IsNullOrEmpty(fieldName)) return null;
            if (_featureCache.Count == 0) return null;
            var firstRow = _featureCache[0];
            foreach (var name in firstRow.Fields)
            {
                if (string.Equals(name, fieldName, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
            return null;
        }

        /// <summary>
        /// Raised when the user clicks (not drags) on the map in pan mode. Carries
        /// the feature key and attributes of the first cached feature whose geometry
        /// contains the click point in world coordinates.
        /// </summary>
        public event EventHandler<(int Oid, IReadOnlyDictionary<string, object?> Attrs)>? FeatureClicked;

        private static double? TryReadDouble(object? raw)
        {
            if (raw is null || raw is DBNull) return null;
            try { return Convert.ToDouble(raw); } catch { return null; }
        }

        /// <summary>
        /// N breaks define N+1 classes. A value at or below breaks[i] takes color i. For example,
        /// with breaks [10, 20] and colors [A, B, C], 10 maps to A, 15 maps to B and 25 maps to C.
        /// If there are only two colors, 25 is capped to B. A null value or an empty ramp gives
        /// light gray.
        /// </summary>
        private static System.Drawing.Color PickGraduatedColor(double? v, IReadOnlyList<double> breaks, IReadOnlyList<System.Drawing.Color> rampColors)
        {
            if (v is null || rampColors.Count == 0) return System.Drawing.Color.LightGray;
            // Walk breaks: the first break v is at or below gets the corresponding
            // color. Above every break → last color (or max index).
            for (var i = 0; i < breaks.Count; i++)
            {
                if (v <= breaks[i]) return rampColors[Math.Min(i, rampColors.Count - 1)];
            }
            return rampColors[Math.Min(breaks.Count, rampColors.Count - 1)];
        }

        private static System.Drawing.Color PickCategoricalColor(object? raw, IReadOnlyDictionary<object, System.Drawing.Color> categories)
        {
            if (raw is null || raw is DBNull) return System.Drawing.Color.LightGray;
            // An exact key match is tried first. The loop below then matches numbers across types,
            // so a stored int 3 finds a key of 3.0 within 1e-9.
            if (categories.TryGetValue(raw, out var c)) return c;
            // Numeric fallback: compare doubles after normalizing key types.
            try
            {
                var dv = Convert.ToDouble(raw);
                foreach (var kv in categories)
                {
                    try
                    {
                        if (Math.Abs(Convert.ToDouble(kv.Key) - dv) < 1e-9) return kv.Value;
                    }
                    catch { /* skip non-numeric keys */ }
                }
            }
            catch { /* raw isn't numeric — fall through to default */ }
            return System.Drawing.Color.LightGray;
        }

        // Converts a System.Drawing.Color to a Mapsui color (fully transparent
        // input gets alpha 200) and replaces the feature's styles with it.
        private static void AssignFeatureStyle(IFeature feature, System.Drawing.Color color)
        {
            var rMap = color.R;
            var gMap = color.G;
            var bMap = color.B;
            // An alpha of 0 is read as "not set" and becomes 200, so a color that is fully
            // transparent cannot be applied through this method. Other alphas are kept.
            var aMap = color.A == 0 ? 200 : color.A;
            var mapsuiColor = new Mapsui.Styles.Color(rMap, gMap, bMap, aMap);
            var vs = new VectorStyle
            {
                Fill    = new Mapsui.Styles.Brush(mapsuiColor),
                Outline = new Mapsui.Styles.Pen(new Mapsui.Styles.Color(30, 30, 30, 255), 0.6),
            };
            // All existing styles are cleared, including the highlight. Both symbology methods
            // therefore call UpdateSelectionHighlight afterwards to restore it.
            feature.Styles.Clear();
            feature.Styles.Add(vs);
        }

        private void TryFireFeatureClicked(System.Windows.Point screen)
        {
            if (_featureCache.Count == 0) return;
            try
            {
                var vp = HostMap.Map.Navigator.Viewport;
                var world = vp.ScreenToWorld(screen.X, screen.Y);
                // Hit-test: the first cached feature that matches wins. Uses an
                // envelope check, plus an exact Contains for polygons.
                var pt = new GeometryFactory().CreatePoint(new Coordinate(world.X, world.Y));
                // Features are tested in cache order, which is the order of the table rows, and
                // the first hit wins. Polygons and multipolygons need a true containment test.
                // Other geometries match on their bounding box alone.
                foreach (var f in _featureCache)
                {
                    if (f is not GeometryFeature gfn || gfn.Geometry is null) continue;
                    var env = new Envelope(gfn.Geometry.EnvelopeInternal);
                    // A few pixels of slack let points and thin lines be hit.
                    env.ExpandBy(vp.Resolution * 3);
                    if (!env.Contains(pt.Coordinate)) continue;
                    if (gfn.Geometry is Polygon or MultiPolygon)
                    {
                        if (!gfn.Geometry.Contains(pt)) continue; // point is within the bbox but not the actual polygon
                    }
                    var oid = ReadOid(f);
                    // A feature with no readable key is reported with key 0.
                    var fid = oid.HasValue ? (int)oid.Value : 0;
                    var attrs = new Dictionary<string, object?>();
                    foreach (var name in f.Fields)
                        attrs[name] = f[name]!;
                    FeatureClicked?.Invoke(this, (fid, attrs));
                    break;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"FeatureClicked hit-test failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the layer list with the feature layer. When raster caching is on,
        /// it wraps that layer in a new RasterizingLayer, so the next draw redraws the current
        /// feature styles. A raster layer from LoadRaster that is still shown is kept beneath it.
        /// </summary>
        private void RebuildLayerChain()
        {
            if (_featureLayer is null) return;
            var keepRaster = _rasterLayer is not null && HostMap.Map.Layers.Contains(_rasterLayer);
            HostMap.Map.Layers.Clear();
            if (keepRaster) HostMap.Map.Layers.Add(_rasterLayer!);
            if (_useRasterCache)
                HostMap.Map.Layers.Add(new RasterizingLayer(_featureLayer));
            else
                HostMap.Map.Layers.Add(_featureLayer);
            HostMap.RefreshGraphics();
        }

        /// <summary>
        /// Turn off raster caching. By default the feature layer is wrapped in a
        /// RasterizingLayer, which pre-rasterizes the features and pans the
        /// cached bitmap; this switches to drawing the features directly.
        /// </summary>
        public void SetDirectRendering()
        {
            _useRasterCache = false;
            RebuildLayerChain();
        }

        /// <summary>
        /// Adds or removes the shared highlight style on each cached feature so that it matches
        /// _selectedFids, then rebuilds the layer stack. Features with no readable key are left
        /// alone.
        /// </summary>
        private void UpdateSelectionHighlight()
        {
            if (_featureCache.Count == 0) return;
            var selSet = new HashSet<long>(_selectedFids);
            foreach (var f in _featureCache)
            {
                if (ReadOid(f) is not { } oid) continue;
                var inSel = selSet.Contains(oid);
                // Both the membership test and Remove work by reference, because every selected
                // feature holds the same static SelectionHighlightStyle instance.
                var hasHighlight = f.Styles.Contains(SelectionHighlightStyle);
                if (inSel && !hasHighlight) f.Styles.Add(SelectionHighlightStyle);
                else if (!inSel && hasHighlight) f.Styles.Remove(SelectionHighlightStyle);
            }
            // Changing a feature's Styles list doesn't invalidate a RasterizingLayer.
            // Force a re-raster by rebuilding the layer stack with a fresh layer.
            RebuildLayerChain();
        }

        private static IStyle BuildDefaultPolygonStyle()
        {
            return new VectorStyle
            {
                Fill    = new Mapsui.Styles.Brush(new Mapsui.Styles.Color(120, 180, 220, 180)),
                Outline = new Mapsui.Styles.Pen(new Mapsui.Styles.Color(30, 30, 30, 255), 0.8),
            };
        }

        /// <summary>
        /// Per-type defaults. Polygon → translucent fill +
        /// dark outline. Line → stroked path with no fill. Point/MultiPoint
        /// → round SymbolStyle.
        /// </summary>
        private static IStyle BuildDefaultStyle(EmdsFeatureType featureType)
        {
            return featureType switch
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
        }

        private static Geometry ProjectToWebMercator(Geometry geom, DataTable table)
        {
            var projected = geom.Copy();
            projected.Apply(new MercatorFilter());
            projected.GeometryChanged();
            return projected;
        }

        private sealed class MercatorFilter : ICoordinateSequenceFilter
        {
            public bool Done => false;
            public bool GeometryChanged => true;

            public void Filter(CoordinateSequence seq, int i)
            {
                var c = ToMercatorCoord(seq.GetX(i), seq.GetY(i));
                seq.SetX(i, c.X);
                seq.SetY(i, c.Y);
            }
        }

        /// <summary>
        /// Takes longitude first, then latitude, in degrees.
        /// </summary>
        private static Coordinate ToMercatorCoord(double lon, double lat)
        {
            var (mx, my) = SphericalMercator.FromLonLat(lon, lat);
            return new Coordinate(mx, my);
        }

        // ----- Selection input handling ------------------------------------

        private bool _dragging;
        private System.Windows.Point _dragStart;
        private System.Windows.Point? _panClickStart;

        private void OnPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Pan mode: record the press position; MouseUp decides whether it
            // was a click (small movement). The event is not handled, so
            // Mapsui's own pan still runs.
            if (_mode == InputMode.Pan)
            {
                // Only the press position is stored here. The event is not marked handled, so
                // Mapsui can still pan from this press.
                _panClickStart = e.GetPosition(this);
                return;
            }

            // RectangleSelect: rubber-band rectangle.
            e.Handled = true;
            _dragging = true;
            _dragStart = e.GetPosition(this);
            Canvas.SetLeft(RubberBand, _dragStart.X);
            Canvas.SetTop(RubberBand, _dragStart.Y);
            RubberBand.Width = 0;
            RubberBand.Height = 0;
            RubberBand.Visibility = Visibility.Visible;
            CaptureMouse();
        }

        private void OnPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_dragging) return;
            var pos = e.GetPosition(this);
            // The band is kept normalized so that dragging up or left still gives a positive size.
            // For example, a drag from (100,50) to (40,80) gives left 40, top 50, width 60 and
            // height 30.
            var x = Math.Min(_dragStart.X, pos.X);
            var y = Math.Min(_dragStart.Y, pos.Y);
            var w = Math.Abs(_dragStart.X - pos.X);
            var h = Math.Abs(_dragStart.Y - pos.Y);
            Canvas.SetLeft(RubberBand, x);
            Canvas.SetTop(RubberBand, y);
            RubberBand.Width = w;
            RubberBand.Height = h;
        }

        private void OnPreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Pan-mode click: if we recorded a press and the up point is within
            // 3px, treat it as a click and fire FeatureClicked. Otherwise leave
            // the event to Mapsui's pan handling.
            if (!_dragging && _panClickStart is { } ps)
            {
                var up = e.GetPosition(this);
                _panClickStart = null;
                // Both axes must move less than 3 px. A press at (100,100) released at (102,97) is
                // a click, but a release at (103,100) is not. With no FeatureClicked subscriber,
                // the hit test is skipped.
                if (Math.Abs(up.X - ps.X) < 3 && Math.Abs(up.Y - ps.Y) < 3 && FeatureClicked is not null)
                {
                    TryFireFeatureClicked(up);
                }
                return;
            }

            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();
            var end = e.GetPosition(this);
            RubberBand.Visibility = Visibility.Collapsed;
            e.Handled = true;

            var xMin = Math.Min(_dragStart.X, end.X);
            var yMin = Math.Min(_dragStart.Y, end.Y);
            var xMax = Math.Max(_dragStart.X, end.X);
            var yMax = Math.Max(_dragStart.Y, end.Y);
            // A band under 3 px on both axes counts as a click. It leaves the previous selection
            // as it was and raises no event.
            if (xMax - xMin < 3 && yMax - yMin < 3) return; // treat as click, ignore for select

            try
            {
                var vp = HostMap.Map.Navigator.Viewport;
                var worldMin = vp.ScreenToWorld(xMin, yMin);
                var worldMax = vp.ScreenToWorld(xMax, yMax);
                // Screen Y grows downward and world Y grows upward, so the top screen corner maps
                // to the larger world Y. Min and max are therefore taken again after the
                // conversion.
                var bbox = new MRect(
                    Math.Min(worldMin.X, worldMax.X), Math.Min(worldMin.Y, worldMax.Y),
                    Math.Max(worldMin.X, worldMax.X), Math.Max(worldMin.Y, worldMax.Y));

                _selectedFids.Clear();
                foreach (var f in _featureCache)
                {
                    // Selection uses envelopes only. A feature is selected when its bounding box
                    // touches the band, even if the shape itself does not.
                    if (f is GeometryFeature gf && gf.Geometry is { } geom)
                    {
                        var fEnv = geom.EnvelopeInternal;
                        // The NTS Envelope constructor takes (x1, x2, y1, y2), not (minX, minY,
                        // maxX, maxY), so the arguments are ordered X, X, Y, Y.
                        if (fEnv.Intersects(new Envelope(bbox.MinX, bbox.MaxX, bbox.MinY, bbox.MaxY)))
                        {
                            if (ReadOid(f) is { } oid) _selectedFids.Add(oid);
                        }
                    }
                }
                UpdateSelectionHighlight();
                SelectionChanged?.Invoke(this, GetSelectedFids());
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Rectangle select failed: {ex.Message}");
            }
        }
    }
}
