namespace Emds.AddIn.ViewModels
{
    public sealed partial class WorkspaceTreeNode
    {
        /// <summary>An analysis created as a scenario of another analysis.</summary>
        public bool IsScenarioAnalysis => Kind == WorkspaceTreeNodeKind.Analysis && ScenarioOfAnalysisId.HasValue;

        /// <summary>A task copied from a baseline task into a scenario.</summary>
        public bool IsScenarioTask => Kind == WorkspaceTreeNodeKind.Task && ScenarioBaselineTaskId.HasValue;
    }
}
