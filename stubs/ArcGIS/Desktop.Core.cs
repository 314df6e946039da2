// Stand-in for ArcGIS Pro (the host program, which can't be had here): ArcGIS.Desktop.Core (the open
// project and its items, held in memory; saving writes its data into its file geodatabases and its maps into
// the .aprx, in the stand-in's own JSON, not Pro's format), ArcGIS.Desktop.Core.Events (project opened/closed)
// and ArcGIS.Desktop.Core.Geoprocessing (the few geoprocessing tools the add-in runs, done on the in-memory
// geodatabases, with GDAL where it does the work; any other tool fails with a message naming it).
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Core.Events;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;

namespace ArcGIS.Desktop.Core
{
    public sealed class CreateProjectSettings
    {
        /// <summary>The project's name; ".aprx" is optional.</summary>
        public string Name { get; set; }

        /// <summary>The folder in which the project's own folder (named after the project) is made.</summary>
        public string LocationPath { get; set; }
    }

    /// <summary>A project item (maps are <see cref="MapProjectItem"/>s).</summary>
    public abstract class Item
    {
        public string Name { get; internal set; }
        public string Path { get; internal set; }
    }

    /// <summary>
    /// The open project. Its maps live in memory for the life of the process; opening a project already
    /// created or opened in this process gives back the same maps, opening another reads its maps from its
    /// file. Closing one raises ProjectClosedEvent, opening one ProjectOpenedEvent.
    /// </summary>
    public sealed class Project
    {
        private static readonly Dictionary<string, Project> Known = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Item> _items = [];

        private Project(string uri)
        {
            URI = uri;
            DefaultGeodatabasePath = System.IO.Path.Combine(HomeFolderPath, Name + ".gdb");
        }

        public static Project Current { get; private set; }

        /// <summary>The full path of the .aprx file.</summary>
        public string URI { get; }
        public string Name => System.IO.Path.GetFileNameWithoutExtension(URI);
        public string HomeFolderPath => System.IO.Path.GetDirectoryName(URI);
        public string DefaultGeodatabasePath { get; private set; }

        /// <summary>True after an edit operation ran, until SaveEditsAsync.</summary>
        public bool HasEdits { get; internal set; }

        public IEnumerable<T> GetItems<T>() where T : Item
        {
            lock (_items) return _items.OfType<T>().ToList();
        }

        public void SetDefaultGeoDatabasePath(string path) =>
            DefaultGeodatabasePath = string.IsNullOrWhiteSpace(path) ? throw new ArgumentException("A path is required.", nameof(path)) : path;

        /// <summary>
        /// Writes the in-memory tables, feature classes and rasters of the default geodatabase and of the geodatabases its maps'
        /// layers and tables point at into those file geodatabases (through GDAL), then its maps into the file at URI,
        /// and answers true.
        /// </summary>
        public Task<bool> SaveAsync()
        {
            lock (GdbStore.Gate)
                foreach (var path in ProjectFile.Databases(this).Append(DefaultGeodatabasePath).Select(GdbStore.PathOf).Distinct(StringComparer.OrdinalIgnoreCase))
                    GdbStore.All.GetValueOrDefault(path)?.Save();
            ProjectFile.Write(this);
            return Task.FromResult(true);
        }

        public Task<bool> SaveEditsAsync()
        {
            HasEdits = false;
            return Task.FromResult(true);
        }

        /// <summary>Creates LocationPath/Name/Name.aprx (a project without maps) and opens it. Null when a project file is already there.</summary>
        public static Task<Project> CreateAsync(CreateProjectSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            var name = System.IO.Path.GetFileNameWithoutExtension(settings.Name ?? throw new ArgumentException("A project name is required.", nameof(settings)));
            var location = string.IsNullOrWhiteSpace(settings.LocationPath)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ArcGIS", "Projects")
                : settings.LocationPath;
            var uri = System.IO.Path.GetFullPath(System.IO.Path.Combine(location, name, name + ".aprx"));
            if (File.Exists(uri)) return Task.FromResult<Project>(null);
            var project = new Project(uri);
            ProjectFile.Write(project);
            lock (Known) Known[uri] = project;
            SwitchTo(project);
            return Task.FromResult(project);
        }

