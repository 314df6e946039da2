namespace Emds.AddIn.Services;

using System;
using System.IO;
using System.Text;

using Emds.Core;

/// <summary>
/// File-based diagnostic log for EMDS startup. Writing every step to a
/// file lets the user see exactly where startup died.
///
/// Log lives at <c>emds-startup-diag.log</c> in
/// <see cref="AppPaths.ProjectsFolder"/>, or in the temp folder when that
/// folder cannot be created.
/// </summary>
internal static class StartupDiagnostics
{
    private static readonly object _gate = new();
    private static string? _cachedPath;

    public static string LogPath
    {
        get
        {
            // Resolved once and cached for the process. A later failure or success creating
            // ProjectsFolder does not move the log.
            if (_cachedPath != null) return _cachedPath;
            try
            {
                Directory.CreateDirectory(AppPaths.ProjectsFolder);
                _cachedPath = Path.Combine(AppPaths.ProjectsFolder, "emds-startup-diag.log");
            }
            catch
            {
                // Falls back to the temp folder when the projects folder cannot be created.
                _cachedPath = Path.Combine(Path.GetTempPath(), "emds-startup-diag.log");
            }
            return _cachedPath;
        }
    }

    public static void Log(string message)
    {
        try
        {
            // Local time with milliseconds, not UTC.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
            // The lock serializes appends from threads within this process.
            lock (_gate)
            {
                File.AppendAllText(LogPath, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Diagnostics are best-effort. Never let logging itself
            // throw and obscure the original error.
        }
    }

    public static void LogException(string context, Exception ex)
    {
        // Walks the inner-exception chain with depth 0 as the outermost. The whole block goes
        // through one Log call, so it gets one timestamp and stays contiguous.
        var sb = new StringBuilder();
        sb.AppendLine($"!! EXCEPTION in {context}");
        var current = ex;
        var depth = 0;
        while (current != null)
        {
            sb.AppendLine($"   [{depth}] {current.GetType().FullName}: {current.Message}");
            if (!string.IsNullOrEmpty(current.StackTrace))
            {
                // Splitting on '\n' and trimming '\r' handles CRLF traces without leaving stray
                // carriage returns.
                foreach (var frame in current.StackTrace.Split('\n'))
                    sb.AppendLine($"        {frame.TrimEnd('\r')}");
            }
            current = current.InnerException;
            depth++;
        }
        Log(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Records a session header so successive runs are easy to tell
    /// apart when the user opens the log.
    /// </summary>
    public static void MarkSessionStart()
    {
        Log("============================================================");
        Log($"ArcGIS Pro session start. PID={Environment.ProcessId}, " +
            $"CLR={Environment.Version}, OS={Environment.OSVersion}, " +
            $"64-bit={Environment.Is64BitProcess}");
    }
}
