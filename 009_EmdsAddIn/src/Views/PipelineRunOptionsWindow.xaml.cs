using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Per-run options for a pipeline: one editable row per configuration key, prefilled with the
/// effective defaults, so the operator can review or override them before the run starts.
/// </summary>
public partial class PipelineRunOptionsWindow : RadWindow
{
    /// <summary>The editable option rows, bound to the grid.</summary>
    public ObservableCollection<PipelineRunOptionRow> Rows { get; } =
        new ObservableCollection<PipelineRunOptionRow>();

    /// <param name="defaults">Effective config defaults to display, keyed by config key.</param>
    public PipelineRunOptionsWindow(IReadOnlyDictionary<string, object?> defaults)
    {
        InitializeComponent();
        DataContext = this;
        // Rows are listed by key ignoring case, so "alpha" comes before "Beta". Keys must also be
        // unique ignoring case, or Overrides() throws when it rekeys them case-insensitively.
        foreach (var pair in defaults.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Each value is shown as text and parsed back by the same parser in Overrides(),
            // whatever the operator typed.
            Rows.Add(new PipelineRunOptionRow
            {
                Name = pair.Key,
                Value = PipelineRunOptionValueParser.Format(pair.Value),
            });
        }
    }

    /// <summary>
    /// The configured values (key → parsed value), one entry per row, each parsed from its text
    /// by <see cref="PipelineRunOptionValueParser"/>.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Overrides() =>
        Rows.ToDictionary(
            row => row.Name,
            row => PipelineRunOptionValueParser.Parse(row.Value),
            StringComparer.OrdinalIgnoreCase);

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnRunClick(object sender, RoutedEventArgs e)
    {
        // A true DialogResult makes ShowDialog return true; the edited rows stay readable through
        // Overrides().
        DialogResult = true;
        Close();
    }
}
