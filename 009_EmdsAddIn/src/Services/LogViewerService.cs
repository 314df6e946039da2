using System.Globalization;
using System.Text.RegularExpressions;

namespace Emds.AddIn.Services;

/// <summary>
/// Reads the add-in's diagnostics log (<see cref="StartupDiagnostics.LogPath"/>) into viewer rows
/// and exports rows as text. A line "[yyyy-MM-dd HH:mm:ss.fff] message" starts an entry; lines
/// without that prefix (stack frames, inner exceptions) are the previous entry's details.
/// </summary>
public static class LogViewerService
{
    private static readonly Regex LinePattern =
        new(@"^\[(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(\.\d{1,3})?)\]\s?(?<msg>.*)$", RegexOptions.Compiled);

    /// <summary>The log's entries, newest first; an empty list when the file is missing.</summary>
    public static async Task<IReadOnlyList<LogViewerEntry>> LoadAsync(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Array.Empty<LogViewerEntry>();

        string[] lines;
        // The log may be appended to while it is read, so it is opened shared.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            lines = (await reader.ReadToEndAsync(ct).ConfigureAwait(false)).Split('\n');
        }

        var entries = new List<LogViewerEntry>();
        DateTime timestamp = default;
        string? message = null;
        var details = new StringBuilder();

        void Flush()
        {
            if (message == null) return;
            var text = details.ToString().TrimEnd();
            entries.Add(new LogViewerEntry(timestamp, LevelOf(message, text), SourceOf(message), message, text));
        }

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            var match = LinePattern.Match(line);
            if (match.Success && DateTime.TryParse(match.Groups["ts"].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var ts))
            {
                Flush();
                timestamp = ts;
                message = match.Groups["msg"].Value;
                details.Clear();
            }
            else if (message != null && line.Length > 0)
            {
                details.AppendLine(line);
            }
        }
        Flush();
        entries.Reverse();
        return entries;
    }

    /// <summary>Writes the entries as tab-separated text with their details indented below each.</summary>
    public static async Task ExportAsync(IEnumerable<LogViewerEntry> entries, string path, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var sb = new StringBuilder();
        sb.AppendLine("Timestamp\tLevel\tSource\tMessage");
        foreach (var e in entries)
        {
            sb.Append(e.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append('\t')
              .Append(e.Level).Append('\t').Append(e.Source).Append('\t').AppendLine(e.Message);
            if (!string.IsNullOrWhiteSpace(e.Details))
                foreach (var detail in e.Details.Split('\n'))
                    sb.Append('\t').AppendLine(detail.TrimEnd('\r'));
        }
        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8, ct).ConfigureAwait(false);
    }

    private static string LevelOf(string message, string details)
    {
        if (message.StartsWith("!!", StringComparison.Ordinal) || message.Contains("EXCEPTION", StringComparison.OrdinalIgnoreCase)
            || message.Contains("error", StringComparison.OrdinalIgnoreCase) || message.Contains("failed", StringComparison.OrdinalIgnoreCase))
            return "Error";
        if (message.Contains("warn", StringComparison.OrdinalIgnoreCase))
            return "Warning";
        return "Info";
    }

    /// <summary>"!! EXCEPTION in X" names X; "Source: text" names Source; otherwise "EMDS".</summary>
    private static string SourceOf(string message)
    {
        const string exceptionPrefix = "!! EXCEPTION in ";
        if (message.StartsWith(exceptionPrefix, StringComparison.Ordinal))
            return message[exceptionPrefix.Length..].Trim();
        var colon = message.IndexOf(':');
        return colon is > 0 and <= 60 && !message[..colon].Contains(' ') ? message[..colon] : "EMDS";
    }
}
