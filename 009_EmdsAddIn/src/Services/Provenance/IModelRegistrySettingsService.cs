/*
 * Declares per-engine settings for Cdp and NetWeaver: a registry path and an editor executable
 * path, each with a getter and setter, plus validation of a registry path and resolution of editor
 * paths.
 */
namespace Emds.AddIn.Services.Provenance;

public interface IModelRegistrySettingsService
{
    string CdpRegistryPath { get; }
    string NetWeaverRegistryPath { get; }

    string CdpEditorExecutablePath { get; }
    string NetWeaverEditorExecutablePath { get; }

    RegistryPathValidation ValidateRegistryPath(string path);

    void SetCdpRegistryPath(string path);
    void SetNetWeaverRegistryPath(string path);

    void SetCdpEditorExecutablePath(string path);
    void SetNetWeaverEditorExecutablePath(string path);

    string ResolveCdpEditorExecutablePath();
    string ResolveNetWeaverEditorExecutablePath();
}
