using System.Data;
using System.Xml;
using Emds.Engines.Contracts;

namespace Emds.Engines.Adapters;

/// <summary>
/// Wraps executeZALLEVEX.exe, the external ZALLEVEX engine, for .NET 10 callers.
/// Spawns the EXE as a child process, passes parameters via temp files,
/// and reads the results XML back as a DataTable.
/// </summary>
public sealed class ZallevexEngineAdapter : IZallevexEngine
{
    private readonly string _engineDirectory;
    private readonly IProcessRunner _runner;

    public ZallevexEngineAdapter(string engineDirectory, IProcessRunner runner)
    {
        // Trailing separators are stripped so that Path.Combine and the quoted paths in the
        // command line never end up with a doubled or trailing slash; for example "C:\eng\"
        // becomes "C:\eng".
        _engineDirectory = engineDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        _runner = runner;
    }

    public async Task<ZallevexRunResult> RunAsync(
        string modelKslPath,
        DataTable inputTable,
        IReadOnlyList<string> mappingLines,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelKslPath)) throw new ArgumentException("Model path is required.", nameof(modelKslPath));
        // The path is wrapped in double quotes on the command line, so a quote inside it would end
        // the argument early and shift every later argument.
        if (modelKslPath.Contains('"')) throw new ArgumentException("Model path must not contain quotes.", nameof(modelKslPath));
        ArgumentNullException.ThrowIfNull(inputTable);
        ArgumentNullException.ThrowIfNull(mappingLines);

        // Generate unique working files in the engine dir.
        // Each run gets its own file names so concurrent invocations don't clobber each other.
        var runId = Guid.NewGuid().ToString("N")[..8];
        var inputPath   = Path.Combine(_engineDirectory, $"input_{runId}.xml");
        var mappingPath = Path.Combine(_engineDirectory, $"mapping_{runId}.txt");
        var outputPath  = Path.Combine(_engineDirectory, $"results_{runId}.xml");

        var exePath = Path.Combine(_engineDirectory, "executeZALLEVEX.exe");

        try
        {
            // Write input DataTable as XML with embedded schema (culture-neutral, .NET can round-trip).
            // DataTable is a sync API; wrap in sync writer.
            // Ensure the DataTable has a TableName; WriteXml needs one. Unnamed tables
            // are copied and written as "rSchema".
            var sourceTable = inputTable;
            // Renaming is done on a copy when the name is empty, so the caller's table is never
            // renamed; a named table is written as is, without copying.
            if (string.IsNullOrEmpty(sourceTable.TableName))
                sourceTable = inputTable.Copy();
            sourceTable.TableName = string.IsNullOrEmpty(sourceTable.TableName) ? "rSchema" : sourceTable.TableName;

            var settings = new XmlWriterSettings { Indent = false };
            await using (var fs = new FileStream(inputPath, FileMode.Create, FileAccess.Write))
            using (var xmlWriter = XmlWriter.Create(fs, settings))
            {
                sourceTable.WriteXml(xmlWriter, XmlWriteMode.WriteSchema);
            }

            // Write mapping file, one mapping entry per line.
            await File.WriteAllLinesAsync(mappingPath, mappingLines, ct);

            // Spawn executeZALLEVEX.exe via the IProcessRunner:
            //
            //   executeZALLEVEX.exe processlpa <inputXml> <mappingFile> <kslPath> --out <results.xml>
            var args = $"processlpa \"{inputPath}\" \"{mappingPath}\" \"{modelKslPath}\" --out \"{outputPath}\"";
            // The working directory is the engine directory, the same folder where the temp files
            // live, so the engine starts next to its own files.
            var exitCode = await _runner.RunAsync(exePath, args, _engineDirectory, ct);

            if (exitCode != 0)
                throw new InvalidOperationException($"executeZALLEVEX.exe exited with code {exitCode}.");

            // A zero exit code alone is not trusted; the results file must also exist before it is
            // read.
            if (!File.Exists(outputPath))
                throw new InvalidOperationException(
                    $"executeZALLEVEX.exe did not produce {outputPath}. The EXE may have failed to load the model — check stderr.");

            var resultsXml = await File.ReadAllTextAsync(outputPath, ct);
            var output = new DataTable();
            using (var sr = new StringReader(resultsXml))
            {
                try { output.ReadXml(sr); }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Could not parse executeZALLEVEX.exe output as DataTable XML. First 200 chars: {resultsXml[..Math.Min(200, resultsXml.Length)]}",
                        ex);
                }
            }

            var metadata = new Dictionary<string, string>
            {
                ["model_path"]   = modelKslPath,
                ["model_name"]   = Path.GetFileNameWithoutExtension(modelKslPath),
                ["record_count"] = output.Rows.Count.ToString(),
                ["fields_count"] = output.Columns.Count.ToString(),
            };

            // The metadata counts describe the parsed output table, not the input table.
            return new ZallevexRunResult(output, metadata);
        }
        finally
        {
            // Clean up working files. Best-effort — don't fail the run if cleanup fails.
            TryDelete(inputPath);
            TryDelete(mappingPath);
            TryDelete(outputPath);
        }
    }

    /// <summary>
    /// Calls executeZALLEVEX.exe getQuestions on a model file
    /// to enumerate the questions the model exposes.
    ///
    /// Engine writes the output file as ';;;'-separated questions; this
    /// method splits and returns the clean list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListQuestionsAsync(string modelKslPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelKslPath))
            throw new ArgumentException("Model path is required.", nameof(modelKslPath));
        if (modelKslPath.Contains('"'))
            throw new ArgumentException("Model path must not contain quotes.", nameof(modelKslPath));

        var runId = Guid.NewGuid().ToString("N")[..8];
        var outputPath = Path.Combine(_engineDirectory, $"questions_{runId}.txt");
        var exePath = Path.Combine(_engineDirectory, "executeZALLEVEX.exe");

        try
        {
            // getQuestions <kslModelPath> --out <results.txt>
            // Same --out convention as processlpa: results to a file.
            var args = $"getQuestions \"{modelKslPath}\" --out \"{outputPath}\"";
            var exit = await _runner.RunAsync(exePath, args, _engineDirectory, ct);
            if (exit != 0)
                throw new InvalidOperationException($"executeZALLEVEX.exe getQuestions exited with code {exit}.");

            if (!File.Exists(outputPath))
                throw new InvalidOperationException($"executeZALLEVEX.exe did not produce {outputPath}.");

            var raw = await File.ReadAllTextAsync(outputPath, ct);
            // RemoveEmptyEntries drops empty pieces between back-to-back separators, but pieces
            // made only of whitespace survive the split and are removed by the Length filter after
            // Trim.
            return raw.Split(";;;", StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => s.Trim())
                      // Guard against trailing whitespace/newlines from the engine's output.
                      .Where(s => s.Length > 0)
                      .ToList();
        }
        finally
        {
            TryDelete(outputPath);
        }
    }

    private static void TryDelete(string path)
    {
        // Every exception is swallowed here, so a locked or already removed file never hides the
        // result or the original exception of the run.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort cleanup */ }
    }
}
