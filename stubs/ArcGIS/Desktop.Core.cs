// Stand-in for ArcGIS Pro (the host program, which can't be had here): ArcGIS.Desktop.Core (the open
// project and its items, held in memory; the .aprx on disk is only a marker file so that file checks
// pass), ArcGIS.Desktop.Core.Events (project opened/closed) and ArcGIS.Desktop.Core.Geoprocessing (the
// few geoprocessing tools the add-in runs, done on the in-memory geodatabases; any other tool answers
// success and does nothing).
using System.Globalization;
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
    /// created or opened in this process gives back the same maps. Closing one raises ProjectClosedEvent,
    /// opening one ProjectOpenedEvent.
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

        /// <summary>Writes the marker file at URI (not a real .aprx) and answers true.</summary>
        public Task<bool> SaveAsync()
        {
            WriteMarker();
            return Task.FromResult(true);
        }

        public Task<bool> SaveEditsAsync()
        {
            HasEdits = false;
            return Task.FromResult(true);
        }

        /// <summary>Creates LocationPath/Name/Name.aprx (a marker file) and opens it. Null when a project file is already there.</summary>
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
            project.WriteMarker();
            lock (Known) Known[uri] = project;
            SwitchTo(project);
            return Task.FromResult(project);
        }

        /// <summary>Opens a project created or opened before in this process, or else an existing file as an empty project.</summary>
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
                    Known[uri] = project = new Project(uri);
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

        private void WriteMarker()
        {
            Directory.CreateDirectory(HomeFolderPath);
            File.WriteAllText(URI, "ArcGIS Pro stand-in project marker (not a real .aprx): " + Name + Environment.NewLine);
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

    public static class Geoprocessing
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
        /// management.CreateFileGDB, conversion.FeatureClassToFeatureClass; they fail (IsFailed) when their
        /// input is missing or their output exists (unless the overwriteoutput environment is true). Any other
        /// tool answers success and does nothing. Outputs are never added to a map.
        /// </summary>
        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values, IEnumerable<KeyValuePair<string, string>> environments = null,
            CancellationToken? cancellationToken = null, GPToolExecuteEventHandler callback = null, GPExecuteToolFlags flags = GPExecuteToolFlags.Default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(toolPath);
            cancellationToken?.ThrowIfCancellationRequested();
            var args = (values ?? []).ToList();
            var overwrite = environments?.Any(e => e.Key.Equals("overwriteoutput", StringComparison.OrdinalIgnoreCase)
                && e.Value.Equals("true", StringComparison.OrdinalIgnoreCase)) == true;
            GPResult result;
            try
            {
                lock (GdbStore.Gate) result = Tools.Run(Tools.Normalize(toolPath), args, overwrite);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or GeodatabaseException)
            {
                result = GPResult.Failed(ex.Message);
            }
            callback?.Invoke("OnEndExecute", result);
            return Task.FromResult<IGPResult>(result);
        }

        private static class Tools
        {
            /// <summary>"CreateTable_management" and "management.CreateTable" both become "management.createtable".</summary>
            public static string Normalize(string tool)
            {
                tool = tool.Trim();
                if (!tool.Contains('.') && tool.LastIndexOf('_') is > 0 and var i) tool = tool[(i + 1)..] + "." + tool[..i];
                return tool.ToLowerInvariant();
            }

            public static GPResult Run(string tool, IReadOnlyList<string> v, bool overwrite)
            {
                string Arg(int i) => i < v.Count ? v[i] : "";
                switch (tool)
                {
                    case "management.createfilegdb":
                    {
                        var name = Arg(1).EndsWith(".gdb", StringComparison.OrdinalIgnoreCase) ? Arg(1) : Arg(1) + ".gdb";
                        var path = GdbStore.PathOf(Path.Combine(Arg(0), name));
                        if ((Directory.Exists(path) || GdbStore.Find(path) is not null) && !overwrite) return GPResult.Failed($"{path} already exists.");
                        Directory.CreateDirectory(path);
                        GdbStore.Open(path);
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
                        var store = OpenStore(Arg(1));
                        if (store.Datasets.ContainsKey(Arg(2)) && !overwrite) return GPResult.Failed($"{Arg(2)} already exists in {store.Path}.");
                        store.Add(input.CopyAs(Arg(2)));
                        return GPResult.Succeeded(Path.Combine(store.Path, Arg(2)));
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
                            store.Datasets.Remove(data.Name);
                        }
                        return GPResult.Succeeded("true");
                    }
                    case "management.rename":
                    {
                        var (store, data) = GdbStore.Resolve(Arg(0));
                        if (data is null) return GPResult.Failed($"{Arg(0)} does not exist.");
                        var newName = Path.GetFileName(Arg(1).TrimEnd('/', '\\'));
                        if (store.Datasets.TryGetValue(newName, out var other) && other != data) return GPResult.Failed($"{newName} already exists.");
                        store.Datasets.Remove(data.Name);
                        data.Name = newName;
                        store.Datasets[newName] = data;
                        return GPResult.Succeeded(Path.Combine(store.Path, newName));
                    }
                    default:
                        return GPResult.Succeeded("");
                }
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
