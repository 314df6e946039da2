// Stand-in for ArcGIS Pro (the host program, which can't be had here): ArcGIS.Core.Data and
// ArcGIS.Core.Data.Raster over an in-memory "geodatabase" registry keyed by path. Tables and feature
// classes hold fields and rows (a feature's shape is a plain Geometry kept in its "Shape" field); rasters
// hold a grid of numbers. A file geodatabase on disk that is not yet in the registry is read into it through
// GDAL; Project.SaveAsync writes its data back (GdbStore.Save). GDAL 3.6 neither reads nor writes file geodatabase
// rasters, so a geodatabase's rasters are kept in the stand-in's own storage inside it (GeoTIFFs under
// <gdb>/standin-rasters, Python/standin_gdal.py), where the stand-in's arcpy (Python/arcpy) finds them too. The
// static Geodatabase.CreateInMemory* methods are the stand-in's own seam for a host or test to put data in (they
// also make the geodatabase's empty folder, as callers check that it exists).
using System.Globalization;
using System.Text.Json.Nodes;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data
{
    public enum FieldType { SmallInteger, Integer, BigInteger, Single, Double, String, Date, DateOnly, OID, Geometry, Blob, Raster, GUID, GlobalID, XML }

    public sealed class Field
    {
        public Field(string name, FieldType fieldType)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            Name = name;
            FieldType = fieldType;
        }

        public string Name { get; }
        public FieldType FieldType { get; }
    }

    public abstract class Connector { }

    public sealed class FileGeodatabaseConnectionPath : Connector
    {
        public FileGeodatabaseConnectionPath(Uri path) => Path = path ?? throw new ArgumentNullException(nameof(path));
        public Uri Path { get; }
    }

    /// <summary>An enterprise geodatabase reached through its .sde file; the stand-in keys its store by that file's path.</summary>
    public sealed class DatabaseConnectionFile : Connector
    {
        public DatabaseConnectionFile(Uri path, string versionOrSchema = null)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
            VersionOrSchema = versionOrSchema;
        }

        public Uri Path { get; }
        public string VersionOrSchema { get; }
    }

    public class QueryFilter { }

    public sealed class Domain { }

    public sealed class Subtype { }

    public class GeodatabaseException : Exception
    {
        public GeodatabaseException(string message) : base(message) { }
    }

    public sealed class GeodatabaseNotFoundOrOpenedException : GeodatabaseException
    {
        public GeodatabaseNotFoundOrOpenedException(string message) : base(message) { }
    }

    public abstract class Definition : CoreObjectsBase
    {
        private protected Definition(string name) => Name = name;
        private string Name { get; }
        public string GetName() => Name;
    }

    /// <summary>A snapshot of a table's schema at the time it was read.</summary>
    public class TableDefinition : Definition
    {
        private readonly IReadOnlyList<Field> _fields;

        internal TableDefinition(DatasetData data) : base(data.Name) => _fields = data.Fields.ToList();

        public IReadOnlyList<Field> GetFields() => _fields;
        public string GetObjectIDField() => DatasetData.OidField;
        public IReadOnlyList<Subtype> GetSubtypes() => [];
    }

    public sealed class FeatureClassDefinition : TableDefinition
    {
        private readonly DatasetData _data;

        internal FeatureClassDefinition(DatasetData data) : base(data) => _data = data;

        public GeometryType GetShapeType() => _data.ShapeType;
        public SpatialReference GetSpatialReference() => _data.SpatialReference;

        /// <summary>The union of the shapes' extents, or null when no row has a shape.</summary>
        public Envelope GetExtent()
        {
            lock (GdbStore.Gate)
            {
                Envelope extent = null;
                foreach (var shape in _data.Rows.Select(r => r.Values.GetValueOrDefault(DatasetData.ShapeField)).OfType<Geometry.Geometry>())
                    if (shape.Extent is { } e) extent = extent is null ? e : extent.Union(e);
                return extent is null ? null : EnvelopeBuilderEx.CreateEnvelope(extent.XMin, extent.YMin, extent.XMax, extent.YMax, _data.SpatialReference);
            }
        }
    }

    public sealed class RelationshipClassDefinition : Definition
    {
        private RelationshipClassDefinition() : base("") { }
    }

    public abstract class Dataset : CoreObjectsBase
    {
        private protected Dataset(GdbStore store, DatasetData data) { Store = store; Data = data; }

        internal GdbStore Store { get; }
        internal DatasetData Data { get; }

        public string GetName() => Data.Name;

        /// <summary>The geodatabase folder combined with the dataset name, as a file URI.</summary>
        public Uri GetPath() => new(System.IO.Path.Combine(Store.Path, Data.Name));
    }

    public class Table : Dataset
    {
        internal Table(GdbStore store, DatasetData data) : base(store, data) { }

        public TableDefinition GetDefinition() => Data.Kind == DatasetKind.FeatureClass ? new FeatureClassDefinition(Data) : new TableDefinition(Data);

        /// <summary>All rows in object-id order as they stand now (the query filter is not applied; the callers pass null).</summary>
        public RowCursor Search(QueryFilter queryFilter = null, bool useRecyclingCursor = true)
        {
            lock (GdbStore.Gate) return new RowCursor(this, Data.Rows.ToList());
        }

        /// <summary>The number of rows (the query filter is not applied).</summary>
        public long GetCount(QueryFilter queryFilter = null) { lock (GdbStore.Gate) return Data.Rows.Count; }

        public RowBuffer CreateRowBuffer() => new(Data);

        /// <summary>Adds a row with the buffer's values and the next object id.</summary>
        public Row CreateRow(RowBuffer buffer)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            lock (GdbStore.Gate)
            {
                var row = new RowData(Data.NextOid++);
                foreach (var (name, value) in buffer.Values)
                    row.Values[name] = Data.Coerce(name, value);
                Data.Rows.Add(row);
                return Wrap(row);
            }
        }

        internal Row Wrap(RowData row) => Data.Kind == DatasetKind.FeatureClass ? new Feature(this, row) : new Row(this, row);
    }

    public sealed class FeatureClass : Table
    {
        internal FeatureClass(GdbStore store, DatasetData data) : base(store, data) { }

        public new FeatureClassDefinition GetDefinition() => new(Data);
    }

    public sealed class RowBuffer : CoreObjectsBase
    {
        private readonly DatasetData _data;

        internal RowBuffer(DatasetData data) => _data = data;

        internal Dictionary<string, object> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

        public object this[string fieldName]
        {
            get => Values.GetValueOrDefault(_data.FieldOf(fieldName).Name);
            set => Values[_data.FieldOf(fieldName).Name] = value;
        }
    }

    /// <summary>A row handle. Values set through the indexer are kept on the handle until <see cref="Store"/>.</summary>
    public class Row : CoreObjectsBase
    {
        private readonly Dictionary<string, object> _pending = new(StringComparer.OrdinalIgnoreCase);

        internal Row(Table table, RowData data) { Table = table; Data = data; }

        internal Table Table { get; }
        internal RowData Data { get; }

        public long GetObjectID() => Data.Oid;

        public object this[string fieldName]
        {
            get
            {
                var field = Table.Data.FieldOf(fieldName);
                if (field.FieldType == FieldType.OID) return Data.Oid;
                if (_pending.TryGetValue(field.Name, out var pending)) return pending;
                lock (GdbStore.Gate) return Data.Values.GetValueOrDefault(field.Name);
            }
            set
            {
                var field = Table.Data.FieldOf(fieldName);
                if (field.FieldType == FieldType.OID) throw new InvalidOperationException("The object id field cannot be set.");
                _pending[field.Name] = Table.Data.Coerce(field.Name, value);
            }
        }

        public object this[int index]
        {
            get => this[Table.Data.Fields[index].Name];
            set => this[Table.Data.Fields[index].Name] = value;
        }

        /// <summary>Writes the values set on this handle into the table.</summary>
        public void Store()
        {
            lock (GdbStore.Gate)
            {
                if (!Table.Data.Rows.Contains(Data)) throw new GeodatabaseException($"Row {Data.Oid} no longer exists in '{Table.Data.Name}'.");
                foreach (var (name, value) in _pending) Data.Values[name] = value;
            }
            _pending.Clear();
        }
    }

    public sealed class Feature : Row
    {
        internal Feature(Table table, RowData data) : base(table, data) { }

        public Geometry.Geometry GetShape() => this[DatasetData.ShapeField] as Geometry.Geometry;
    }

    public sealed class RowCursor : CoreObjectsBase
    {
        private readonly Table _table;
        private readonly IReadOnlyList<RowData> _rows;
        private int _index = -1;

        internal RowCursor(Table table, IReadOnlyList<RowData> rows) { _table = table; _rows = rows; }

        public Row Current { get; private set; }

        public bool MoveNext()
        {
            if (++_index >= _rows.Count) { Current = null; return false; }
            Current = _table.Wrap(_rows[_index]);
            return true;
        }
    }

    public sealed class Selection : CoreObjectsBase
    {
        private readonly IReadOnlyList<long> _ids;
        internal Selection(IEnumerable<long> ids) => _ids = ids.ToList();
        public IReadOnlyList<long> GetObjectIDs() => _ids;
    }

    /// <summary>Opens the in-memory store registered for a path (see the CreateInMemory* seam).</summary>
    public sealed class Geodatabase : CoreObjectsBase
    {
        private readonly GdbStore _store;

        /// <summary>Opens the store for the path; a path not yet registered is read from its file geodatabase, or opened as an empty geodatabase if it is another folder.</summary>
        public Geodatabase(FileGeodatabaseConnectionPath connectionPath)
        {
            var path = GdbStore.PathOf(connectionPath.Path);
            _store = GdbStore.Find(path) ?? (Directory.Exists(path) ? GdbStore.Open(path)
                : throw new GeodatabaseNotFoundOrOpenedException($"No geodatabase at '{path}'."));
        }

        public Geodatabase(DatabaseConnectionFile connectionFile)
        {
            var path = GdbStore.PathOf(connectionFile.Path);
            _store = GdbStore.Find(path) ?? (File.Exists(path) ? GdbStore.Open(path)
                : throw new GeodatabaseNotFoundOrOpenedException($"No connection file at '{path}'."));
        }

        public Uri GetPath() => new(_store.Path);

        public T OpenDataset<T>(string name) where T : Dataset
        {
            DatasetData data;
            lock (GdbStore.Gate)
                data = _store.Datasets.GetValueOrDefault(name ?? "") ?? throw new GeodatabaseException($"The dataset '{name}' does not exist in '{_store.Path}'.");
            Dataset dataset = data.Kind switch
            {
                DatasetKind.FeatureClass => new FeatureClass(_store, data),
                DatasetKind.Raster => new RasterDataset(_store, data),
                _ => new Table(_store, data),
            };
            return dataset as T ?? throw new InvalidOperationException($"'{name}' is a {data.Kind}, not a {typeof(T).Name}.");
        }

        /// <summary>TableDefinition lists the plain tables only; FeatureClassDefinition the feature classes; RasterDatasetDefinition the rasters; other kinds none.</summary>
        public IReadOnlyList<T> GetDefinitions<T>() where T : Definition
        {
            DatasetKind? kind = typeof(T) == typeof(FeatureClassDefinition) ? DatasetKind.FeatureClass
                : typeof(T) == typeof(TableDefinition) ? DatasetKind.Table
                : typeof(T) == typeof(RasterDatasetDefinition) ? DatasetKind.Raster : null;
            lock (GdbStore.Gate)
                return _store.Datasets.Values.Where(d => d.Kind == kind).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(d => (Definition)(d.Kind switch
                    {
                        DatasetKind.FeatureClass => new FeatureClassDefinition(d),
                        DatasetKind.Raster => new RasterDatasetDefinition(d.Name),
                        _ => new TableDefinition(d),
                    })).Cast<T>().ToList();
        }

        public IReadOnlyList<Domain> GetDomains() => [];

        // ---- The stand-in's seam: put data into the in-memory registry. The geodatabase's folder is made on disk
        //      (empty) so that callers' Directory.Exists checks pass; no data is written there. ----

        /// <summary>Registers (or replaces) a table with an OBJECTID field plus the given fields. Add rows with CreateRowBuffer/CreateRow.</summary>
        public static Table CreateInMemoryTable(string geodatabasePath, string tableName, params Field[] fields)
        {
            var store = GdbStore.Open(GdbStore.PathOf(geodatabasePath), makeFolder: true);
            return new Table(store, store.Add(new DatasetData(tableName, DatasetKind.Table, fields)));
        }

        /// <summary>Registers (or replaces) a feature class with OBJECTID and Shape fields plus the given fields. Set a row's shape through buffer["Shape"].</summary>
        public static FeatureClass CreateInMemoryFeatureClass(string geodatabasePath, string featureClassName, GeometryType shapeType,
            SpatialReference spatialReference, params Field[] fields)
        {
            var store = GdbStore.Open(GdbStore.PathOf(geodatabasePath), makeFolder: true);
            var data = new DatasetData(featureClassName, DatasetKind.FeatureClass, fields) { ShapeType = shapeType, SpatialReference = spatialReference };
            return new FeatureClass(store, store.Add(data));
        }

        /// <summary>Registers (or replaces) a one-band raster; pixels are indexed [row, column], row 0 at the extent's top.</summary>
        public static RasterDataset CreateInMemoryRaster(string geodatabasePath, string rasterName, double[,] pixels, Envelope extent)
        {
            var store = GdbStore.Open(GdbStore.PathOf(geodatabasePath), makeFolder: true);
            var data = new DatasetData(rasterName, DatasetKind.Raster, []) { Pixels = (double[,])pixels.Clone(), Extent = extent, SpatialReference = extent?.SpatialReference };
            return new RasterDataset(store, store.Add(data));
        }

        /// <summary>Forgets every in-memory geodatabase (what is on disk stays, and is read again when next opened).</summary>
        public static void ClearInMemory()
        {
            lock (GdbStore.Gate) GdbStore.All.Clear();
        }
    }

    internal enum DatasetKind { Table, FeatureClass, Raster }

    internal sealed class RowData(long oid)
    {
        public long Oid { get; } = oid;
        public Dictionary<string, object> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

        public RowData Clone(long oid)
        {
            var copy = new RowData(oid);
            foreach (var (k, v) in Values) copy.Values[k] = v;
            return copy;
        }
    }

    internal sealed class DatasetData
    {
        public const string OidField = "OBJECTID";
        public const string ShapeField = "Shape";

        public DatasetData(string name, DatasetKind kind, IEnumerable<Field> fields)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            Name = name;
            Kind = kind;
            if (kind == DatasetKind.Raster) return;
            Fields.Add(new Field(OidField, FieldType.OID));
            if (kind == DatasetKind.FeatureClass) Fields.Add(new Field(ShapeField, FieldType.Geometry));
            foreach (var f in fields)
                if (!Fields.Any(e => e.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase))) Fields.Add(f);
        }

        public string Name { get; set; }
        public DatasetKind Kind { get; }
        public List<Field> Fields { get; } = [];
        public List<RowData> Rows { get; set; } = [];
        public long NextOid { get; set; } = 1;
        public GeometryType ShapeType { get; set; }
        public SpatialReference SpatialReference { get; set; }
        public double[,] Pixels { get; set; }
        public Envelope Extent { get; set; }

        /// <summary>True while the raster's file in the stand-in's raster storage holds these cells (read from there, or saved).</summary>
        public bool Written { get; set; }

        public Field FieldOf(string name) =>
            Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"The field '{name}' does not exist in '{Name}'.", nameof(name));

        /// <summary>Converts a value to the field's type (as a geodatabase would store it); null and DBNull become null.</summary>
        public object Coerce(string fieldName, object value)
        {
            var field = FieldOf(fieldName);
            if (value is null or DBNull) return null;
            var c = CultureInfo.InvariantCulture;
            try
            {
                return field.FieldType switch
                {
                    FieldType.SmallInteger => Convert.ToInt16(value, c),
                    FieldType.Integer => Convert.ToInt32(value, c),
                    FieldType.BigInteger or FieldType.OID => Convert.ToInt64(value, c),
                    FieldType.Single => Convert.ToSingle(value, c),
                    FieldType.Double => Convert.ToDouble(value, c),
                    FieldType.String => Convert.ToString(value, c),
                    FieldType.Date or FieldType.DateOnly => value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(value, c),
                    FieldType.GUID or FieldType.GlobalID => value is Guid g ? g : Guid.Parse(Convert.ToString(value, c)!),
                    FieldType.Geometry when value is not Geometry.Geometry => throw new InvalidCastException("A shape must be a Geometry."),
                    _ => value,
                };
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                throw new ArgumentException($"The value '{value}' does not fit the {field.FieldType} field '{field.Name}'.", nameof(value), ex);
            }
        }

        /// <summary>A copy under the name: as a plain table (no shapes) when asked, with only the rows of the given object ids when given.</summary>
        public DatasetData CopyAs(string name, DatasetKind? kind = null, ISet<long> oids = null)
        {
            var copy = new DatasetData(name, kind ?? Kind, Fields.Where(f => f.FieldType is not (FieldType.OID or FieldType.Geometry)))
            {
                ShapeType = ShapeType, SpatialReference = SpatialReference, Extent = Extent,
                Pixels = (double[,])Pixels?.Clone(),
            };
            foreach (var row in Rows.Where(r => oids is null || oids.Contains(r.Oid)))
            {
                var clone = row.Clone(copy.NextOid++);
                if (copy.Kind != DatasetKind.FeatureClass) clone.Values.Remove(ShapeField);
                copy.Rows.Add(clone);
            }
            return copy;
        }
    }

    /// <summary>The registry: one store per normalised path (compared without regard to case).</summary>
    internal sealed class GdbStore
    {
        public static readonly object Gate = new();
        public static readonly Dictionary<string, GdbStore> All = new(StringComparer.OrdinalIgnoreCase);

        private GdbStore(string path) => Path = path;

        public string Path { get; }
        public Dictionary<string, DatasetData> Datasets { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Names removed since the store was read or last saved: Save deletes them on disk too.</summary>
        private HashSet<string> Removed { get; } = new(StringComparer.OrdinalIgnoreCase);

        public static string PathOf(Uri uri) => PathOf(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString);

        public static string PathOf(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            var full = System.IO.Path.GetFullPath(path);
            var root = System.IO.Path.GetPathRoot(full) ?? "";
            return full.Length > root.Length ? full.TrimEnd('/', '\\') : full;
        }

        /// <summary>A file geodatabase on disk: a folder with the system catalog table.</summary>
        public static bool IsFileGdb(string path) => File.Exists(System.IO.Path.Combine(path, "a00000001.gdbtable"));

        /// <summary>The registered store, or else the file geodatabase at the path read through GDAL (and registered); null for neither.</summary>
        public static GdbStore Find(string path)
        {
            lock (Gate)
            {
                if (All.TryGetValue(path, out var store) || !IsFileGdb(path)) return store;
                var read = Gdal.Run("read", null, path)["datasets"]!.AsArray().Select(d => Gdal.FromJson(d)).ToList();
                All[path] = store = new GdbStore(path);
                foreach (var data in read) store.Add(data);
                return store;
            }
        }

        public static GdbStore Open(string path, bool makeFolder = false)
        {
            if (makeFolder) Directory.CreateDirectory(path);
            lock (Gate)
            {
                var store = Find(path);
                if (store is null) All[path] = store = new GdbStore(path);
                return store;
            }
        }

        public DatasetData Add(DatasetData data)
        {
            lock (Gate) Datasets[data.Name] = data;
            return data;
        }

        public void Remove(DatasetData data)
        {
            lock (Gate)
            {
                Datasets.Remove(data.Name);
                Removed.Add(data.Name);
            }
        }

        /// <summary>
        /// Writes the tables and feature classes into the file geodatabase at the path through GDAL (an empty or missing
        /// folder becomes one), each replacing the dataset of its name, and the rasters not yet written into the stand-in's
        /// raster storage there, and deletes the removed ones there.
        /// </summary>
        public void Save()
        {
            lock (Gate)
            {
                var saved = Datasets.Values.Where(d => d.Kind != DatasetKind.Raster || !d.Written).ToList();
                Gdal.Run("write", new JsonObject
                {
                    ["datasets"] = new JsonArray(saved.Select(d => (JsonNode)Gdal.ToJson(d)).ToArray()),
                    ["removed"] = new JsonArray(Removed.Select(n => (JsonNode)n).ToArray()),
                }, Path);
                saved.ForEach(d => d.Written = true);
                Removed.Clear();
            }
        }

        /// <summary>Splits "&lt;geodatabase&gt;/&lt;dataset&gt;" and finds both, or returns nulls.</summary>
        public static (GdbStore Store, DatasetData Data) Resolve(string datasetPath)
        {
            if (string.IsNullOrWhiteSpace(datasetPath)) return (null, null);
            var full = PathOf(datasetPath);
            var store = Find(System.IO.Path.GetDirectoryName(full) ?? "");
            lock (Gate) return (store, store?.Datasets.GetValueOrDefault(System.IO.Path.GetFileName(full)));
        }
    }
}

