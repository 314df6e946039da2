using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Closes the provenance run opened by a single-step dialog whether its work
/// completes, fails or is cancelled.
/// </summary>
internal static class SingleStepRunLifecycle
{
    /// <summary>
    /// When there is no provenance context, the work simply runs. ConfigureAwait(true) keeps
    /// continuations on the dialog's context.
    /// </summary>
    public static async Task FinishAsync(
        EmdsDbContext ctx,
        ProvenanceContext? context,
        Func<Task> persistAndPublish,
        Func<DateTime>? utcNow = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(persistAndPublish);
        var now = utcNow ?? (static () => DateTime.UtcNow);

        if (context is null)
        {
            await persistAndPublish().ConfigureAwait(true);
            return;
        }

        try
        {
            await persistAndPublish().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            await CloseAsync(ctx, context, status: "cancelled", error: null, now).ConfigureAwait(true);
            throw;
        }
        catch (Exception ex)
        {
            await CloseAsync(ctx, context, status: "failed", error: ex.Message, now).ConfigureAwait(true);
            throw;
        }

        await CloseAsync(ctx, context, status: "completed", error: null, now).ConfigureAwait(true);
    }

    private static async Task CloseAsync(
        EmdsDbContext ctx,
        ProvenanceContext context,
        string status,
        string? error,
        Func<DateTime> now)
    {
        try
        {
            // On success the step is left as it is, and only the run gets closed.
            if (status != "completed")
            {
                var step = await ctx.WorkflowStepRuns
                    .FirstOrDefaultAsync(s => s.Id == context.WorkflowStepRunId)
                    .ConfigureAwait(true);
                if (step is not null && step.Status == "completed")
                {
                    // The step already completed; don't let a later dialog-level
                    // cleanup relabel that successful step as cancelled or failed.
                    status = "completed";
                }
                else if (step is not null && step.Status == "running")
                {
                    // Only a step still running is closed. DurationMs is clamped to zero if the
                    // clock reads earlier than the start.
                    var stepNow = now();
                    step.Status = status;
                    step.EndTime = stepNow;
                    step.DurationMs = (long)Math.Max(0, (stepNow - step.StartTime).TotalMilliseconds);
                    // An error message already on the step is kept.
                    step.ErrorMessage ??= error;
                    await ctx.SaveChangesAsync().ConfigureAwait(true);
                }
            }

            var repository = new ProvenanceRepository(ctx);
            await repository.CompleteWorkflowRunAsync(
                    context.WorkflowRunId,
                    status: status,
                    endTime: now(),
                    notes: error)
                .ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Closing provenance must never mask the dialog's original outcome.
        }
    }

    /// <summary>
    /// Closes ArcGIS Pro workflow runs left with status 'running' whose single step
    /// already reached a terminal status and which have no iteration checkpoints.
    /// Each such run is closed with its step's outcome. Returns the number of runs repaired.
    /// </summary>
    public static async Task<int> RepairAbandonedWizardRunsAsync(EmdsDbContext ctx, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Only ArcGIS Pro runs still marked running are considered, loaded with their steps.
        var candidates = await ctx.WorkflowRuns
            .Where(r => r.Status == "running" && r.GisEnvironment == "ArcGISPro")
            .Include(r => r.StepRuns)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var repaired = 0;
        foreach (var run in candidates)
        {
            // Runs with no steps or several steps are left untouched.
            if (run.StepRuns.Count != 1) continue;

            var step = run.StepRuns[0];
            if (step.Status is not ("completed" or "failed" or "cancelled")) continue;
            // Runs with iteration checkpoints are skipped. This query runs once per candidate.
            if (await ctx.WorkflowIterationCheckpoints.AnyAsync(c => c.RunId == run.Id, ct).ConfigureAwait(false))
                continue;

            // Without a step end time, the step start is used, giving a duration of at least zero.
            var endTime = step.EndTime ?? step.StartTime;
            run.Status = step.Status;
            run.EndTime = endTime;
            run.DurationMs = (long)Math.Max(0, (endTime - run.StartTime).TotalMilliseconds);
            repaired++;
        }

        // All repairs are saved together, and nothing is saved when none were made.
        if (repaired > 0)
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);

        return repaired;
    }
}
