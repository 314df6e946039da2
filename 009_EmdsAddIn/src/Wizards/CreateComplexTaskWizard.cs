/*
 * Collects a task name plus a plain-text and HTML description for a new complex task, and returns
 * them through read-only properties. The constructor shows the analysis context label, ties the
 * Create button's enabled state to the name box and focuses that box. Create reads the trimmed
 * values and closes with DialogResult true only when the name is not blank. Cancel closes with
 * false, and the properties keep their empty-string defaults unless Create was clicked.
 */
using Emds.AddIn.Properties;
using System.Windows;
using System.Windows.Controls;

namespace Emds.AddIn.Wizards
{
    /// <summary>
    /// Dialog that collects the name and description of a new complex task.
    /// </summary>
    public partial class CreateComplexTaskWizard : Telerik.Windows.Controls.RadWindow
    {
        public string TaskName { get; private set; } = string.Empty;
        public string Description { get; private set; } = string.Empty;
        public string DescriptionHtml { get; private set; } = string.Empty;

        public CreateComplexTaskWizard(string analysisContextLabel)
        {
            InitializeComponent();
            // A blank or whitespace label falls back to the default context resource; any other
            // label is inserted into the format resource.
            AnalysisContextText.Text = string.IsNullOrWhiteSpace(analysisContextLabel)
                ? Properties.Resources.ResourceString("ComplexTaskDefaultContextLabel")
                : Properties.Resources.Format("ComplexTaskContextLabelFormat", analysisContextLabel);

            // Validate name on every keystroke so Create only enables once there's
            // something real to name the task.
            NameText.TextChanged += (_, _) => CreateButton.IsEnabled = !string.IsNullOrWhiteSpace(NameText.Text);

            NameText.Focus();
        }

        private void OnCreateClick(object sender, RoutedEventArgs e)
        {
            TaskName = NameText.Text?.Trim() ?? string.Empty;
            // The editor is flushed before PlainText and Html are read, so both values come from
            // the same flushed state.
            DescriptionText.Flush();
            Description = DescriptionText.PlainText?.Trim() ?? string.Empty;
            // HTML is kept only when the trimmed plain text has content, so a description of only
            // spaces yields two empty strings even if the editor produced markup.
            DescriptionHtml = string.IsNullOrWhiteSpace(Description) ? string.Empty : (DescriptionText.Html ?? string.Empty);

            // This repeats the button's check. If it fails, the properties have already been
            // overwritten but the dialog stays open.
            if (string.IsNullOrWhiteSpace(TaskName)) return;

            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
