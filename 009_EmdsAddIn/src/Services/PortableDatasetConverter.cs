using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Emds.Core.Portability;

namespace Emds.AddIn.Services;

/// <summary>
/// Converts vector datasets between the host-native, version-specific geodatabase format
/// and the neutral GeoPackage package. The embedded GDAL runtime is required at this
/// boundary; its presence is verified before an archive is considered complete.
/// </summary>
public sealed class PortableDatasetConverter
{
    /// <summary>
    /// Rasters go to the raster store. Each vector dataset is written as a package layer, its key
    /// column is recorded and the copy is checked against the source before the next dataset
    /// starts.
    /// </summary>
    public async Task ExportAsync(
        string geodatabase,
        IReadOnlyList<PortableDataset> datasets,
        string root,
        CancellationToken ct)
    {
        // A pure-raster workspace can be packaged and restored without requiring the GDAL
        // vector runtime merely because portability support was compiled into the add-in.
        string executable = datasets.Any(d => d.Kind != "raster") ? ResolveExecutable("ogr2ogr.exe") : "";
        foreach (PortableDataset dataset in datasets)
        {
            ct.ThrowIfCancellationRequested();
            if (dataset.Kind == "raster")
            {
                await ArcGisPortableRasterStore.ExportAsync(geodatabase, dataset, root, ct).ConfigureAwait(true);
                continue;
            }

            string target = PortableWorkspaceArchive.ResolvePath(root, dataset.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var args = new List<string> { "-f", "GPKG" };
            // Several datasets can share one package file, so a later dataset is added as a layer
            // to the existing file rather than starting a new one.
            if (File.Exists(target)) args.Add("-update");
            // Persisted Spatial Workspace datasets already carry EMDS's independent
            // portability key. ArcGIS object identifiers must never be exposed as that
            // archive contract, even when a source layer retains its stable identity.
            bool hasPortableKey = dataset.ExtensionData?.TryGetValue("has_portable_key", out JsonElement keyMarker) == true &&
                keyMarker.ValueKind == JsonValueKind.True;
            // Without a portable key, OBJECTID is copied into emds_feature_key, so both branches
            // give the package layer the same key column.
            args.AddRange(new[] { target, geodatabase, "-nln", dataset.TableName,
                "-sql", hasPortableKey ? $"SELECT * FROM {QuoteSql(dataset.Name)}"
                                       : $"SELECT *, OBJECTID AS emds_feature_key FROM {QuoteSql(dataset.Name)}",
                "-preserve_fid" });
            await RunAsync(executable, args, ct).ConfigureAwait(true);
            // Set only after ogr2ogr succeeds. Every exported vector layer is keyed by
            // emds_feature_key, whichever query produced it.
            dataset.KeyFields = new List<string> { "emds_feature_key" };
            // synthesizeKey must mirror the export query, or the source side of the check would
            // have no key column to match.
            await VerifyConversionAsync(executable, geodatabase, dataset.Name, target, dataset.TableName,
                synthesizeKey: !hasPortableKey, ct).ConfigureAwait(true);
        }
    }

    public async Task<IReadOnlyDictionary<string, string>> ImportAsync(
        PortableWorkspaceManifest manifest,
        string root,
        string geodatabase,
        CancellationToken ct)
    {
        string executable = manifest.Datasets.Any(d => d.Kind != "raster") ? ResolveExecutable("ogr2ogr.exe") : "";
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (PortableDataset dataset in manifest.Datasets)
        {
            if (dataset.Kind == "raster")
            {
                string rasterPath = await ArcGisPortableRasterStore.ImportAsync(dataset, root, geodatabase, ct)
                    .ConfigureAwait(true);
                if (!string.IsNullOrEmpty(dataset.SourcePath)) mapping[dataset.SourcePath] = rasterPath;
                mapping[dataset.Id.ToString()] = rasterPath;
                continue;
            }

            string targetName = dataset.TableName;
            // Accepts 1 to 160 characters that start with a letter or underscore, e.g. "roads_2"
            // but not "2roads". It runs before ogr2ogr touches the geodatabase.
            if (!System.Text.RegularExpressions.Regex.IsMatch(targetName, @"^[A-Za-z_][A-Za-z0-9_]{0,159}$"))
                throw new NotSupportedException($"Dataset name '{targetName}' cannot be represented safely in a file geodatabase.");

            // The selected file geodatabase is the current portable target. ArcGIS applies
            // its current space constraints and its native 3.2+ creation option here.
            var args = new List<string> { "-f", "OpenFileGDB", "-update", geodatabase,
                PortableWorkspaceArchive.ResolvePath(root, dataset.Path), dataset.TableName, "-nln", targetName,
                "-preserve_fid", "-lco", "TARGET_ARCGIS_VERSION=ARCGIS_PRO_3_2_OR_LATER" };
            await RunAsync(executable, args, ct).ConfigureAwait(true);
            // Checks in the reverse direction: the package layer is the source. No key is
            // synthesized because the package already carries emds_feature_key.
            await VerifyConversionAsync(executable,
                PortableWorkspaceArchive.ResolvePath(root, dataset.Path), dataset.TableName,
                geodatabase, targetName, synthesizeKey: false, ct).ConfigureAwait(true);
            string workspacePath = Path.Combine(geodatabase, targetName);
            // Restored projects usually retain the original cleaned input path. Preserve it as
            // the canonical source. The archive path suffix remains for stale or archive-relative
            // references, which would otherwise preview a different feature-class name.
            if (!string.IsNullOrEmpty(dataset.SourcePath)) mapping[dataset.SourcePath] = workspacePath;
            // Three keys resolve to the same feature class: the original source path, the archive
            // path with its layer name, and the dataset id. Later datasets overwrite equal keys.
            mapping[$"{dataset.Path}|layername={dataset.TableName}"] = workspacePath;
            mapping[dataset.Id.ToString()] = workspacePath;
        }
        return mapping;
    }

    /// <summary>
    /// Looks beside each candidate GDAL executable for the named tool and takes the first that
    /// exists. It throws rather than return a missing path.
    /// </summary>
    internal static string ResolveExecutable(string name)
    {
        string? assemblyDirectory = Path.GetDirectoryName(typeof(PortableDatasetConverter).Assembly.Location);
        string? found = GdalOverlaySupport.CandidateExecutables(assemblyDirectory!)
            .Select(p => Path.Combine(Path.GetDirectoryName(p)!, GdalOverlaySupport.ToolFileName(name)))
            .FirstOrDefault(File.Exists);
        return found ?? throw new FileNotFoundException(
            $"An installed GDAL runtime providing {name} is required for workspace portability.");
    }

    /// <summary>
    /// Embedded quotes are doubled, e.g. a"b becomes "a""b".
    /// </summary>
    private static string QuoteSql(string identifier) => $"\"{identifier.Replace("\"", "\"\"")}\"";

    /// <summary>
    /// Both layers are dumped to GeoJSON sequences in a private temp folder and compared by key,
    /// then field names and types are compared. The folder is deleted even when a check throws.
    /// </summary>
    private static async Task VerifyConversionAsync(
        string executable,
        string source,
        string sourceLayer,
        string destination,
        string destinationLayer,
        bool synthesizeKey,
        CancellationToken ct)
    {
        // A native geodatabase is product-specific. GDAL must leave to ArcGIS the
        // shape-length/area fields that it updates for the selected format. Therefore this
        // verification deliberately compares the designated key, geometry and tabular
        // attributes, not ArcGIS's derived geometric bookkeeping.
        string staging = Path.Combine(Path.GetTempPath(), $"emds-vector-check-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        try
        {
            string sourceJson = Path.Combine(staging, "source.geojsonl");
            string destinationJson = Path.Combine(staging, "destination.geojsonl");
            string sourceSql = synthesizeKey
                ? $"SELECT *, OBJECTID AS emds_feature_key FROM {QuoteSql(sourceLayer)}"
                : $"SELECT * FROM {QuoteSql(sourceLayer)}";
            await RunAsync(executable, new[] { "-f", "GeoJSONSeq", sourceJson, source, "-sql", sourceSql }, ct);
            await RunAsync(executable,
                new[] { "-f", "GeoJSONSeq", destinationJson, destination, destinationLayer }, ct);
            Dictionary<string, string> left = Fingerprints(sourceJson, ct);
            Dictionary<string, string> right = Fingerprints(destinationJson, ct);
            // Equal counts plus a matching digest for every source key means no feature was lost,
            // added or altered.
            if (left.Count != right.Count || left.Any(pair =>
                    !right.TryGetValue(pair.Key, out string? digest) || digest != pair.Value))
                throw new InvalidDataException($"Dataset '{sourceLayer}' changed feature keys, geometry or attribute values during conversion.");

            // Feature-count equality alone permits false successes when columns have the same
            // identifier with incompatible domains, e.g. text stored where a restored tool now
            // requires a numeric value. Compare field identity and host-canonical type too.
            string inspector = Path.Combine(Path.GetDirectoryName(executable)!, GdalOverlaySupport.ToolFileName("ogrinfo.exe"));
            // Destination fields are indexed by name, case-insensitively, so a change in name case
            // alone is not a mismatch.
            var sourceFields = await FieldTypesAsync(inspector, destination, destinationLayer, ct);
            foreach (var (name, type) in await FieldTypesAsync(inspector, source, sourceLayer, ct))
            {
                // Fields present only in the destination are not examined. Only source fields must
                // survive with the same type.
                if (name.Equals("OBJECTID", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Shape_Length", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Shape_Area", StringComparison.OrdinalIgnoreCase)) continue;
                if (!sourceFields.TryGetValue(name, out string? target) || type != target)
                    throw new InvalidDataException($"Dataset field '{name}' changed type during conversion.");
            }
        }
        finally { Directory.Delete(staging, recursive: true); }
    }

    /// <summary>
    /// Field name to OGR type name of the layer, from ogrinfo's JSON; a GDAL before 3.7 refuses -json, and
    /// then the same names and types are read from its text summary ("NAME: String (0.0)").
    /// </summary>
    private static async Task<Dictionary<string, string>> FieldTypesAsync(string inspector, string path, string layer, CancellationToken ct)
    {
        try
        {
            using JsonDocument info = JsonDocument.Parse(await RunAsync(inspector, new[] { "-so", "-json", path, layer }, ct));
            return info.RootElement.GetProperty("layers")[0].GetProperty("fields").EnumerateArray().ToDictionary(
                f => f.GetProperty("name").GetString()!, f => f.GetProperty("type").GetString()!, StringComparer.OrdinalIgnoreCase);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("-json", StringComparison.Ordinal))
        {
            return System.Text.RegularExpressions.Regex.Matches(await RunAsync(inspector, new[] { "-so", path, layer }, ct),
                    @"^(?<name>[^:\s]+): (?<type>\w+) \(", System.Text.RegularExpressions.RegexOptions.Multiline)
                .ToDictionary(m => m.Groups["name"].Value, m => m.Groups["type"].Value, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Each line holds one feature. A missing or null key throws, and so does a repeated key,
    /// because one digest per key could not tell the duplicates apart.
    /// </summary>
    private static Dictionary<string, string> Fingerprints(string path, CancellationToken ct)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in File.ReadLines(path))
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(line)) continue;
            using JsonDocument document = JsonDocument.Parse(line.TrimStart('\u001E'));
            JsonElement root = document.RootElement;
            JsonElement properties = root.GetProperty("properties");
            var key = properties.EnumerateObject()
                .FirstOrDefault(p => p.Name.Equals("emds_feature_key", StringComparison.OrdinalIgnoreCase));
            if (key.Name is null || key.Value.ValueKind == JsonValueKind.Null)
                throw new InvalidDataException("A dataset has no stable feature key.");
            string identity = Canonical(key.Value);
            // The key also appears inside the attribute text, so a changed key value changes the
            // digest too.
            string attributes = Canonical(properties);
            string geometry = Canonical(root.GetProperty("geometry"));
            if (!result.TryAdd(identity, Convert.ToHexStringLower(SHA256.HashData(
                Encoding.UTF8.GetBytes($"{attributes}|{geometry}")))))
                throw new InvalidDataException("A dataset has duplicated stable feature keys.");
        }
        return result;
    }

    /// <summary>
    /// Property names are lowercased and sorted, and the bookkeeping fields are dropped at every
    /// depth. Name case and column order therefore never change a digest.
    /// </summary>
    private static string Canonical(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                return "{" + string.Join(",", value.EnumerateObject()
                    // These are format bookkeeping, not dataset content.
                    .Where(p => !p.Name.Equals("OBJECTID", StringComparison.OrdinalIgnoreCase) &&
                                !p.Name.Equals("Shape_Length", StringComparison.OrdinalIgnoreCase) &&
                                !p.Name.Equals("Shape_Area", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(p => $"{JsonSerializer.Serialize(p.Name.ToLowerInvariant())}:{Canonical(p.Value)}"))
                    + "}";
            case JsonValueKind.Array:
                return "[" + string.Join(",", value.EnumerateArray().Select(Canonical)) + "]";
            case JsonValueKind.Number:
                // Numbers are normalized so formats that write them differently agree: 1.50 and
                // 1.5 both give "1.5", and 1e2 gives "100". Values beyond decimal range fall back
                // to round-trip double text.
                return value.TryGetDecimal(out decimal exact)
                    ? exact.ToString("G29", CultureInfo.InvariantCulture)
                    : value.GetDouble().ToString("R", CultureInfo.InvariantCulture);
            default:
                return value.GetRawText();
        }
    }

    /// <summary>
    /// Arguments are passed through ArgumentList. A non-zero exit throws with both streams
    /// included.
    /// </summary>
    private static async Task<string> RunAsync(string executable, IEnumerable<string> arguments, CancellationToken ct)
    {
        // ArgumentList preserves argument boundaries while using the host quoting rules.
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        foreach (KeyValuePair<string, string> pair in GdalOverlaySupport.BuildEnvironment(executable))
            startInfo.Environment[pair.Key] = pair.Value;
        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start GDAL.");
        // Both streams are drained before waiting, so a child that fills a pipe cannot stall the
        // wait.
        Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
        Task<string> stderrTask = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(ct).ConfigureAwait(true); }
        catch (OperationCanceledException)
        {
            // The tree is killed and awaited before rethrowing, so no GDAL process keeps writing
            // after cancellation.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(true);
            throw;
        }
        string stdout = await stdoutTask.ConfigureAwait(true);
        string stderr = await stderrTask.ConfigureAwait(true);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Dataset conversion failed ({process.ExitCode}): {stderr}\n{stdout}");
        return stdout;
    }
}
