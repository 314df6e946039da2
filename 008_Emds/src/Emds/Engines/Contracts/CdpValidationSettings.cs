/*
 * Holds the policies applied to unrated, unknown and off-scale CDP values, and builds them from
 * raw integers.
 */
using System;

namespace Emds.Engines.Contracts;

/// <summary>Shared CDP validation policies.</summary>
public sealed record CdpValidationSettings(
    CdpMissingValuePolicy Unrated = CdpMissingValuePolicy.SetToScaleAverage,
    CdpMissingValuePolicy Unknown = CdpMissingValuePolicy.SetToScaleAverage,
    CdpOffScalePolicy OffScale = CdpOffScalePolicy.WindowToScaleLimits)
{
    /// <summary>
    /// Holds the same values as the constructor defaults.
    /// </summary>
    public static CdpValidationSettings LegacyDefaults { get; } = new(
        CdpMissingValuePolicy.SetToScaleAverage,
        CdpMissingValuePolicy.SetToScaleAverage,
        CdpOffScalePolicy.WindowToScaleLimits);

    /// <summary>
    /// Each integer that names no member of its enum falls back to the matching LegacyDefaults
    /// value, so bad stored settings yield defaults instead of invalid enum values.
    /// </summary>
    public static CdpValidationSettings FromLegacyValues(int unrated, int unknown, int offScale)
    {
        return new CdpValidationSettings(
            Enum.IsDefined(typeof(CdpMissingValuePolicy), unrated)
                ? (CdpMissingValuePolicy)unrated
                : LegacyDefaults.Unrated,
            Enum.IsDefined(typeof(CdpMissingValuePolicy), unknown)
                ? (CdpMissingValuePolicy)unknown
                : LegacyDefaults.Unknown,
            Enum.IsDefined(typeof(CdpOffScalePolicy), offScale)
                ? (CdpOffScalePolicy)offScale
                : LegacyDefaults.OffScale);
    }
}
