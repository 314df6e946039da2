using Emds.AddIn.Presentation;

namespace Emds.AddIn.Services;

/// <summary>
/// One ArcGIS project is one EMDS workspace. Every persisted reader/writer resolves its
/// database exclusively through this boundary; when the project association is unavailable,
/// EMDS reports that condition rather than creating or reading a replacement workspace.
/// </summary>
internal static class ProjectWorkspaceContext
{
    private static readonly object Gate = new();
    private static string? _currentProjectPath;
    private static long _generation;

    public static string? CurrentProjectPath
    {
        get { lock (Gate) return _currentProjectPath; }
    }

    public static long Generation
    {
        get { lock (Gate) return _generation; }
    }

    /// <summary>
    /// Every change bumps the generation, so holders of an older value can tell the project has
    /// switched.
    /// </summary>
    public static long SetCurrentProject(string? projectPath)
    {
        lock (Gate)
        {
            _currentProjectPath = WorkspaceProjectAssociationResolver.NormalizePath(projectPath);
            return ++_generation;
        }
    }

    public static long ClearCurrentProject(string? closedProjectPath)
    {
        lock (Gate)
        {
            // Closing some other project leaves the current one and the generation unchanged. A
            // blank closed path always clears.
            if (!string.IsNullOrWhiteSpace(closedProjectPath) &&
                !WorkspaceProjectAssociationResolver.SamePath(_currentProjectPath, closedProjectPath))
                return _generation;
            _currentProjectPath = null;
            return ++_generation;
        }
    }
}