        /// <summary>Opens a project created or opened before in this process, or else reads one from its file (one the stand-in wrote).</summary>
        public static Task<Project> OpenAsync(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            var uri = System.IO.Path.GetFullPath(path);
            if (Current is { } current && string.Equals(current.URI, uri, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(current);
            Project project;
            lock (Known)
            {
                if (!Known.TryGetValue(uri, out project))
                {
                    if (!File.Exists(uri)) throw new FileNotFoundException("No project file at this path.", uri);
                    project = new Project(uri);
                    ProjectFile.Read(project);
                    Known[uri] = project;
                }
            }
            SwitchTo(project);
            return Task.FromResult(project);
        }

        /// <summary>The stand-in's seam: closes the current project (raising ProjectClosedEvent), leaving none open.</summary>
        public static void CloseCurrent() => SwitchTo(null);

        internal void AddItem(Item item)
        {
            lock (_items) _items.Add(item);
        }

        private static void SwitchTo(Project next)
        {
            if (Current is { } previous)
            {
                foreach (var pane in FrameworkApplication.Panes.OfType<IMapPane>().ToList())
                {
                    FrameworkApplication.Panes.Remove((Pane)pane);
                    MapClosedEvent.Publish(new MapClosedEventArgs(pane.MapView.Map));
                }
                MapView.Active = null;
                Current = null;
                ProjectClosedEvent.Publish(new ProjectEventArgs(previous));
            }
            if (next is null) return;
            Current = next;
            ProjectOpenedEvent.Publish(new ProjectEventArgs(next));
        }
    }

    /// <summary>
    /// The stand-in's own .aprx: JSON naming the default geodatabase and each map's layers (group, feature or raster
    /// layers with their name, visibility and data connection, group layers with their content) and standalone tables.
    /// </summary>
    internal static class ProjectFile
    {
        private const string Format = "ArcGIS Pro stand-in project";
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        private sealed record Member(string Kind, string Name, bool Visible, CIMStandardDataConnection Data, List<Member> Members);
        private sealed record MapEntry(string Name, List<Member> Members);
        private sealed record Content(string Format, string DefaultGeodatabase, List<MapEntry> Maps);

        public static void Write(Project project)
        {
            var maps = project.GetItems<MapProjectItem>().Select(i => new MapEntry(i.Name, MembersOf(i.GetMap().Content))).ToList();
            Directory.CreateDirectory(project.HomeFolderPath);
            File.WriteAllText(project.URI, JsonSerializer.Serialize(new Content(Format, project.DefaultGeodatabasePath, maps), Options));
        }

        /// <summary>Adds the maps of the project's file to it; a file the stand-in didn't write is refused.</summary>
        public static void Read(Project project)
        {
            Content content;
            try { content = JsonSerializer.Deserialize<Content>(File.ReadAllText(project.URI), Options); }
            catch (JsonException) { content = null; }
            if (content?.Format != Format) throw new InvalidDataException($"{project.URI} is not a project file of the ArcGIS stand-in.");
            if (!string.IsNullOrWhiteSpace(content.DefaultGeodatabase)) project.SetDefaultGeoDatabasePath(content.DefaultGeodatabase);
            foreach (var entry in content.Maps ?? [])
            {
                var map = new Map(entry.Name);
                project.AddItem(new MapProjectItem(map));
                Add(map, entry.Members);
            }
        }

        /// <summary>The geodatabase folders the project's layers and standalone tables point at.</summary>
        public static IEnumerable<string> Databases(Project project) =>
            project.GetItems<MapProjectItem>().Select(i => i.GetMap())
                .SelectMany(m => m.GetLayersAsFlattenedList().Cast<MapMember>().Concat(m.StandaloneTables)
                    .Concat(m.GetLayersAsFlattenedList().OfType<GroupLayer>().SelectMany(g => g.StandaloneTables)))
                .Select(member => Data.DatabaseOf(member.GetDataConnection())).Where(d => !string.IsNullOrWhiteSpace(d));

        private static List<Member> MembersOf(Members content)
        {
            lock (Members.Gate)
                return content.Layers.Select(l => new Member(l switch { GroupLayer => "group", RasterLayer => "raster", _ => "feature" }, l.Name,
                        l.IsVisible, l.GetDataConnection() as CIMStandardDataConnection, l is GroupLayer g ? MembersOf(g.Content) : null))
                    .Concat(content.Tables.Select(t => new Member("table", t.Name, true, t.GetDataConnection() as CIMStandardDataConnection, null)))
                    .ToList();
        }

        private static void Add(object container, List<Member> members)
        {
            foreach (var member in members ?? [])
            {
                if (member.Kind == "table")
                {
                    Map.Add(container, new StandaloneTable(new CIMStandaloneTable { Name = member.Name, DataConnection = member.Data }));
                    continue;
                }
                Layer layer = member.Kind switch
                {
                    "group" => new GroupLayer(new CIMGroupLayer { Name = member.Name, Visibility = member.Visible }),
                    "raster" => new RasterLayer(new CIMRasterLayer { Name = member.Name, Visibility = member.Visible, DataConnection = member.Data }),
                    _ => new FeatureLayer(new CIMFeatureLayer
                        { Name = member.Name, Visibility = member.Visible, FeatureTable = new CIMFeatureTable { DataConnection = member.Data } }),
                };
                lock (Members.Gate) Members.Of(container).Layers.Add(layer);
                layer.Container = container;
                if (layer is GroupLayer group) Add(group, member.Members);
            }
        }
    }

    /// <summary>Opens map panes (each pane's view becomes the active map view).</summary>
    public static class FrameworkExtender
    {
        public static Task<IMapPane> CreateMapPaneAsync(this PaneCollection panes, Map map, MapViewingMode? viewingMode = null, TimeRange timeRange = null)
        {
            ArgumentNullException.ThrowIfNull(panes);
            ArgumentNullException.ThrowIfNull(map);
            var pane = new MapPane(new MapView(map)) { Caption = map.Name };
            panes.Add(pane);
            return Task.FromResult<IMapPane>(pane);
        }
    }
}

namespace ArcGIS.Desktop.Core.Events
{
    public sealed class ProjectEventArgs(Project project) : EventArgs
    {
        public Project Project { get; } = project;
    }

