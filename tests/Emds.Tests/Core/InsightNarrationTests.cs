/*
 * Covers narration of a run's evidence pack. A three-row table becomes a pack through
 * InsightEvidencePack.BuildRunPack; NarrateRun either drives a llama-server runtime, here given a
 * fixed host snapshot and its own lock file, or falls back to the deterministic HTML brief. The
 * verifier cases check that narrated numbers and names must come from the pack, and the endpoint
 * cases that an override must be a loopback http address.
 */
using System.Data;
using System.Text.Json;
using Emds.Core.Insight;

namespace Emds.Tests.Core;

public class InsightNarrationTests
{
    /// <summary>
    /// Three rows keyed by OBJECTID with one nw_ value column, so the pack holds a row count of 3.
    /// </summary>
    private static Dictionary<string, object?> RunPack()
    {
        var table = new DataTable();
        table.Columns.Add("OBJECTID", typeof(int));
        table.Columns.Add("nw_Fire_Risk", typeof(double));
        foreach (var (id, value) in new[] { (1, 0.5), (2, -0.7), (3, 0.1) }) table.Rows.Add(id, value);
        return InsightEvidencePack.BuildRunPack(table, rowKeyField: "OBJECTID");
    }

    /// <summary>
    /// Walks up from the test binaries until the folder holding Emds.slnx, then points at the
    /// llama-server executable under artifacts/engines; the loop assumes that file exists in some
    /// parent.
    /// </summary>
    internal static string ServerPath()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Emds.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "artifacts", "engines", "llama-server", "llama-server.exe");
    }

    // A fixed host with enough RAM and an AI lock of its own; the --help probe runs the real server.
    private sealed class TestHost(string lockPath) : IInsightMemoryEnvironment
    {
        /// <summary>
        /// Model inspection and the --help probe go to the real environment; only the snapshot and
        /// the lock are fixed here.
        /// </summary>
        private readonly InsightMemoryEnvironment _real = new();
        /// <summary>
        /// Reports 32 GiB total and 20 GiB available with no devices, whatever server path is
        /// passed.
        /// </summary>
        public Task<InsightHostSnapshot> ReadSnapshotAsync(string serverPath, bool listDevices, CancellationToken token) =>
            Task.FromResult(new InsightHostSnapshot("linux", 32 * InsightMemoryPolicy.GiB, 20 * InsightMemoryPolicy.GiB, 8));
        public long InspectModel(string path) => _real.InspectModel(path);
        public Task<string> ReadHelpAsync(string executable, CancellationToken token) => _real.ReadHelpAsync(executable, token);
        /// <summary>
        /// The returned lock has already been acquired; disposing it is left to the caller.
        /// </summary>
        public IDisposable AcquireAiLock()
        {
            var aiLock = new InsightAiRuntimeLock(lockPath);
            aiLock.Acquire();
            return aiLock;
        }
    }

    [Fact]
    public void NarratesRunThroughLocalServerAndVerifiesIt()
    {
        // The model file holds only an eight-byte GGUF header, written to a unique temp path; the
        // lock file sits beside it.
        var model = Path.Combine(Path.GetTempPath(), $"emds-{Guid.NewGuid():N}.gguf");
        File.WriteAllBytes(model, "GGUF\u0003\0\0\0"u8.ToArray());
        using var runtime = new InsightLlamaServerRuntime(new InsightRuntimeSettings(Enabled: true, ServerPath: ServerPath(), ModelPath: model),
            new TestHost(Path.ChangeExtension(model, ".lock")));
        try
        {
            // The key_numbers checked below must include row_count with value 3, taken from the
            // pack.
            var result = InsightNarrator.NarrateRun(RunPack(), runtime: runtime);

            Assert.Equal("narrated", result.Status);
            using var narration = JsonDocument.Parse(result.NarrationJson!);
            Assert.Contains(narration.RootElement.GetProperty("key_numbers").EnumerateArray(),
                n => n.GetProperty("name").GetString() == "row_count" && n.GetProperty("value").GetDouble() == 3);
            Assert.Equal(InsightRuntimePhase.Loaded, runtime.Phase);
            // With no devices in the snapshot the plan runs on the CPU, device "none".
            Assert.Equal("none", runtime.CurrentPlan!.Device);
            // Shutdown moves the runtime from Loaded to Stopped.
            runtime.Shutdown();
            Assert.Equal(InsightRuntimePhase.Stopped, runtime.Phase);
        }
        finally { File.Delete(model); File.Delete(Path.ChangeExtension(model, ".lock")); }
    }

    [Fact]
    public void WithoutRuntimeReturnsTheDeterministicBrief()
    {
        var pack = RunPack();
        // Without a runtime the result is the deterministic HTML built from the same pack.
        var result = InsightNarrator.NarrateRun(pack);
        Assert.Equal("deterministic", result.Status);
        Assert.Equal(InsightBriefs.BuildRunBriefingHtml(pack, null), result.Html);
        // A runtime built from default settings also gives the deterministic result.
        Assert.Equal("deterministic", InsightNarrator.NarrateRun(pack, runtime: new InsightLlamaServerRuntime(new())).Status);
    }

    /// <summary>
    /// Each case names the check expected to reject it: 42 and .42 are not in the pack, "rainfall"
    /// is no pack name, a "length" finish means a cut-off reply, and a missing key_numbers fails
    /// the schema; only the first is accepted.
    /// </summary>
    [Theory]
    [InlineData("""{"summary":"Rows: 3.","key_numbers":[{"name":"row_count","value":3}],"caveats":[]}""", "stop", null)]
    [InlineData("""{"summary":"Rows: 42.","key_numbers":[],"caveats":[]}""", "stop", "numerals")]
    [InlineData("""{"summary":"Share: .42 of rows.","key_numbers":[],"caveats":[]}""", "stop", "numerals")]
    [InlineData("""{"summary":"","key_numbers":[{"name":"rainfall","value":3}],"caveats":[]}""", "stop", "citations")]
    [InlineData("""{"summary":"Rows: 3.","key_numbers":[],"caveats":[]}""", "length", "finish_reason")]
    [InlineData("""{"summary":"x","caveats":[]}""", "stop", "schema")]
    public void VerifierRejectsWhatThePackDoesNotHold(string narration, string finish, string? check)
    {
        // The pack is serialized canonically and parsed so the verifier reads the same JSON the
        // narration was built from.
        using var pack = JsonDocument.Parse(InsightCanonicalJson.Serialize(RunPack()));
        var verdict = InsightVerifier.VerifyNarration(narration, pack.RootElement, finish);
        Assert.Equal(check is null, verdict.Accepted);
        if (check is not null) Assert.Contains(verdict.Rejections, r => r.Check == check);
    }

    [Theory]
    [InlineData("http://127.0.0.1:8080", true)]
    [InlineData("http://example.org:8080", false)]
    [InlineData("ftp://127.0.0.1/", false)]
    public void EndpointOverrideMustBeLoopback(string url, bool allowed)
    {
        // Only a loopback http URL passes; a remote host or a non-http scheme throws.
        var error = Record.Exception(() => InsightLlamaServerRuntime.ValidateEndpointOverride(url));
        Assert.Equal(allowed, error is null);
    }
}
