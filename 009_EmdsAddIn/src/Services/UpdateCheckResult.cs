namespace Emds.AddIn.Services;

/// <summary>The newest release that the update feed names.</summary>
public sealed record UpdateFeed(string Version, string? DownloadUrl, string? ReleaseNotesUrl);

/// <summary>The outcome of one update check: the feed read (if any), whether it is newer, and the status text.</summary>
public sealed record UpdateCheckResult(UpdateFeed? Feed, bool HasUpdate, string Message);
