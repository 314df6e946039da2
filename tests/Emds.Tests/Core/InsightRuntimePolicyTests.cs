/*
 * Tests the local-model runtime rules. InsightMemoryPolicy plans a CPU or GPU launch from a host
 * snapshot, a candidate model and the flags the server's help lists, or refuses it with a code;
 * InsightRuntimeStatus maps runtime inputs to a status state; the embedded model catalog
 * recommends and orders tiers; the help guide finds entries; and InsightRuntimeOwner shares one
 * runtime between holders.
 */
using Emds.Core.Insight;

namespace Emds.Tests.Core;

public class InsightRuntimePolicyTests
{
    private const long GiB = InsightMemoryPolicy.GiB;
    /// <summary>
    /// The capability set is parsed from help text; these six flags are all the launch plan below
    /// uses.
    /// </summary>
    private static readonly IReadOnlySet<string> Flags =
        InsightMemoryPolicy.ParseCapabilities("--ctx-size --gpu-layers --device --parallel --threads --batch-size");
    /// <summary>
    /// The expected CPU flags carry 64 for --batch-size, matching this candidate's last value; it
    /// needs 2 GiB.
    /// </summary>
    private static readonly InsightModelCandidate Floor = new("floor", "/m/floor.gguf", 2 * GiB, 64);

    /// <summary>
    /// Each host reports 32 GiB total; tests vary only available memory and devices.
    /// </summary>
    private static InsightHostSnapshot Host(long available, params InsightDeviceMemory[] devices) =>
        new("linux", 32 * GiB, available, 8, devices);

    [Fact]
    public void PlansCpuOrGpuLaunchWithItsFlags()
    {
        // With no devices the plan is CPU-only: no GPU layers, a 4096 context and four threads.
        var cpu = InsightMemoryPolicy.PlanLaunch("auto", [Floor], Host(20 * GiB), Flags);
        Assert.Equal(("none", 0, 4096, 4), (cpu.Device, cpu.Ngl, cpu.Context, cpu.Threads));
        // Flags come out in this fixed order, each followed by its value.
        Assert.Equal(["--ctx-size", "4096", "--parallel", "1", "--batch-size", "64", "--threads", "4", "--gpu-layers", "0", "--device", "none"],
            InsightMemoryPolicy.LaunchFlags(cpu, Flags));

        // A 12 GiB device with 10 GiB free takes the whole model (99 GPU layers) and is classed
        // vram12.
        var gpu = InsightMemoryPolicy.PlanLaunch("auto", [Floor], Host(20 * GiB, new InsightDeviceMemory("CUDA0", 12 * GiB, 10 * GiB, "card")), Flags);
        Assert.Equal(("CUDA0", 99, "vram12"), (gpu.Device, gpu.Ngl, gpu.VramClass));
        Assert.Contains("--gpu-layers", InsightMemoryPolicy.LaunchFlags(gpu, Flags));
    }

    [Theory]
    [InlineData(5L * GiB, "--ctx-size --gpu-layers --device --parallel", "ram_insufficient")]
    [InlineData(20L * GiB, "--ctx-size --device", "controls_missing")]
    [InlineData(-1L, "--ctx-size --gpu-layers --device --parallel", "ram_unknown")]
    public void RefusesLaunchesThatCannotBeGuarded(long available, string help, string code)
    {
        var error = Assert.Throws<InsightAdmissionRefusedException>(() =>
            InsightMemoryPolicy.PlanLaunch("auto", [Floor], Host(available), InsightMemoryPolicy.ParseCapabilities(help)));
        Assert.Equal(code, error.Code);
    }

