/*
 * Enums and small service interfaces used by the main pane: a first-launch migration prompt,
 * opening a workspace by id, building a study area overlay, and fetching an update feed as a
 * string.
 */
using System;
using System.Threading;

namespace Emds.AddIn.Services
{
    public enum MainPaneExperience { Current, AdaptiveContextualExplorer, WorkspaceNavigator, AnalysisDesk, ClassicDock }

    internal enum InlineSetupSaveResult { Saved, TaskNotFound, NoStep, OpenInBuilder }

    internal enum TaskDefinitionSource { None, Own, AnalysisPipeline }

    internal enum CalculatedFieldType { Real, Integer, Text, Date }

    public enum FontSizeTier { Small, Medium, Large }

    public enum StudyOverlayState { Unknown, Ready, Missing, Failed }

    public enum UpdateCheckStatus { Unknown, UpToDate, UpdateAvailable, IncompatibleArcGisPro, Disabled, Error }

    public interface IFirstLaunchMigrationService
    {
        Task CheckAndPromptAsync();
    }

    public interface IWorkspaceOpenService
    {
        /// <summary>
        /// Returns a bool outcome instead of throwing for the open result; cancellation is
        /// optional.
        /// </summary>
        Task<bool> OpenWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);
    }

    public interface IStudyAreaOverlayBuilder
    {
        /// <summary>
        /// Builds the overlay for a study from its creation request into the geodatabase at
        /// fgdbPath. Progress and cancellation are optional and default to none.
        /// </summary>
        Task<StudyAreaOverlayReport> BuildAsync(Emds.Core.Domain.Study study,
            Emds.Data.Services.StudyCreationRequest request, string fgdbPath,
            IProgress<string> progress = null, CancellationToken ct = default);
    }

    public interface IUpdateFeedClient
    {
        Task<string> GetStringAsync(Uri feedUri, CancellationToken ct = default);
    }
}
