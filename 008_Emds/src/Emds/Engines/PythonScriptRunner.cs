/*
 * Launches a Python interpreter as a child process for a script step, writes a payload to its
 * stdin, captures stdout as text and stderr as lines, and turns exit codes and timeouts into
 * exceptions. Both public entry points go through RunCoreAsync. RunAsync pipes the serialized
 * workflow variables. RunV2Async first has PythonSqliteTransport validate the script path and
 * prepare an execution directory, then pipes the manifest JSON, trims the environment to an
 * allow-list and caps stdout, and finally deserializes stdout into a result manifest whose outputs
 * the transport checks. Three pump tasks run concurrently and share the stdout builder and stderr
 * list under locks.
 */
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Emds.Engines.Contracts;

namespace Emds.Engines;

/// <summary>
/// Windows-first Python step execution over stdin/stdout doc piping.
/// This engine intentionally shells out to a Python interpreter rather than embedding CPython.
/// </summary>
public sealed class PythonScriptRunner : IPythonScriptEngine
{
    /// <summary>
    /// The child reads these environment variables. The variables one is always set; the invocation
    /// one is set only on the v2 path, where it carries the same manifest JSON that is sent on
    /// stdin.
    /// </summary>
    public const string WorkflowVariablesEnvVar = "EMDS_WORKFLOW_VARIABLES_JSON";
    public const string WorkflowInvocationEnvVar = "EMDS_WORKFLOW_INVOCATION_JSON";

    /// <summary>
    /// Null when the constructor got null or whitespace, otherwise the trimmed value;
    /// ResolvePythonExecutable uses it only when a request names no interpreter.
    /// </summary>
    private readonly string? _defaultPythonExecutable;

    public PythonScriptRunner(string? defaultPythonExecutable = null)
    {
        _defaultPythonExecutable = string.IsNullOrWhiteSpace(defaultPythonExecutable)
            ? null
            : defaultPythonExecutable.Trim();
    }

    public Task<PythonScriptRunResult> RunAsync(
        PythonScriptRequest request,
        Action<string?>? logLine = null,
        CancellationToken ct = default)
    {
        // Here the same variables JSON is both the stdin payload and the environment value, and no
        // invocation payload, stdout limit or environment restriction applies.
        var variablesPayload = SerializeWorkflowVariables(request.WorkflowVariables);
        return RunCoreAsync(request, variablesPayload, variablesPayload, invocationPayload: null, maxStdoutBytes: null, sanitizeEnvironment: false, logLine, ct);
    }

    /// <summary>
    /// Runs one TaskSpec v2 invocation with bounded stdout, a timeout,
    /// process-tree termination, and validation of the SQLite outputs.
    /// </summary>
    public async Task<PythonTaskV2RunResult> RunV2Async(
        PythonTaskV2Request request,
        Action<string?>? logLine = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation comes first, so Prepare is never reached for a rejected script path.
        var scriptPath = PythonSqliteTransport.ValidateScriptPath(request.ScriptPath, request.AllowedScriptRoots);
        // A new GUID in "D" format (36 characters with hyphens), lower-cased; it is passed to
        // Prepare and returned in the result.
        var invocationId = Guid.NewGuid().ToString("D").ToLowerInvariant();
        var prepared = PythonSqliteTransport.Prepare(request, invocationId);
        var variablesPayload = SerializeWorkflowVariables(request.WorkflowVariables);
        // The request is rewrapped so RunCoreAsync uses the validated script path and runs in the
        // prepared execution directory instead of any caller working directory.
        var runRequest = new PythonScriptRequest(
            scriptPath,
            request.Arguments,
            prepared.ExecutionDirectory,
            request.ExtraEnvironment,
            request.PythonExecutable,
            request.TimeoutSeconds,
            request.WorkflowVariables);
        PythonScriptRunResult result;
        try
        {
            // On this path both stdin and the invocation environment variable receive the manifest
            // JSON, while the variables environment variable still gets the serialized workflow
            // variables.
            result = await RunCoreAsync(
                runRequest,
                prepared.ManifestJson,
                variablesPayload,
                prepared.ManifestJson,
                maxStdoutBytes: request.Limits.MaxStdoutBytes,
                sanitizeEnvironment: true,
                logLine,
                ct).ConfigureAwait(false);
        }
        catch (PythonTaskV2Exception)
        {
            // Rethrown unchanged so codes raised inside RunCoreAsync, such as
            // PYV2_STDOUT_TOO_LARGE, keep their own code.
            throw;
        }
        catch (PythonScriptRunException ex)
        {
            // Launch failures, non-zero exits and timeouts surface as PYV2_PROCESS_FAILED with the
            // original as the inner exception; caller cancellation is an
            // OperationCanceledException and passes through.
            throw new PythonTaskV2Exception("PYV2_PROCESS_FAILED", ex.Message, ex);
        }

        if (string.IsNullOrWhiteSpace(result.Stdout))
        {
            throw new PythonTaskV2Exception("PYV2_MISSING_STDOUT", "Python v2 script emitted no result manifest on stdout.");
        }

        // ParsedStdout is null when stdout was not a single JSON value, so this rejects
        // unparseable text, two concatenated objects, and valid JSON that is an array or scalar.
        if (result.ParsedStdout is not { ValueKind: JsonValueKind.Object })
        {
            throw new PythonTaskV2Exception("PYV2_INVALID_STDOUT", "Python v2 stdout must contain exactly one JSON object.");
        }

        PythonTaskV2ResultManifest manifest;
        try
        {
            // Property names must match the manifest's casing exactly; a literal null document is
            // turned into a JsonException so it reports as PYV2_INVALID_STDOUT.
            manifest = JsonSerializer.Deserialize<PythonTaskV2ResultManifest>(
                result.Stdout,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = false })
                ?? throw new JsonException("The result manifest was null.");
        }
        catch (JsonException ex)
        {
            throw new PythonTaskV2Exception("PYV2_INVALID_STDOUT", "Python v2 stdout is not a valid result manifest.", ex);
        }

