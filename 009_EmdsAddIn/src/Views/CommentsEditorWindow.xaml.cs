using System.Windows;

namespace Emds.AddIn.Views;

/// <summary>
/// Modal hosting the rich comment editor. Returns DialogResult=true on
/// Save, false on Cancel.
/// </summary>
public partial class CommentsEditorWindow : Window
{
    /// <summary>Stripped plain text committed by the user (or empty on Cancel).</summary>
    public string PlainText { get; private set; } = string.Empty;

    /// <summary>
    /// HTML payload committed by the user on Save (or null when the committed
    /// plain text is blank).
    /// </summary>
    public string? Html { get; private set; }

    /// <param name="title">Heading shown above the editor (e.g. "Edit Comments").</param>
    /// <param name="plainText">Initial plain text.</param>
    /// <param name="rtf">Initial RTF payload.</param>
    /// <param name="html">Initial HTML payload.</param>
    public CommentsEditorWindow(string title, string plainText, string? rtf, string? html = null)
    {
        InitializeComponent();
        TitleText.Text = title;
        // Null inputs become empty strings, so the editor is never handed null.
        EditorBox.LegacyRtf = rtf ?? string.Empty;
        EditorBox.PlainText = plainText ?? string.Empty;
        EditorBox.Html = html ?? string.Empty;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a window shown with ShowDialog closes it, so no Close call is
        // needed. PlainText and Html keep their defaults on Cancel.
        DialogResult = false;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Flush pending editor changes before reading the committed values.
        EditorBox.Flush();
        // A null PlainText counts as empty, so null and whitespace-only text both commit Html as
        // null.
        PlainText = EditorBox.PlainText ?? string.Empty;
        // Blank text commits no HTML payload.
        Html = string.IsNullOrWhiteSpace(PlainText) ? null : EditorBox.Html;
        DialogResult = true;
    }
}
