using Emds.AddIn.Services.Provenance;

namespace Emds.AddIn.Services;

/// <summary>
/// Runs a scenario sandbox request for the test path of the launcher. A test request runs as a
/// capped preview of the scenario path (the selected task and its descendants cloned, never the
/// visible path replaced), so the test's output can be published to staging and compared.
/// </summary>
public static class ScenarioSandboxExecutionService
{
    public static async Task<ScenarioPathRunResult?> RunAsync(
        ScenarioSandboxExecutionRequest request,
        Action<string>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Tests are capped the way the staging test is: at most MaxTestLimit rows.
        var run = request.IsTest
            ? request with
            {
                IsTest = false,
                PreviewLimit = Math.Min(
                    request.PreviewLimit is > 0 ? request.PreviewLimit.Value : ScenarioSandboxTestService.MaxTestLimit,
                    ScenarioSandboxTestService.MaxTestLimit)
            }
            : request;
        return await WizardLauncher.RunTaskScenarioSandboxAsync(run, progress, ct).ConfigureAwait(true);
    }
}
