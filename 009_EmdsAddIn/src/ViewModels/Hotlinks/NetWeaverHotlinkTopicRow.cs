using System.Collections.ObjectModel;

namespace Emds.AddIn.ViewModels.Hotlinks;

/// <summary>
/// One topic of a NetWeaver result: its name, the result column holding its truth values (none
/// for a tree node that is not an output topic), whether the user wants it on the ArcGIS map,
/// and whether it is there already (the last committed state).
/// </summary>
public sealed class NetWeaverHotlinkTopicRow : ViewModelBase
{
    private bool _includeOnMap;
    private bool _alreadyOnMap;

    public NetWeaverHotlinkTopicRow(string topicName, string? columnName)
    {
        TopicName = topicName ?? string.Empty;
        ColumnName = string.IsNullOrWhiteSpace(columnName) ? null : columnName;
    }

    public string TopicName { get; }

    public string? ColumnName { get; }

    /// <summary>Only a topic with a result column can be drawn, so only it can be ticked.</summary>
    public bool HasColumn => ColumnName is not null;

    /// <summary>The user's pending choice: draw this topic as a layer on the ArcGIS map.</summary>
    public bool IncludeOnMap
    {
        get => _includeOnMap;
        set => SetField(ref _includeOnMap, value && HasColumn);
    }

    /// <summary>Whether the topic's layer is on the map as of the last committed change.</summary>
    public bool AlreadyOnMap
    {
        get => _alreadyOnMap;
        private set => SetField(ref _alreadyOnMap, value);
    }

    /// <summary>Model children in the topic tree (empty for a leaf or a flat topic list).</summary>
    public ObservableCollection<NetWeaverHotlinkTopicRow> Children { get; } = new();

    /// <summary>Pending addition: ticked but not on the map yet.</summary>
    public bool IsPendingAdd => IncludeOnMap && !AlreadyOnMap;

    /// <summary>Pending removal: on the map but unticked.</summary>
    public bool IsPendingRemove => !IncludeOnMap && AlreadyOnMap;

    /// <summary>The map now matches the choice: the pending change becomes the committed state.</summary>
    public void CommitMapSelectionState() => AlreadyOnMap = IncludeOnMap;

    /// <summary>The topic's layer was found on the map when the window opened.</summary>
    public void MarkOnMapAtOpen()
    {
        IncludeOnMap = true;
        AlreadyOnMap = HasColumn;
    }

    public override string ToString() => TopicName;
}
