/*
 * Asks for a new scenario's name, pre-filled with a suggestion built from the existing names and a
 * resource format string. Every edit is checked by ScenarioNaming.Problem, and Create is enabled
 * only while it returns null. The click handler checks again before closing with DialogResult
 * true, after which the caller reads the trimmed ScenarioName.
 */
using System.Windows;
using System.Windows.Controls;
using Emds.AddIn.Services.Provenance;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>Small prompt for naming a new scenario.</summary>
public partial class ScenarioNameWindow : RadWindow
{
    private readonly IReadOnlyList<string> _existingNames;

    public ScenarioNameWindow(string baselineName, IReadOnlyList<string> existingNames)
    {
        InitializeComponent();
        _existingNames = existingNames;
        PromptText.Text = Properties.Resources.Format("ScenarioNamePromptFormat", baselineName);
        NameBox.Text = ScenarioNaming.Suggest(existingNames, Properties.Resources.ResourceString("ScenarioNameSuggestionFormat"));
        // Focus and selection wait for Loaded, because the box cannot take focus before it is
        // shown; once it has focus, typing replaces the whole suggestion.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>The validated scenario name the SME committed.</summary>
    public string ScenarioName => NameBox.Text.Trim();

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        var problem = ScenarioNaming.Problem(NameBox.Text, _existingNames);
        // Problem's result is used as a resource key, so the message shown is the localized text
        // for that key.
        ProblemText.Text = problem is null ? string.Empty : Properties.Resources.ResourceString(problem);
        ProblemText.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        CreateButton.IsEnabled = problem is null;
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        if (ScenarioNaming.Problem(NameBox.Text, _existingNames) is not null) return;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
