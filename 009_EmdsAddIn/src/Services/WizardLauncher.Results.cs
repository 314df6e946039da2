using System.Data;
using System.IO;
using ArcGIS.Desktop.Framework.Dialogs;
using Emds.AddIn.Presentation;
using Emds.AddIn.ViewModels;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.AddIn.Views;
using Emds.AddIn.Views.Hotlinks;
using Emds.Core.Domain;
using Emds.EmbeddedMap;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// The pane's result actions, each opened from the selected node's key (a result, a run or a
/// task): the result on the map, in a table, in a chart or in its engine's hotlink viewer, a
/// comparison of its run, the run's details, and the scenarios of a task.
/// </summary>
public static partial class WizardLauncher
{
    /// <summary>ViewResultsOnMap: the node's results (bounded by <see cref="ResultMapPublication"/>) added to the active map with their renderer.</summary>
    internal static async Task ViewResultsOnMapAsync(MainPaneNodeKey key)
    {
        var results = await ResultActionService.ResultsForNodeAsync(key).ConfigureAwait(true);
        if (results.Count == 0)
        {
            MessageBox.Show(Properties.Resources.ResourceString("ResultsNoneForSelection"), Properties.Resources.ResourceString("ResultsCaption"));
            return;
        }
        // Oldest first, so the bound keeps the first and the latest result.
        foreach (var result in ResultMapPublication.Select(results.Reverse().ToList()))
            await ResultActionService.EnsureOnMapAsync(result.ResultId).ConfigureAwait(true);
    }

