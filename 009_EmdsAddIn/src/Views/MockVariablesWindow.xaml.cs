using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls;

namespace Emds.AddIn.Views;

/// <summary>
/// Small inputs-editor for mock (Debug) runs — sets the variable dictionary
/// used to execute the scenario. Authored in XAML; each value is text parsed
/// as JSON with a raw-text fallback.
/// </summary>
public partial class MockVariablesWindow : RadWindow
{
    public System.Collections.ObjectModel.ObservableCollection<MockVariableRow> Rows { get; } = new();

    public MockVariablesWindow(IReadOnlyDictionary<string, object?> defaults)
    {
        InitializeComponent();
        DataContext = this;
        // Rows are sorted by name, so the grid order is stable whatever order the dictionary
        // enumerates in.
        foreach (var kv in defaults.OrderBy(k => k.Key))
            Rows.Add(new MockVariableRow { Name = kv.Key, Value = Format(kv.Value) });
        if (Rows.Count == 0) Rows.Add(new MockVariableRow()); // blank row so users can start typing
    }

    /// <summary>Name/value pairs; values are JSON text parsed with a raw fallback.</summary>
    public Dictionary<string, object?> Variables()
    {
        // Names match regardless of case after trimming, so " Depth" and "depth" collide and the
        // lower row wins.
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in Rows)
        {
            if (string.IsNullOrWhiteSpace(row.Name)) continue;
            d[row.Name.Trim()] = Parse(row.Value ?? string.Empty);
        }
        return d;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void OnRunClick(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }

    private static object? Parse(string raw)
    {
        // A blank value becomes an empty string rather than null.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Valid JSON comes back as a JsonElement, so 5 stays numeric, while unquoted abc fails to
        // parse and is kept as plain text.
        try { return JsonSerializer.Deserialize<object>(raw); }
        catch { return raw; }
    }

    private static string Format(object? value)
    {
        if (value is null) return string.Empty;
        // Strings are shown unquoted. Other values are shown as their JSON text.
        return value is string s ? s : JsonSerializer.Serialize(value);
    }
}

public sealed class MockVariableRow
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
