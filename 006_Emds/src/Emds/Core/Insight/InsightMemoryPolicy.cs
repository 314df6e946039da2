using System.Globalization;
using System.Text.RegularExpressions;

namespace Emds.Core.Insight;

/// <summary>
/// User-facing local AI defaults and limits (ADR-0109). Numeric constants stay in .NET because llama.cpp
/// flags are not a stable public API. Every byte value is an integer quantity.
/// </summary>
public static class InsightMemoryPolicy
{
    public const long MiB = 1_048_576L;
    public const long GiB = 1_073_741_824L;

    /// <summary>Minimum physical headroom ordinary applications keep: bytewise <c>max(4 GiB, RAM / 5)</c>.</summary>
    public const long RamReserveMin = 4L * GiB;
    /// <summary>
    /// Example: 32 GiB of RAM keeps 6.4 GiB free.
    /// </summary>
    public const int RamReserveDivisor = 5;

    /// <summary>
    /// Minimum dedicated VRAM left free for GIS. Unlike system RAM, a larger "comfort" reserve would move
    /// a fitting model back to CPU, so VRAM uses only the derived one-fifth operating reserve.
    /// </summary>
    public const long VramReserveMin = 0L;
    public const int VramReserveDivisor = 5;

    /// <summary>Also cap every dedicated GPU at 80 % of its physical capacity so future model downloads never fill VRAM.</summary>
    public const int VramCapPercent = 80;

    public const int VramSmallCardCapPercent = 80;

