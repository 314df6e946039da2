using System.Diagnostics;
using Emds.Engines.Contracts;

namespace Emds.Engines;

/// <summary>
/// Starts a program, waits for it and returns its exit code. On cancellation the program and
/// every process it started are ended before the cancellation is rethrown.
/// </summary>
public sealed class DefaultProcessRunner : IProcessRunner
{
    public async Task<int> RunAsync(string fileName, string arguments, string workingDirectory, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (!string.IsNullOrWhiteSpace(workingDirectory))
            startInfo.WorkingDirectory = workingDirectory;

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Could not start '{fileName}'.");
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            // Bounded, so a process that refuses to die cannot hold the caller.
            try { process.WaitForExit(5000); } catch { }
            throw;
        }
        return process.ExitCode;
    }
}
