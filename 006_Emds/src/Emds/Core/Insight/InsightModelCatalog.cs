/*
 * Two immutable records hold a model catalog: per-model entries with tier, file, size and hash,
 * plus catalog-wide base URL, GiB thresholds, GPU-to-tier map and CPU tier.
 */
using System.Collections.Generic;

namespace Emds.Core.Insight
{
    public sealed record InsightModelEntry(
        string Tier,
        string Id,
        string DisplayName,
        string? File,
        long? Bytes,
        string? Sha256,
        string License);

    public sealed record InsightModelCatalog(
        string BaseUrl,
        double MacSmallBelowGib,
        double MacLargeFromGib,
        IReadOnlyDictionary<string, string> GpuTiers,
        string CpuTier,
        IReadOnlyList<InsightModelEntry> Models)
    {
        /// <summary>
        /// Defaults to an empty array when an initializer does not set it.
        /// </summary>
        public IReadOnlyList<string> FallbackBaseUrls { get; init; } = System.Array.Empty<string>();
    }
}
