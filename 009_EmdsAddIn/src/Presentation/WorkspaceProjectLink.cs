using System.IO;

namespace Emds.AddIn.Presentation;

/// <summary>
/// One workspace's formally recorded project file, keyed by the EMDS workspace id. A workspace is
/// associated by identity, never by its Pro folder display name.
/// </summary>
public sealed record WorkspaceProjectCandidate(Guid WorkspaceId, string Name, string ProjectFile);

/// <summary>How the loaded Pro project relates to the set of recorded EMDS workspaces.</summary>
public sealed record WorkspaceProjectAssociation(
    WorkspaceProjectAssociationKind Kind,
    string? CurrentProjectPath,
    IReadOnlyList<WorkspaceProjectCandidate> Matches)
{
    /// <summary>The adopted workspace id when connected; otherwise empty (never a display name).</summary>
    public Guid? ActiveWorkspaceId =>
        Kind == WorkspaceProjectAssociationKind.Connected && Matches.Count == 1
            ? Matches[0].WorkspaceId
            : null;

    /// <summary>The adopted workspace name when connected, for DISPLAY only; empty otherwise.</summary>
    public string ActiveWorkspaceName =>
        Kind == WorkspaceProjectAssociationKind.Connected && Matches.Count == 1
            ? Matches[0].Name
            : string.Empty;
}

/// <summary>
/// Compares a Pro project file to the formally recorded project file of each EMDS workspace.
/// </summary>
public static class WorkspaceProjectAssociationResolver
{
    /// <summary>
    /// Resolves the association. The EMDS workspace is identified by its recorded project file, never by
    /// the Pro folder's leaf display name.
    /// </summary>
    public static WorkspaceProjectAssociation Resolve(
        string? currentProjectPath,
        IEnumerable<WorkspaceProjectCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // A missing or blank path means no project is loaded, and no candidates are checked.
        var normalizedCurrent = NormalizePath(currentProjectPath);
        if (normalizedCurrent is null)
            return new(WorkspaceProjectAssociationKind.NoProject, null, []);

        // Both sides are normalized and compared ignoring case, so file URIs, quotes and trailing
        // separators do not prevent a match.
        var matches = candidates
            .Where(candidate => string.Equals(
                normalizedCurrent,
                NormalizePath(candidate.ProjectFile),
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // When two or more workspaces record the same file, the result is Ambiguous and no
        // workspace id becomes active.
        var kind = matches.Length switch
        {
            0 => WorkspaceProjectAssociationKind.Independent,
            1 => WorkspaceProjectAssociationKind.Connected,
            _ => WorkspaceProjectAssociationKind.Ambiguous
        };
        // The stored current path is the normalized form, not the caller's text.
        return new(kind, normalizedCurrent, matches);
    }

    public static bool SamePath(string? left, string? right) =>
        string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);

    public static string? NormalizePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Quotes are stripped before parsing, so a quoted path matches the same path without
        // quotes.
        var trimmed = value.Trim().Trim('"');
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.IsFile)
            trimmed = uri.LocalPath;
        // Relative paths resolve against the process's current directory. If GetFullPath fails,
        // the trimmed text is compared as given.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed)); }
        catch { return Path.TrimEndingDirectorySeparator(trimmed); }
    }
}
