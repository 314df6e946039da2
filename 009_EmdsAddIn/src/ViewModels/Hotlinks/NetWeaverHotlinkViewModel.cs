using System.Collections.ObjectModel;
using System.Data;
using Emds.AddIn.Services;
using Emds.Core.Domain;
using Emds.Core.Insight;
using Emds.Engines.Adapters;
using Emds.Engines.Contracts;

namespace Emds.AddIn.ViewModels.Hotlinks;

/// <summary>
/// The NetWeaver result viewer's state: the output topics (one per result column), the active
/// topic the map is coloured by, the model's topic tree, and which topics the user wants drawn
/// as layers on the ArcGIS map.
/// </summary>
public sealed class NetWeaverHotlinkViewModel : HotlinkViewModelBase
{
    private readonly Func<string, Task<NetWeaverModelMetadata>> _readModel;
    private NetWeaverHotlinkTopicRow? _activeTopic;
    private Task? _treeLoad;

    public NetWeaverHotlinkViewModel(Result result, string? taskName, DataTable resultTable, ResultMetadataDto? metadata,
        Func<string, Task<NetWeaverModelMetadata>>? readModel = null)
        : base(result, taskName, resultTable, metadata)
    {
        _readModel = readModel ?? (path => new NetWeaverEngineAdapter().ListMetadataAsync(path));
        Topics = new ObservableCollection<NetWeaverHotlinkTopicRow>(BuildTopics(Metadata.TopicColumns, resultTable));
        // Until the model's tree is read, the tree shows the flat topic list.
        TopicTree = new ObservableCollection<NetWeaverHotlinkTopicRow>(Topics);
        // Reading the ArcGIS Pro selection needs a stored result to match map layers against.
        if (result.ResultId != Guid.Empty)
        {
            var key = ResultLayerKey.For(result, string.Empty, Metadata);
            ReadProSelectionAsync = () => ArcGisProSelectionFollower.ReadSelectedObjectIdsAsync(key, ResultTable);
        }
    }

    /// <summary>The key field of the result rows: the metadata's primary key, else OBJECTID.</summary>
    public string PrimaryKey => ResolveColumn(Metadata.PrimaryKey) ?? HotlinkRowLocator.ObjectIdField;

    /// <summary>The output topics, in the order of the metadata's topic columns.</summary>
    public ObservableCollection<NetWeaverHotlinkTopicRow> Topics { get; }

    /// <summary>The model's topic tree (roots); the flat topic list until the model is read.</summary>
    public ObservableCollection<NetWeaverHotlinkTopicRow> TopicTree { get; }

    /// <summary>Reads the object ids selected in ArcGIS Pro on this result's layers; null when it can't.</summary>
    public Func<Task<IReadOnlyList<int>>>? ReadProSelectionAsync { get; }

    public event EventHandler? ActiveTopicChanged;