    public sealed class ProjectOpenedEvent : StandInEvent<ProjectOpenedEvent, ProjectEventArgs> { }

    public sealed class ProjectClosedEvent : StandInEvent<ProjectClosedEvent, ProjectEventArgs> { }
}

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    [Flags]
    public enum GPExecuteToolFlags
    {
        None = 0,
        AddOutputsToMap = 1,
        AddToHistory = 2,
        RefreshProjectItems = 4,
        GPThread = 8,
        Default = AddOutputsToMap | AddToHistory | RefreshProjectItems,
    }

    public delegate void GPToolExecuteEventHandler(string eventName, object o);

    public interface IGPMessage
    {
        string Text { get; }
        int ErrorCode { get; }
    }

    public interface IGPResult
    {
        bool IsFailed { get; }
        int ErrorCode { get; }
        string ReturnValue { get; }
        IEnumerable<IGPMessage> Messages { get; }
        IEnumerable<IGPMessage> ErrorMessages { get; }
    }

    public static partial class Geoprocessing
    {
        /// <summary>The values as the strings a tool receives (null as "", numbers in invariant culture).</summary>
        public static IReadOnlyList<string> MakeValueArray(params object[] args) =>
            (args ?? [null]).Select(a => a switch
            {
                null => "",
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                Dataset d => d.GetPath().LocalPath,
                _ => a.ToString() ?? "",
            }).ToList();

        /// <summary>The environment settings that are not null, as name/value pairs.</summary>
        public static IReadOnlyList<KeyValuePair<string, string>> MakeEnvironmentArray(object workspace = null, object scratchWorkspace = null,
            object parallelProcessingFactor = null, object outputCoordinateSystem = null, object extent = null, object snapRaster = null,
            object cellSize = null, object mask = null, object resamplingMethod = null, object overwriteoutput = null)
        {
            var values = new (string Name, object Value)[]
            {
                ("workspace", workspace), ("scratchWorkspace", scratchWorkspace), ("parallelProcessingFactor", parallelProcessingFactor),
                ("outputCoordinateSystem", outputCoordinateSystem), ("extent", extent), ("snapRaster", snapRaster), ("cellSize", cellSize),
                ("mask", mask), ("resamplingMethod", resamplingMethod), ("overwriteoutput", overwriteoutput),
            };
            return values.Where(v => v.Value is not null)
                .Select(v => new KeyValuePair<string, string>(v.Name, MakeValueArray(v.Value)[0])).ToList();
        }

