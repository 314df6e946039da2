namespace Emds.Core.Insight;

/// <summary>
/// Inputs to the Insight (local-AI) runtime initializer. Opt-in: nothing here
/// activates AI on its own.
/// </summary>
/// <param name="Enabled">
/// True only when the user has explicitly activated Insight.
/// </param>
/// <param name="ServerPath">
/// Absolute path to `llama-server`. Empty until installed.
/// </param>
/// <param name="ModelPath">
/// Absolute path to the GGUF weights. Empty until downloaded.
/// </param>
/// <param name="EndpointOverride">
/// Optional absolute base URL of an already-running external provider that
/// speaks the OpenAI-compatible API. Empty means no external endpoint.
/// </param>
/// <param name="Tier">
/// Model tier selection; "auto" by default.
/// </param>
/// <param name="FloorModelPath">
/// Absolute path to the floor-tier model weights. Empty when not set.
/// </param>
/// <param name="QualityModelPath">
/// Absolute path to the quality-tier model weights. Empty when not set.
/// </param>
/// <param name="UseGpu">
/// Whether GPU offload is wanted.
/// </param>
/// <param name="UseGpuSet">
/// Whether <paramref name="UseGpu"/> was set explicitly.
/// </param>
public sealed record InsightRuntimeSettings(
    bool Enabled = false,
    string ServerPath = "",
    string ModelPath = "",
    string EndpointOverride = "",
    string Tier = "auto",
    string FloorModelPath = "",
    string QualityModelPath = "",
    bool UseGpu = false,
    bool UseGpuSet = false);
