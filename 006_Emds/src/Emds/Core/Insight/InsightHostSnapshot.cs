/*
 * Records hold a point-in-time view of host RAM, core count and per-device memory, where
 * free-memory figures are nullable.
 */
namespace Emds.Core.Insight;

/// <summary>Captured host resources.</summary>
public sealed record InsightHostSnapshot(
    string OsName,
    long TotalRam,
    long AvailableRam,
    int PhysicalCores,
    IReadOnlyList<InsightDeviceMemory> Devices,
    long DedicatedVram = 0)
{
    /// <summary>
    /// Builds a snapshot with an empty device list, so DedicatedVram stays 0.
    /// </summary>
    public InsightHostSnapshot(string osName, long totalRam, long availableRam, int physicalCores)
        : this(osName, totalRam, availableRam, physicalCores, Array.Empty<InsightDeviceMemory>())
    {
    }
}

/// <summary>Memory figures for one device.</summary>
public sealed record InsightDeviceMemory(
    string Token,
    long Total,
    long? Free,
    string Name = "")
{
    /// <summary>
    /// Set only through an object initializer, so it is null unless given.
    /// </summary>
    public long? RuntimeFree { get; init; }
}