        /// <summary>
        /// Runs the tool at once on the in-memory geodatabases. Known tools: management.CreateTable,
        /// management.AddField, management.Delete, management.DeleteField, management.Rename,
        /// management.CopyRows, management.CopyRaster (cell for cell: it fails where a snap raster, extent or
        /// cell size of the environments would put the copy on another grid than its input's), conversion.FeatureClassToFeatureClass (its where clause only of the
        /// form OBJECTID IN (…)), and through GDAL management.CreateFileGDB (a real empty file geodatabase) and
        /// analysis.Identity (OGR's Layer.Identity, all attributes joined). They fail (IsFailed) when their input
        /// is missing or their output exists (unless the overwriteoutput environment is true); any other tool fails
        /// with a message naming it. Outputs are never added to a map.
        /// </summary>
        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values, IEnumerable<KeyValuePair<string, string>> environments = null,
            CancellationToken? cancellationToken = null, GPToolExecuteEventHandler callback = null, GPExecuteToolFlags flags = GPExecuteToolFlags.Default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(toolPath);
            cancellationToken?.ThrowIfCancellationRequested();
            var args = (values ?? []).ToList();
            var env = (environments ?? []).ToDictionary(e => e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase);
            GPResult result;
            try
            {
                lock (GdbStore.Gate) result = Tools.Run(Tools.Normalize(toolPath), args, env);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or GeodatabaseException)
            {
                result = GPResult.Failed(ex.Message);
            }
            callback?.Invoke("OnEndExecute", result);
            return Task.FromResult<IGPResult>(result);
        }

        private static partial class Tools
        {
            /// <summary>"CreateTable_management" and "management.CreateTable" both become "management.createtable".</summary>
            public static string Normalize(string tool)
            {
                tool = tool.Trim();
                if (!tool.Contains('.') && tool.LastIndexOf('_') is > 0 and var i) tool = tool[(i + 1)..] + "." + tool[..i];
                return tool.ToLowerInvariant();
            }

