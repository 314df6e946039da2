using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Emds.AddIn.ViewModels;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.Core.Domain;
using Emds.Core.Insight;
using Emds.Data;
using Emds.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Fills the sandbox box's ranked top-3 leverage from the run that was RUN
/// (the earned version of the v1 placeholder chips).
/// <para>
/// The same read path the strip uses: load the pinned result's table via
/// <see cref="ResultActionService"/>, open the model's analysis session
/// (CDP sensitivity over the actual pinned criterion/score columns;
/// NetWeaver topic tree + visualization-driven child counts), then rank via
/// the pure <see cref="InsightCdpPack"/>/<see cref="InsightSelectionPack"/>
/// kernels — the vm's chip picker only shapes the outcome. Idempotent and
/// fail-soft: any failure leaves the v1 placeholders in place.
/// </para></summary>
internal static class ScenarioLeverageLoader
{
    /// <summary>Load for the root task, then (idle 'B') for today's secondary
    /// model so the switch is instant.</summary>
    public static async Task LoadAsync(
        ScenarioSandboxViewModel vm, Guid rootTaskId, Guid? secondaryTaskId)
    {
        ArgumentNullException.ThrowIfNull(vm);

        // ConfigureAwait(true) resumes on the captured context, so the vm's Apply calls run back
        // on the calling (UI) thread.
        await LoadForAsync(vm, rootTaskId, vm.IsCdp, vm.IsNetWeaver).ConfigureAwait(true);
        // The secondary load inverts the root's kind: it loads CDP only when the root is not CDP
        // and CDP edits are shown, and likewise for NetWeaver.
        if (secondaryTaskId is { } second)
            await LoadForAsync(vm, second, !vm.IsCdp && vm.ShowCdpEdits,
                !vm.IsNetWeaver && vm.ShowNetWeaverEdits).ConfigureAwait(true);
    }

    private static async Task LoadForAsync(
        ScenarioSandboxViewModel vm, Guid taskId, bool cdp, bool netWeaver)
    {
        // With neither kind requested there is nothing to rank, so the placeholders stay.
        if (!cdp && !netWeaver) return;
        try
        {
            var (resultId, modelPath) = await LatestResultAsync(taskId).ConfigureAwait(true);
            // A task with no table-bearing result gets no chips, so the placeholders stay.
            if (resultId is not { } id) return;
            var loaded = await ResultActionService.LoadResultTableAsync(id).ConfigureAwait(true);
            if (loaded is not { Item2: { } metadata } loadedValue) return;
            var result = loadedValue.Item1;
            // A blank model path in the table metadata falls back to the task's own path, which
            // may itself be null.
            if (string.IsNullOrWhiteSpace(metadata.ModelPath)) metadata.ModelPath = modelPath;

            // If both flags are set, CDP wins and the NetWeaver branch is skipped.
            if (cdp)
            {
                using var session = await CdpHotlinkViewModel.CreateSessionAsync(
                    new Emds.Engines.Adapters.CdpEngineAdapter(), result, metadata).ConfigureAwait(true);
                var sensitivity = await session.GetSensitivityAsync(1).ConfigureAwait(true);
                vm.ApplyCdpLeverage(InsightCdpPack.ReadSensitivity(sensitivity));
            }
            else
            {
                var viewer = new NetWeaverHotlinkViewModel(
                    new Result { ResultId = id, TaskId = taskId }, string.Empty,
                    result, metadata);
                await viewer.LoadTopicTreeAsync().ConfigureAwait(true);
                var counts = InsightSelectionPack.LowestChildCounts(
                    result, metadata.TopicColumns, viewer.TopicEdges());
                vm.ApplyNetWeaverLeverage(counts, result.Rows.Count);
            }
        }
        catch (Exception) { /* fail-soft: v1 placeholders stay */ }
    }

    private static async Task<(Guid? ResultId, string? ModelPath)> LatestResultAsync(Guid taskId)
    {
        using var ctx = new EmdsDbContext(EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString));
        var repo = new ResultRepository(ctx);
        // The loader needs a TABLE; only table-bearing results qualify (a
        // metadata-only result sorts newer but cannot drive the chips).
        var results = await repo.ListByTaskAsync(taskId).ConfigureAwait(true);
        // This is null when no result has a table name, which ends the load early.
        var latest = results
            .Where(r => !string.IsNullOrWhiteSpace(r.TableName))
            .OrderByDescending(r => r.CreatedAt)
            .FirstOrDefault();
        var modelPath = await ctx.Tasks.AsNoTracking()
            .Where(t => t.TaskId == taskId)
            .Select(t => t.ModelPath).FirstOrDefaultAsync().ConfigureAwait(true);
        return (latest?.ResultId, modelPath);
    }
}
