/*
 * WPF binding converters for the pane. They turn bound values into visibility, brushes, icon
 * geometry and display or spoken text. PaneNodeConverter reads its ConverterParameter as a role
 * name and answers for one WorkspaceTreeNode. Its status roles all go through StatusKind, so the
 * icon, colour and text of a node always agree. Every brush and geometry is built once in a static
 * field, frozen, and shared by all converter instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Views;

/// <summary>
/// Hides an explanation seam when no text should be shown. Null, empty or
/// whitespace text, a zero (or negative) count, and an empty collection all
/// fail closed to Collapsed; otherwise Visible.
/// </summary>
internal sealed class PaneTextVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Cases match top to bottom, so null is caught first. Any other value, including a non-int
    /// number such as 0.0 or a non-collection object, falls to the last arm and is Visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        null => Visibility.Collapsed,
        string text => string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible,
        int count => count > 0 ? Visibility.Visible : Visibility.Collapsed,
        System.Collections.ICollection collection => collection.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
        _ => Visibility.Visible
    };

    /// <summary>
    /// Binding.DoNothing leaves the source untouched if this is ever bound two-way.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Engine identity brushes. The dictionary is the package contract; Unknown is
/// deliberately separate so an unlisted or malformed engine name cannot
/// masquerade as a known engine or as the neutral pipeline fallback.
/// </summary>
internal sealed class PaneEngineBrushConverter : IValueConverter
{
    /// <summary>
    /// Keys are matched case-insensitively against the trimmed input. Both spellings of the Python
    /// engine share one grey, so either name resolves.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> Brushes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["NETWEAVER"] = Make(44, 160, 44),
            ["CDP"] = Make(31, 119, 180),
            ["ZALLEVEX"] = Make(255, 127, 14),
            ["PORTFOLIO"] = Make(148, 103, 189),
            ["SMILE"] = Make(140, 86, 75),
            ["PYTHONSCRIPT"] = Make(127, 127, 127),
            ["PYTHON_SCRIPT"] = Make(127, 127, 127),
            ["CLASSIC_MCDA"] = Make(75, 91, 107),
            ["WORKFLOW"] = Make(107, 107, 107)
        };

    /// <summary>
    /// Returned for null, for non-string values and for any name not in the dictionary, so those
    /// never borrow a listed engine's colour.
    /// </summary>
    private static readonly SolidColorBrush Unknown = Make(153, 153, 153);

    private static SolidColorBrush Make(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is immutable and can be shared safely by every bound element and across
        // threads, which these static instances need.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Worked example: " netweaver " trims to "netweaver", matches NETWEAVER ignoring case and
    /// yields the green brush. A bound int 42 is not a string, so it gets Unknown.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s && Brushes.TryGetValue(s.Trim(), out var brush) ? brush : Unknown;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Resolves a flow-token theme key against the resources visible from the
/// supplied element. TryFindResource keeps elements whose token is missing
/// quietly untinted (Transparent) instead of failing.
/// </summary>
internal sealed class FlowTokenBrushConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType,
        object? parameter, CultureInfo culture)
    {
        // values[0] must be the resource key string and values[1] the element to search from. If
        // there are fewer than two values, a type does not match, the key is missing, or the
        // resource found is not a Brush, the result is Transparent.
        if (values.Length >= 2 && values[0] is string key && values[1] is FrameworkElement element &&
            element.TryFindResource(key) is Brush brush)
        {
            return brush;
        }
        return System.Windows.Media.Brushes.Transparent;
    }

    /// <summary>
    /// There is no way back from a brush to a key, so this converter only works in one-way
    /// bindings.
    /// </summary>
    public object[] ConvertBack(object? value, Type[] targetTypes,
        object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts workspace nodes into restrained vector chrome and visible prose.
/// Kind/status/engine never rely on colour alone; the spoken text carries
/// the same meaning for screen readers.
/// </summary>
internal sealed class PaneNodeConverter : IValueConverter, IMultiValueConverter
{
    /// <summary>
    /// Path strings in the WPF mini-language, parsed and frozen once so every tree row shares the
    /// same Geometry instance.
    /// </summary>
    private static readonly Geometry Folder = Freeze("M 1,3 L 5.5,3 L 6.5,4.5 L 13,4.5 L 13,12 L 1,12 Z");
    private static readonly Geometry Layers = Freeze("M 7,1.5 L 13,4.5 L 7,7.5 L 1,4.5 Z M 1,7.5 L 7,10.5 L 13,7.5 M 1,10 L 7,13 L 13,10");
    private static readonly Geometry Flask = Freeze("M 5,1.5 L 9,1.5 M 5.7,1.5 L 5.7,5.6 L 2.2,11.6 A 0.8,0.8 0 0 0 3,12.8 L 11,12.8 A 0.8,0.8 0 0 0 11.8,11.6 L 8.3,5.6 L 8.3,1.5");
    private static readonly Geometry Loop = Freeze("M 11,5.5 A 4.3,4.3 0 0 0 3.3,4.4 M 3,8.5 A 4.3,4.3 0 0 0 10.7,9.6 M 3,1.8 L 3,4.6 L 5.8,4.6 M 11,12.2 L 11,9.4 L 8.2,9.4");
    private static readonly Geometry MapLayer = Freeze("M 1.5,3.5 L 5,2 L 9,3.5 L 12.5,2 L 12.5,10.5 L 9,12 L 5,10.5 L 1.5,12 Z M 5,2 L 5,10.5 M 9,3.5 L 9,12");
    private static readonly Geometry Clock = Freeze("M 7,1.5 A 5.5,5.5 0 1 1 6.99,1.5 M 7,4 L 7,7 L 9.5,8.5");
    private static readonly Geometry Check = Freeze("M 7,0.5 A 6.5,6.5 0 1 1 6.99,0.5 Z M 3.8,7.2 L 6,9.4 L 10.2,4.8 L 9.2,3.9 L 6,7.4 L 4.8,6.2 Z");
    private static readonly Geometry Warning = Freeze("M 7,1 L 13.5,12.5 L 0.5,12.5 Z M 6.3,5 L 7.7,5 L 7.5,9 L 6.5,9 Z M 6.3,10 L 7.7,10 L 7.7,11.4 L 6.3,11.4 Z");
    private static readonly Geometry Failed = Freeze("M 7,0.5 A 6.5,6.5 0 1 1 6.99,0.5 Z M 4.2,5.2 L 5.2,4.2 L 7,6 L 8.8,4.2 L 9.8,5.2 L 8,7 L 9.8,8.8 L 8.8,9.8 L 7,8 L 5.2,9.8 L 4.2,8.8 L 6,7 Z");
    private static readonly Brush ReadyBrush = FrozenBrush(30, 123, 69);
    private static readonly Brush WarningBrush = FrozenBrush(185, 122, 14);
    private static readonly Brush FailedBrush = FrozenBrush(192, 57, 43);
    private static readonly Brush RunningBrush = FrozenBrush(31, 111, 178);

    private static Geometry Freeze(string data)
    {
        var geom = Geometry.Parse(data);
        geom.Freeze();
        return geom;
    }

    private static Brush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Looks up localized text by key; every visible and spoken string below comes through this.
    /// </summary>
    private static string Text(string key) => Properties.Resources.ResourceString(key);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The ConverterParameter names the role. A missing or non-string parameter becomes "",
        // which matches no arm and yields null.
        var role = parameter as string ?? string.Empty;
        // RunsHeader is the only role that takes a presentation instead of a node. It places
        // Runs.Count into a localized format string.
        if (value is MainPaneHybridPresentation presentation && role == "RunsHeader")
            return string.Format(CultureInfo.CurrentCulture, Text("MainPaneTabRunsFormat"), presentation.Runs.Count);

        // Roles ending in "Visibility" get Collapsed when there is no node, so their elements
        // hide. Every other role gets null.
        if (value is not WorkspaceTreeNode node)
            return role.EndsWith("Visibility", StringComparison.Ordinal) ? Visibility.Collapsed : null;

        // Only non-workflow tasks count as engines, so the swatch and the kind icon are never
        // shown together.
        var isEngine = node.Kind == WorkspaceTreeNodeKind.Task && !node.IsWorkflowTask;
        return role switch
        {
            "Title" => MainPaneProjectionBuilder.FriendlyTitle(node),
            "Spoken" => string.Join(", ", new[] { MainPaneProjectionBuilder.FriendlyTitle(node), EngineLabel(node), StatusText(node), node.PaneRollupText, node.IsPaneScenarioEdited ? Properties.Resources.ResourceString("MainPaneScenarioEditedPill") : string.Empty, node.PaneScenarioCaption }.Where(part => !string.IsNullOrWhiteSpace(part))),
            "SwatchVisibility" => isEngine ? Visibility.Visible : Visibility.Collapsed,
            "IconVisibility" => isEngine ? Visibility.Collapsed : Visibility.Visible,
            "KindGeometry" => node.Kind switch
            {
                WorkspaceTreeNodeKind.Workspace => Folder,
                WorkspaceTreeNodeKind.Study => Layers,
                WorkspaceTreeNodeKind.Analysis => Flask,
                WorkspaceTreeNodeKind.Task => Loop,
                WorkspaceTreeNodeKind.Result => MapLayer,
                _ => Clock
            },
            "EngineLabel" => EngineLabel(node),
            "StatusGeometry" => StatusKind(node) switch
            {
                "ready" => Check,
                "warning" => Warning,
                "failed" => Failed,
                "running" => Clock,
                _ => null
            },
            "StatusBrush" => StatusKind(node) switch
            {
                "ready" => ReadyBrush,
                "warning" => WarningBrush,
                "failed" => FailedBrush,
                "running" => RunningBrush,
                _ => null
            },
            "StatusText" => StatusText(node),
            "RunLine" => RunLine(node),
            _ => null
        };
    }

    /// <summary>
    /// Only tasks get a label, workflow tasks included; every other kind returns "" so the Spoken
    /// join drops it.
    /// </summary>
    private static string EngineLabel(WorkspaceTreeNode node)
        => node.Kind == WorkspaceTreeNodeKind.Task
            ? MainPaneProjectionBuilder.EngineText(node.EngineType, Properties.Resources.ResourceString)
            : string.Empty;

    /// <summary>
    /// Collapses each node into one of "ready", "warning", "failed", "running" or "". An empty
    /// result means no status icon, no brush and no text.
    /// </summary>
    private static string StatusKind(WorkspaceTreeNode node)
    {
        if (node.Kind == WorkspaceTreeNodeKind.Run)
        {
            // Trimmed and lower-cased first, so " Succeeded" maps to "ready". An unlisted value
            // such as "cancelled" maps to "", leaving the run without a status.
            return node.RunStatus.Trim().ToLowerInvariant() switch
            {
                "completed" or "succeeded" => "ready",
                "failed" => "failed",
                "running" or "queued" => "running",
                _ => string.Empty
            };
        }

        // Studies take their state from OverlayState, mapped into setup states. All other non-run
        // kinds use PaneSetupState directly. Nothing here yields "running".
        var state = node.Kind == WorkspaceTreeNodeKind.Study
            ? node.OverlayState switch
            {
                StudyOverlayState.Ready => MainPaneSetupState.Ready,
                StudyOverlayState.Missing => MainPaneSetupState.NeedsSetup,
                StudyOverlayState.Failed => MainPaneSetupState.Blocked,
                _ => MainPaneSetupState.Unknown
            }
            : node.PaneSetupState;

        return state switch
        {
            MainPaneSetupState.Ready => "ready",
            MainPaneSetupState.NeedsSetup => "warning",
            MainPaneSetupState.Blocked => "failed",
            _ => string.Empty
        };
    }

    private static string StatusText(WorkspaceTreeNode node)
    {
        // Runs and setup nodes use different wording for "ready" and "failed". "warning" only ever
        // comes from setup nodes and "running" only from runs, so each of those has one key.
        return StatusKind(node) switch
        {
            "ready" => Text(node.Kind == WorkspaceTreeNodeKind.Run ? "MainPaneRunCompleted" : "MainPaneSetupReady"),
            "warning" => Text("MainPaneSetupNeedsSetup"),
            "failed" => Text(node.Kind == WorkspaceTreeNodeKind.Run ? "MainPaneRunFailed" : "MainPaneSetupBlocked"),
            "running" => Text("MainPaneRunRunning"),
            _ => string.Empty
        };
    }

    private static string RunLine(WorkspaceTreeNode run)
    {
        var status = StatusText(run);
        // Worked example: a completed run labelled "Run 3" reads "Run 3 · " followed by the
        // completed text. An unrecognised status leaves just "Run 3".
        return string.IsNullOrWhiteSpace(status) ? run.Label : $"{run.Label} · {status}";
    }

    /// <summary>
    /// Only the first bound value is converted and any others are ignored. The ! only silences the
    /// nullable warning, so roles that return null still return null here.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        => Convert(values.Length > 0 ? values[0] : null, targetType, parameter, culture)!;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>
    /// An empty array hands no values back to the sources, so multi-bindings stay effectively
    /// one-way.
    /// </summary>
    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => Array.Empty<object>();
}
