using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Emds.Core.Domain;
using Emds.Data;

namespace Emds.AddIn.Services.Provenance;

/// <summary>The source input file a scenario run uses, and the cloned tasks that now name it.</summary>
public sealed record SourceInputFileResult(string? SourcePath, bool IsLocalFile, IReadOnlyList<Guid> UpdatedTaskIds)
{
    public static SourceInputFileResult None { get; } = new(null, false, Array.Empty<Guid>());
}

/// <summary>
/// Resolves the source input file given for a scenario and records it on the cloned tasks under
/// <c>source_input_file</c> in their metadata.
/// </summary>
public static class SourceInputFileNormalizer
{
    /// <summary>Folders a relative path is looked up in, in order.</summary>
    public static IReadOnlyList<string> PreferredRoots { get; } =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Emds"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ArcGIS", "Projects"),
    ];

    /// <summary>
    /// The payload is a path, a JSON string, or a JSON object with <c>path</c>. A blank payload
    /// changes nothing, unless a local source file is required, which then throws, as does a
    /// required file that does not exist.
    /// </summary>
    public static SourceInputFileResult Apply(
        EmdsDbContext ctx,
        EmdsTask editTask,
        IReadOnlyList<EmdsTask> clonedTasks,
        string? sourceInputFilePayload,
        bool requireLocalSourceFile)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(editTask);
        ArgumentNullException.ThrowIfNull(clonedTasks);
        var raw = ReadPath(sourceInputFilePayload);
        if (string.IsNullOrWhiteSpace(raw))
        {
            if (requireLocalSourceFile)
                throw new InvalidOperationException("An updated source file was requested, but no file was given.");
            return SourceInputFileResult.None;
        }

        var path = Resolve(raw);
        var isLocal = File.Exists(path);
        if (requireLocalSourceFile && !isLocal)
            throw new InvalidOperationException($"The updated source file '{path}' was not found.");

        var updated = new List<Guid>();
        // The edit task is always updated, even when it is not among the listed clones.
        foreach (var task in clonedTasks.Append(editTask).DistinctBy(t => t.TaskId))
        {
            if (!ctx.Tasks.Local.Contains(task))
                ctx.Tasks.Attach(task);
            var metadata = ScenarioTaskModelEditWriter.ParseObject(task.Metadata);
            metadata["source_input_file"] = new JsonObject
            {
                ["path"] = path,
                ["is_local"] = isLocal,
            };
            task.Metadata = metadata.ToJsonString();
            task.UpdatedAt = DateTime.UtcNow;
            updated.Add(task.TaskId);
        }

        return new SourceInputFileResult(path, isLocal, updated);
    }

    /// <summary>A rooted path is taken as given; a relative one is tried under each preferred root.</summary>
    internal static string Resolve(string path)
    {
        if (Path.IsPathRooted(path))
            return Path.GetFullPath(path);
        foreach (var root in PreferredRoots)
        {
            var candidate = Path.GetFullPath(Path.Combine(root, path));
            if (File.Exists(candidate))
                return candidate;
        }
        return Path.GetFullPath(path);
    }

    private static string? ReadPath(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return null;
        var trimmed = payload.Trim();
        if (!trimmed.StartsWith('{') && !trimmed.StartsWith('"'))
            return trimmed;
        try
        {
            return JsonNode.Parse(trimmed) switch
            {
                JsonObject o => o["path"]?.GetValue<string>(),
                JsonValue v when v.TryGetValue<string>(out var s) => s,
                _ => null,
            };
        }
        catch (JsonException)
        {
            return trimmed;
        }
    }
}
