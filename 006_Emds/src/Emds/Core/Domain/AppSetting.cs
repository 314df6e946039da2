namespace Emds.Core.Domain;

/// <summary>
/// Application settings, including update-check and dev-edition opt-in
/// preferences.
/// </summary>
public class AppSetting
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// On by default, while dev editions stay opt-in.
    /// </summary>
    public bool DownloadMajorEditionsOnly { get; set; } = true;
    public bool DownloadDevEditions { get; set; } = false;
    public string? Misc { get; set; }
    public string? GeneralSymbology { get; set; }
    public string? DefaultDataProjectDirectory { get; set; }
    public string? CurrentVersionNumber { get; set; }
    public string? EmdsProjectTree { get; set; }
    /// <summary>Interface mode: "Guided" (default) or "Expert".</summary>
    public string UserMode { get; set; } = "Guided";
}
