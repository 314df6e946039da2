namespace Emds.Core;

public static class VersionInfo
{
    /// <summary>Edition version in Year.Minor form.</summary>
    public const string FriendlyVersion = "2026.05";

    /// <summary>
    /// Internal semantic version, which can change independently from
    /// <see cref="FriendlyVersion"/>.
    /// </summary>
    public const string SemVer = "10.0.0";

    /// <summary>
    /// The host application's version, kept apart from both version labels above.
    /// </summary>
    public const string ArcGisProDesktopVersion = "3.7";

    public const string ProductName = "EMDS for ArcGIS";

    /// <summary>e.g. "EMDS for ArcGIS 2026.05"</summary>
    public static string DisplayLabel => $"{ProductName} {FriendlyVersion}";

    /// <summary>e.g. "EMDS for ArcGIS 2026.05 (10.0.0)"</summary>
    public static string AboutString => $"{DisplayLabel} ({SemVer})";
}
