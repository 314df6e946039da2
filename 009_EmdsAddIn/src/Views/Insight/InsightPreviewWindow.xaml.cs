/*
 * Displays an insight HTML string in an embedded browser and lets the user print it, save it as a
 * UTF-8 .html file, or replace it with an explained version. Explain is shown only when a callback
 * is supplied. It swaps both the displayed HTML and the file name that Save offers. A flag set on
 * close stops a late-finishing explain from updating the window.
 */
using System.IO;
using System.Text;
using System.Windows;
using ArcGIS.Desktop.Framework.Dialogs;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Emds.AddIn.Views.Insight;

/// <summary>
/// Shows insight HTML with Explain, Print and Save actions.
/// </summary>
public partial class InsightPreviewWindow : RadWindow
{
    private string _html;
    private string _suggestedFileName;
    /// <summary>
    /// Yields null when no result is available, which keeps the current HTML and re-enables the
    /// button.
    /// </summary>
    private readonly Func<Task<(string Html, string SuggestedFileName)?>>? _explain;
    private bool _closed;

    public InsightPreviewWindow(string html, string suggestedFileName,
        Func<Task<(string Html, string SuggestedFileName)?>>? explain = null,
        string? explainUnavailableReason = null)
    {
        InitializeComponent();
        _html = html;
        _suggestedFileName = suggestedFileName;
        _explain = explain;

        if (explain is not null)
        {
            ExplainButton.Visibility = Visibility.Visible;
            // When a reason is given, the button stays visible but disabled, with the reason as
            // its tooltip.
            ExplainButton.IsEnabled = explainUnavailableReason is null;
            ExplainButton.ToolTip = explainUnavailableReason;
        }

        // Navigation waits for Loaded and reads _html at that moment.
        Loaded += (_, _) => PreviewBrowser.NavigateToString(_html);
        Closed += (_, _) => _closed = true;
    }

    private async void OnExplainClick(object sender, RoutedEventArgs e)
    {
        if (_explain is null) return;

        ExplainButton.IsEnabled = false;
        ExplainStatus.Visibility = Visibility.Visible;
        var previousCursor = Cursor;
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var updated = await _explain();
            // The window may have closed while the callback ran. In that case nothing on it is
            // updated.
            if (_closed) return;
            if (updated is null) { ExplainButton.IsEnabled = true; return; }

            (_html, _suggestedFileName) = updated.Value;
            // Save then writes the explained HTML under the new suggested name. The button stays
            // disabled, so the explanation is not requested again.
            PreviewBrowser.NavigateToString(_html);
        }
        catch (Exception ex)
        {
            if (_closed) return;
            ExplainButton.IsEnabled = true;
            MessageBox.Show(Properties.Resources.Format("ExportFailedFormat", ex.Message),
                Properties.Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
        }
        finally
        {
            Cursor = previousCursor;
            ExplainStatus.Visibility = Visibility.Collapsed;
        }
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Document is null until the page has loaded. The exception sends this case to the
            // same failure message as any other error.
            var document = PreviewBrowser.Document
                ?? throw new InvalidOperationException("The preview has not finished loading yet.");
            dynamic dynamicDocument = document;
            // Calls the browser document late-bound to issue its Print command. The true argument
            // asks it to show the print dialog.
            dynamicDocument.execCommand("Print", true, null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Properties.Resources.Format("ExportFailedFormat", ex.Message),
                Properties.Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new SaveFileDialog
            {
                FileName = _suggestedFileName,
                DefaultExt = ".html",
                Filter = "HTML (*.html)|*.html"
            };
            if (dialog.ShowDialog() != true)
                return;

            // Writes the HTML that is currently shown, which is the explained version after a
            // successful Explain.
            File.WriteAllText(dialog.FileName, _html, Encoding.UTF8);
            MessageBox.Show(Properties.Resources.Format("ExportSavedFormat", dialog.FileName),
                Properties.Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
        }
        catch (Exception ex)
        {
            MessageBox.Show(Properties.Resources.Format("ExportFailedFormat", ex.Message),
                Properties.Resources.ResourceString("NetWeaverHotlinkInsightTitle"));
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
