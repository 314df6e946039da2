using System.Data;
using NetWeaverNodeDisplay;

namespace Emds.AddIn.Services;

/// <summary>
/// Opens the NetWeaver full viewer (002) on one result row: the model, the topic to start from,
/// and the mappings that tie model nodes to the row's columns (scores, inputs, data
/// dissatisfaction). The viewer is modeless.
/// </summary>
public static class NetWeaverPopoutLauncher
{
    public static NetWeaverViewer Show(string modelPath, string? topicName, DataRow row,
        IReadOnlyDictionary<string, string>? topicColumns,
        IReadOnlyDictionary<string, string>? fieldMappings,
        IReadOnlyDictionary<string, string>? topicDissatisfactionColumns,
        string? contextLabel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        ArgumentNullException.ThrowIfNull(row);
        var viewer = new NetWeaverViewer
        {
            ModelName = modelPath,
            data = row,
            DbMapping = MappingTable(topicColumns, fieldMappings),
            DataDissatisfactionMapping = MappingTable(topicDissatisfactionColumns),
            TopicName = topicName,
            ContextLabel = contextLabel,
        };
        viewer.InitViewer();
        viewer.Show();
        return viewer;
    }

    /// <summary>
    /// The viewer's mapping shape: one KnowledgeBaseName → DatabaseFieldName row per model node;
    /// the first map that names a node wins.
    /// </summary>
    internal static DataTable MappingTable(params IReadOnlyDictionary<string, string>?[] maps)
    {
        var table = new DataTable("Mapping");
        table.Columns.Add("KnowledgeBaseName", typeof(string));
        table.Columns.Add("DatabaseFieldName", typeof(string));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var map in maps)
        {
            foreach (var (node, field) in map ?? new Dictionary<string, string>())
            {
                if (string.IsNullOrWhiteSpace(node) || string.IsNullOrWhiteSpace(field) || !seen.Add(node)) continue;
                table.Rows.Add(node, field);
            }
        }
        return table;
    }
}
