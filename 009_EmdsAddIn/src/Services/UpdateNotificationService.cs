using System.Net.Http;
using Emds.AddIn.Properties;

namespace Emds.AddIn.Services;

/// <summary>Reads the update feed over HTTP.</summary>
public sealed class HttpUpdateFeedClient : IUpdateFeedClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public Task<string> GetStringAsync(Uri feedUri, CancellationToken ct = default) => Http.GetStringAsync(feedUri, ct);
}

/// <summary>
/// The update check: reads the feed at <see cref="UiPreferences.UpdateFeedUrl"/>, compares its
/// version with the add-in's, records the outcome in the preferences and opens the download or
/// release notes links the last check found.
/// </summary>
public static class UpdateNotificationService
{
    /// <summary>The feed reader; replaceable (tests).</summary>
    public static IUpdateFeedClient FeedClient { get; set; } = new HttpUpdateFeedClient();

    /// <summary>The add-in's own version.</summary>
    public static Version CurrentVersion =>
        typeof(UpdateNotificationService).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>Checks the feed now and records the outcome; failures come back as a result, not thrown.</summary>
    public static async Task<UpdateCheckResult> CheckNowAsync(CancellationToken ct = default)
    {
        var prefs = UiPreferences.Instance;
        UpdateCheckResult result;
        if (!Uri.TryCreate(prefs.UpdateFeedUrl, UriKind.Absolute, out var feedUri))
        {
            result = new UpdateCheckResult(null, false, Resources.Format("UpdateFeedAddressInvalidFormat", prefs.UpdateFeedUrl));
        }
        else
        {
            try
            {
                var json = await FeedClient.GetStringAsync(feedUri, ct).ConfigureAwait(true);
                var feed = ParseFeed(json);
                if (feed == null || !TryParseVersion(feed.Version, out var available))
                {
                    result = new UpdateCheckResult(feed, false, Resources.ResourceString("UpdateFeedUnreadable"));
                }
                else if (available > CurrentVersion)
                {
                    result = new UpdateCheckResult(feed, true, Resources.Format("UpdateAvailableFormat", feed.Version, CurrentVersion));
                }
                else
                {
                    result = new UpdateCheckResult(feed, false, Resources.Format("UpdateUpToDateFormat", CurrentVersion));
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
            {
                result = new UpdateCheckResult(null, false, Resources.Format("UpdateCheckFailedFormat", ex.Message));
            }
        }
        prefs.RecordUpdateCheck(result, DateTimeOffset.UtcNow);
        return result;
    }

    /// <summary>After a manual check: offers the download when there is one, else shows the status.</summary>
    public static void ShowManualCheckResult(UpdateCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var caption = Resources.ResourceString("UpdateCheckCaption");
        if (result.HasUpdate && !string.IsNullOrWhiteSpace(result.Feed?.DownloadUrl))
        {
            var answer = System.Windows.MessageBox.Show(
                result.Message + Environment.NewLine + Environment.NewLine + Resources.ResourceString("UpdateOpenDownloadPrompt"),
                caption, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
            if (answer == System.Windows.MessageBoxResult.Yes)
                OpenDownload();
            return;
        }
        System.Windows.MessageBox.Show(result.Message, caption, System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>Opens the download link of the last check that found an update; false when there is none or it fails.</summary>
    public static bool OpenDownload() => OpenLink(UiPreferences.Instance.LastAvailableUpdateDownloadUrl);

    /// <summary>Opens the release notes link of the last check that found an update; false when there is none or it fails.</summary>
    public static bool OpenReleaseNotes() => OpenLink(UiPreferences.Instance.LastAvailableUpdateReleaseNotesUrl);

    /// <summary>The feed's JSON: <c>version</c>, <c>downloadUrl</c>, <c>releaseNotesUrl</c> (names in any case).</summary>
    internal static UpdateFeed? ParseFeed(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return null;
        string? Read(string name)
        {
            foreach (var property in doc.RootElement.EnumerateObject())
                if (string.Equals(name, property.Name, StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String)
                    return property.Value.GetString();
            return null;
        }
        var version = Read("version");
        return string.IsNullOrWhiteSpace(version)
            ? null
            : new UpdateFeed(version.Trim(), Read("downloadUrl"), Read("releaseNotesUrl"));
    }

    private static bool TryParseVersion(string text, out Version version)
    {
        // A leading "v" and a "-suffix" are ignored: "v1.4.2-beta" reads as 1.4.2.
        var core = text.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        return Version.TryParse(core, out version!);
    }

    private static bool OpenLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }
}
