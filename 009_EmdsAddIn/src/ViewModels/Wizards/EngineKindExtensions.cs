namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// Friendly-name and persistence-key helpers for <see cref="EngineKind"/>.
/// Kept here rather than on the enum so the engines module stays
/// engine-agnostic — only the wizard talks about UI strings.
/// </summary>
public static class EngineKindExtensions
{
    /// <summary>
    /// Stable persistence key used by <see cref="ViewModels.Pages.PluginPage"/>'s
    /// dropdown so a saved selection survives a re-run of the wizard. Must
    /// round-trip through <see cref="WpfEngineHost.FindEnginePluginAsync"/>
    /// — the registry's <c>EnginePlugin.Name</c> is matched against this
    /// exact string, so renaming a key breaks discovery for any saved user
    /// selection. Explicit switch (not <c>ToString()</c>) so a rename of
    /// an enum member can't accidentally drift the persisted keys.
    /// </summary>
    public static string ToEngineType(this EngineKind k) => k switch
    {
        EngineKind.Cdp         => "CDP",
        EngineKind.NetWeaver   => "NETWEAVER",
        EngineKind.Zallevex         => "ZALLEVEX",
        EngineKind.Portfolio   => "PORTFOLIO",
        EngineKind.Smile       => "SMILE",
        EngineKind.ClassicMcda => "CLASSIC_MCDA",
        _ => throw new System.ArgumentOutOfRangeException(nameof(k)),
    };

    /// <summary>
    /// Unmapped members fall back to the enum member name here, and Description falls back to an
    /// empty string. Only ToEngineType throws, because a wrong persisted key would silently fail to
    /// match an engine.
    /// </summary>
    public static string DisplayName(this EngineKind k) => k switch
    {
        EngineKind.Cdp         => "Prioritization (CDP)",
        EngineKind.NetWeaver   => "NetWeaver Analysis",
        EngineKind.Zallevex         => "ZALLEVEX",
        EngineKind.Portfolio   => "Portfolio (ZALLEVEX-backed)",
        EngineKind.Smile       => "BayesFusion (SMILE)",
        EngineKind.ClassicMcda => "Classic MCDA (CDP → NetWeaver → ZALLEVEX)",
        _ => k.ToString(),
    };

    /// <summary>
    /// A missing entry yields an empty string, so the UI gets blank text rather than an exception.
    /// </summary>
    public static string Description(this EngineKind k) => k switch
    {
        EngineKind.Cdp         => "Multi-criteria prioritization driven by a CDPX model.",
        EngineKind.NetWeaver   => "Knowledge-base inference across selected NetWeaver topics.",
        EngineKind.Zallevex         => "Standalone ZALLEVEX run of a VisiRule (Prolog/KSL) model from ZALLEVEX, Logic Programming Associates.",
        EngineKind.Portfolio   => "Greedy knapsack portfolio optimization via the real ZALLEVEX Portfolio engine.",
        EngineKind.Smile       => "Bayesian network inference via the BayesFusion (SMILE) engine.",
        EngineKind.ClassicMcda => "Power-user pipeline that runs Prioritization, NetWeaver, and ZALLEVEX in one go (MINENIA workflow).",
        _ => string.Empty,
    };
}