    /// <summary>ViewResultsTable: the picked result's attributes in the editable grid; Apply writes the edits to its feature class.</summary>
    internal static async Task ViewResultsTableAsync(MainPaneNodeKey key)
    {
        if (await PickResultTableAsync(key).ConfigureAwait(true) is not var (result, table, _, layerKey))
            return;
        var fgdb = Path.GetDirectoryName(layerKey.DatasetPath)!;
        new FeatureAttributesDialog(table, [result.LayerName],
                (edited, _) => ResultActionService.SaveAttributeEditsAsync(fgdb, result.TableName!, edited))
            { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
    }

    /// <summary>ViewResultsChart: the picked result's numeric fields charted row by row.</summary>
    internal static async Task ViewResultsChartAsync(MainPaneNodeKey key)
    {
        if (await PickResultTableAsync(key).ConfigureAwait(true) is not var (result, table, _, _))
            return;
        new ResultChartWindow(result.LayerName, table, DifferenceComparisonService.GetNumericFields(table)
                .Where(f => f != DifferenceComparisonService.KeyField).ToList())
            { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
    }

    /// <summary>
    /// OpenHotlinkViewer and the pane's CardHotlinkRequested: the picked result in its engine's
    /// hotlink viewer; a raster result in the raster viewer.
    /// </summary>
    internal static async Task OpenHotlinkViewerAsync(MainPaneNodeKey key)
    {
        if (PickResult(await ResultActionService.ResultsForNodeAsync(key).ConfigureAwait(true)) is not { } result)
            return;
        if (ResultMetadataDto.TryDeserialize(result.Metadata)?.IsRaster == true)
        {
            var fgdb = await ResultFgdbAsync(result).ConfigureAwait(true);
            var image = fgdb is null ? null : await new ArcGisRasterImageRenderer()
                .RenderAsync(new RasterSource(fgdb, result.TableName), 1024).ConfigureAwait(true);
            new RasterHotlinkWindow(new DataTable(result.TableName), image, result.LayerName,
                ResultMetadataDto.TryDeserialize(result.Metadata)).Show();
            return;
        }
        RadWindowOf(await ResultActionService.LoadHotlinkViewModelAsync(result.ResultId).ConfigureAwait(true))?.Show();
    }

    /// <summary>CompareResults: the difference table of the node's run (a run node, or a result's run) with its parent run preselected.</summary>
    internal static async Task CompareResultsAsync(MainPaneNodeKey key)
    {
        if (await ResultActionService.RunTargetAsync(key).ConfigureAwait(true) is not var (taskId, runId, parentRunId))
        {
            MessageBox.Show(Properties.Resources.ResourceString("ResultsNoRunRecorded"), Properties.Resources.ResourceString("CompareDifferencesEmdsCaption"));
            return;
        }
        await OpenScenarioRunComparisonAsync(taskId, runId, parentRunId).ConfigureAwait(true);
    }

    /// <summary>ViewRunDetails: the provenance of a run or result node, with restore.</summary>
    internal static async Task ViewRunDetailsAsync(MainPaneNodeKey key)
    {
        if (await ResultActionService.LoadProvenanceAsync(key).ConfigureAwait(true) is not { } summary)
        {
            MessageBox.Show(Properties.Resources.ResourceString("ResultsNoRunRecorded"), Properties.Resources.ResourceString("ResultsCaption"));
            return;
        }
        new ProvenanceWindow(summary) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
    }

    /// <summary>
    /// ManageScenarios: the scenario sandbox of a task or pipeline, or of a run's task with that run as parent; on an
    /// analysis, a named scenario copy of it (the new analysis's id, null when none was made).
    /// </summary>
    internal static async Task<Guid?> ManageScenariosAsync(MainPaneNodeKey key)
    {
        if (key.Kind == WorkspaceTreeNodeKind.Analysis)
            return await DuplicateAnalysisAsScenarioAsync(key.Id, (baseline, taken) =>
                new ScenarioNameWindow(baseline, taken) is var window && window.ShowDialog() == true ? window.ScenarioName : null).ConfigureAwait(true);
        if (key.Kind is WorkspaceTreeNodeKind.Task or WorkspaceTreeNodeKind.Pipeline)
        {
            await OpenTaskScenarioSandboxAsync(key.Id).ConfigureAwait(true);
            return null;
        }
        if (key.Kind == WorkspaceTreeNodeKind.Run
            && await ResultActionService.RunTargetAsync(key).ConfigureAwait(true) is var (taskId, runId, _))
        {
            await OpenTaskScenarioSandboxAsync(taskId, runId).ConfigureAwait(true);
            return null;
        }
        MessageBox.Show(Properties.Resources.ResourceString("ScenarioSandboxSelectTask"), Properties.Resources.ScenarioBuilderTitle);
        return null;
    }

    /// <summary>
    /// Names the scenario through <paramref name="askName"/> (given the analysis's name and the names its study's analyses
    /// take) and duplicates the analysis under that name; the scenario analysis's id, or null when the analysis is gone or no name was given.
    /// </summary>
    internal static async Task<Guid?> DuplicateAnalysisAsScenarioAsync(Guid analysisId, Func<string, IReadOnlyList<string>, string?> askName,
        CancellationToken ct = default)
    {
        Analysis? analysis;
        List<string> taken = [];
        using (var ctx = NewContext())
        {
            analysis = await ctx.Analyses.AsNoTracking().FirstOrDefaultAsync(a => a.AnalysisId == analysisId, ct).ConfigureAwait(true);
            if (analysis is not null)
                taken = await ctx.Analyses.AsNoTracking().Where(a => a.StudyId == analysis.StudyId).Select(a => a.Name).ToListAsync(ct).ConfigureAwait(true);
        }
        if (analysis is null || askName(analysis.Name, taken) is not { } name)
            return null;
        return (await new Provenance.AnalysisScenarioDuplicationService()
            .DuplicateAsync(new WizardDbContextFactory(), analysisId, name, ct).ConfigureAwait(true)).ScenarioAnalysisId;
    }

    /// <summary>The engine's hotlink window over its view model; null for none.</summary>
    private static Telerik.Windows.Controls.RadWindow? RadWindowOf(HotlinkViewModelBase? vm)
    {
        switch (vm)
        {
            case CdpHotlinkViewModel cdp: return new CdpHotlinkWindow(cdp);
            case NetWeaverHotlinkViewModel netWeaver: return new NetWeaverHotlinkWindow(netWeaver);
            case PortfolioHotlinkViewModel portfolio: return new PortfolioHotlinkWindow(portfolio);
            case ZallevexHotlinkViewModel zallevex: return new ZallevexHotlinkWindow(zallevex);
            default:
                MessageBox.Show(Properties.Resources.ResourceString("ResultsNoViewer"), Properties.Resources.ResourceString("ResultsCaption"));
                return null;
        }
    }

    /// <summary>The one result of the node, or the one the analyst picks when it has several.</summary>
    private static Result? PickResult(IReadOnlyList<Result> results)
    {
        if (results.Count <= 1)
        {
            if (results.Count == 0)
                MessageBox.Show(Properties.Resources.ResourceString("ResultsNoneForSelection"), Properties.Resources.ResourceString("ResultsCaption"));
            return results.FirstOrDefault();
        }
        var nodes = results.Select(r => new WorkspaceTreeNode(WorkspaceTreeNodeKind.Result, r.ResultId,
            string.IsNullOrWhiteSpace(r.LayerName) ? r.TableName ?? r.ResultId.ToString("N") : r.LayerName, r.TableName)).ToList();
        var picker = new ResultSelectionWindow(nodes) { Owner = System.Windows.Application.Current?.MainWindow };
        return picker.ShowDialog() == true && picker.SelectedResult is { } picked
            ? results.First(r => r.ResultId == picked.Id)
            : null;
    }

    private static async Task<(Result Result, DataTable Table, ResultMetadataDto? Metadata, ResultLayerKey LayerKey)?> PickResultTableAsync(MainPaneNodeKey key)
    {
        if (PickResult(await ResultActionService.ResultsForNodeAsync(key).ConfigureAwait(true)) is not { } result)
            return null;
        if (await ResultActionService.LoadResultTableAsync(result.ResultId).ConfigureAwait(true) is not var (table, metadata, layerKey))
        {
            MessageBox.Show(Properties.Resources.ResourceString("ResultsTableNotReadable"), Properties.Resources.ResourceString("ResultsCaption"));
            return null;
        }
        return (result, table, metadata, layerKey);
    }

    private static async Task<string?> ResultFgdbAsync(Result result)
    {
        using var ctx = NewContext();
        var workspace = await ctx.Workspaces.AsNoTracking()
            .FirstOrDefaultAsync(w => w.WorkspaceId == result.WorkspaceId).ConfigureAwait(true);
        return workspace is null ? null : StudyOverlayProbe.WorkspaceGeodatabasePath(workspace);
    }
}
