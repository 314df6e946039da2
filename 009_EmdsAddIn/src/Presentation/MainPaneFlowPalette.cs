/*
 * Turns flow engine names, status kinds and a theme choice into brush resource keys and colour
 * values. It also lists the main pane's help topics and defines the records for the create menu.
 * For light and dark themes, Tokens builds a fresh key-to-hex map from the per-theme base pairs
 * and the fixed band colours, and blends tinted chip colours where no fixed one exists. High
 * contrast instead returns one shared map built at type load, with system colour names in place of
 * hex values. The band, chip and status helpers only produce key names, and every key they can
 * return appears in those maps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Emds.AddIn.Presentation;

internal static class MainPaneFlowPalette
{
    /// <summary>
    /// The order is the order of the engine band keys, with Unknown last. Code here cuts "FlowBand"
    /// from the front and "Brush" from the end to get the suffix, so every entry must keep that
    /// shape.
    /// </summary>
    internal static readonly IReadOnlyList<string> Bands =
    [
        "FlowBandNetWeaverBrush","FlowBandCdpBrush","FlowBandPortfolioBrush","FlowBandSmileBrush",
        "FlowBandWorkflowBrush","FlowBandZallevexBrush","FlowBandPythonBrush","FlowBandClassicMcdaBrush","FlowBandUnknownBrush"
    ];
    /// <summary>
    /// Band colours are the same in light and dark. Tokens copies them unchanged for both and tints
    /// only the chips from them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BandHex = new Dictionary<string, string>
    {
        ["FlowBandNetWeaverBrush"] = "#1E7B1E",
        ["FlowBandCdpBrush"] = "#1F77B4",
        ["FlowBandPortfolioBrush"] = "#7B4FA6",
        ["FlowBandSmileBrush"] = "#8C564B",
        ["FlowBandWorkflowBrush"] = "#666666",
        ["FlowBandZallevexBrush"] = "#A35200",
        ["FlowBandPythonBrush"] = "#5F5F5F",
        ["FlowBandClassicMcdaBrush"] = "#4B5B6B",
        ["FlowBandUnknownBrush"] = "#6B6B6B"
    };
    /// <summary>
    /// Each key has a light and a dark hex value. Only the Python, NetWeaver and Cdp chips are
    /// fixed here, and Tokens blends the other chips from their band colour.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Light, string Dark)> Base =
        new Dictionary<string, (string, string)>
        {
            ["FlowSurfaceBrush"] = ("#F6F4EF", "#1F1D1A"),
            ["FlowBarBrush"] = ("#FFFFFF", "#2A2723"),
            ["FlowBarBorderBrush"] = ("#D5D0C5", "#4A453C"),
            ["FlowCardBrush"] = ("#FFFFFF", "#2A2723"),
            ["FlowCardBorderBrush"] = ("#8A8478", "#7A7366"),
            ["FlowRailBrush"] = ("#8A8478", "#7A7366"),
            ["FlowAccentBrush"] = ("#0B5F8A", "#6FB3DC"),
            ["FlowTextBrush"] = ("#26231E", "#EDE9E1"),
            ["FlowTextSecondaryBrush"] = ("#4A453C", "#CFC8BB"),
            ["FlowTextMutedBrush"] = ("#5E584C", "#B8B0A2"),
            ["FlowDisabledTextBrush"] = ("#8A8478", "#8A8478"),
            ["FlowLinkBrush"] = ("#0B5F8A", "#8CC6EA"),
            ["FlowBandTextBrush"] = ("#FFFFFF", "#FFFFFF"),
            ["FlowEditedPillBrush"] = ("#FFFFFF", "#FFFFFF"),
            ["FlowEditedPillTextBrush"] = ("#5A3480", "#5A3480"),
            ["FlowStatusReadyBrush"] = ("#1E7B45", "#6CCB93"),
            ["FlowStatusWarningBrush"] = ("#8A5A00", "#E8C170"),
            ["FlowStatusWarningGlyphBrush"] = ("#B97A0E", "#D9A030"),
            ["FlowStatusFailedBrush"] = ("#A12B1F", "#F28B82"),
            ["FlowStatusFailedGlyphBrush"] = ("#C0392B", "#E5675A"),
            ["FlowStatusRunningBrush"] = ("#0B5F8A", "#6FB3DC"),
            ["FlowOverlayIconBrush"] = ("#2C6E9E", "#7FB3DD"),
            ["FlowOverlayIconFillBrush"] = ("#D7E9F7", "#1B2730"),
            ["FlowBannerBrush"] = ("#EEF5FA", "#1B2730"),
            ["FlowBannerBorderBrush"] = ("#9FC2DA", "#33485A"),
            ["FlowBannerTextBrush"] = ("#0B4F73", "#8CC6EA"),
            ["FlowChipPythonBrush"] = ("#EFEFEF", "#33312D"),
            ["FlowChipPythonBorderBrush"] = ("#8A8A8A", "#8A8478"),
            ["FlowChipNetWeaverBrush"] = ("#EAF5EA", "#1F3320"),
            ["FlowChipNetWeaverBorderBrush"] = ("#5E9E5E", "#4F8F4F"),
            ["FlowChipCdpBrush"] = ("#E6F0F8", "#1C2C3A"),
            ["FlowChipCdpBorderBrush"] = ("#5A8DB8", "#4F7FA8")
        };

    /// <summary>
    /// Built once and returned as the same instance by every high-contrast call to Tokens.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> HighContrastKeys = BuildHighContrastKeys();

    /// <summary>
    /// Values are system colour names such as Window or WindowText instead of hex strings. Band and
    /// chip keys are added in the loop, not listed here.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildHighContrastKeys()
    {
        var values = new Dictionary<string, string>
        {
            ["FlowSurfaceBrush"] = "Window",
            ["FlowBarBrush"] = "Window",
            ["FlowBarBorderBrush"] = "WindowText",
            ["FlowCardBrush"] = "Window",
            ["FlowCardBorderBrush"] = "WindowText",
            ["FlowRailBrush"] = "WindowText",
            ["FlowAccentBrush"] = "Highlight",
            ["FlowTextBrush"] = "WindowText",
            ["FlowTextSecondaryBrush"] = "WindowText",
            ["FlowTextMutedBrush"] = "WindowText",
            ["FlowDisabledTextBrush"] = "GrayText",
            ["FlowLinkBrush"] = "HotTrack",
            ["FlowBandTextBrush"] = "WindowText",
            ["FlowEditedPillBrush"] = "Window",
            ["FlowEditedPillTextBrush"] = "WindowText",
            ["FlowStatusReadyBrush"] = "WindowText",
            ["FlowStatusWarningBrush"] = "WindowText",
            ["FlowStatusWarningGlyphBrush"] = "WindowText",
            ["FlowStatusFailedBrush"] = "WindowText",
            ["FlowStatusFailedGlyphBrush"] = "WindowText",
            ["FlowStatusRunningBrush"] = "WindowText",
            ["FlowOverlayIconBrush"] = "WindowText",
            ["FlowOverlayIconFillBrush"] = "Window",
            ["FlowBannerBrush"] = "Window",
            ["FlowBannerBorderBrush"] = "WindowText",
            ["FlowBannerTextBrush"] = "WindowText"
        };
        foreach (var band in Bands)
        {
            values[band] = "Window";
            // Turns the band suffix back into an engine name so ChipTokens can build the chip key.
            // For example, "FlowBandClassicMcdaBrush" gives "ClassicMcda", then "CLASSIC_MCDA",
            // then FlowChipClassicMcdaBrush. Unknown maps to "", which falls through to
            // FlowChipUnknownBrush.
            var engine = band["FlowBand".Length..^"Brush".Length] switch
            {
                "NetWeaver" => "NETWEAVER", "Cdp" => "CDP", "Portfolio" => "PORTFOLIO",
                "Smile" => "SMILE", "Workflow" => "WORKFLOW", "Zallevex" => "ZALLEVEX",
                "Python" => "PYTHONSCRIPT", "ClassicMcda" => "CLASSIC_MCDA", _ => ""
            };
            var (chip, chipBorder) = ChipTokens(engine);
            values[chip] = "Window";
            values[chipBorder] = "WindowText";
        }
        return values;
    }

    /// <summary>
    /// High contrast wins over the background colour, which is consulted only when high contrast is
    /// off.
    /// </summary>
    internal static FlowPaletteVariant Resolve(bool highContrast, byte red, byte green, byte blue)
        => highContrast ? FlowPaletteVariant.HighContrast
           : MainPaneTheme.IsDark(red, green, blue) ? FlowPaletteVariant.Dark : FlowPaletteVariant.Light;

    /// <summary>
    /// Null counts as empty, and the match ignores case and surrounding spaces. "PythonScript",
    /// "python_script" and "SCRIPT" all share the Python band, and anything unmatched, empty
    /// included, gets the Unknown band.
    /// </summary>
    internal static string BandToken(string engine) => (engine ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "NETWEAVER" => "FlowBandNetWeaverBrush",
        "CDP" => "FlowBandCdpBrush",
        "PORTFOLIO" => "FlowBandPortfolioBrush",
        "SMILE" => "FlowBandSmileBrush",
        "WORKFLOW" => "FlowBandWorkflowBrush",
        "ZALLEVEX" => "FlowBandZallevexBrush",
        "PYTHONSCRIPT" or "PYTHON_SCRIPT" or "SCRIPT" => "FlowBandPythonBrush",
        "CLASSIC_MCDA" => "FlowBandClassicMcdaBrush",
        _ => "FlowBandUnknownBrush"
    };

    /// <summary>
    /// Ready and Running use one key for both brushes, while Warning and Failed take a separate
    /// glyph key for the border. Any other kind falls back to the muted text colour.
    /// </summary>
    internal static (string Brush, string BorderBrush) StatusTokens(FlowStatusKind kind) => kind switch
    {
        FlowStatusKind.Ready => ("FlowStatusReadyBrush", "FlowStatusReadyBrush"),
        FlowStatusKind.Warning => ("FlowStatusWarningBrush", "FlowStatusWarningGlyphBrush"),
        FlowStatusKind.Failed => ("FlowStatusFailedBrush", "FlowStatusFailedGlyphBrush"),
        FlowStatusKind.Running => ("FlowStatusRunningBrush", "FlowStatusRunningBrush"),
        _ => ("FlowTextMutedBrush", "FlowTextMutedBrush")
    };

    /// <summary>
    /// Goes through BandToken, so unmatched engines get FlowChipUnknownBrush and
    /// FlowChipUnknownBorderBrush. " cdp " gives FlowChipCdpBrush and FlowChipCdpBorderBrush.
    /// </summary>
    internal static (string Brush, string BorderBrush) ChipTokens(string engine)
    {
        var band = BandToken(engine);
        var suffix = band["FlowBand".Length..^"Brush".Length];
        return ($"FlowChip{suffix}Brush", $"FlowChip{suffix}BorderBrush");
    }

    internal static IReadOnlyDictionary<string, string> Tokens(FlowPaletteVariant variant)
    {
        if (variant == FlowPaletteVariant.HighContrast) return HighContrastKeys;
        var dark = variant == FlowPaletteVariant.Dark;
        // A new dictionary on each light or dark call, so callers may change it without touching
        // Base.
        var values = Base.ToDictionary(pair => pair.Key, pair => dark ? pair.Value.Dark : pair.Value.Light);
        foreach (var (band, hex) in BandHex)
        {
            values[band] = hex;
            var suffix = band["FlowBand".Length..^"Brush".Length];
            var chip = $"FlowChip{suffix}Brush";
            // Only chips missing from Base are derived, so the fixed Python, NetWeaver and Cdp
            // chips keep their own values.
            if (!values.ContainsKey(chip))
            {
                // Tints the card colour with the band colour, at 18% in dark and 10% in light. For
                // light Portfolio, #7B4FA6 over #FFFFFF gives red 123×0.1 + 255×0.9 = 241.8, which
                // rounds to F2. The whole colour comes out as #F2EDF6, and the chip border takes
                // the plain band colour.
                values[chip] = Blend(hex, values["FlowCardBrush"], dark ? .18 : .10);
                values[$"FlowChip{suffix}BorderBrush"] = hex;
            }
        }
        return values;
    }

    /// <summary>
    /// alpha is the weight of the foreground: 0 gives the background and 1 gives the foreground.
    /// The result is uppercase "#RRGGBB".
    /// </summary>
    internal static string Blend(string foreground, string background, double alpha)
    {
        // Math.Round here rounds a .5 channel value to the nearest even byte.
        byte Mix(byte l, byte m) => (byte)Math.Round((l * alpha) + (m * (1 - alpha)));
        var (r1, g1, b1) = Rgb(foreground);
        var (r2, g2, b2) = Rgb(background);
        return $"#{Mix(r1, r2):X2}{Mix(g1, g2):X2}{Mix(b1, b2):X2}";
    }

    /// <summary>
    /// Strips any leading '#' characters and reads the first six hex digits, ignoring anything
    /// after them. Shorter or non-hex input throws.
    /// </summary>
    internal static (byte Red, byte Green, byte Blue) Rgb(string hex)
    {
        var value = hex.TrimStart('#');
        return (byte.Parse(value[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture), byte.Parse(value.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture), byte.Parse(value.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Computes the WCAG relative luminance of each colour and then their contrast ratio. The
    /// result lies from 1 to 21 and does not depend on argument order. White against black gives
    /// 1.05 / 0.05 = 21.
    /// </summary>
    internal static double ContrastRatio(string first, string second)
    {
        double Channel(byte value)
        {
            var c = value / 255d;
            return c <= .03928 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4);
        }
        double Relative(string hex)
        {
            var (red, green, blue) = Rgb(hex);
            return .2126 * Channel(red) + .7152 * Channel(green) + .0722 * Channel(blue);
        }
        var a = Relative(first);
        var b = Relative(second);
        return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);
    }
}

/// <summary>
/// The two keys name localized resources, not display text.
/// </summary>
internal sealed record MainPaneHelpTopic(string Id, string TitleResourceKey, string BodyResourceKey);

internal static class MainPaneHelpCatalog
{
    /// <summary>
    /// ("run-scope", "RunScope") gives MainPaneHelpRunScopeTitle and MainPaneHelpRunScopeBody.
    /// </summary>
    private static MainPaneHelpTopic Topic(string id, string name) =>
        new(id, "MainPaneHelp" + name + "Title", "MainPaneHelp" + name + "Body");

    private static readonly IReadOnlyList<MainPaneHelpTopic> Topics = Array.AsReadOnly(new[]
    {
        Topic("home", "Home"), Topic("workspace", "Workspace"), Topic("study", "Study"),
        Topic("analysis", "Analysis"), Topic("task", "Task"), Topic("workflow", "Workflow"),
        Topic("run", "Run"), Topic("result", "Result"), Topic("inputs", "Inputs"),
        Topic("run-scope", "RunScope"), Topic("blocked", "Blocked"),
        Topic("netweaver", "NetWeaver"), Topic("cdp", "Cdp"), Topic("zallevex", "Zallevex"),
        Topic("portfolio", "Portfolio"), Topic("smile", "Smile"),
        Topic("classic-mcda", "ClassicMcda"), Topic("python", "Python")
    });

    public static IReadOnlyList<MainPaneHelpTopic> AllTopics => Topics;

    /// <summary>
    /// Ordinal, case-sensitive match on Id. Returns null when no topic has that id.
    /// </summary>
    public static MainPaneHelpTopic Find(string id) => Topics.FirstOrDefault(topic =>
        string.Equals(topic.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Topics come in a fixed order: the context topic, then the engine topic, then inputs and
    /// run-scope, then blocked. For Run with "cdp" and a blocker, that is run, cdp, inputs,
    /// run-scope, blocked.
    /// </summary>
    public static IReadOnlyList<MainPaneHelpTopic> GetTopics(
        ContextKind kind,
        string? engineType = null,
        bool hasBlocker = false)
    {
        var primary = kind switch
        {
            ContextKind.Workspace => "workspace",
            ContextKind.StudyArea => "study",
            ContextKind.Analysis => "analysis",
            ContextKind.Task => "task",
            ContextKind.Pipeline => "workflow",
            ContextKind.Run => "run",
            ContextKind.Result => "result",
            _ => "home"
        };
        var topics = new List<MainPaneHelpTopic> { Find(primary) };
        // Workflow, "SCRIPT" and unknown engines add no engine topic here, even though BandToken
        // gives them a band.
        var engine = (engineType ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "NETWEAVER" => "netweaver",
            "CDP" => "cdp",
            "ZALLEVEX" => "zallevex",
            "PORTFOLIO" => "portfolio",
            "SMILE" => "smile",
            "CLASSIC_MCDA" => "classic-mcda",
            "PYTHONSCRIPT" or "PYTHON_SCRIPT" => "python",
            _ => null
        };
        if (engine is not null) topics.Add(Find(engine));
        // Only Task, Pipeline and Run contexts add the inputs and run-scope topics.
        if (kind is ContextKind.Task or ContextKind.Pipeline or ContextKind.Run)
        {
            topics.Add(Find("inputs"));
            topics.Add(Find("run-scope"));
        }
        if (hasBlocker) topics.Add(Find("blocked"));
        return topics.AsReadOnly();
    }
}

internal sealed record MainPaneCreateOption(ContextualActionId ActionId, string Label, bool IsEnabled, string Reason);
/// <summary>
/// None sets Primary to null even though the type is non-nullable, so code reading Primary from a
/// menu that may be None must expect null.
/// </summary>
internal sealed record MainPaneCreateMenu(MainPaneCreateOption Primary, IReadOnlyList<MainPaneCreateOption> Options)
{
    /// <summary>The hidden menu: no primary option and no options.</summary>
    public static MainPaneCreateMenu None { get; } = new(null!, Array.Empty<MainPaneCreateOption>());
}
