using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.Provenance;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Wizards;

/// <summary>Dialog that lists the versions published into a shared <c>ModelRegistry.sqlite</c> for one
/// engine (CDP or NetWeaver) and lets the user pick one.</summary>
public partial class ModelRegistryPickerWindow : RadWindow
{
    /// <summary>The version the user picked, set when <see cref="RadWindow.DialogResult"/> is true.</summary>
    public ModelRegistryVersion? SelectedVersion { get; private set; }

    /// <summary>Creates the picker over a resolved registry file and its version list.</summary>
    public ModelRegistryPickerWindow(string engineLabel, string registryPath, IReadOnlyList<ModelRegistryVersion> versions)
    {
        InitializeComponent();
        Header = Emds.AddIn.Properties.Resources.Format("ModelRegistryPickerWindowHeaderFormat", engineLabel);
        RegistryPathText.Text = Emds.AddIn.Properties.Resources.Format("ModelRegistryPathLabelFormat", registryPath);
        // Each version is wrapped once into a row that keeps its record, so selection maps
        // straight back to the registry version.
        VersionsGrid.ItemsSource = versions.Select(v => new ModelRegistryVersionRow(v)).ToList();
        // The first row is preselected so Select or Enter works without a click. An empty list
        // leaves no selection.
        if (versions.Count > 0)
        { VersionsGrid.SelectedIndex = 0; }
        StatusText.Text = Emds.AddIn.Properties.Resources.Format("PublishedVersionsAvailableFormat", versions.Count);
    }

    private void OnSelectClick(object sender, RoutedEventArgs e) => AcceptSelectedVersion();

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Double-click behaves like Select on the grid's current selection.
    /// </summary>
    private void OnVersionsGridDoubleClick(object sender, MouseButtonEventArgs e) => AcceptSelectedVersion();

    private void AcceptSelectedVersion()
    {
        // With no row selected the window stays open and shows a prompt instead of closing.
        if (VersionsGrid.SelectedItem is not ModelRegistryVersionRow row)
        {
            StatusText.Text = Emds.AddIn.Properties.Resources.ResourceString("SelectPublishedModelVersionFirst");
            return;
        }

        // Assigned before DialogResult so the caller can read it once ShowDialog returns true.
        SelectedVersion = row.VersionRecord;
        DialogResult = true;
        Close();
    }

    /// <summary>View row shape exposed to the grid binding.</summary>
    private sealed class ModelRegistryVersionRow
    {
        public ModelRegistryVersionRow(ModelRegistryVersion version)
        {
            VersionRecord = version;
            ModelName = version.ModelName;
            Version = version.Version;
            // Empty for non-current versions, so only the current one stands out.
            CurrentText = version.IsCurrent ? Emds.AddIn.Properties.Resources.ResourceString("YesValue") : string.Empty;
            // Whitespace-only formats show as empty.
            SourceFormat = string.IsNullOrWhiteSpace(version.SourceFormat) ? string.Empty : version.SourceFormat;
            // Shows at most sixteen leading characters, so a 64-character SHA-256 hex digest
            // displays its first 16; shorter values appear whole.
            ShortSha = string.IsNullOrWhiteSpace(version.ContentSha256)
                ? string.Empty
                : (version.ContentSha256.Length <= 16 ? version.ContentSha256 : version.ContentSha256[..16]);
        }

        /// <summary>Shared registry version record.</summary>
        public ModelRegistryVersion VersionRecord { get; }
        /// <summary>Model name shown in the grid.</summary>
        public string ModelName { get; }
        /// <summary>Version shown in the grid.</summary>
        public string Version { get; }
        /// <summary>Localized "yes" when this row is the registry's current version.</summary>
        public string CurrentText { get; }
        /// <summary>Source format label.</summary>
        public string SourceFormat { get; }
        /// <summary>Truncated digest, up to sixteen leading characters.</summary>
        public string ShortSha { get; }
    }
}