            public static GPResult Run(string tool, IReadOnlyList<string> v, IReadOnlyDictionary<string, string> env)
            {
                string Arg(int i) => i < v.Count ? v[i] : "";
                var overwrite = env.GetValueOrDefault("overwriteoutput")?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
                switch (tool)
                {
                    case "management.createfilegdb":
                    {
                        var name = Arg(1).EndsWith(".gdb", StringComparison.OrdinalIgnoreCase) ? Arg(1) : Arg(1) + ".gdb";
                        var path = GdbStore.PathOf(Path.Combine(Arg(0), name));
                        if ((Directory.Exists(path) || GdbStore.Find(path) is not null) && !overwrite) return GPResult.Failed($"{path} already exists.");
                        if (Directory.Exists(path)) Directory.Delete(path, true);
                        GdbStore.All.Remove(path);
                        Gdal.Run("create", null, path);
                        return GPResult.Succeeded(path);
                    }
                    case "management.createtable":
                    {
                        var store = OpenStore(Arg(0));
                        if (store.Datasets.ContainsKey(Arg(1)) && !overwrite) return GPResult.Failed($"{Arg(1)} already exists in {store.Path}.");
                        store.Add(new DatasetData(Arg(1), DatasetKind.Table, []));
                        return GPResult.Succeeded(Path.Combine(store.Path, Arg(1)));
                    }
                    case "conversion.featureclasstofeatureclass":
                    {
                        var (_, input) = GdbStore.Resolve(Arg(0));
                        if (input is not { Kind: DatasetKind.FeatureClass }) return GPResult.Failed($"The input feature class {Arg(0)} does not exist.");
                        var where = Arg(3).Trim();
                        var ids = ObjectIdList().Match(where);
                        if (where.Length > 0 && !ids.Success)
                            return GPResult.Failed($"The ArcGIS stand-in takes only a where clause of the form OBJECTID IN (…), not '{where}'.");
                        var oids = where.Length == 0 ? null
                            : ids.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries).Select(long.Parse).ToHashSet();
                        return AddCopy(Path.Combine(Arg(1), Arg(2)), name => input.CopyAs(name, oids: oids), overwrite);
                    }
                    case "management.copyrows":
                    {
                        var (_, input) = GdbStore.Resolve(Arg(0));
                        if (input is not { Kind: DatasetKind.Table or DatasetKind.FeatureClass }) return GPResult.Failed($"The input table {Arg(0)} does not exist.");
                        return AddCopy(Arg(1), name => input.CopyAs(name, DatasetKind.Table), overwrite);
                    }
                    case "management.copyraster":
                    {
                        var (_, input) = GdbStore.Resolve(Arg(0));
                        if (input is not { Kind: DatasetKind.Raster }) return GPResult.Failed($"The input raster {Arg(0)} does not exist.");
                        var resampling = env.Where(e => e.Key is "snapRaster" or "cellSize" or "extent" && !KeepsGrid(input, e.Key, e.Value)).Select(e => e.Key).ToList();
                        if (resampling.Count > 0)
                            return GPResult.Failed($"The ArcGIS stand-in copies rasters cell for cell; it does not resample them to the {string.Join(", ", resampling)} asked for.");
                        return AddCopy(Arg(1), name => input.CopyAs(name), overwrite);
                    }
                    case "analysis.identity":
                    {
                        var (_, input) = GdbStore.Resolve(Arg(0));
                        var (_, identity) = GdbStore.Resolve(Arg(1));
                        if (input is not { Kind: DatasetKind.FeatureClass }) return GPResult.Failed($"The input feature class {Arg(0)} does not exist.");
                        if (identity is not { Kind: DatasetKind.FeatureClass }) return GPResult.Failed($"The identity feature class {Arg(1)} does not exist.");
                        if (Arg(3) is not ("" or "ALL")) return GPResult.Failed($"The ArcGIS stand-in joins all attributes (ALL), not {Arg(3)}.");
                        var result = Gdal.Run("identity", new System.Text.Json.Nodes.JsonObject { ["input"] = Gdal.ToJson(input), ["identity"] = Gdal.ToJson(identity) });
                        return AddCopy(Arg(2), name =>
                        {
                            var output = Gdal.FromJson(result, name);
                            (output.ShapeType, output.SpatialReference) = (input.ShapeType, input.SpatialReference);
                            return output;
                        }, overwrite);
                    }
                    case "management.addfield":
                    {
                        var data = Existing(Arg(0));
                        if (data.Fields.Any(f => f.Name.Equals(Arg(1), StringComparison.OrdinalIgnoreCase)))
                            return GPResult.Failed($"The field {Arg(1)} already exists in {data.Name}.");
                        data.Fields.Add(new Field(Arg(1), FieldTypeOf(Arg(2))));
                        return GPResult.Succeeded(Arg(0));
                    }
                    case "management.deletefield":
                    {
                        var data = Existing(Arg(0));
                        foreach (var name in Arg(1).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            var field = data.Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                            if (field is null or { FieldType: FieldType.OID or FieldType.Geometry }) continue;
                            data.Fields.Remove(field);
                            foreach (var row in data.Rows) row.Values.Remove(field.Name);
                        }
                        return GPResult.Succeeded(Arg(0));
                    }
                    case "management.delete":
                    {
                        foreach (var item in Arg(0).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            var (store, data) = GdbStore.Resolve(item);
                            if (data is null) return GPResult.Failed($"{item} does not exist.");
                            store.Remove(data);
                        }
                        return GPResult.Succeeded("true");
                    }
                    case "management.rename":
                    {
                        var (store, data) = GdbStore.Resolve(Arg(0));
                        if (data is null) return GPResult.Failed($"{Arg(0)} does not exist.");
                        var newName = Path.GetFileName(Arg(1).TrimEnd('/', '\\'));
                        if (store.Datasets.TryGetValue(newName, out var other) && other != data) return GPResult.Failed($"{newName} already exists.");
                        store.Remove(data);
                        (data.Name, data.Written) = (newName, false);
                        store.Add(data);
                        return GPResult.Succeeded(Path.Combine(store.Path, newName));
                    }
                    default:
                        return GPResult.Failed($"The ArcGIS stand-in does not run the tool {tool}.");
                }
            }

            [GeneratedRegex(@"^OBJECTID\s+IN\s*\(\s*(\d+(?:\s*,\s*\d+)*)\s*\)$", RegexOptions.IgnoreCase)]
            private static partial Regex ObjectIdList();

