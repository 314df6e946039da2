/*
 * String constants that name answer sources, plus the interface of a text generator fed with
 * rules, context tiers and a response schema.
 */
namespace Emds.AddIn.Services.AskEmds;

internal static class AskEmdsSource
{
    public const string Help = "help";
    public const string Project = "project";
    public const string Both = "both";
    public const string None = "none";
    public const string GuideOnly = "guide";
}

internal interface IGroundedRuntime
{
    /// <summary>
    /// The result is an unnamed tuple of two strings and an int.
    /// </summary>
    Task<(string, string, int)> GenerateAsync(string systemRules, IReadOnlyList<string> contextTiers,
        string responseSchema, string schemaName, string userPreamble, string userInstruction,
        CancellationToken cancellationToken);
}
