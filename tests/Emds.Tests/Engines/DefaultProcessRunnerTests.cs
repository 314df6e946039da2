/*
 * Runs DefaultProcessRunner against python3 to check that it returns the exit code, and that
 * cancellation stops both the started program and a grandchild that program spawned. The
 * grandchild check reads /proc, so these tests depend on Linux.
 */
using System.Diagnostics;
using Emds.Engines;

namespace Emds.Tests.Engines;

public sealed class DefaultProcessRunnerTests
{
    [Fact]
    public async Task RunAsync_returns_the_exit_code()
    {
        var exitCode = await new DefaultProcessRunner().RunAsync("python3", "-c \"import sys; sys.exit(7)\"", Path.GetTempPath(), CancellationToken.None);

        Assert.Equal(7, exitCode);
    }

    [Fact]
    public async Task Cancellation_ends_the_program_and_the_programs_it_started()
    {
        var pidFile = Path.Combine(Path.GetTempPath(), "emds-child-" + Guid.NewGuid().ToString("N"));
        // The script starts a sleeping grandchild, writes the grandchild's pid to the file named
        // by its first argument, and then sleeps. Both sleeps outlast the test's 30-second bound.
        const string Script = "import subprocess, sys, time; "
            + "child = subprocess.Popen([sys.executable, '-c', 'import time; time.sleep(60)']); "
            + "open(sys.argv[1], 'w').write(str(child.pid)); time.sleep(60)";
        using var cts = new CancellationTokenSource();
        var stopwatch = Stopwatch.StartNew();

        var run = new DefaultProcessRunner().RunAsync("python3", $"-c \"{Script}\" \"{pidFile}\"", Path.GetTempPath(), cts.Token);
        // Waits until the pid has been written, the run ends early, or 20 seconds pass, so the
        // cancel comes only after the grandchild exists.
        while ((!File.Exists(pidFile) || new FileInfo(pidFile).Length == 0) && !run.IsCompleted && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
            await Task.Delay(50);
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30));
        var child = int.Parse(File.ReadAllText(pidFile));
        File.Delete(pidFile);
        // Gives the grandchild up to 50 × 100 ms = 5 seconds to disappear before asserting that it
        // is gone.
        for (var i = 0; i < 50 && IsRunning(child); i++)
            await Task.Delay(100);
        Assert.False(IsRunning(child));
    }

    /// <summary>Running unless gone or a zombie (an ended process nobody has reaped yet).</summary>
    private static bool IsRunning(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            // The state letter follows the ') ' that closes the command name. The last ')' is used
            // because the name itself may contain parentheses.
            return stat[stat.LastIndexOf(')') + 2] != 'Z';
        }
        catch (IOException)
        {
            // A missing /proc entry surfaces as an IOException subtype and means the process is
            // gone.
            return false;
        }
    }
}
