/*
 * Shows two JSON texts pretty-printed side by side, plus a grid of per-path differences. The
 * constructor flattens each text into a map from path to leaf text, merges the paths of both maps,
 * and labels each path Unchanged, Changed, Removed or Added. The checkbox then switches the grid
 * between all rows and only the differing ones. Text that fails to parse is shown raw and compared
 * as a single value under the empty path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Telerik.Windows.Controls;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Views;

public partial class JsonDiffWindow : RadWindow
{
    private readonly string _leftJson;
    private readonly string _rightJson;
    private List<DiffRow> _allRows = [];

    /// <summary>
    /// Creates a new JSON diff window comparing two JSON strings.
    /// </summary>
    /// <param name="label">Display name for the compared JSON.</param>
    /// <param name="leftJson">The left/before JSON.</param>
    /// <param name="rightJson">The right/after JSON.</param>
    public JsonDiffWindow(string label, string leftJson, string rightJson)
    {
        InitializeComponent();
        Header = Properties.Resources.Format("JsonDiffWindowHeaderFormat", label);
        TitleText.Text = Properties.Resources.Format("JsonDiffWindowComparingFormat", label);
        _leftJson = leftJson;
        _rightJson = rightJson;

        LeftText.Text = PrettyPrint(_leftJson);
        RightText.Text = PrettyPrint(_rightJson);

        ComputeStructuredDiff();
        ApplyFilter();
    }

    private void ComputeStructuredDiff()
    {
        var leftNodes = FlattenJson(_leftJson);
        var rightNodes = FlattenJson(_rightJson);

        // Both maps and the union ignore case, so paths that differ only by case count as one
        // path. The merged list is then sorted with the default string comparison.
        var allPaths = leftNodes.Keys.Union(rightNodes.Keys, StringComparer.OrdinalIgnoreCase)
                               .OrderBy(k => k)
                               .ToList();

        _allRows = [];
        foreach (var path in allPaths)
        {
            bool hasLeft = leftNodes.TryGetValue(path, out var leftValue);
            bool hasRight = rightNodes.TryGetValue(path, out var rightValue);

            string status;
            // Leaf texts are compared ordinally, so a value that differs only in letter case is
            // Changed.
            if (hasLeft && hasRight)
                status = string.Equals(leftValue,
                    rightValue,
                    StringComparison.Ordinal) ? "Unchanged" : "Changed";
            else if (hasLeft)
            {
                status = "Removed";
                // The missing side shows a localized placeholder rather than an empty cell.
                rightValue = Properties.Resources.ResourceString("JsonDiffWindowNotPresent");
            }
            else
            {
                status = "Added";
                leftValue = Properties.Resources.ResourceString("JsonDiffWindowNotPresent");
            }

            // Fallback to empty text for any null value, so the row never carries null.
            _allRows.Add(new DiffRow(path, leftValue ?? string.Empty, rightValue ?? string.Empty, status));
        }
    }

    private void ApplyFilter()
    {
        // IsChecked is a nullable bool, and a null state is treated like unchecked.
        if (OnlyDiffsCheck.IsChecked == true)
        {
            DiffGrid.ItemsSource = _allRows.Where(r => r.Status != "Unchanged").ToList();
        }
        else
        {
            DiffGrid.ItemsSource = _allRows;
        }
    }

    private void OnOnlyDiffsChanged(object sender, RoutedEventArgs e)
    {
        ApplyFilter();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string PrettyPrint(string json)
    {
        // Empty or whitespace input gives an empty pane instead of a parse error.
        if (string.IsNullOrWhiteSpace(json))
            return string.Empty;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var options = new JsonSerializerOptions { WriteIndented = true };
            // Serializing the parsed document re-emits it indented. If parsing fails, the raw text
            // is shown unchanged.
            return JsonSerializer.Serialize(doc, options);
        }
        catch
        {
            return json;
        }
    }

    private static Dictionary<string, string> FlattenJson(string json)
    {
        // Case-insensitive keys, so in {"a":1,"A":2} the later property overwrites the earlier
        // one, leaving a single entry a = 2.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
            return result;

        try
        {
            using var doc = JsonDocument.Parse(json);
            // The root starts with an empty prefix, so a scalar root is stored under the empty
            // path and a root array gives paths "[0]", "[1]" and so on.
            FlattenElement(doc.RootElement, "", result);
        }
        catch
        {
            // If JSON is malformed, store as single raw value
            result[""] = json;
        }

        return result;
    }

    /// <summary>
    /// Only leaves become entries, so an empty object or empty array adds no path at all. For
    /// example, {"a":{"b":[10,20]}} yields a.b[0] = 10 and a.b[1] = 20.
    /// </summary>
    private static void FlattenElement(JsonElement element, string prefix, Dictionary<string, string> result)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var path = string.IsNullOrEmpty(prefix)
                        ? property.Name
                        : $"{prefix}.{property.Name}";
                    FlattenElement(property.Value, path, result);
                }
                break;

            case JsonValueKind.Array:
                int index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    var path = $"{prefix}[{index}]";
                    FlattenElement(item, path, result);
                    index++;
                }
                break;

            default:
                // Strings, numbers, booleans and null are all stored as the element's text form.
                result[prefix] = element.ToString();
                break;
        }
    }

    private sealed record DiffRow(string Path, string Left, string Right, string Status);
}
