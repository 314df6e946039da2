using Emds.AddIn.Properties;

namespace Emds.AddIn.Views;

/// <summary>
/// Resolves the model file picker's dialog title and file filter — generically for any
/// model file, or engine-specifically when an engine is given, so the analyst is steered
/// toward the right file format for the selected engine.
/// </summary>
internal static class ModelFileFilter
{
    /// <summary>
    /// A null engine is treated as empty and falls to the generic filter. Matching ignores case, so
    /// "smile" and "Smile" both pick the SMILE filter. Any unknown engine gets the combined filter
    /// listing all five extensions.
    /// </summary>
    public static (string Title, string Filter) For(string engine) =>
        (engine ?? string.Empty).ToUpperInvariant() switch
        {
            "CDP" => (Resources.ResourceString("PickCdpModelFile"),
                      "CDP model files (*.cdpx)|*.cdpx|All files (*.*)|*.*"),
            "NETWEAVER" => (Resources.ResourceString("PickNetWeaverModelFile"),
                            "NetWeaver model files (*.nw2)|*.nw2|All files (*.*)|*.*"),
            "ZALLEVEX" => (Resources.ResourceString("PickZallevexModelFile"),
                      "ZALLEVEX model files (*.ksl;*.pl)|*.ksl;*.pl|All files (*.*)|*.*"),
            "SMILE" => (Resources.ResourceString("PickSmileModelFile"),
                        "SMILE model files (*.xdsl)|*.xdsl|All files (*.*)|*.*"),
            _ => (Resources.ResourceString("PickModelFile"),
                  "Model files (*.cdpx;*.nw2;*.ksl;*.pl;*.xdsl)" +
                  "|*.cdpx;*.nw2;*.ksl;*.pl;*.xdsl|All files (*.*)|*.*"),
        };
}
