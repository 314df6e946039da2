using System.IO;

namespace Emds.AddIn.Services;

/// <summary>
/// Finds the GDAL command-line tools (ogr2ogr, ogrinfo) and the environment they need. A GDAL
/// shipped beside the add-in comes first, then one on PATH. Windows names the tools with .exe;
/// other systems (e.g. Debian's gdal-bin: /usr/bin/ogr2ogr) without it.
/// </summary>
public static class GdalOverlaySupport
{
    /// <summary>
    /// The file name of a GDAL tool on this system: "ogr2ogr.exe" stays as it is on Windows and
    /// becomes "ogr2ogr" elsewhere.
    /// </summary>
    public static string ToolFileName(string name) =>
        OperatingSystem.IsWindows() || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name
            : name[..^".exe".Length];

    /// <summary>
    /// The paths where ogr2ogr may be, best first: in <paramref name="directory"/>, its gdal and
    /// gdal/bin folders, then in every PATH folder. Only folders that exist are named; the tool
    /// itself may still be missing, so callers check the file. Each path appears once.
    /// </summary>
    public static IEnumerable<string> CandidateExecutables(string directory)
    {
        string tool = ToolFileName("ogr2ogr.exe");
        var folders = new List<string>();
        if (!string.IsNullOrWhiteSpace(directory))
        {
            folders.Add(directory);
            folders.Add(Path.Combine(directory, "gdal"));
            folders.Add(Path.Combine(directory, "gdal", "bin"));
        }
        string? path = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(path))
            folders.AddRange(path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(folder => folder.Trim('"')));

        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (string folder in folders)
        {
            string full;
            try { full = Path.GetFullPath(folder); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (!Directory.Exists(full)) continue;
            string candidate = Path.Combine(full, tool);
            if (seen.Add(candidate)) yield return candidate;
        }
    }

    /// <summary>
    /// GDAL_DATA and PROJ_LIB/PROJ_DATA for the GDAL installation that holds
    /// <paramref name="executable"/>, taken from the data folders found beside it: gdal-data or
    /// share/gdal (GDAL_DATA) and proj/share, share/proj (PROJ, only with its proj.db), in the
    /// tool's folder or its parent. Empty when no such folder exists, so the tool keeps its own
    /// defaults.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildEnvironment(string executable)
    {
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        string? bin = Path.GetDirectoryName(Path.GetFullPath(executable));
        if (bin is null) return environment;
        string?[] roots = { bin, Path.GetDirectoryName(bin) };

        string? gdalData = roots.Where(root => root is not null)
            .SelectMany(root => new[]
            {
                Path.Combine(root!, "gdal-data"),
                Path.Combine(root!, "share", "gdal"),
                Path.Combine(root!, "gdal", "data"),
            })
            .FirstOrDefault(Directory.Exists);
        if (gdalData is not null) environment["GDAL_DATA"] = gdalData;

        string? projData = roots.Where(root => root is not null)
            .SelectMany(root => new[]
            {
                Path.Combine(root!, "proj", "share"),
                Path.Combine(root!, "share", "proj"),
                Path.Combine(root!, "proj"),
            })
            .FirstOrDefault(folder => File.Exists(Path.Combine(folder, "proj.db")));
        if (projData is not null)
        {
            // PROJ 9.1+ reads PROJ_DATA before PROJ_LIB; both are set so an inherited value of
            // either can't point the tool at another PROJ's database.
            environment["PROJ_LIB"] = projData;
            environment["PROJ_DATA"] = projData;
        }
        return environment;
    }
}
