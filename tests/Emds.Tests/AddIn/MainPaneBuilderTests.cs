/*
 * Checks that the pane's New menu enables or explains each create action according to the selected
 * node, the study node's overlay state and whether a workspace is active. Tree builds one
 * workspace holding one study with one analysis and returns the root, the study node and the
 * analysis id. Menu runs the projection builder and then the hybrid builder over that tree with no
 * task snapshots, and indexes the menu options by action id. The test changes the study node's
 * OverlayState between calls, and each Menu call rebuilds from the tree as it is at that moment.
 */
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using Emds.Core.Domain;

namespace Emds.Tests.AddIn;

/// <summary>The pane's projection and hybrid shell over a small workspace tree.</summary>
public sealed class MainPaneBuilderTests
{
    private static (WorkspaceTreeNode Root, WorkspaceTreeNode Study, Guid AnalysisId) Tree()
    {
        var workspace = new Workspace { WorkspaceId = Guid.NewGuid(), Name = "Forest" };
        var study = new Study { StudyId = Guid.NewGuid(), WorkspaceId = workspace.WorkspaceId, Name = "Watersheds", OutputLayerName = "overlay" };
        var analysis = new Analysis { AnalysisId = Guid.NewGuid(), StudyId = study.StudyId, WorkspaceId = workspace.WorkspaceId, Name = "Soil" };
        study.Analyses.Add(analysis);
        workspace.Studies.Add(study);
        // The two empty collections give the tree no tasks and no other attached items, so the
        // study has exactly one child, the analysis.
        var root = WorkspaceTreeNode.FromWorkspace(workspace, [], []);
        return (root, root.Children.Single(), analysis.AnalysisId);
    }

    private static IReadOnlyDictionary<ContextualActionId, MainPaneCreateOption> Menu(
        WorkspaceTreeNode root, MainPaneNodeKey selected, ContextFacts facts)
    {
        var pane = MainPaneProjectionBuilder.Build([root], selected, facts, MainPaneLoadState.Ready);
        // No task snapshots are passed, so only the tree and the facts decide the menu.
        var hybrid = MainPaneHybridBuilder.Build(pane, facts, new Dictionary<Guid, MainPaneTaskSnapshot>());
        return hybrid.CreateMenu.Options.ToDictionary(option => option.ActionId);
    }

    [Fact]
    public void CreateMenu_FollowsTheSelection_TheOverlay_AndTheActiveWorkspace()
    {
        var (root, study, analysisId) = Tree();
        var open = new ContextFacts { HasAnyWorkspace = true, HasActiveWorkspace = true };
        var studyKey = new MainPaneNodeKey(WorkspaceTreeNodeKind.Study, study.Id);

        var menu = Menu(root, studyKey, open);
        Assert.True(menu[ContextualActionId.AddStudyArea].IsEnabled);
        // Before the overlay is Ready, creating an analysis is refused with this reason key, and
        // adding a task needs an analysis selected.
        Assert.Equal("MainPaneNewReasonStudyNotReady", menu[ContextualActionId.CreateAnalysis].Reason);
        Assert.Equal("MainPaneNewReasonSelectAnalysis", menu[ContextualActionId.AddTask].Reason);

        // Changing the node's overlay state is enough to enable Create analysis on the next build.
        study.OverlayState = StudyOverlayState.Ready;
        Assert.True(Menu(root, studyKey, open)[ContextualActionId.CreateAnalysis].IsEnabled);
        Assert.True(Menu(root, new MainPaneNodeKey(WorkspaceTreeNodeKind.Analysis, analysisId), open)[ContextualActionId.AddTask].IsEnabled);

        // With no active workspace, adding a study area asks for one to be opened, while creating
        // a workspace stays enabled.
        var closed = Menu(root, studyKey, open with { HasActiveWorkspace = false });
        Assert.Equal("MainPaneNewReasonOpenWorkspace", closed[ContextualActionId.AddStudyArea].Reason);
        Assert.True(closed[ContextualActionId.CreateWorkspace].IsEnabled);
    }
}
