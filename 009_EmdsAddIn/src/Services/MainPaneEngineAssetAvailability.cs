using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Emds.AddIn.Services;

/// <summary>
/// Host-free classification of whether a supported engine executable is present in one
/// explicit engines directory. The result is a resource key meaning <em>found</em>,
/// <em>missing</em>, or <em>unknown</em>. An engines root that is not a fully qualified local
/// path yields <em>unknown</em>.
/// </summary>
internal static class MainPaneEngineAssetAvailability
{
    internal const string FoundResourceKey = "MainPaneAvailabilityAssetsFound";
    internal const string MissingResourceKey = "MainPaneAvailabilityAssetsMissing";
    internal const string UnknownResourceKey = "MainPaneAvailabilityUnknown";

    internal static string Evaluate(
        string engineType,
        string enginesRoot,
        IEnumerable<string>? workflowEngineTypes = null,
        Func<string, bool>? fileExists = null)
    {
        // A null engine type becomes empty and ends as unknown.
        string normalizedEngine = engineType?.ToUpperInvariant() ?? string.Empty;
        if (normalizedEngine is "WORKFLOW" or "CLASSIC_MCDA")
        {
            if (workflowEngineTypes is null)
            {
                return UnknownResourceKey;
            }

            // Taking at most 10,001 items bounds enumeration; more than 10,000 types, or none, is
            // treated as unknown.
            var workflowTypes = workflowEngineTypes.Take(10_001).ToArray();
            if (workflowTypes.Length == 0 || workflowTypes.Length > 10_000)
            {
                return UnknownResourceKey;
            }

            // Duplicates are dropped case-insensitively before uppercasing; a null token becomes
            // empty and evaluates to unknown.
            var nativeStates = workflowTypes
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(token => token?.ToUpperInvariant() ?? string.Empty)
                .Select(token => EvaluateEngine(token, enginesRoot, fileExists ?? File.Exists))
                .ToArray();

            // Missing outranks unknown; found needs every engine found, so ZALLEVEX found plus one
            // unrecognised type gives unknown.
            if (nativeStates.Contains(MissingResourceKey))
            {
                return MissingResourceKey;
            }

            return nativeStates.All(state => state == FoundResourceKey)
                ? FoundResourceKey
                : UnknownResourceKey;
        }

        return EvaluateEngine(normalizedEngine, enginesRoot, fileExists ?? File.Exists);
    }

    private static string EvaluateEngine(
        string engine,
        string enginesRoot,
        Func<string, bool> fileExists)
    {
        string? relativeExecutablePath = engine switch
        {
            "ZALLEVEX" => Path.Combine("ZALLEVEX", "executeZALLEVEX.exe"),
            "PORTFOLIO" => Path.Combine("Portfolio", "executeZALLEVEXPortfolio.exe"),
            _ => null,
        };

        // Unsupported engines, relative roots and UNC roots starting with \\ or // are never
        // probed; only fully qualified local roots reach fileExists.
        if (relativeExecutablePath is null ||
            string.IsNullOrWhiteSpace(enginesRoot) ||
            !Path.IsPathFullyQualified(enginesRoot) ||
            enginesRoot.StartsWith(@"\\", StringComparison.Ordinal) ||
            enginesRoot.StartsWith("//", StringComparison.Ordinal))
        {
            return UnknownResourceKey;
        }

        return fileExists(Path.Combine(enginesRoot, relativeExecutablePath))
            ? FoundResourceKey
            : MissingResourceKey;
    }
}