    /// <summary>Private host+device state retained for every real GPU launch.</summary>
    public const long GpuHostBase = GiB;
    public const int GpuHostDivisor = 10;
    public const int WeightsNumerator = 5;
    public const int WeightsDenominator = 4;
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<int>> Contexts =
        new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal) {
            ["narration"] = new[] { 4096 },
            ["assistant"] = new[] { 8192, 4096 },
        };

    /// <summary>
    /// 256 KiB per token, so 4096 tokens reserve exactly 1 GiB.
    /// </summary>
    public const long KvBytesPerToken = 262_144L;
    public const long Overhead = 805_306_368L; // 768 MiB compute and graph reserve
    public const int Ubatch = 64;

    public static readonly IReadOnlyDictionary<string, int> Batch = new Dictionary<string, int>(StringComparer.Ordinal) {
        ["floor"] = 64,
        ["quality"] = 128,
    };

    public static readonly IReadOnlyList<string> RequiredFlags =
        new[] { "--ctx-size", "--gpu-layers", "--device", "--parallel" };

    public const int ThreadsMin = 2;
    public const int ThreadsMax = 6;
    public const long SharedMemoryTolerance = GiB;
    public const int GpuLayersAll = 99;

    /// <summary>
    /// The lookarounds reject options glued to letters, digits or hyphens, such as "a--b" or
    /// "---x".
    /// </summary>
    private static readonly Regex HelpFlag = new(@"(?<![\w-])--[a-z][a-z0-9-]*(?![\w-])", RegexOptions.CultureInvariant);
    private static readonly Regex DeviceToken = new(@"^(?:CUDA|ROCm|Vulkan|SYCL|MTL|METAL)\d+$", RegexOptions.CultureInvariant);
    private static readonly Regex MetalToken = new(@"^(?:MTL|METAL)\d+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches lines such as "CUDA0: name (8192 MiB, 7000 MiB free)", capturing token, name, total
    /// and free.
    /// </summary>
    private static readonly Regex DeviceLine = new(@"^\s*((?:CUDA|ROCm|Vulkan|SYCL|MTL|METAL)\d+):\s*([^\r\n]*?)\s*\((\d+) MiB, (\d+) MiB free\)\s*$", RegexOptions.CultureInvariant);

    public static string NormalizeTier(string? value)
    {
        // Null, blank and legacy names map onto auto, floor or quality; anything else is refused.
        var tier = (value ?? "auto").Trim().ToLowerInvariant();
        tier = tier switch {
            "" => "auto",
            "gis-first" => "auto",
            "small" => "floor",
            "balanced" => "quality",
            "large" => "quality",
            _ => tier,
        };
        if (tier is not ("auto" or "floor" or "quality"))
        {
            throw new InsightAdmissionRefusedException("tier_unknown", "Unknown local AI model profile; choose Auto, Floor or Quality.");
        }
        return tier;
    }

    /// <summary>
    /// Integer ceiling of the pessimistic sum: ceil(weights * 5 / 4) plus context, batch and 768 MiB.
    /// Checked integer arithmetic is the whole-operation measurement; never convert to floating point.
    /// </summary>
    public static long EstimatedMemory(long modelBytes, int context, int batch)
    {
        // Example: 4 GiB of weights count as 5 GiB; with 4096 tokens, batch 64 and overhead the
        // total is 6 GiB + 832 MiB. Overflow throws instead of wrapping.
        long weights = checked((modelBytes * WeightsNumerator + WeightsDenominator - 1) / WeightsDenominator);
        long kv = checked((long)context * KvBytesPerToken);
        long ubatch = checked((long)batch * MiB);
        return checked(weights + kv + ubatch + Overhead);
    }

    /// <summary>Physically available system RAM that ordinary applications keep free.</summary>
    public static long RamReserve(long totalRam) => Math.Max(RamReserveMin, totalRam / RamReserveDivisor);

    /// <summary>Free dedicated VRAM kept clear by ordering; no GPU model-load mutation occurs for this reserve.</summary>
    public static long VramReserve(long totalVram) => (totalVram + VramReserveDivisor - 1) / VramReserveDivisor;

    /// <summary>
    /// Half the physical cores, kept between 2 and 6: 16 cores give 6 and 3 cores give 2.
    /// </summary>
    public static int ThreadCount(int physicalCores) => Math.Max(ThreadsMin, Math.Min(ThreadsMax, physicalCores / 2));

    /// <summary>Every standalone <c>--option</c> token in the help text; a token inside a longer word does not count.</summary>
    public static IReadOnlySet<string> ParseCapabilities(string help) =>
        HelpFlag.Matches(help ?? "").Select(match => match.Value).ToHashSet(StringComparer.Ordinal);

    public static IReadOnlyList<InsightDeviceMemory> ParseDevices(string output)
    {
        var devices = new List<InsightDeviceMemory>();
        var seen   = new HashSet<string>(StringComparer.Ordinal);
        // "\r\n" is listed first so Windows line endings are not split into an extra empty line.
        foreach (var line in (output ?? "").Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
        {
            var match = DeviceLine.Match(line);
            // A device token seen earlier keeps its first line. The MaxValue bound keeps the
            // checked multiply below from throwing.
            if (!match.Success || seen.Contains(match.Groups[1].Value)
                || !long.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var totalMiB)
                || !long.TryParse(match.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var freeMiB)
                || totalMiB > (long.MaxValue / MiB))
            {
                continue;
            }
            var total = checked(totalMiB * MiB);
            var free = freeMiB * MiB;
            // Lines reporting zero total or more free than total are dropped.
            if (total <= 0 || free < 0 || free > total) { continue; }
            devices.Add(new InsightDeviceMemory(match.Groups[1].Value, total, free, match.Groups[2].Value));
            seen.Add(match.Groups[1].Value);
        }
        return devices.AsReadOnly();
    }

    public static IReadOnlyList<(string Profile, string Path, int Batch)> CandidatePaths(InsightRuntimeSettings settings)
    {
        var tier = NormalizeTier(settings.Tier);
        (string, string, int)[] plans = tier switch {
            "auto" => new[] { ("floor", settings.FloorModelPath, Batch["floor"]), ("quality", settings.QualityModelPath, Batch["quality"]),
                              ("main", settings.ModelPath, Batch["floor"]) },
            _ => !string.IsNullOrEmpty(tier == "floor" ? settings.FloorModelPath : settings.QualityModelPath)
                    ? new[] { (tier, tier == "floor" ? settings.FloorModelPath : settings.QualityModelPath, Batch[tier]) }
                    : new[] { ("main", settings.ModelPath, Batch[tier]) },
        };
        // Empty paths are dropped, and a path shared by two profiles keeps only its first profile.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return plans.Where(item => !string.IsNullOrEmpty(item.Item2) && seen.Add(item.Item2))
                    .Select(item => (item.Item1, item.Item2, item.Item3)).ToList().AsReadOnly();
    }

    /// <summary>
    /// The largest GPU exposed by llama.cpp. A discovered device without a hardware/API token remains
    /// eligible because the exact endorsed build is the admission contract, but cannot be bisected when a fit attempt fails.
    /// </summary>
    public static (InsightDeviceMemory? Device, string RefusalCode) EligibleGpu(InsightHostSnapshot snapshot)
    {
        if (snapshot.Devices.Count == 0) { return (null, "no_gpu"); }
        // A device with no token stays usable. On Windows, a device reporting more than 1 GiB
        // beyond dedicated VRAM is excluded; zero dedicated VRAM disables that filter.
        var usable = snapshot.Devices.Where(device => device.Token == "" || DeviceToken.IsMatch(device.Token))
            .Where(device => snapshot.OsName != "windows" || snapshot.DedicatedVram <= 0
                || device.Total <= snapshot.DedicatedVram + GiB)  // past 1 GiB above VRAM: unified CUDA memory
            .ToList();
        // Ties on total size keep the first device listed.
        return usable.Count > 0 ? (usable.MaxBy(device => device.Total), "") : (null, "shared_memory_gpu");
    }

    /// <summary>Never choose CPU when any eligible real GPU is free.</summary>
    private static (string Device, string VramClass, int Ngl, long Reserve, string Reason) ChooseDevice(
        InsightHostSnapshot snapshot, long estimate, bool useGpu, bool useGpuSet,
        IReadOnlySet<string> capabilities)
    {
        // Metal always takes every layer with no VRAM reserve; the "mac" class later skips GPU
        // host accounting and VRAM headroom checks.
        if (snapshot.OsName == "darwin")
        {
            var metal = snapshot.Devices.FirstOrDefault(device => MetalToken.IsMatch(device.Token));
            return (metal?.Token ?? "default", "mac", GpuLayersAll, 0, "");
        }
        var (gpu, refusalCode) = EligibleGpu(snapshot);
        if (gpu is null) { return ("none", "none", 0, 0, refusalCode); }
        var vramClass = InsightHardware.ClassifyTotalVram(gpu.Total);
        if (!InsightHardware.WantsGpu(vramClass, useGpu, useGpuSet)) { return ("none", vramClass, 0, 0, "use_gpu_off"); }
        // Without a free-VRAM reading the GPU cannot be admitted, so CPU is chosen.
        if (gpu.Free is not { } free) { return ("none", vramClass, 0, 0, "vram_free_unknown"); }
        long reserve = VramReserve(gpu.Total);
        // Refuse the GPU when free VRAM is already at or below the reserve, or when the estimate
        // would dip into the reserve and --fit cannot shift the surplus, which needs a device
        // token plus both --fit and --fit-target.
        if (free <= reserve ||
            (free - estimate < reserve && (gpu.Token.Length == 0 || !capabilities.Contains("--fit") || !capabilities.Contains("--fit-target"))))
        {
            return ("none", vramClass, 0, 0, "vram_free_low");
        }
        return (gpu.Token == "" ? "default" : gpu.Token, vramClass, GpuLayersAll, reserve, "");
    }

    /// <summary>
    /// The immovable ordering. A partial offload spills weight bytes to host RAM along with the activation
    /// spill, so its host bound is the estimate itself; the pack's bisection then keeps the shift that fits.
    /// </summary>
    public static InsightLaunchPlan PlanLaunch(string tier, IReadOnlyList<InsightModelCandidate> candidates,
        InsightHostSnapshot snapshot, IReadOnlySet<string> capabilities,
        string purpose = "narration", bool useGpu = false, bool useGpuSet = false)
    {
        // Available RAM must lie between 0 and the total, and at least one core must be measured.
        if (snapshot.TotalRam <= 0 || snapshot.AvailableRam < 0 || snapshot.AvailableRam > snapshot.TotalRam || snapshot.PhysicalCores < 1)
        {
            throw new InsightAdmissionRefusedException("ram_unknown", "Available physical RAM and CPU capacity could not be measured reliably for local AI.");
        }
        if (!Contexts.TryGetValue(purpose, out var contextPath))
        {
            throw new InsightAdmissionRefusedException("purpose_unknown", $"Unknown local AI purpose: '{purpose}'.");
        }
        var missing = RequiredFlags.Where(flag => !capabilities.Contains(flag)).ToList();
        if (missing.Count > 0)
        {
            throw new InsightAdmissionRefusedException("controls_missing", $"This llama-server cannot enforce the required memory controls ({string.Join(", ", missing)}); install a current EMDS runtime pack.");
        }
        tier = NormalizeTier(tier);
        if (candidates.Count == 0) { throw new InsightAdmissionRefusedException("no_model", "No registered local model file is configured."); }
        long reserveBytes = RamReserve(snapshot.TotalRam);
        var rejected = new List<string>();
        foreach (var candidate in candidates)
        {
            // Candidates come in preference order and contexts from largest to smallest, so the
            // first combination that leaves the RAM reserve wins.
            foreach (var context in contextPath)
            {
                long estimate = EstimatedMemory(candidate.SizeBytes, context, candidate.Batch);
                var (device, vramClass, ngl, reserve, reason) = ChooseDevice(snapshot, estimate, useGpu, useGpuSet, capabilities);
                bool eligible = ngl > 0 && vramClass != "mac";
                var gpu = eligible ? EligibleGpu(snapshot).Device : null; // name/driver for diagnostics only
                // Only reachable with --fit support, since ChooseDevice otherwise returned CPU;
                // the fit bisection then moves some weights to host RAM.
                bool partialOffload = eligible && gpu?.Free is { } gpuFree && gpuFree - estimate < reserve;
                long gpuHost = GpuHostBase + estimate / GpuHostDivisor;
                // Example: a 6 GiB estimate on GPU needs 1 GiB + 0.6 GiB of host RAM, or 7.6 GiB
                // with partial offload; a CPU or Metal launch needs the estimate itself.
                long required = eligible ? checked(gpuHost + (partialOffload ? estimate : 0)) : estimate;
                // Example: 32 GiB total keeps 6.4 GiB free, while 16 GiB keeps the 4 GiB minimum
                // because 16 / 5 is only 3.2.
                if (snapshot.AvailableRam - required < reserveBytes)
                {
                    // Invariant culture keeps "." as the decimal separator in the refusal text.
                    rejected.Add(string.Create(CultureInfo.InvariantCulture, $"{candidate.Profile} @ {context} tokens needs ~{required / (double)GiB:0.0} GiB RAM with {reserveBytes / (double)GiB:0.0} GiB kept for GIS; {snapshot.AvailableRam / (double)GiB:0.0} GiB available"));
                    continue;
                }
                // GpuFitTarget adds any amount by which runtime-reported free VRAM exceeds the
                // observed value; a smaller runtime figure adds nothing.
                return new InsightLaunchPlan(tier, candidate.Profile, candidate.Path, purpose, context, candidate.Batch,
                    ThreadCount(snapshot.PhysicalCores), estimate, reserveBytes, required, vramClass, device, ngl, reserve, reason) {
                    GpuFitTarget = reserve + (gpu?.Free is { } observed
                        ? Math.Max(0, (gpu.RuntimeFree ?? observed) - observed) : 0),
                    PartialOffload = partialOffload,
                };
            }
        }
        throw new InsightAdmissionRefusedException("ram_insufficient", $"Local AI was not started: no registered model fits the memory GIS needs right now. Close other programs or use the Floor model. {string.Join("; ", rejected)}");
    }

    public static InsightLaunchPlan SelectLaunchPlan(InsightRuntimeSettings settings, InsightHostSnapshot snapshot,
        IReadOnlySet<string> capabilities, string purpose = "narration",
        Func<string, long>? inspect = null)
    {
        inspect ??= InspectModel;
        var candidates = new List<InsightModelCandidate>();
        var invalid = new List<string>();
        foreach (var (profile, path, batch) in CandidatePaths(settings))
        {
            long size;
            // A missing GGUF header throws InvalidOperationException, which is not caught here and
            // aborts planning instead of skipping this candidate.
            try { size = inspect(path); }
            catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException)
            { invalid.Add($"{profile}: {ex.Message}"); continue; }
            // A zero size skips the candidate without recording a reason.
            if (size > 0) { candidates.Add(new InsightModelCandidate(profile, path, size, batch)); }
        }
        // When nothing was valid and nothing failed, PlanLaunch raises the generic no_model
        // refusal instead.
        if (candidates.Count == 0 && invalid.Count > 0)
        {
            throw new InsightAdmissionRefusedException("no_model", "No registered local model file is readable. " + string.Join("; ", invalid));
        }
        return PlanLaunch(settings.Tier, candidates, snapshot, capabilities, purpose, settings.UseGpu, settings.UseGpuSet);
    }

    public static string CheckHeadroom(InsightLaunchPlan plan, InsightHostSnapshot snapshot)
    {
        if (snapshot.TotalRam <= 0 || snapshot.AvailableRam < 0 || snapshot.AvailableRam > snapshot.TotalRam)
        {
            return "ram_unknown";
        }
        if (snapshot.AvailableRam < plan.RamReserve) { return "ram_headroom_lost"; }
        if (plan.Ngl > 0 && plan.VramClass != "mac")
        {
            // "default" stands for a device without a token, so it is matched by the empty token.
            var expected = plan.Device == "default" ? "" : plan.Device;
            if (snapshot.Devices.FirstOrDefault(device => device.Token == expected)?.Free is not { } free)
            {
                return "gpu_unmeasurable";
            }
            if (free < plan.VramReserve) { return "vram_headroom_lost"; }
        }
        return "";
    }

    public static IReadOnlyList<string> LaunchFlags(InsightLaunchPlan plan, IReadOnlySet<string> capabilities)
    {
        static string N(long value) => value.ToString(CultureInfo.InvariantCulture);
        // Always emitted, because PlanLaunch refuses servers lacking the required flags.
        var flags = new List<string> { "--ctx-size", N(plan.Context), "--parallel", "1" };
        // An option the server does not advertise is silently left out, together with its value.
        void Add(params string[] parts) { if (capabilities.Contains(parts[0])) { flags.AddRange(parts); } }
        // Example: batch 128 gives ubatch 64, and batch 64 gives 64.
        Add("--batch-size", N(plan.Batch)); Add("--ubatch-size", N(Math.Min(plan.Batch, Ubatch)));
        Add("--threads", N(plan.Threads)); Add("--threads-batch", N(plan.Threads));
        // Local narration and assistant turns produce fresh prompt text, not repeated complete prefixes.
        // Suppress llama.cpp's default host prompt-cache retention and one saved snapshot per idle slot.
        // The protocol is one request per context; truncate at the real window instead of shifting KV cache.
        Add("--cache-ram", "0");
        Add("--ctx-checkpoints", "0");
        Add("--no-cache-idle-slots");
        // The filesystem admission is the network boundary; deny every implicit download source too.
        Add("--offline");
        Add("--no-context-shift");
        Add("--no-mmproj");
        // CPU launches state zero layers and no device explicitly, and disable any fit-driven
        // placement.
        if (plan.Ngl == 0)
        {
            flags.AddRange(new[] { "--gpu-layers", "0", "--device", "none" });
            Add("--no-kv-offload"); Add("--no-op-offload"); Add("--fit", "off");
            return flags.AsReadOnly();
        }
        if (plan.Device != "default") { flags.AddRange(new[] { "--device", plan.Device }); }
        Add("--split-mode", "none"); Add("--main-gpu", "0");
        if (plan.VramReserve > 0 && capabilities.Contains("--fit") && capabilities.Contains("--fit-target"))
        {
            // Never let a universal memory-map heuristic shrink the bounded local context. Enforce the
            // measured free-VRAM bound instead: GPU weights plus their exactly observed KV allocation.
            long targetBytes = Math.Max(plan.VramReserve, plan.GpuFitTarget);
            // Rounded up to whole MiB; for an 8 GiB card the one-fifth reserve of 1,717,986,919
            // bytes becomes 1639.
            flags.AddRange(new[] { "--fit", "on", "--fit-target", N((targetBytes + MiB - 1) / MiB) });
        }
        else
        {
            flags.AddRange(new[] { "--gpu-layers", N(plan.Ngl) });
            Add("--fit", "off");
        }
        return flags.AsReadOnly();
    }

    /// <summary>
    /// Environment inherited by the supervised llama-server process. llama.cpp's EnvVar binding also parses
    /// many LLAMA_ARG_* settings as later flags, so those reach the child even when CommandLineToArgvW removes
    /// the explicit CLI token.
    /// </summary>
    public static void SafeChildEnvironment(IDictionary<string, string> environment)
    {
        // Keys are copied first so removing them does not modify the dictionary during
        // enumeration.
        foreach (var key in environment.Keys.Where(key => key.StartsWith("LLAMA_ARG_", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("HF_", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "GGML_RPC_SERVERS", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            environment.Remove(key);
        }
    }

    /// <summary>Apply the deliberate process environment only when this generation intentionally selects CPU.</summary>
    public static void LaunchEnvironment(InsightLaunchPlan plan, IDictionary<string, string> environment)
    {
        SafeChildEnvironment(environment);
        if (plan.Ngl != 0) { return; }
        // Empty lists hide CUDA and Vulkan devices from a CPU-only child.
        environment["CUDA_VISIBLE_DEVICES"] = "";
        environment["GGML_VK_VISIBLE_DEVICES"] = "";
    }

    public static long InspectModel(string path)
    {
        // UNC-style paths beginning with two slashes are refused along with relative paths.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            || path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            throw new ArgumentException("Registered model must be an existing absolute local GGUF file.");
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> header = stackalloc byte[4];
        // A file shorter than four bytes fails the same header check.
        if (stream.Read(header) != 4 || !header.SequenceEqual("GGUF"u8))
        {
            throw new InvalidOperationException("Registered model has no GGUF header; fix this registered asset before enabling local AI.");
        }
        return stream.Length;
    }
}
