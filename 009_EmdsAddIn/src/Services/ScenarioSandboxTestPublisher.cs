using System.Reflection;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.Provenance;

namespace Emds.AddIn.Services;

/// <summary>
/// Publishes a finished sandbox run as a test result: the run's last output table goes to the
/// staging store (when there is one) under a new execution id, and the outcome comes back as a
/// <see cref="ScenarioSandboxTestResult"/> for the sandbox window.
/// </summary>
public static class ScenarioSandboxTestPublisher
{
    public static Task<ScenarioSandboxTestResult> PublishSuccessAsync(
        ScenarioSandboxExecutionRequest request,
        ScenarioPathRunResult? sandbox,
        StagingResultsStore? staging,
        Action<string>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ct.ThrowIfCancellationRequested();
        var executionId = Guid.NewGuid().ToString("D");
        var started = DateTime.UtcNow;
        var execution = sandbox?.ExecutionResult;
        var output = execution is null ? null : OutputTableOf(execution.Variables);

        if (execution is null || !execution.Success || output is null || output.Rows.Count == 0)
        {
            var error = execution?.ErrorMessage
                ?? (execution is null
                    ? Resources.ResourceString("ScenarioTestNoRun")
                    : Resources.ResourceString("ScenarioTestNoResultRows"));
            staging?.SaveExecution(executionId, request.SourceTaskId, "failed", null, error, started, DateTime.UtcNow);
            progress?.Invoke(Resources.Format("ScenarioTestFailedFormat", error));
            return Task.FromResult(new ScenarioSandboxTestResult(
                executionId, request.SourceTaskId, false, Resources.Format("ScenarioTestFailedFormat", error),
                null!, 0, error));
        }

        progress?.Invoke(Resources.ResourceString("ScenarioTestPublishing"));
        staging?.SaveExecution(executionId, request.SourceTaskId, "completed", output, null, started, DateTime.UtcNow);
        var message = Resources.Format("ScenarioTestCompletedFormat", output.Rows.Count);
        progress?.Invoke(message);
        return Task.FromResult(new ScenarioSandboxTestResult(
            executionId, request.SourceTaskId, true, message, output, output.Rows.Count));
    }

    /// <summary>The last step's output table, or a table exposed by the last task result.</summary>
    private static DataTable? OutputTableOf(IReadOnlyDictionary<string, object?> variables)
    {
        if (variables.TryGetValue("__previous_step_output_table__", out var table) && table is DataTable direct)
            return direct;
        if (!variables.TryGetValue("last_task_result", out var last) || last is null)
            return null;
        return last as DataTable
            ?? last.GetType().GetProperty("Output", BindingFlags.Public | BindingFlags.Instance)?.GetValue(last) as DataTable;
    }
}