            /// <summary>Adds the dataset made under the output path's name to the store of its folder (unless the name is taken and overwrite is off).</summary>
            private static GPResult AddCopy(string outputPath, Func<string, DatasetData> make, bool overwrite)
            {
                var full = GdbStore.PathOf(outputPath);
                var (store, name) = (OpenStore(Path.GetDirectoryName(full) ?? ""), Path.GetFileName(full));
                if (store.Datasets.ContainsKey(name) && !overwrite) return GPResult.Failed($"{name} already exists in {store.Path}.");
                return GPResult.Succeeded(Path.Combine(store.Path, store.Add(make(name)).Name));
            }

            /// <summary>
            /// Whether a CopyRaster environment leaves the input on its own grid, so that a cell-for-cell copy honours it: a cell
            /// size equal to the input's, a snap raster of its cell size whose cells line up with its cells, an extent raster on its grid.
            /// </summary>
            private static bool KeepsGrid(DatasetData input, string name, string value)
            {
                static bool Same(double a, double b) => Math.Abs(a - b) <= 1e-9 * Math.Max(1, Math.Abs(b));
                static bool Whole(double cells) => Same(cells, Math.Round(cells));
                static (double X, double Y) Cell(DatasetData raster) => raster.Extent is { } extent
                    ? (extent.Width / raster.Pixels.GetLength(1), extent.Height / raster.Pixels.GetLength(0)) : (double.NaN, double.NaN);
                var cell = Cell(input);
                if (name == "cellSize")
                    return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) && Same(size, cell.X) && Same(size, cell.Y);
                var (_, other) = GdbStore.Resolve(value);
                if (other == input) return true;
                if (other is not { Kind: DatasetKind.Raster, Extent: { } o } || input.Extent is not { } e) return false;
                var otherCell = Cell(other);
                if (!Same(otherCell.X, cell.X) || !Same(otherCell.Y, cell.Y)) return false;
                return name == "snapRaster"
                    ? Whole((o.XMin - e.XMin) / cell.X) && Whole((o.YMax - e.YMax) / cell.Y)
                    : Same(o.XMin, e.XMin) && Same(o.YMin, e.YMin) && Same(o.XMax, e.XMax) && Same(o.YMax, e.YMax);
            }

            private static GdbStore OpenStore(string path)
            {
                var full = GdbStore.PathOf(path);
                return GdbStore.Find(full) ?? (Directory.Exists(full) ? GdbStore.Open(full) : throw new GeodatabaseException($"The workspace {full} does not exist."));
            }

            private static DatasetData Existing(string path) =>
                GdbStore.Resolve(path).Data ?? throw new GeodatabaseException($"The table {path} does not exist.");

            private static FieldType FieldTypeOf(string type) => type.Trim().ToUpperInvariant() switch
            {
                "SHORT" => FieldType.SmallInteger,
                "LONG" => FieldType.Integer,
                "BIGINTEGER" => FieldType.BigInteger,
                "FLOAT" => FieldType.Single,
                "DOUBLE" => FieldType.Double,
                "TEXT" => FieldType.String,
                "DATE" => FieldType.Date,
                "DATEONLY" => FieldType.DateOnly,
                "GUID" => FieldType.GUID,
                "BLOB" => FieldType.Blob,
                "RASTER" => FieldType.Raster,
                _ => throw new ArgumentException($"Unknown field type '{type}'."),
            };
        }

        private sealed record GPMessage(string Text, int ErrorCode) : IGPMessage;

        private sealed class GPResult : IGPResult
        {
            public bool IsFailed { get; private init; }
            public int ErrorCode { get; private init; }
            public string ReturnValue { get; private init; } = "";
            public IEnumerable<IGPMessage> Messages { get; private init; } = [];
            public IEnumerable<IGPMessage> ErrorMessages => IsFailed ? Messages : [];

            public static GPResult Succeeded(string returnValue) =>
                new() { ReturnValue = returnValue, Messages = [new GPMessage("Succeeded (ArcGIS stand-in).", 0)] };

            public static GPResult Failed(string message) =>
                new() { IsFailed = true, ErrorCode = 1, Messages = [new GPMessage(message, 1)] };
        }
    }
}