namespace ArcGIS.Core.Data.Raster
{
    public sealed class RasterDatasetDefinition : Definition
    {
        internal RasterDatasetDefinition(string name) : base(name) { }
    }

    public sealed class RasterDataset : Dataset
    {
        internal RasterDataset(GdbStore store, DatasetData data) : base(store, data) { }

        public Raster CreateFullRaster() => new(this);
    }

    /// <summary>A view of a raster dataset with its own width, height and extent; Read samples the dataset's grid by nearest neighbour.</summary>
    public sealed class Raster : CoreObjectsBase
    {
        private readonly RasterDataset _dataset;
        private int _width;
        private int _height;
        private Envelope _extent;

        internal Raster(RasterDataset dataset)
        {
            _dataset = dataset;
            _height = dataset.Data.Pixels?.GetLength(0) ?? 0;
            _width = dataset.Data.Pixels?.GetLength(1) ?? 0;
            _extent = dataset.Data.Extent;
        }

        public RasterDataset GetRasterDataset() => _dataset;
        public int GetWidth() => _width;
        public int GetHeight() => _height;
        public Envelope GetExtent() => _extent;
        public void SetWidth(int width) => _width = width > 0 ? width : throw new ArgumentOutOfRangeException(nameof(width));
        public void SetHeight(int height) => _height = height > 0 ? height : throw new ArgumentOutOfRangeException(nameof(height));
        public void SetExtent(Envelope extent) => _extent = extent;

