/*
 * Holds the fixed names and per-user locations the application uses. The project root sits under
 * the user's Documents folder, with the sessions folder and the master database path beneath it.
 * Project files are classed by a case-insensitive extension check. The path properties are
 * recomputed on every read, so nothing is cached.
 */
namespace Emds.Core;

public static class AppPaths
{
    public const string ProjectsFolderName = "EmdsProjects";

    /// <summary>
    /// Historical project root name that may still exist in upgraded
    /// workstation environments.
    /// </summary>
    public const string ProjectsFolderNameLegacy = "EmdsProjects9";
    public const string MasterDatabaseFileName = "emdsInfo.sqlite";
    public const string WorkspaceGeodatabaseName = "data.gdb";

    /// <summary>
    /// Supported GIS project file extensions.
    /// </summary>
    public static readonly IReadOnlyList<string> ArcGisProjectExtensions =
        new[] { ".aprx" };

    public static readonly IReadOnlyList<string> QgisProjectExtensions =
        new[] { ".qgz", ".qgs" };

    public static bool IsArcGisProject(string projectFile)
        => HasAnyExtension(projectFile, ArcGisProjectExtensions);

    public static bool IsQgisProject(string projectFile)
        => HasAnyExtension(projectFile, QgisProjectExtensions);

    /// <summary>
    /// Compares only the final extension, dot included, and ignores case. For example, "Map.QGZ"
    /// gives ".QGZ", which matches ".qgz", while "map.qgz.bak" gives ".bak", which matches nothing.
    /// A blank path, or a path with no extension, returns false before the list is scanned.
    /// </summary>
    private static bool HasAnyExtension(string path, IReadOnlyList<string> extensions)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return false;
        foreach (var supported in extensions)
            if (string.Equals(ext, supported, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public static string ProjectsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ProjectsFolderName);

    /// <summary>
    /// Per-session staging databases, one file per session, under the projects folder.
    /// </summary>
    public static string SessionsFolder => Path.Combine(ProjectsFolder, "sessions");

    public static string MasterDatabasePath => Path.Combine(ProjectsFolder, MasterDatabaseFileName);

    public static string MasterDatabaseConnectionString => $"Data Source={MasterDatabasePath}";
}
