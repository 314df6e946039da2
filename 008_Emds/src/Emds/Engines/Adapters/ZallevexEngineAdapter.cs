using System.Data;
using System.Xml;
using Emds.Engines.Contracts;

namespace Emds.Engines.Adapters;

/// <summary>
/// Uniform adapter for any AgilEMDS analysis that runs through the
/// executeZALLEVEX.exe family (processlpa / getQuestions). Knows nothing about
/// QAT, Notification, or any other module — only "model + input table +
/// mapping lines → result DataTable".
/// </summary>
/// <remarks>
/// One instance per <c>engineDirectory</c> (the directory containing
/// executeZALLEVEX.exe). Filenames are synthesized with a per-call GUID so
/// concurrent runs from different modules can't collide; they're deleted
/// after the call regardless of success or failure.
/// </remarks>
public sealed class ZallevexEngineAdapter : IZallevexEngine
{
    private readonly string _engineDirectory;
    private readonly IProcessRunner _runner;

    public ZallevexEngineAdapter(string engineDirectory, IProcessRunner runner)
    {
        // Trailing separators are trimmed so the stored directory has one fixed form for both path
        // building and the working directory.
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
        if (inputTable is null) throw new ArgumentNullException(nameof(inputTable));
        if (mappingLines is null) throw new ArgumentNullException(nameof(mappingLines));

        // Per-call unique filenames, so that more than one ZALLEVEX invocation
        // can be in flight at a time.
        var token = Guid.NewGuid().ToString("N")[..8];
        var inputPath   = Path.Combine(_engineDirectory, $"input_{token}.xml");
        var mappingPath = Path.Combine(_engineDirectory, $"mapping_{token}.txt");
        var outputPath  = Path.Combine(_engineDirectory, $"results_{token}.xml");
        var exePath     = Path.Combine(_engineDirectory, "executeZALLEVEX.exe");

        try
        {
            // The engine reads input as a DataTable XML dump. Use the
            // caller's own table name if set; otherwise fall back to the
            // canonical 'rSchema' name. DataTable.WriteXml refuses to
            // serialize a table with an empty name, so an empty table name
            // needs to be filled in before serialization.
            var stampTable = inputTable;
            if (string.IsNullOrEmpty(stampTable.TableName))
            {
                // The copy keeps the caller's table from being renamed as a side effect.
                stampTable = inputTable.Copy();
                stampTable.TableName = "rSchema";
            }

            var xmlSettings = new XmlWriterSettings { Indent = false };
            // The XmlWriter is disposed before the file stream, so its buffered output is flushed
            // into the file before the stream closes.
            await using (var fs = new FileStream(inputPath, FileMode.Create, FileAccess.Write))
            using (var xw = XmlWriter.Create(fs, xmlSettings))
            {
                // The schema is written inline so column types travel with the rows.
                stampTable.WriteXml(xw, XmlWriteMode.WriteSchema);
            }

            await File.WriteAllLinesAsync(mappingPath, mappingLines, ct);

            var args = $"processlpa \"{inputPath}\" \"{mappingPath}\" \"{modelKslPath}\" --out \"{outputPath}\"";
            var exitCode = await _runner.RunAsync(exePath, args, _engineDirectory, ct);

            if (exitCode != 0)
                throw new InvalidOperationException($"executeZALLEVEX.exe exited with code {exitCode}.");

            // A zero exit code without an output file is still treated as a failure.
            if (!File.Exists(outputPath))
                throw new InvalidOperationException($"executeZALLEVEX.exe did not produce {outputPath}. The EXE may have failed to load the model — check stderr.");

            var xml = await File.ReadAllTextAsync(outputPath, ct);
            var outputTable = new DataTable();
            using (var sr = new StringReader(xml))
            {
                try
                {
                    outputTable.ReadXml(sr);
                }
                catch (Exception ex)
                {
                    // Only the first 200 characters go into the message, or fewer if the file is
                    // shorter.
                    throw new InvalidOperationException(
                        "Could not parse executeZALLEVEX.exe output as DataTable XML. First 200 chars: "
                        + xml[..Math.Min(200, xml.Length)], ex);
                }
            }

            var metadata = new Dictionary<string, string>
            {
                ["model_path"]    = modelKslPath,
                ["model_name"]    = Path.GetFileNameWithoutExtension(modelKslPath),
                ["record_count"]  = outputTable.Rows.Count.ToString(),
                ["fields_count"]  = outputTable.Columns.Count.ToString(),
            };
            return new ZallevexRunResult(outputTable, metadata);
        }
        finally
        {
            // The finally block runs on success, failure or cancellation. TryDelete swallows
            // errors, so cleanup never replaces the original exception.
            TryDelete(inputPath);
            TryDelete(mappingPath);
            TryDelete(outputPath);
        }
    }

    public async Task<IReadOnlyList<string>> ListQuestionsAsync(string modelKslPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelKslPath)) throw new ArgumentException("Model path is required.", nameof(modelKslPath));

        var token     = Guid.NewGuid().ToString("N")[..8];
        var outputPath = Path.Combine(_engineDirectory, $"questions_{token}.txt");
        var exePath    = Path.Combine(_engineDirectory, "executeZALLEVEX.exe");

        try
        {
            var args = $"getQuestions \"{modelKslPath}\" --out \"{outputPath}\"";
            var exitCode = await _runner.RunAsync(exePath, args, _engineDirectory, ct);

            if (exitCode != 0)
                throw new InvalidOperationException($"executeZALLEVEX.exe getQuestions exited with code {exitCode}.");
            if (!File.Exists(outputPath))
                throw new InvalidOperationException($"executeZALLEVEX.exe did not produce {outputPath}.");

            var raw = await File.ReadAllTextAsync(outputPath, ct);
            // Entries are trimmed and whitespace-only ones dropped. For example " q1 ;;; ;;;q2"
            // yields ["q1", "q2"].
            return raw.Split(new[] { ";;;" }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => s.Trim())
                      .Where(s => s.Length > 0)
                      .ToList();
        }
        finally
        {
            TryDelete(outputPath);
        }
    }

    /// <summary>
    /// If deletion fails, the file is left behind rather than raising an error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }
}