        public PixelBlock CreatePixelBlock(int width, int height) => new(width, height);

        /// <summary>Fills the block from the view's pixel (x, y); cells outside the dataset read 0.</summary>
        public PixelBlock Read(int x, int y, PixelBlock pixelBlock)
        {
            var source = _dataset.Data.Pixels ?? new double[0, 0];
            int sourceRows = source.GetLength(0), sourceCols = source.GetLength(1);
            var whole = _dataset.Data.Extent;
            for (var r = 0; r < pixelBlock.Height; r++)
                for (var c = 0; c < pixelBlock.Width; c++)
                {
                    // Centre of the view cell, as a fraction of the dataset's width and height from its top-left corner.
                    double fx = (x + c + 0.5) / Math.Max(1, _width), fy = (y + r + 0.5) / Math.Max(1, _height);
                    if (_extent is not null && whole is not null && whole.Width > 0 && whole.Height > 0)
                    {
                        fx = (_extent.XMin + fx * _extent.Width - whole.XMin) / whole.Width;
                        fy = (whole.YMax - (_extent.YMax - fy * _extent.Height)) / whole.Height;
                    }
                    int col = (int)Math.Floor(fx * sourceCols), row = (int)Math.Floor(fy * sourceRows);
                    pixelBlock.Values[r, c] = row >= 0 && row < sourceRows && col >= 0 && col < sourceCols ? source[row, col] : 0d;
                }
            return pixelBlock;
        }
    }

    public sealed class PixelBlock : CoreObjectsBase
    {
        internal PixelBlock(int width, int height)
        {
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
            Values = new double[Height, Width];
        }

        internal int Width { get; }
        internal int Height { get; }
        internal double[,] Values { get; }

        /// <summary>The one band as double[row, column], so enumerating it goes row by row from the top.</summary>
        public Array GetPixelData(int plane, bool copy)
        {
            if (plane != 0) throw new ArgumentOutOfRangeException(nameof(plane), "The stand-in's rasters have one band.");
            return copy ? (Array)Values.Clone() : Values;
        }
    }
}
