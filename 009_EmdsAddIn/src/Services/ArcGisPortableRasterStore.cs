/*
 * Moves a raster between a file geodatabase and a portable workspace folder by running a Python
 * script under ArcGIS Pro's bundled Python as a child process. ExportAsync and ImportAsync resolve
 * paths under the workspace root and pass them to RunAsync with a mode, source, target, a
 * raster-info JSON path and an attribute-table JSON path. Export records the sidecar paths in the
 * dataset's extension data, and import reads them back.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using Emds.Core.Portability;

// ReSharper disable once CheckNamespace
namespace Emds.AddIn.Services;

/// <summary>
/// Exchanges a file geodatabase raster through ArcGIS Pro's native Python runtime.
/// </summary>
internal static class ArcGisPortableRasterStore
{
    public static async Task ExportAsync(string geodatabase,
        PortableDataset dataset, string root, CancellationToken ct)
    {
        var output = PortableWorkspaceArchive.ResolvePath(root, dataset.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The "N" format writes the id as 32 hex digits without hyphens, so each dataset gets its
        // own sidecar names under data/.
        var infoRelative = $"data/{dataset.Id:N}.raster.json";
        var ratRelative = $"data/{dataset.Id:N}.rat.json";
        await RunAsync("export", Path.Combine(geodatabase, dataset.Name), output,
            PortableWorkspaceArchive.ResolvePath(root, infoRelative),
            PortableWorkspaceArchive.ResolvePath(root, ratRelative), ct)
            .ConfigureAwait(true);
        dataset.ExtensionData ??= [];
        dataset.ExtensionData["raster_info_path"] = System.Text.Json.JsonSerializer
            .SerializeToElement(infoRelative);
        // The attribute-table file is recorded only if the script wrote it, under both keys, so
        // readers of either key find it.
        if (File.Exists(PortableWorkspaceArchive.ResolvePath(root, ratRelative)))
        {
            dataset.ExtensionData["raster_attribute_table"] = System.Text.Json.JsonSerializer
                .SerializeToElement(new { path = ratRelative, value_field = "Value" });
            dataset.ExtensionData["rat_path"] = System.Text.Json.JsonSerializer
                .SerializeToElement(ratRelative);
        }

        dataset.KeyFields = ["Value"];
    }

    public static async Task<string> ImportAsync(PortableDataset dataset,
        string root, string geodatabase, CancellationToken ct)
    {
        var target = Path.Combine(geodatabase, dataset.Name);
        // Lookup falls back to the same id-derived names that export uses, so datasets without
        // these keys still import.
        var info = dataset.ExtensionData?.TryGetValue("raster_info_path", out var i) == true
            ? i.GetString()! : $"data/{dataset.Id:N}.raster.json";
        // The order is raster_attribute_table.path, then rat_path, then the default name.
        var rat = dataset.ExtensionData?.TryGetValue("raster_attribute_table", out var r) == true
            ? r.GetProperty("path").GetString()!
            : dataset.ExtensionData?.TryGetValue("rat_path", out var p) == true
                ? p.GetString()! : $"data/{dataset.Id:N}.rat.json";
        await RunAsync("import", PortableWorkspaceArchive.ResolvePath(root, dataset.Path),
            target, PortableWorkspaceArchive.ResolvePath(root, info),
            PortableWorkspaceArchive.ResolvePath(root, rat), ct).ConfigureAwait(true);
        return target;
    }

    private static async Task RunAsync(string mode, string source, string target,
        string info, string rat, CancellationToken ct)
    {
        // The Python runtime is found relative to the folder of the assembly that defines Project,
        // and the script must sit in a Services folder beside this add-in's assembly.
        var proDirectory = Path.GetDirectoryName(typeof(ArcGIS.Desktop.Core.Project).Assembly.Location)!;
        var python = Path.Combine(proDirectory, "Python", "envs", "arcgispro-py3", "python.exe");
        var script = Path.Combine(Path.GetDirectoryName(typeof(ArcGisPortableRasterStore).Assembly.Location)!,
            "Services", "portable_raster.py");
        if (!File.Exists(python) || !File.Exists(script))
            throw new FileNotFoundException("Pro's native raster exchange runtime is unavailable.");
        var start = new ProcessStartInfo(python)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // ArgumentList passes each value as its own argument, so paths with spaces need no manual
        // quoting.
        foreach (var argument in (string[])[script, mode, source, target, info, rat])
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Could not start raster exchange.");
        // Both streams are read before waiting, because a child blocked on a full output pipe
        // would never exit.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException cancellation)
        {
            // On cancellation the whole process tree is killed and awaited, then the original
            // exception is rethrown with its stack trace kept.
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(true);
            ExceptionDispatchInfo.Capture(cancellation).Throw();
        }
        var output = await outputTask.ConfigureAwait(true);
        var error = await errorTask.ConfigureAwait(true);
        // A nonzero exit code raises an IOException that carries standard error followed by
        // standard output.
        if (process.ExitCode != 0) throw new IOException($"Native raster exchange failed: {error}\n{output}");
    }
}
