/*
 * Copies the model files that a scenario task's model edits refer to into the task's working
 * directory, then points the task at those copies, in two separate calls.
 * ResolveAndRewriteBeforePersistence gathers candidate paths from the task's model path and every
 * non-blank string value in the edit payload. It keeps only those that resolve to existing files,
 * copies each one and returns original-to-copy pairs. ApplyPathRewrites takes those pairs and
 * replaces matching values in the task's model path and metadata JSON. Path matching in both steps
 * ignores case.
 */
using System.IO;
using System.Text.Json.Nodes;
using Emds.Core.Domain;
using Emds.Data;

namespace Emds.AddIn.Services.Provenance;

/// <summary>One file copied for a scenario: the original path and the copy's path.</summary>
public sealed record ArtifactPathRewrite(string OriginalPath, string ClonedPath);

/// <summary>
/// Gives a scenario task its own copies of the model files its model edits touch, so edits never
/// change the baseline's files: the task's model and any existing file named in the edit payload
/// are copied into the task's working directory beside the original.
/// </summary>
public static class ModelEditArtifactCloner
{
    /// <summary>
    /// Copies the files and returns the rewrites; the task itself is changed only by
    /// <see cref="ApplyPathRewrites"/>. Without model edits nothing is copied. The edit task must
    /// be one of the clones.
    /// </summary>
    public static IReadOnlyList<ArtifactPathRewrite> ResolveAndRewriteBeforePersistence(
        EmdsDbContext ctx,
        EmdsTask editTask,
        string? modelEditPayload,
        IReadOnlyList<string> preferredRoots,
        Guid? analysisId,
        IReadOnlySet<Guid> cloneTaskIds)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(editTask);
        // The clone check runs before the payload is read, so a task that is not a clone throws
        // even when the payload holds no edits.
        if (!cloneTaskIds.Contains(editTask.TaskId))
            throw new InvalidOperationException("Model edit files can only be copied for a scenario clone.");
        if (ScenarioTaskModelEditWriter.Read(modelEditPayload) is null)
            return Array.Empty<ArtifactPathRewrite>();

        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(editTask.ModelPath))
            candidates.Add(editTask.ModelPath);
        // Every non-blank string value anywhere in the payload becomes a candidate, not only path
        // fields; strings that name no existing file are dropped by ResolveExisting.
        CollectStrings(JsonNode.Parse(modelEditPayload!), candidates);

        var workingDirectory = string.IsNullOrWhiteSpace(editTask.WorkingDirectory)
            ? ModelLinkService.ComputeRelativeWorkingDirectory(analysisId, editTask.TaskId)
            : editTask.WorkingDirectory;
        var rewrites = new List<ArtifactPathRewrite>();
        // Distinct ignoring case means "Base.cdp" and "base.cdp" produce one copy.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var original = ResolveExisting(candidate, preferredRoots);
            if (original is null || rewrites.Any(r => string.Equals(r.OriginalPath, candidate, StringComparison.OrdinalIgnoreCase)))
                continue;
            // A relative working directory is placed beside each original, so originals in
            // different folders get different copy folders. For example, C:\m\base.cdp with
            // scenarios\a\t gives C:\m\scenarios\a\t\base.cdp.
            var targetDirectory = Path.IsPathRooted(workingDirectory)
                ? workingDirectory
                : Path.Combine(Path.GetDirectoryName(original)!, workingDirectory);
            var copy = Path.Combine(targetDirectory, Path.GetFileName(original));
            Directory.CreateDirectory(targetDirectory);
            // An existing copy is kept rather than overwritten, so a repeated call reuses the
            // earlier copy.
            if (!File.Exists(copy))
                File.Copy(original, copy);
            // The key is the candidate exactly as written, which may be relative, so
            // ApplyPathRewrites matches the same text that appears in the task.
            rewrites.Add(new ArtifactPathRewrite(candidate, copy));
        }
        return rewrites;
    }

    /// <summary>Points the task's model path and every matching metadata string at the copies.</summary>
    public static void ApplyPathRewrites(
        EmdsDbContext ctx,
        EmdsTask editTask,
        IReadOnlyList<ArtifactPathRewrite> rewrites)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(editTask);
        if (rewrites.Count == 0)
            return;
        // Attaching an untracked task lets the assignments below be tracked as changes; nothing is
        // saved here.
        if (!ctx.Tasks.Local.Contains(editTask))
            ctx.Tasks.Attach(editTask);

        var byOriginal = rewrites.ToDictionary(r => r.OriginalPath, r => r.ClonedPath, StringComparer.OrdinalIgnoreCase);
        if (editTask.ModelPath is { } modelPath && byOriginal.TryGetValue(modelPath, out var clonedModel))
            editTask.ModelPath = clonedModel;
        if (!string.IsNullOrWhiteSpace(editTask.Metadata))
        {
            var metadata = ScenarioTaskModelEditWriter.ParseObject(editTask.Metadata);
            Rewrite(metadata, byOriginal);
            editTask.Metadata = metadata.ToJsonString();
        }
        // UpdatedAt is set whenever there is at least one rewrite, even if no value matched.
        editTask.UpdatedAt = DateTime.UtcNow;
    }

    private static string? ResolveExisting(string path, IReadOnlyList<string> preferredRoots)
    {
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return null;
        // Rooted paths return their full form; relative ones return the root-combined path
        // unnormalised.
        if (Path.IsPathRooted(path))
            return File.Exists(path) ? Path.GetFullPath(path) : null;
        // Relative paths try the roots in order, and the first one under which the file exists
        // wins.
        return preferredRoots
            .Select(root => Path.Combine(root, path))
            .FirstOrDefault(File.Exists);
    }

    private static void CollectStrings(JsonNode? node, List<string> into)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (_, child) in o) CollectStrings(child, into);
                break;
            case JsonArray a:
                foreach (var child in a) CollectStrings(child, into);
                break;
            // Only string values are collected; object keys, numbers and booleans are ignored.
            case JsonValue v when v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s):
                into.Add(s);
                break;
        }
    }

    private static void Rewrite(JsonNode? node, IReadOnlyDictionary<string, string> byOriginal)
    {
        switch (node)
        {
            case JsonObject o:
                // Keys are copied with ToList because assigning o[key] while enumerating the
                // object would change it mid-loop.
                foreach (var key in o.Select(p => p.Key).ToList())
                {
                    // Only a whole string equal to an original is replaced; a path embedded in a
                    // longer string is left unchanged.
                    if (o[key] is JsonValue v && v.TryGetValue<string>(out var s) && byOriginal.TryGetValue(s, out var cloned))
                        o[key] = cloned;
                    else
                        Rewrite(o[key], byOriginal);
                }
                break;
            case JsonArray a:
                for (var i = 0; i < a.Count; i++)
                {
                    if (a[i] is JsonValue v && v.TryGetValue<string>(out var s) && byOriginal.TryGetValue(s, out var cloned))
                        a[i] = cloned;
                    else
                        Rewrite(a[i], byOriginal);
                }
                break;
        }
    }
}
