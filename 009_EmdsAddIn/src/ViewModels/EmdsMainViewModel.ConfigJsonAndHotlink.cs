using System.Text.Json;
using ArcGIS.Desktop.Framework.Contracts;
using Emds.Core;
using Emds.Core.Insight;
using Emds.Data;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.Services.AskEmds;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.AddIn.ViewModels.Hotlinks;

namespace Emds.AddIn.ViewModels;

/// <summary>Dockable shell that loads the workspace tree from SQLite.</summary>
internal partial class EmdsMainViewModel : DockPane
{
    /// <summary>Resolve a definition-document node by its <c>id</c> property anywhere in a parsed
    /// workflow definition — the top-level <c>tasks</c> array plus any nested <c>children</c> or
    /// <c>else_children</c> trees.</summary>
    internal static JsonElement? FindDocumentNodeById(JsonElement items, string id)
    {
        // A missing property reaches here as an undefined element, and an object or scalar is
        // treated the same way. Returning null lets the caller go on to sibling nodes.
        if (items.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        foreach (var item in items.EnumerateArray())
        {
            if (item.TryGetProperty("id", out var nid) && string.Equals(nid.GetString(), id, StringComparison.Ordinal))
            {
                return item;
            }
            // The node's own id is checked before its subtrees, and children are searched before
            // else_children, depth-first. With duplicate ids, the first match in that order wins.
            if (item.TryGetProperty("children", out var kids) && FindDocumentNodeById(kids, id) is { } deep)
            {
                return deep;
            }
            if (item.TryGetProperty("else_children", out var alt) && FindDocumentNodeById(alt, id) is { } deepAlt)
            {
                return deepAlt;
            }
        }
        return null;
    }

    /// <summary>True when the property <paramref name="name"/> of <paramref name="config"/> is a JSON number convertible to an <c>int</c>.</summary>
    internal static bool TryReadInteger(JsonElement config, string name, out int value)
    {
        value = 0;
        // TryGetInt32 fails for fractions and out-of-range values such as 3.5 or 3000000000. A
        // numeric string such as "5" fails the kind check. All of these return false with value 0.
        return config.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out value);
    }

    /// <summary>Returns the <see cref="JsonElement"/> stored at <paramref name="key"/>, or an undefined element
    /// when the key is absent. Values that are not already a <see cref="JsonElement"/> are serialised to one.</summary>
    internal static JsonElement ReadConfigElement(Dictionary<string, object?> obj, string key)
    {
        if (!obj.TryGetValue(key, out var raw))
        {
            // The default element has ValueKind Undefined, so string and number checks on it fail.
            return default;
        }
        // A key stored with a null value becomes a JSON null element, not an undefined one.
        return raw is JsonElement el ? el : JsonSerializer.SerializeToElement(raw);
    }

    /// <summary>Returns the string value at <paramref name="key"/> in <paramref name="obj"/>,
    /// or <c>string.Empty</c> when the key is absent or not a string.</summary>
    internal static string ReadConfigString(Dictionary<string, object?> obj, string key)
    {
        var el = ReadConfigElement(obj, key);
        return el.ValueKind == JsonValueKind.String ? (el.GetString() ?? string.Empty) : string.Empty;
    }

    private async Task<WorkflowAssistantContext> RecaptureWorkflowContextAsync()
    {
        await LoadAsync().ConfigureAwait(true);
        await EnsureOverlayFieldsAsync().ConfigureAwait(true);
        // After LoadAsync — Ask EMDS uses the same tree snapshot as the main pane.
        return BuildWorkflowAssistantContext(allowBusy: true);
    }

    /// <summary>The selected result's data plus the attribute table's live selection — the hotlink
    /// answer path's equivalent of a result page. Null means no hotlinked result could be found
    /// or its table can't be loaded.</summary>
    private static async Task<Dictionary<string, object?>?> TryBuildHotlinkResultSummaryAsync(WorkspaceTreeNode selected, WorkspaceTreeNode? task, CancellationToken ct)
    {
        // When a non-result node is selected, the first hotlinked latest result of its task is
        // used. With no task, there is no result.
        var result = selected.Kind == WorkspaceTreeNodeKind.Result
            ? selected
            : task?.LatestResults.FirstOrDefault(item => item.IsResultWithHotlink);
        if (result == null)
        {
            return null;
        }

        var resolved = await ResultActionService.LoadResultTableAsync(result.Id).ConfigureAwait(true);
        // Cancellation is only observed after the table has loaded.
        ct.ThrowIfCancellationRequested();
        if (resolved is not (var table, var metadata, var layerKey))
        {
            return null;
        }

        int? selectedRowIndex = null;
        var seed = await ArcGisProSelectionFollower.ReadAsync(layerKey, table).ConfigureAwait(true);
        // With no map selection or no matching row, the index stays null and no row is marked as
        // picked.
        if (seed.ObjectId is { } objectId
            && HotlinkRowLocator.FindByObjectId(table, objectId) is { } matchedRow)
        {
            selectedRowIndex = table.Rows.IndexOf(matchedRow.Row);
        }

        var summary = InsightDataSummary.FromDataTable(
            table,
            AskEmdsChatService.ResultFieldsFirst(metadata),
            selectedRowIndex);
        // This is set after the summary is built, so it replaces any "result" entry it already
        // held.
        summary["result"] = result.Label;
        return summary;
    }
}
