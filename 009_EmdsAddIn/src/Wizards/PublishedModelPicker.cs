/*
 * Resolves one published model version from a shared registry and returns it with its registry
 * path and the path produced by materializing it, or null. The kind is normalized and checked, the
 * engine's registry path is read from settings, and the file must exist before it is read. The
 * version list is loaded and the picker window shown; only a confirmed choice is materialized.
 * Each earlier failure shows a message box and returns null.
 */
using System.IO;
using System.Windows;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.Provenance;

namespace Emds.AddIn.Wizards;

/// <summary>Result of a published model pick: the registry file, the chosen version and the local copy of its content.</summary>
public sealed record PublishedModelPick(string RegistryPath, ModelRegistryVersion Version, string MaterializedPath);

/// <summary>Published model version picker backed by a shared <c>ModelRegistry.sqlite</c>.</summary>
public static class PublishedModelPicker
{
    /// <summary>Opens the registry reading its <b>CDP</b> or <b>NetWeaver</b> registry from
    /// <b>Settings &gt; Published Model Stores</b> and lets the user choose a published version.</summary>
    /// <param name="modelKind">Engine registry: <c>"cdp"</c> or <c>"netweaver"</c>.</param>
    public static async Task<PublishedModelPick?> PickAsync(string modelKind, CancellationToken ct = default)
    {
        string kind = ModelSnapshotService.NormalizeModelKind(modelKind);
        // Only the two normalized kinds with a registry path in settings are accepted; anything
        // else shows a message before settings are read.
        if (kind is not "cdp" and not "netweaver")
        {
            MessageBox.Show(
                Emds.AddIn.Properties.Resources.ResourceString("PublishedModelsUnsupportedKindMessage"),
                Emds.AddIn.Properties.Resources.ResourceString("PublishedModelsCaption"));
            return null;
        }

        var registrySettings = new ModelRegistrySettingsService();
        // Settings hold one path per engine; the label is used only in messages and in the window
        // header.
        string registryPath = kind == "cdp" ? registrySettings.CdpRegistryPath : registrySettings.NetWeaverRegistryPath;
        string engineLabel = kind == "cdp" ? "CDP" : "NetWeaver";
        // A missing file is reported with the label and the configured path before any registry
        // service is created.
        if (!File.Exists(registryPath))
        {
            MessageBox.Show(
                Emds.AddIn.Properties.Resources.Format("ModelRegistryNotFoundMessageFormat", engineLabel, registryPath),
                Emds.AddIn.Properties.Resources.ResourceString("PublishedModelsCaption"));
            return null;
        }

        var registry = new SharedModelRegistryService(registryPath);
        IReadOnlyList<ModelRegistryVersion> versions;
        // ConfigureAwait(true) resumes on the captured context, so the message boxes and modal
        // window that follow run where the call began. A read failure is shown with the exception
        // type name and message.
        try { versions = await registry.ListVersionsAsync(kind, ct).ConfigureAwait(true); }
        catch (Exception ex)
        {
            MessageBox.Show(
                Emds.AddIn.Properties.Resources.Format("ModelRegistryReadFailedMessageFormat", engineLabel, ex.GetType().Name, ex.Message),
                Emds.AddIn.Properties.Resources.ResourceString("PublishedModelsCaption"));
            return null;
        }

        // An empty list is reported here, so the window never opens without a row to select.
        if (versions.Count == 0)
        {
            MessageBox.Show(
                Emds.AddIn.Properties.Resources.Format("NoPublishedModelVersionsMessageFormat", engineLabel, registryPath),
                Emds.AddIn.Properties.Resources.ResourceString("PublishedModelsCaption"));
            return null;
        }

        var dialog = new ModelRegistryPickerWindow(engineLabel, registryPath, versions);
        // Cancel, closing the window or a result without a selection all return null.
        if (dialog.ShowDialog() != true || dialog.SelectedVersion is null)
        { return null; }

        // The same registry service materializes the chosen version. Exceptions from this step are
        // not caught here and reach the caller.
        string materializedPath = await registry.MaterializeVersionAsync(dialog.SelectedVersion, ct: ct).ConfigureAwait(true);
        return new PublishedModelPick(registryPath, dialog.SelectedVersion, materializedPath);
    }
}
