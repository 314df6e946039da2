/*
 * Lets a batch task choose an engine from a fixed list and, optionally, a model file. The combo
 * selection drives UpdateForEngine, which turns the path box and browse button on or off and sets
 * the help text. Browse fills the box from an open-file dialog whose title and filter match the
 * engine. Add copies the combo value and the trimmed path into the public properties and closes
 * with true. Cancel closes with false and leaves them at their defaults, CDP and empty.
 */
using System.Windows;
using System.Windows.Controls;
using Emds.AddIn.Properties;
using Microsoft.Win32;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Wizards;

/// <summary>Dialog for batch tasks: choose the model engine and an optional model file.
/// For <c>PORTFOLIO</c> the model path input is disabled; other engines accept any explicit model file.</summary>
public partial class TaskEnginePickerDialog : RadWindow
{
    /// <summary>Engine kind (uppercase task engine id, e.g. <c>CDP</c>, <c>NETWEAVER</c>, <c>ZALLEVEX</c>, <c>PORTFOLIO</c>, <c>PYTHONSCRIPT</c>).</summary>
    public string SelectedEngine { get; private set; } = "CDP";

    /// <summary>Optional explicit model path entered by the user; empty when left blank.</summary>
    public string SelectedModelPath { get; private set; } = string.Empty;

    /// <summary>Engines offered in the combo box.</summary>
    private static readonly string[] Engines = { "CDP", "NETWEAVER", "ZALLEVEX", "PORTFOLIO", "SMILE", "PYTHONSCRIPT" };

    /// <summary>Creates the engine/model-path picker with the first engine selected.</summary>
    public TaskEnginePickerDialog()
    {
        // This must run first, because it creates the combo, text box, button and help text used
        // below.
        InitializeComponent();
        foreach (var engine in Engines)
        { EngineCombo.Items.Add(engine); }
        EngineCombo.SelectedIndex = 0;
        // The handler is attached after index 0 is selected, so the first update is the explicit
        // call below, not a SelectionChanged event.
        EngineCombo.SelectionChanged += (_, __) => UpdateForEngine();
        UpdateForEngine();
    }

    private void UpdateForEngine()
    {
        // Falls back to CDP when nothing is selected or the item is not a string.
        string engine = EngineCombo.SelectedItem as string ?? "CDP";
        // The flag is true for every engine other than PORTFOLIO, compared case-insensitively.
        // When true, the path box and browse button are enabled and the engine's help shows;
        // otherwise both are disabled and the portfolio help shows.
        bool isPortfolio = !string.Equals(engine, "PORTFOLIO", System.StringComparison.OrdinalIgnoreCase);
        ModelPathText.IsEnabled = isPortfolio;
        BrowseButton.IsEnabled = isPortfolio;
        HelperText.Text = isPortfolio
            ? EngineExtensionHelp(engine)
            : Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerPortfolioNoModelHelp");
    }

    /// <summary>
    /// The engine is uppercased before matching; any engine without its own case, PORTFOLIO
    /// included, maps to the default help resource.
    /// </summary>
    private static string EngineExtensionHelp(string engine) => engine.ToUpperInvariant() switch
    {
        "CDP" => Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerHelpCdp"),
        "NETWEAVER" => Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerHelpNetWeaver"),
        "ZALLEVEX" => Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerHelpZallevex"),
        "SMILE" => Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerHelpSmile"),
        "PYTHONSCRIPT" => Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerHelpPythonScript"),
        _ => Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerHelpDefault")
    };

    /// <summary>Title and file-type filter for the model-file browse dialog of a concrete engine.</summary>
    private static (string Title, string Filter) EngineDialogSpec(string engine) => engine.ToUpperInvariant() switch
    {
        "CDP" => (Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerDialogTitleCdp"), Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerFilterCdp")),
        "NETWEAVER" => (Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerDialogTitleNetWeaver"), Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerFilterNetWeaver")),
        "ZALLEVEX" => (Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerDialogTitleZallevex"),
            Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerFilterZallevex")),
        "SMILE" => (Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerDialogTitleSmile"), Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerFilterSmile")),
        "PYTHONSCRIPT" => (Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerDialogTitlePythonScript"), Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerFilterPythonScript")),
        _ => (Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerDialogTitleDefault"), Emds.AddIn.Properties.Resources.ResourceString("TaskEnginePickerFilterDefault"))
    };

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        // Uses the same CDP fallback as UpdateForEngine, so the filter matches the help on screen.
        var (title, filter) = EngineDialogSpec(EngineCombo.SelectedItem as string ?? "CDP");

        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter
        };

        // The text box changes only when the user confirms a file; cancelling keeps whatever was
        // typed.
        if (dialog.ShowDialog() == true)
        {
            ModelPathText.Text = dialog.FileName;
        }
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        SelectedEngine = EngineCombo.SelectedItem as string ?? "CDP";
        // Whitespace-only input becomes empty. The box is read even while disabled for PORTFOLIO,
        // so any text left in it is returned.
        SelectedModelPath = ModelPathText.Text?.Trim() ?? string.Empty;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
