namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Outcome of validating a shared registry folder path.
/// </summary>
public sealed record RegistryPathValidation(
    bool IsValid,
    string? Error = null,
    string? Warning = null,
    bool IsSyncedFolder = false);
