/*
 * Shows the entries of the StartupDiagnostics log in a grid and lets the user reload them, open
 * the raw file, or export them. The view also displays the selected entry's message and details.
 * The grid is bound once to an observable collection that ReloadAsync refills in place. Export
 * writes whatever entries are currently loaded rather than re-reading the file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Emds.AddIn.Services;
using Microsoft.Win32;
using Emds.Core;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

public partial class ViewLogsView
{
    /// <summary>
    /// The grid binds to this single instance. Reloads clear and refill it instead of replacing it,
    /// so the binding never needs resetting.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<LogViewerEntry> _entries = new();

    public ViewLogsView()
    {
        InitializeComponent();
        LogGrid.ItemsSource = _entries;
        // The load is started without waiting, so the view appears at once and fills when the
        // entries arrive.
        _ = ReloadAsync();
    }

    private async void OnReloadClick(object sender, RoutedEventArgs e)
    {
        await ReloadAsync().ConfigureAwait(true);
    }

    private void OnOpenFileClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!File.Exists(StartupDiagnostics.LogPath))
            {
                MessageBox.Show(AddIn.Properties.Resources.ResourceString("ViewLogsViewNoLogFile"));
                return;
            }

            // UseShellExecute hands the log path to the shell, which opens it with the program
            // associated with its file type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StartupDiagnostics.LogPath)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                AddIn.Properties.Resources.Format("ViewLogsViewOpenErrorFormat", ex.GetType().Name, ex.Message),
                AddIn.Properties.Resources.ResourceString("ViewLogsViewTextOpenFile"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void OnExportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = AddIn.Properties.Resources.ResourceString("ViewLogsViewExportDialogTitle"),
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = $"emds_logs_{System.DateTime.Now:yyyyMMdd_HHmmss}.txt"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            await LogViewerService.ExportAsync(_entries, dialog.FileName).ConfigureAwait(true);
            MessageBox.Show(
                AddIn.Properties.Resources.Format("ViewLogsViewExportSuccessFormat", Path.GetFileName(dialog.FileName)));
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                AddIn.Properties.Resources.Format("ViewLogsViewExportErrorFormat", ex.GetType().Name, ex.Message),
                AddIn.Properties.Resources.ResourceString("ViewLogsViewTextExport"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OnSelectedLogChanged(object sender, SelectionChangeEventArgs e)
    {
        if (LogGrid.SelectedItem is LogViewerEntry entry)
        {
            // An entry with empty Details shows only its message. Otherwise the details follow on
            // a new line.
            SetDetail(entry.Details.Length == 0
                ? entry.Message
                : entry.Message + System.Environment.NewLine + entry.Details);
        }
    }

    private async Task ReloadAsync()
    {
        var entries = await LogViewerService.LoadAsync(StartupDiagnostics.LogPath).ConfigureAwait(true);
        // The collection is cleared only after loading finishes, so the grid keeps the old rows
        // while the file is read.
        _entries.Clear();
        foreach (var e in entries)
        {
            _entries.Add(e);
        }

        // The "no entries" notice is set only when the log is empty. With entries present, the
        // detail pane keeps its previous text.
        if (_entries.Count == 0)
        {
            SetDetail(AddIn.Properties.Resources.ResourceString("ViewLogsViewNoEntries"));
        }
    }

    private void SetDetail(string text)
    {
        // The pane is cleared and then given one paragraph holding the whole text.
        DetailRich.Document.Blocks.Clear();
        DetailRich.Document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)));
    }
}
