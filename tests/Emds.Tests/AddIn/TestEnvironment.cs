using System.Runtime.CompilerServices;

namespace Emds.Tests.AddIn;

/// <summary>
/// Before any test runs, the test process gets per-user folders of its own in a fresh temp folder,
/// so nothing reads or writes the developer's real preferences (UiPreferences' ui-prefs.json
/// under LocalApplicationData, which on Linux follows XDG_DATA_HOME) or takes the real local-AI
/// lock (InsightAiRuntimeLock reads LOCALAPPDATA first). The folder is deleted when the process ends.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    /// <summary>What LocalApplicationData resolves to in this process.</summary>
    public static string DataHome { get; private set; } = "";

#pragma warning disable CA2255 // a test assembly's own process setup
    [ModuleInitializer]
    internal static void Isolate()
#pragma warning restore CA2255
    {
        Root = Directory.CreateTempSubdirectory("emds-tests-home-").FullName;
        DataHome = Path.Combine(Root, "data");
        // The folders must exist: GetFolderPath answers "" for a missing one, and UiPreferences
        // would then save to "Emds/ui-prefs.json" relative to the working directory.
        foreach (var (variable, folder) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config"), ("XDG_CACHE_HOME", "cache") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", DataHome);
        // My Documents (006 AppPaths' master database, EmdsProjects/emdsInfo.sqlite) follows the XDG
        // documents folder that user-dirs.dirs names; without it .NET answers "" here.
        File.WriteAllText(Path.Combine(Root, "config", "user-dirs.dirs"),
            $"XDG_DOCUMENTS_DIR=\"{Directory.CreateDirectory(Path.Combine(Root, "documents")).FullName}\"\n");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        };
    }
}