    [Theory]
    [InlineData(false, false, "", InsightRuntimePhase.Loaded, "idle", InsightStatusState.Off, 0)]
    [InlineData(true, true, "server_exited", InsightRuntimePhase.Stopped, "idle", InsightStatusState.OwnServer, 0)]
    [InlineData(true, false, "ai_lock_held", InsightRuntimePhase.Stopped, "idle", InsightStatusState.InUseElsewhere, 0)]
    [InlineData(true, false, "ram_insufficient", InsightRuntimePhase.Stopped, "idle", InsightStatusState.NotEnoughMemory, 0)]
    [InlineData(true, false, "vram_headroom_lost", InsightRuntimePhase.Stopped, "idle", InsightStatusState.UnloadedForGis, 0)]
    [InlineData(true, false, "whatever", InsightRuntimePhase.Loaded, "idle", InsightStatusState.Failed, 0)]
    [InlineData(true, false, "", InsightRuntimePhase.Working, "downloading", InsightStatusState.Working, 0)]
    [InlineData(true, false, "", InsightRuntimePhase.Stopped, "downloading", InsightStatusState.Downloading, 100)]
    [InlineData(true, false, "", InsightRuntimePhase.Stopped, "failed", InsightStatusState.DownloadFailed, 0)]
    [InlineData(true, false, "", InsightRuntimePhase.Stopped, "idle", InsightStatusState.NotInstalled, 0)]
    public void MapsRuntimeStateToStatus(bool enabled, bool overrideUrl, string problem, InsightRuntimePhase phase,
        string download, InsightStatusState state, int percent)
    {
        // DownloadPercent is 130 in every case, yet only the Downloading state reports a percent
        // and it comes out as 100, so the value is clamped and otherwise reported as 0.
        var status = InsightRuntimeStatus.Map(new InsightStatusInputs
        {
            Enabled = enabled, EndpointOverride = overrideUrl, LastProblem = problem, Phase = phase,
            DownloadState = download, DownloadPercent = 130,
        });
        Assert.Equal((state, percent), (status.State, status.Percent));
    }

    [Fact]
    public void EmbeddedModelCatalogRecommendsAndOrdersTiers()
    {
        var catalog = InsightLocalModels.Catalog;
        // Catalog models follow the Tiers order.
        Assert.Equal(InsightLocalModels.Tiers, catalog.Models.Select(m => m.Tier));
        // Eight GiB with no GPU recommends the catalog's CPU tier; adding a 12 GiB device with 9
        // GiB free recommends "standard".
        Assert.Equal(catalog.CpuTier, InsightLocalModels.RecommendTier(Host(8 * GiB), false, false, catalog));
        Assert.Equal("standard", InsightLocalModels.RecommendTier(Host(8 * GiB, new InsightDeviceMemory("CUDA0", 12 * GiB, 9 * GiB)), false, false, catalog));
        Assert.Empty(InsightLocalModels.DownloadOrder("standard", catalog)); // nothing is pinned: nothing to download

        // Gives every model a 64-character hash so each counts as pinned; the requested "standard"
        // then comes first in the download order.
        var pinned = catalog with { Models = catalog.Models.Select(m => m with { Sha256 = new string('a', 64) }).ToList() };
        Assert.Equal(["standard", "small", "large"], InsightLocalModels.DownloadOrder("standard", pinned).Select(m => m.Tier));
    }

    [Fact]
    public void HelpGuideFindsTheBestMatchingEntries()
    {
        // The query is English while the language is "pt"; the best match is the "portable" entry.
        var found = EmdsHelpGuide.Find("How do I export a portable package?", "pt");
        Assert.Equal("portable", found[0].Id);
        Assert.False(string.IsNullOrEmpty(found[0].Text)); // no "pt" text: English
        // A query matching no entry gives an empty list.
        Assert.Empty(EmdsHelpGuide.Find("zzzz qqqq", "en"));
    }

    [Fact]
    public void OwnerSharesOneRuntimeUntilTheLastHolderReleases()
    {
        // Two distinct holder objects share the owner's single runtime.
        object first = new(), second = new();
        var settings = new InsightRuntimeSettings(Tier: "floor");
        try
        {
            var runtime = InsightRuntimeOwner.Acquire(first, settings);
            // Settings copied with "with { }" are equal records, so the second holder gets the
            // same runtime.
            Assert.Same(runtime, InsightRuntimeOwner.Acquire(second, settings with { }));
            Assert.Equal(2, InsightRuntimeOwner.HolderCountForTests);
            InsightRuntimeOwner.Release(first);
            Assert.Same(runtime, InsightRuntimeOwner.Current);

            // Re-acquiring with a different tier replaces the shared runtime.
            var replaced = InsightRuntimeOwner.Acquire(first, settings with { Tier = "quality" });
            Assert.NotSame(runtime, replaced);
            InsightRuntimeOwner.Release(first);
            InsightRuntimeOwner.Release(second);
            // Once the last holder releases, no runtime is current.
            Assert.Null(InsightRuntimeOwner.Current);
        }
        finally { InsightRuntimeOwner.Shutdown(); }
    }
}
