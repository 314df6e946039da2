/*
 * Finds the map layers that show a given result by trying match tiers in order and returning the
 * first tier that yields any layer. The tiers are: an exact result-id stamp, then sibling layers
 * stamped with the same task and source table but no result id, then unstamped legacy layers
 * matched by dataset path or by name. ResultLayerKey.For builds the key from a Result. DatasetPath
 * and SamePath turn workspace and dataset strings into full, separator-trimmed paths so the tiers
 * can compare them case-insensitively.
 */
using Emds.Core.Domain;

namespace Emds.AddIn.Services;

public sealed record MapLayerSnapshot(
    string Uri,
    string? ParentUri,
    string Name,
    bool IsGroup,
    bool IsVisible,
    IReadOnlyDictionary<string, string> Stamps,
    string? DatasetPath = null)
{
    /// <summary>
    /// Blank-aware read of a provenance stamp. A missing or whitespace-only stamp reads as null.
    /// </summary>
    public string? Stamp(string key) =>
        Stamps.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
}

public sealed record ResultLayerKey(
    Guid ResultId,
    Guid? TaskId,
    string TableName,
    string? DatasetPath,
    string LayerName,
    bool IsRaster,
    IReadOnlyList<string> LegacyNames)
{
    /// <summary>
    /// An empty TaskId becomes null, so Match skips the sibling tier. A blank table name or
    /// geodatabase leaves DatasetPath null, so legacy matching falls back to names alone.
    /// </summary>
    public static ResultLayerKey For(Result result, string fgdb, ResultMetadataDto? metadata) => new(
        result.ResultId, result.TaskId == Guid.Empty ? null : result.TaskId,
        result.TableName ?? string.Empty,
        string.IsNullOrWhiteSpace(result.TableName) || string.IsNullOrWhiteSpace(fgdb)
            ? null : Path.Combine(fgdb, result.TableName),
        result.LayerName, metadata?.IsRaster ?? false, Array.Empty<string>());
}

public static class ResultLayerMatcher
{
    public static IReadOnlyList<MapLayerSnapshot> Match(
        IEnumerable<MapLayerSnapshot> layers,
        ResultLayerKey key)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(key);
        // Group layers are dropped before every tier, so a group is never returned.
        var live = layers.Where(layer => !layer.IsGroup).ToList();
        // The "D" format gives the hyphenated 36-character form, and the comparison ignores case,
        // so upper-case stamps still match.
        var resultId = key.ResultId.ToString("D");
        var seedExact = live
            .Where(layer => string.Equals(layer.Stamp("emds/result_id"), resultId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A non-empty tier returns at once, so results from lower tiers are never mixed in.
        if (seedExact.Count > 0) return seedExact;

        if (key.TaskId is { } taskGuid)
        {
            var task = taskGuid.ToString("D");
            // Requiring a missing result_id keeps the sibling tier from claiming a layer already
            // stamped for another result of the same task.
            var siblings = live
                .Where(layer =>
                    string.Equals(
                        layer.Stamp("emds/workflow_step_id"), task, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(
                        layer.Stamp("emds/source_table_name"), key.TableName, StringComparison.OrdinalIgnoreCase) &&
                    layer.Stamp("emds/result_id") == null)
                .ToList();
            if (siblings.Count > 0) return siblings;
        }

        // Legacy layers carry neither stamp.
        var legacy = live
            .Where(layer => layer.Stamp("emds/result_id") == null &&
                            layer.Stamp("emds/workflow_step_id") == null)
            .ToList();
        if (!string.IsNullOrWhiteSpace(key.DatasetPath))
        {
            // For rasters a matching path is not enough; the layer name must also match the key.
            var exactDataset = legacy.Where(layer => SamePath(layer.DatasetPath, key.DatasetPath!)
                && (!key.IsRaster || NameMatches(layer.Name, key))).ToList();
            if (exactDataset.Count > 0) return exactDataset;
            // When the key has a path but nothing matched it, only layers with no dataset path may
            // match by name, so layers pointing at other data are excluded.
            return legacy.Where(layer => layer.DatasetPath is null && NameMatches(layer.Name, key)).ToList();
        }
        return legacy.Where(layer => NameMatches(layer.Name, key)).ToList();
    }

    public static string? DatasetPath(string connection, string dataset)
    {
        if (string.IsNullOrWhiteSpace(connection) || string.IsNullOrWhiteSpace(dataset)) return null;
        var workspace = connection.Trim();
        // For example, "SERVER=x;DATABASE=C:\data\a.gdb;VERSION=y" yields "C:\data\a.gdb". Without
        // a DATABASE= part, the whole trimmed connection string is used as the workspace.
        var database = workspace.IndexOf("DATABASE=", StringComparison.OrdinalIgnoreCase);
        if (database >= 0)
        {
            workspace = workspace[(database + "DATABASE=".Length)..];
            var terminator = workspace.IndexOf(';');
            if (terminator >= 0) workspace = workspace[..terminator];
        }
        // A relative result resolves against the current directory. Trailing separators are
        // trimmed so the output compares equal in SamePath, and an invalid path returns null.
        try { return Path.GetFullPath(Path.Combine(workspace.Trim(), dataset.Trim())).TrimEnd('\\', '/'); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
                                          or System.IO.PathTooLongException)
        {
            return null;
        }
    }

    internal static bool SamePath(string? first, string second)
    {
        // A blank value on either side never matches, even when both sides are blank.
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
        try
        {
            return string.Equals(
                Path.GetFullPath(first).TrimEnd('\\', '/'),
                Path.GetFullPath(second).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
                                          or System.IO.PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// A layer matches if its name equals the key's layer name, table name or any legacy name,
    /// ignoring case.
    /// </summary>
    private static bool NameMatches(string name, ResultLayerKey key) =>
        string.Equals(name, key.LayerName, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, key.TableName, StringComparison.OrdinalIgnoreCase) ||
        key.LegacyNames.Any(legacy => string.Equals(name, legacy, StringComparison.OrdinalIgnoreCase));
}
