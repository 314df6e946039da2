/*
 * Holds the fixed lowercase vocabularies for artifact kinds, states, binding directions, edge
 * kinds, providers and storage schemes. Each class pairs its constants with a Normalize that trims
 * and lowercases input and treats null safely. It also adds checks built on Normalize, so stored
 * and incoming text compare by plain ordinal equality. Table is the only supported kind.
 */
namespace Emds.Core.Domain;

public static class WorkflowArtifactKinds
{
    public const string Table = "table";

    /// <summary>
    /// Trimmed input equal to "table" in any case maps to the constant, other input is trimmed and
    /// lowercased, and null becomes empty. So IsSupported("  TABLE ") is true and IsSupported(null)
    /// is false.
    /// </summary>
    public static string Normalize(string? value)
        => string.Equals(value?.Trim(), Table, StringComparison.OrdinalIgnoreCase) ? Table : value?.Trim().ToLowerInvariant() ?? string.Empty;

    public static bool IsSupported(string? value) => Normalize(value) == Table;
}

public static class WorkflowArtifactStates
{
    public const string Allocated = "allocated";
    public const string Writing = "writing";
    public const string Validating = "validating";
    public const string Ready = "ready";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Orphaned = "orphaned";
    public const string Missing = "missing";
    public const string Deleted = "deleted";

    /// <summary>
    /// Ordinal comparison is enough because lookups pass through Normalize first: raw "Ready" is
    /// not in the set, yet IsKnown("Ready") is true.
    /// </summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    {
        Allocated, Writing, Validating, Ready, Failed, Cancelled, Orphaned, Missing, Deleted
    };

    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() ?? string.Empty;
    public static bool IsKnown(string? value) => Known.Contains(Normalize(value));
    /// <summary>
    /// Only ready artifacts are consumable; writing, validating and every failure or removal state
    /// are not.
    /// </summary>
    public static bool IsConsumable(string? value) => Normalize(value) == Ready;
}

public static class WorkflowArtifactDirections
{
    public const string Input = "input";
    public const string Output = "output";

    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() ?? string.Empty;
    public static bool IsKnown(string? value) => Normalize(value) is Input or Output;
}

public static class WorkflowArtifactEdgeKinds
{
    public const string Consumed = "consumed";
    public const string Derived = "derived";
    public const string Feedback = "feedback";
    public const string PublishedAsResult = "published_as_result";

    public static readonly IReadOnlySet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    {
        Consumed, Derived, Feedback, PublishedAsResult
    };

    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() ?? string.Empty;
    public static bool IsKnown(string? value) => Known.Contains(Normalize(value));
}

public static class WorkflowArtifactProviders
{
    public const string ArcGisFileGeodatabase = "arcgis_file_geodatabase";
    public const string QgisGeopackage = "qgis_geopackage";

    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() ?? string.Empty;
    public static bool IsKnown(string? value) => Normalize(value) is ArcGisFileGeodatabase or QgisGeopackage;
}

public static class WorkflowArtifactStorageSchemes
{
    /// <summary>The artifact lives in a provider's store (see WorkflowArtifactProviders) at LocatorJson.</summary>
    public const string ProviderLocator = "provider_locator";

    /// <summary>
    /// Trims and lowercases; null or blank becomes the provider-locator scheme.
    /// </summary>
    public static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? ProviderLocator : value.Trim().ToLowerInvariant();
}