        var diagnostics = new List<PythonTaskV2Diagnostic>();
        // ReadAndValidateOutputs receives the diagnostics list to fill, and that same list is
        // returned in the result.
        var outputs = PythonSqliteTransport.ReadAndValidateOutputs(request, manifest, prepared, diagnostics);
        // Clone yields an element that does not depend on the document it came from; missing or
        // null metrics become an empty object {}.
        var metrics = manifest.Metrics.ValueKind == JsonValueKind.Object
            ? manifest.Metrics.Clone()
            : JsonSerializer.SerializeToElement(new Dictionary<string, object?>());
        // Metrics that are present but not an object, such as an array or number, are rejected;
        // only absent or null metrics fall back to the empty object.
        if (manifest.Metrics.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
                and not JsonValueKind.Object)
        {
            throw new PythonTaskV2Exception("PYV2_INVALID_METRICS", "Python v2 metrics must be a JSON object.");
        }

        return new PythonTaskV2RunResult(
            invocationId,
            prepared.ExecutionDirectory,
            prepared.OutputDatabasePath,
            outputs,
            metrics,
            diagnostics,
            result);
    }

    private async Task<PythonScriptRunResult> RunCoreAsync(
        PythonScriptRequest request,
        string stdinPayload,
        string variablesPayload,
        string? invocationPayload,
        int? maxStdoutBytes,
        bool sanitizeEnvironment,
        Action<string?>? logLine,
        CancellationToken ct)
    {
        // The path is resolved to an absolute path again here, even on the v2 route, and must name
        // an existing file.
        var scriptPathRaw = (request.ScriptPath ?? string.Empty).Trim();
        if (scriptPathRaw.Length == 0)
            throw new PythonScriptRunException("No Python script path was provided.");

        var scriptResolved = Path.GetFullPath(scriptPathRaw);
        if (!File.Exists(scriptResolved))
            throw new PythonScriptRunException($"Python script not found: {scriptResolved}");

        var pythonExe = ResolvePythonExecutable(request.PythonExecutable);

        string? workingDirectory = null;
        // A blank working directory leaves the child in the current process's directory; a
        // non-blank one must already exist.
        var wd = (request.WorkingDirectory ?? string.Empty).Trim();
        if (wd.Length > 0)
        {
            var wdResolved = Path.GetFullPath(wd);
            if (!Directory.Exists(wdResolved))
                throw new PythonScriptRunException($"Working directory does not exist: {wdResolved}");
            workingDirectory = wdResolved;
        }

        // Redirection and the Environment dictionary require UseShellExecute false. Stdin is UTF-8
        // without a byte-order mark, so a script parsing JSON from stdin sees no leading BOM.
        var startInfo = new ProcessStartInfo
        {
            FileName = pythonExe,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
        };
        if (workingDirectory is not null)
            startInfo.WorkingDirectory = workingDirectory;

        // ArgumentList quotes each entry, so an argument containing spaces reaches the script as
        // one argv item; the script path comes before the caller's arguments.
        startInfo.ArgumentList.Add(scriptResolved);
        foreach (var arg in request.Arguments ?? Array.Empty<string>())
            startInfo.ArgumentList.Add(arg);

        // Restriction runs before extra variables are applied, so ExtraEnvironment entries survive
        // even when their names are outside the allow-list.
        if (sanitizeEnvironment)
            RestrictEnvironment(startInfo.Environment);

        foreach (var kv in request.ExtraEnvironment ?? new Dictionary<string, string>())
        {
            // Empty names and names containing '=' are skipped because an environment block cannot
            // hold them; a null value becomes an empty string.
            if (!string.IsNullOrEmpty(kv.Key) && !kv.Key.Contains('='))
                startInfo.Environment[kv.Key] = kv.Value ?? string.Empty;
        }

        // A caller-provided PYTHONIOENCODING is kept, but PYTHONUNBUFFERED and the variables entry
        // always overwrite whatever the caller set.
        if (!startInfo.Environment.ContainsKey("PYTHONIOENCODING"))
            startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        startInfo.Environment["PYTHONUNBUFFERED"] = "1";
        startInfo.Environment[WorkflowVariablesEnvVar] = variablesPayload;
        if (invocationPayload is not null)
            startInfo.Environment[WorkflowInvocationEnvVar] = invocationPayload;

        // This list is only reported in the result; the process itself is started from
        // ArgumentList.
        var command = new List<string>(2 + (request.Arguments?.Count ?? 0)) { pythonExe, scriptResolved };
        if (request.Arguments is not null) command.AddRange(request.Arguments);

        using var process = new Process { StartInfo = startInfo };
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Start throws a Win32Exception when, for example, the interpreter cannot be found;
            // the catch below rewraps it with the interpreter name.
            if (!process.Start())
                throw new PythonScriptRunException($"Failed to launch Python interpreter '{pythonExe}'.");
        }
        catch (Exception ex) when (ex is not PythonScriptRunException)
        {
            throw new PythonScriptRunException($"Failed to launch Python interpreter '{pythonExe}': {ex.Message}", ex);
        }

        var stdoutText = new StringBuilder();
        var stderrLines = new List<string>();
        // An int so the stdout pump can set it with Interlocked; it is read only after the pumps
        // are drained.
        var stdoutLimitExceeded = 0;
        // All three pumps start before waiting for exit, so that neither output pipe fills up and
        // blocks the child while stdin is still being written.
        var stdoutTask = PumpStdoutAsync(process, stdoutText, maxStdoutBytes, () => Interlocked.Exchange(ref stdoutLimitExceeded, 1));
        var stderrTask = PumpStderrAsync(process, stderrLines, logLine);
        var stdinTask = WriteStdinAsync(process, stdinPayload);

        // The linked source fires on caller cancellation or on the timeout; the catch tells the
        // two apart by checking the caller's token.
        using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var normalizedTimeoutSeconds = NormalizeTimeout(request.TimeoutSeconds);
        if (normalizedTimeoutSeconds is { } timeoutSeconds)
            waitCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

        try
        {
            await process.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            TryKillProcessTree(process);
            await DrainAsync(stdoutTask, stderrTask, stdinTask).ConfigureAwait(false);
            // If the caller canceled, OperationCanceledException propagates after the tree is
            // killed; only a timeout becomes a PythonScriptRunException.
            ct.ThrowIfCancellationRequested();
            var timeoutMsg = $"Python script timed out after {request.TimeoutSeconds} seconds: {scriptResolved}";
            var lastErr = LastStderrLine(stderrLines);
            if (lastErr.Length > 0)
                timeoutMsg += ": " + lastErr;
            throw new PythonScriptRunException(timeoutMsg);
        }

        // WaitForExitAsync can finish before the pumps reach end of stream, so the buffers are
        // read only after the drain, which is capped at two seconds.
        await DrainAsync(stdoutTask, stderrTask, stdinTask).ConfigureAwait(false);
        stopwatch.Stop();

        string stdout;
        lock (stdoutText)
            stdout = stdoutText.ToString();
        string stderr;
        lock (stderrLines)
            stderr = string.Join('\n', stderrLines);

        // This check precedes the exit-code check, so oversized stdout reports
        // PYV2_STDOUT_TOO_LARGE even if the script also failed; with a null limit on the RunAsync
        // path it never fires.
        if (stdoutLimitExceeded != 0)
            throw new PythonTaskV2Exception("PYV2_STDOUT_TOO_LARGE", $"Python stdout exceeded the {maxStdoutBytes} byte manifest limit.");

        JsonElement? parsedStdout = null;
        // Stdout that is not one JSON value leaves parsedStdout null instead of failing, and the
        // raw text is still returned.
        var stdoutTrimmed = stdout.Trim();
        if (stdoutTrimmed.Length > 0)
        {
            try
            {
                using var doc = JsonDocument.Parse(stdoutTrimmed);
                // Clone is needed because the document is disposed when this block ends.
                parsedStdout = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                parsedStdout = null;
            }
        }

        // A non-zero exit throws even when stdout held valid JSON; the message appends the last
        // non-blank stderr line.
        if (process.ExitCode != 0)
        {
            var lastErr = LastStderrLine(stderrLines);
            var exitMsg = $"Python script '{Path.GetFileName(scriptResolved)}' exited with code {process.ExitCode}";
            if (lastErr.Length > 0)
                exitMsg += ": " + lastErr;
            throw new PythonScriptRunException(exitMsg);
        }

        return new PythonScriptRunResult(
            process.ExitCode,
            stdout,
            stderr,
            parsedStdout,
            stopwatch.Elapsed.TotalSeconds,
            command);
    }

    /// <summary>
    /// The order is: the request's interpreter, then the constructor default, then two fixed
    /// install paths under Program Files on C: and D:, then the bare name python. A configured
    /// value that is not an existing file, such as py, is passed through unchanged for the OS to
    /// search.
    /// </summary>
    private string ResolvePythonExecutable(string? configured)
    {
        var normalizedConfigured = (configured ?? string.Empty).Trim();
        if (normalizedConfigured.Length > 0)
        {
            if (File.Exists(normalizedConfigured))
                return Path.GetFullPath(normalizedConfigured);
            return normalizedConfigured;
        }

        if (_defaultPythonExecutable is not null)
            return _defaultPythonExecutable;

        var probeRoots = new[]
        {
            @"C:\Program Files\ArcGIS\Pro",
            @"D:\Program Files\ArcGIS\Pro"
        };
        foreach (var root in probeRoots)
        {
            var candidate = Path.Combine(root, @"bin\Python\envs\arcgispro-py3\python.exe");
            if (File.Exists(candidate))
                return candidate;
        }

        return "python";
    }

    private static double? NormalizeTimeout(double? seconds)
    {
        // Null, NaN, infinity, zero, negatives and values whose milliseconds reach int.MaxValue
        // (about 24.8 days) mean no timeout. For example, 30 stays 30, but 3e6 seconds is 3e9 ms
        // and is dropped.
        if (seconds is not { } value || !double.IsFinite(value) || value <= 0 || value * 1000 >= int.MaxValue)
            return null;
        return value;
    }

    private static async Task PumpStdoutAsync(
        Process process,
        StringBuilder sink,
        int? maxBytes,
        Action limitExceeded)
    {
        // Reads characters, not lines, so output without newlines still counts toward the limit.
        var buffer = new char[4096];
        long bytesRead = 0;
        var exceeded = false;
        while (true)
        {
            var read = await process.StandardOutput.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            if (read <= 0)
                return;
            // The limit is counted in UTF-8 bytes of the decoded text; a 4096-character chunk of
            // 'é' counts as 8192 bytes.
            bytesRead += Encoding.UTF8.GetByteCount(buffer, 0, read);
            // With a 10000-byte limit and full 4096-byte chunks, the third chunk reaches 12288 and
            // is dropped, leaving 8192 kept. Reading continues after that so the child never
            // blocks on a full pipe, and the callback fires once.
            if (maxBytes is { } limit && bytesRead > limit)
            {
                if (!exceeded)
                {
                    exceeded = true;
                    limitExceeded();
                }
                continue;
            }
            lock (sink)
                sink.Append(buffer, 0, read);
        }
    }

    private static void RestrictEnvironment(IDictionary<string, string> environment)
    {
        // Names are compared case-insensitively, matching Windows environment variable names.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PATH", "PATHEXT", "SYSTEMROOT", "WINDIR", "TEMP", "TMP",
            "HOME", "USERPROFILE", "LOCALAPPDATA", "APPDATA", "PROGRAMFILES",
            "PROGRAMFILES(X86)", "PROCESSOR_ARCHITECTURE"
        };
        var preserved = environment
            .Where(kv => allowed.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // Clearing and then re-adding removes every inherited variable that is not in the set.
        environment.Clear();
        foreach (var (key, value) in preserved)
            environment[key] = value;
    }

    private static async Task PumpStderrAsync(Process process, List<string> lines, Action<string?>? logLine)
    {
        while (true)
        {
            // Stored under the list's lock because LastStderrLine and the final join read the same
            // list.
            var line = await process.StandardError.ReadLineAsync().ConfigureAwait(false);
            if (line is null)
                break;
            lock (lines)
                lines.Add(line);
            if (logLine is not null)
            {
                // A throwing log callback is swallowed so it cannot stop stderr from being
                // drained.
                try { logLine(line); } catch { }
            }
        }
    }

    private static async Task WriteStdinAsync(Process process, string payload)
    {
        try
        {
            await process.StandardInput.WriteAsync(payload).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // Some tools close stdin early; output capture still decides success.
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            // Closing stdin gives the script end of input, which it may be waiting for before it
            // produces output.
            try { process.StandardInput.Close(); } catch { }
        }
    }

    private static async Task DrainAsync(params Task[] pumps)
    {
        try
        {
            // WaitAsync stops waiting after two seconds but does not stop the pumps; a timeout or
            // a pump fault is swallowed by the catch.
            await Task.WhenAll(pumps).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch
        {
            // Stream pumps complete when pipes close; a bounded wait avoids a hostile pipe keeping a canceled workflow alive.
        }
    }

    private static string LastStderrLine(List<string> lines)
    {
        lock (lines)
        {
            // Scans backwards to skip trailing blank lines; returns empty when the list is empty
            // or every line is blank.
            for (var i = lines.Count - 1; i >= 0; i--)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                    return lines[i];
            }
        }
        return string.Empty;
    }

    private static void TryKillProcessTree(Process process)
    {
        // Killing the whole tree also ends processes the script started; errors, such as the
        // process having already exited, are ignored.
        try { process.Kill(entireProcessTree: true); } catch { }
    }

    public static string SerializeWorkflowVariables(IReadOnlyDictionary<string, object?>? variables)
    {
        // Null or empty input yields {}; each value goes through ToJsonSafe first.
        var safe = new Dictionary<string, object?>(variables != null ? variables.Count : 0);
        if (variables is not null)
        {
            foreach (var kv in variables)
                safe[kv.Key] = ToJsonSafe(kv.Value);
        }
        return JsonSerializer.Serialize(safe);
    }

    private static object? ToJsonSafe(object? value, int depth = 0)
    {
        // Past depth 8, nested values collapse to their ToString text, which bounds recursion on
        // deep or self-referencing graphs.
        if (depth > 8)
            return value?.ToString();
        // Case order matters. Non-finite numbers are caught first because JSON has no NaN, so
        // double.NaN becomes "NaN". string precedes IEnumerable, which it implements, and
        // dictionaries precede IEnumerable so they become objects rather than arrays of entries.
        return value switch
        {
            null => null,
            float f when !float.IsFinite(f) => f.ToString(CultureInfo.InvariantCulture),
            double d when !double.IsFinite(d) => d.ToString(CultureInfo.InvariantCulture),
            DateTime dt => dt.ToString("o"),
            string or bool or sbyte or byte or short or ushort or int or uint or long or ulong or decimal or float or double => value,
            JsonElement => value,
            IReadOnlyDictionary<string, object?> ro =>
                ro.ToDictionary(kv => kv.Key, kv => ToJsonSafe(kv.Value, depth + 1)),
            IDictionary dict =>
                dict.Cast<DictionaryEntry>().Aggregate(new Dictionary<string, object?>(), (acc, e) =>
                {
                    // A null key becomes the empty string, and keys whose ToString results collide
                    // overwrite earlier entries.
                    acc[e.Key?.ToString() ?? string.Empty] = ToJsonSafe(e.Value, depth + 1);
                    return acc;
                }),
            System.Collections.IEnumerable enumerable =>
                enumerable.Cast<object?>().Select(v => ToJsonSafe(v, depth + 1)).ToList(),
            _ => value.ToString()
        };
    }

    public static IReadOnlyList<string> SplitArguments(string? text)
    {
        // Splits on whitespace outside quotes. Single or double quotes group text and are removed,
        // only the matching quote closes a group, and there is no escape character: a 'b c' "d'e"
        // gives a, b c and d'e.
        var normalized = (text ?? string.Empty).Trim();
        if (normalized.Length == 0)
            return Array.Empty<string>();

        var args = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        char quote = '"';

        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];
            if (inQuotes)
            {
                if (c == quote)
                {
                    inQuotes = false;
                    continue;
                }
                current.Append(c);
                continue;
            }

            if (c == '"' || c == '\'')
            {
                inQuotes = true;
                quote = c;
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                if (current.Length > 0)
                {
                    args.Add(current.ToString());
                    current.Clear();
                }
                continue;
            }

            current.Append(c);
        }

        // An unterminated quote is not an error: its text up to the end becomes the last argument.
        // An empty pair such as "" produces no argument.
        if (current.Length > 0)
            args.Add(current.ToString());

        return args;
    }
}