    /// <summary>The topic the map and status line show; only a topic with a column can be active.</summary>
    public NetWeaverHotlinkTopicRow? ActiveTopic
    {
        get => _activeTopic;
        set
        {
            if (value is { HasColumn: false }) return;
            if (SetField(ref _activeTopic, value))
                ActiveTopicChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Reads the model's topic tree and shows it; output topics in the tree are the same rows as
    /// in <see cref="Topics"/>, so a tick in either place is one choice. When the model can't be
    /// read the flat topic list stays. A second call returns the first call's work.
    /// </summary>
    public Task LoadTopicTreeAsync() => _treeLoad ??= LoadTopicTreeCoreAsync();

    private async Task LoadTopicTreeCoreAsync()
    {
        var modelPath = Metadata.ModelPath;
        if (string.IsNullOrWhiteSpace(modelPath) || !System.IO.File.Exists(modelPath)) return;
        NetWeaverModelMetadata model;
        try
        {
            model = await _readModel(modelPath).ConfigureAwait(true);
        }
        catch (Exception)
        {
            return;
        }
        if (model.TopicTree is not { Count: > 0 } roots) return;

        var byName = Topics
            .GroupBy(t => t.TopicName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var built = new Dictionary<string, NetWeaverHotlinkTopicRow>(StringComparer.OrdinalIgnoreCase);
        var tree = roots.Select(root => Build(root, 0)).Where(row => row is not null).Select(row => row!).ToList();
        if (tree.Count == 0) return;
        // Output topics the model's tree does not reach stay tickable as extra roots.
        tree.AddRange(Topics.Where(t => !built.ContainsKey(t.TopicName)));

        TopicTree.Clear();
        foreach (var row in tree) TopicTree.Add(row);

        NetWeaverHotlinkTopicRow? Build(NetWeaverTopicNode node, int depth)
        {
            // The model's tree can repeat a node under several parents; each name is built once
            // and shared. Depth is bounded so a malformed model cannot recurse without end.
            if (depth > 64 || string.IsNullOrWhiteSpace(node.Name)) return null;
            if (built.TryGetValue(node.Name, out var existing)) return existing;
            var row = byName.TryGetValue(node.Name, out var topic)
                ? topic
                : new NetWeaverHotlinkTopicRow(node.Name, null);
            built[node.Name] = row;
            row.Children.Clear();
            foreach (var child in node.Children ?? Array.Empty<NetWeaverTopicNode>())
            {
                if (Build(child, depth + 1) is { } childRow && !ReferenceEquals(childRow, row))
                    row.Children.Add(childRow);
            }
            return row;
        }
    }

    /// <summary>
    /// The topic tree as node/parent rows (roots have no parent), each edge once, for the insight
    /// packs. A node under several parents gives one row per parent.
    /// </summary>
    public IReadOnlyList<InsightHierarchyNode> TopicEdges()
    {
        var edges = new List<InsightHierarchyNode>();
        var seen = new HashSet<(string, string?)>();
        var onPath = new HashSet<NetWeaverHotlinkTopicRow>(ReferenceEqualityComparer.Instance);
        foreach (var root in TopicTree) Walk(root, null, 0);
        return edges;

        void Walk(NetWeaverHotlinkTopicRow node, string? parent, int depth)
        {
            if (depth > 64 || edges.Count >= 5000 || string.IsNullOrWhiteSpace(node.TopicName) || !onPath.Add(node)) return;
            try
            {
                if (seen.Add((node.TopicName, parent)))
                    edges.Add(new InsightHierarchyNode(node.TopicName, parent, parent is null));
                foreach (var child in node.Children) Walk(child, node.TopicName, depth + 1);
            }
            finally { onPath.Remove(node); }
        }
    }

    /// <summary>Topics ticked for the map that are not on it yet.</summary>
    public IReadOnlyList<NetWeaverHotlinkTopicRow> TopicsToAdd() => Topics.Where(t => t.IsPendingAdd).ToList();

    /// <summary>Topics on the map that were unticked.</summary>
    public IReadOnlyList<NetWeaverHotlinkTopicRow> TopicsToRemove() => Topics.Where(t => t.IsPendingRemove).ToList();

    /// <summary>The map now matches every topic's choice.</summary>
    public void CommitMapSelectionChanges()
    {
        foreach (var topic in Topics) topic.CommitMapSelectionState();
    }

    /// <summary>
    /// One row per topic column in the metadata (topic name → column), in its order; a column the
    /// table lacks is kept without a column so it can't be drawn. Without metadata, the table's
    /// own topic columns are used.
    /// </summary>
    internal static IReadOnlyList<NetWeaverHotlinkTopicRow> BuildTopics(IReadOnlyDictionary<string, string>? topicColumns, DataTable table)
    {
        var rows = new List<NetWeaverHotlinkTopicRow>();
        if (topicColumns is { Count: > 0 })
        {
            foreach (var (topic, column) in topicColumns)
            {
                if (string.IsNullOrWhiteSpace(topic)) continue;
                var resolved = table.Columns.Cast<DataColumn>()
                    .FirstOrDefault(c => string.Equals(c.ColumnName, column, StringComparison.OrdinalIgnoreCase))?.ColumnName;
                rows.Add(new NetWeaverHotlinkTopicRow(topic, resolved));
            }
            return rows;
        }
        foreach (DataColumn column in table.Columns)
        {
            if (InsightEvidencePack.IsTopicResultColumn(column.ColumnName))
                rows.Add(new NetWeaverHotlinkTopicRow(InsightEvidencePack.ColumnToTopicName(column.ColumnName), column.ColumnName));
        }
        return rows;
    }
}
