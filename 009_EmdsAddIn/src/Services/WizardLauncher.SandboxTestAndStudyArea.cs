/*
 * Two entry points live here: a guarded sandbox test run that is handed to
 * ScenarioSandboxTestService, and an interactive study-area creation flow. The creation flow loads
 * the workspace to work out its data.gdb path and seeds a CreateStudyAreaViewModel from the active
 * map's layers. It then picks the raster or vector wizard. When a geodatabase path exists, it
 * builds the overlay under a progress window and adds the overlay and spatial marker layers to the
 * active map. It always records an overlay outcome and shows a summary. The whole flow runs inside
 * a geoprocessing pause, and it returns the new study id or null.
 */
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.AddIn.ViewModels.Wizards;
using Emds.AddIn.Views;
using Emds.AddIn.Wizards;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;
using System.Text.Json;

using MBtn = System.Windows.MessageBoxButton;
using MBox = System.Windows.MessageBox;

namespace Emds.AddIn.Services
{
    public static partial class WizardLauncher
    {
        /// <summary>
        /// Runs a scenario in the sandbox as a test execution. The request must
        /// be flagged as a test.
        /// </summary>
        public static async Task<ScenarioSandboxTestResult> RunScenarioSandboxTestAsync(
            ScenarioSandboxExecutionRequest request,
            StagingResultsStore staging,
            Action<string> progress,
            CancellationToken ct)
        {
            // A request without IsTest is rejected with ArgumentException before any context
            // factory or service is created, so nothing runs.
            if (!request.IsTest)
            {
                throw new ArgumentException("Test execution requires IsTest=true on the request.", nameof(request));
            }

            // A new factory is made on every call. The service receives it together with the
            // engine routing runner and gets staging, progress and ct unchanged.
            var factory = new WizardDbContextFactory();
            // ConfigureAwait(true) resumes on the captured context, and the service's result is
            // returned as is.
            return await new ScenarioSandboxTestService()
                .RunAsync(factory, BuildEngineRoutingRunner(), request, staging, progress, ct)
                .ConfigureAwait(true);
        }

        /// <summary>
        /// Returns the new study's id once the wizard creates a study, even if the overlay build
        /// later fails. Returns null when the workspace is missing, when the raster/vector prompt
        /// is cancelled, or when the wizard yields no study.
        /// </summary>
        public static async Task<Guid?> ShowCreateStudyAreaAsync(Guid workspaceId)
        {
                // The pause scope encloses the whole body, so every return path, including the
                // early null returns, disposes it.
                using (MainPaneLocalRuntimeHost.PauseForGeoprocessing())
                {
                // Resolve the workspace first: its folder holds the File
                // Geodatabase the overlay build writes into. Without it the
                // overlay build is skipped.
                string? workspaceFolder = null;
                // Stays null when ProjectFile is blank or has no directory part. The overlay build
                // is then skipped and the summary prints "(unknown)".
                string? workspaceFgdbPath = null;
                Emds.Core.Domain.Workspace? workspace;
                // A short-lived context used only for the lookup, disposed before the second
                // context below is opened.
                using (var ctx = NewContext())
                {
                    workspace = await new WorkspaceRepository(ctx).GetAsync(workspaceId);
                }
                // An unknown id shows a message and returns null before any wizard opens.
                if (workspace is null)
                {
                    ShowMessage(Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaWorkspaceNotFound"),
                        Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaCaption"));
                    return null;
                }

                // Example: a ProjectFile of C:\ws\proj.aprx gives the folder C:\ws and the
                // geodatabase path C:\ws\data.gdb.
                if (!string.IsNullOrWhiteSpace(workspace.ProjectFile))
                {
                    // Workspaces are single .gdb: the folder is the .gdb's parent.
                    workspaceFolder = Path.GetDirectoryName(workspace.ProjectFile);
                    if (!string.IsNullOrEmpty(workspaceFolder))
                    {
                        // The workspace's single File Geodatabase (data.gdb),
                        // which hosts every study/run dataset.
                        workspaceFgdbPath = Path.Combine(workspaceFolder, "data.gdb");
                    }
                }

                // This context stays open through the wizard, the overlay build and the summary,
                // because the repositories behind the creation service use it.
                using (var ctx = NewContext())
                {
                var studyRepo = new StudyRepository(ctx);
                var workspaceRepo = new WorkspaceRepository(ctx);
                var service = new StudyCreationService(studyRepo, workspaceRepo);
                var vm = new CreateStudyAreaViewModel(service)
                {
                    WorkspaceId = workspaceId,
                    WorkspaceFolder = workspaceFolder,
                    WorkspaceFgdbPath = workspaceFgdbPath
                };

                // Seed the layer specification from whatever layers are currently
                // loaded in the active map. Any failure is swallowed: the wizard
                // simply opens empty and the user can pick layers explicitly.
                try
                {
                    // Any exception from listing the layers lands in the empty catch below. Layers
                    // already added before a failure during enumeration stay in vm.Layers.
                    var current = await ActiveMapStudyLayerLister.ListAsync();
                    foreach (var layer in current)
                    {
                        vm.Layers.Add(layer);
                    }
                }
                catch
                {
                    // Leave the specification empty; not a blocker for study creation.
                }

                // Raster/Vector switch driven by the map: if the active map
                // holds only raster layers, preselect raster; only vector ->
                // vector; a mix -> ask rather than guess.
                var kind = LayerDataKind.Vector;
                // With an empty layer list, both flags are false, so kind stays Vector and no
                // prompt appears.
                bool hasRaster = vm.Layers.Any(l => l.IsRaster);
                bool hasVector = vm.Layers.Any(l => !l.IsRaster);
                if (hasRaster && !hasVector)
                {
                    kind = LayerDataKind.Raster;
                }
                else if (hasRaster && hasVector)
                {
                    // Yes maps to Raster and No maps to Vector. Cancel aborts with null before any
                    // wizard is built.
                    var choice = System.Windows.MessageBox.Show(
        Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaRasterOrVectorPrompt"),
                        Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaCaption"),
                        System.Windows.MessageBoxButton.YesNoCancel,
                        System.Windows.MessageBoxImage.Question);
                    if (choice == System.Windows.MessageBoxResult.Cancel)
                    {
                        return null;
                    }
                    kind = choice == System.Windows.MessageBoxResult.Yes
                        ? LayerDataKind.Raster
                        : LayerDataKind.Vector;
                }
                // The decided kind is stored on the view model before either wizard is constructed
                // around it.
                vm.ForcedDataKind = kind;

                bool? createdOk;
                Study? createdStudy;
                // Both wizard types wrap the same view model, and the outcome is read from the
                // dialog result and the wizard's CreatedStudy.
                if (kind == LayerDataKind.Raster)
                {
                    var rasterWizard = new CreateRasterStudyAreaWizard(vm);
                    createdOk = rasterWizard.ShowDialog();
                    createdStudy = rasterWizard.CreatedStudy;
                }
                else
                {
                    var wiz = new CreateStudyAreaWizard(vm);
                    createdOk = wiz.ShowDialog();
                    createdStudy = wiz.CreatedStudy;
                }

                // A false or null dialog result, or a missing study, returns null without
                // recording any overlay outcome.
                if (createdOk != true || createdStudy is null)
                {
                    return null;
                }

                // From here on the study exists. No later failure removes it, and this id is what
                // the method returns.
                var createdId = createdStudy.StudyId;
                StudyAreaOverlayReport? report = null;
                string? overlayException = null;
                bool overlayCancelled = false;

                // Without a geodatabase path, report stays null, so the outcome below is recorded
                // as "failed".
                if (!string.IsNullOrWhiteSpace(workspaceFgdbPath))
                {
                    // Cover the whole overlay build with a progress window;
                    // the wizard dialog is closed by now.
                    var progressTitle = kind == LayerDataKind.Raster
                        ? Emds.AddIn.Properties.Resources.ResourceString("CreateRasterStudyAreaProgressTitle")
                        : Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaProgressTitle");
                    // The using declaration is scoped to this if block, so the progress window
                    // closes before the GDAL prompt and the summary appear.
                    using var progress = ProgressWindow.Start(owner: null, title: progressTitle);
                    try
                    {
                        // The request is built inside the try, so a failure here is caught and
                        // reported like a build failure.
                        var request = vm.BuildRequest();
                        // Dispatch on the request's data kind.
                        IStudyAreaOverlayBuilder builder = request.DataKind == LayerDataKind.Raster
                            ? new ArcGisRasterStudyAreaBuilder()
                            : new ArcGisStudyAreaOverlayBuilder();
                        // The builder receives the window's reporter and cancellation token. A
                        // cancel that surfaces as OperationCanceledException is caught below and
                        // marks the outcome "cancelled".
                        report = await builder.BuildAsync(
                            createdStudy, request, workspaceFgdbPath,
                            progress.Reporter, progress.Cts.Token);
                        // Layers are added to the map only when the build reported no errors and
                        // named an output. Otherwise the report alone is summarised.
                        if (report.Errors.Count == 0 && !string.IsNullOrWhiteSpace(report.OverlayFeatureClass))
                        {
                            // Studies live in the workspace's single File
                            // Geodatabase.
                            progress.Reporter.Report(Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaAddingOverlayLayer"));
                            try
                            {
                                var projectCreator = new ArcGisProjectFileCreator();
                                // One placement, derived from the study's name and id, is shared
                                // by the overlay and every marker layer.
                                var placement = ArcGisLayerOrganization.CreateStudyAreaPlacement(
                                    createdStudy.Name, createdStudy.StudyId);
                                // Tag the overlay layer as the study's
                                // assessment layer.
                                var studyStamps = ArcGisLayerOrganization.StudyLayerStamps(
                                    createdStudy.StudyId, "assessment");
                                // Dispatch uses the request's DataKind, matching the builder
                                // choice above, rather than the local kind.
                                if (request.DataKind == LayerDataKind.Raster)
                                {
                                    await projectCreator.AddRasterLayerToActiveMapAsync(
                                        workspaceFgdbPath, report.OverlayFeatureClass, vm.EffectiveOutputLayerName,
                                        placement: placement,
                                        layerStamps: studyStamps);
                                }
                                else
                                {
                                    await projectCreator.AddLayerToActiveMapAsync(
                                        workspaceFgdbPath, report.OverlayFeatureClass, vm.EffectiveOutputLayerName,
                                        placement: placement,
                                        layerStamps: studyStamps);
                                }
                                // Add the study's spatial marker layers with
                                // the same placement as the overlay.
                                foreach (var marker in vm.Layers.Where(
                                    l => l.Role == LayerRole.SpatialMarker).ToList())
                                {
                                    progress.Reporter.Report(
                                        Emds.AddIn.Properties.Resources.Format("CreateStudyAreaAddingSpatialMarkerFormat", marker.LayerName));
                                    try
                                    {
                                        // Markers are added by their own LayerName from the same
                                        // geodatabase and get no layer stamps, unlike the overlay.
                                        if (marker.IsRaster)
                                        {
                                            await projectCreator.AddRasterLayerToActiveMapAsync(
                                                workspaceFgdbPath, marker.LayerName,
                                                Emds.AddIn.Properties.Resources.Format("SpatialMarkerLayerSuffixFormat", marker.LayerName),
                                                placement: placement);
                                        }
                                        else
                                        {
                                            await projectCreator.AddLayerToActiveMapAsync(
                                                workspaceFgdbPath, marker.LayerName,
                                                Emds.AddIn.Properties.Resources.Format("SpatialMarkerLayerSuffixFormat", marker.LayerName),
                                                placement: placement);
                                        }
                                    }
                                    catch (System.Exception exMarker)
                                    {
                                        // A marker failure becomes a warning only, so the outcome
                                        // can still be "succeeded".
                                        report.Warnings.Add(Emds.AddIn.Properties.Resources.Format("CreateStudyAreaSpatialMarkerWarningFormat", marker.LayerName, exMarker.Message));
                                    }
                                }
                            }
                            catch (System.Exception exAdd)
                            {
                                // A failure adding the overlay, or anything before the marker
                                // loop, skips the remaining markers. It is recorded as a warning,
                                // not an error.
                                report.Warnings.Add(Emds.AddIn.Properties.Resources.Format("CreateStudyAreaOverlayWarningFormat", exAdd.Message));
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // The message is kept for the outcome record. The dialog shows the
                        // exception type name and its message.
                        overlayException = ex.Message;
                        overlayCancelled = ex is OperationCanceledException;
                        ShowMessage(
                            Emds.AddIn.Properties.Resources.Format("CreateStudyAreaOverlayException", ex.GetType().Name, ex.Message),
                            Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaCaption"));
                    }
                }

                // GDAL missing -> offer the download before the summary.
                if (report is not null && report.GdalMissing)
                {
                    // The GDAL offer comes before the outcome is written and before the summary is
                    // shown.
                    PromptGdalDownload(report.GdalTooOldVersion);
                }
                // Persist the overlay outcome (resulting FC or error). Always
                // written, even on failure, so "no overlay produced" can be
                // surfaced rather than hidden.
                var overlayStatus = overlayCancelled
                    ? "cancelled"
                    : (overlayException is null && report is not null && report.Errors?.Count == 0
                        && !string.IsNullOrWhiteSpace(report.OverlayFeatureClass)
                        ? "succeeded"
                        : "failed");
                // Status trace: a cancellation always gives "cancelled". No exception, a report
                // with zero errors and a non-blank output gives "succeeded". Everything else,
                // including a skipped build where report is null, gives "failed". The detail is
                // the exception message, else the report's first error, else null.
                await RecordStudyOverlayOutcomeAsync(
                    createdId,
                    overlayStatus,
                    report?.OverlayFeatureClass,
                    overlayException
                    ?? report?.Errors.FirstOrDefault());

                // The header, a blank line, and the folder and geodatabase lines appear in every
                // summary, with "(unknown)" for null paths.
                var summary = new List<string>
                {
                    Emds.AddIn.Properties.Resources.Format("CreateStudyAreaSummaryHeaderFormat", createdStudy.Name),
                    string.Empty,
                    Emds.AddIn.Properties.Resources.Format("CreateStudyAreaSummaryWorkspaceFolderFormat", workspaceFolder ?? "(unknown)"),
                    Emds.AddIn.Properties.Resources.Format("CreateStudyAreaSummaryFgdbFormat", workspaceFgdbPath ?? "(unknown)")
                };
                // With no report, because the build was skipped or threw before returning, the
                // summary ends after the paths.
                if (report is not null)
                {
                    // Engine, fallback reason and GDAL version lines are added only when their
                    // values are non-blank.
                    summary.Add(Emds.AddIn.Properties.Resources.Format("CreateStudyAreaSummaryOverlayModeFormat", report.Mode));
                    if (!string.IsNullOrWhiteSpace(report.Engine))
                    {
                        summary.Add(Emds.AddIn.Properties.Resources.Format("CreateStudyAreaSummaryOverlayEngineFormat", report.Engine));
                    }
                    if (!string.IsNullOrWhiteSpace(report.FallbackReason))
                    {
                        summary.Add(Emds.AddIn.Properties.Resources.Format("CreateStudyAreaSummaryFallbackFormat", report.FallbackReason));
                    }
                    if (!string.IsNullOrWhiteSpace(report.GdalVersion))
                    {
                        summary.Add(Emds.AddIn.Properties.Resources.Format("CreateStudyAreaSummaryGdalFormat", report.GdalVersion));
                    }
                    // The label reads "raster" or "FC" from vm.IsRasterStudy. The output name is
                    // printed even when it is empty.
                    summary.Add(Emds.AddIn.Properties.Resources.Format("CreateStudyAreaSummaryOverlayFcFormat", vm.IsRasterStudy ? "raster" : "FC", report.OverlayFeatureClass));
                    // Errors and warnings each get a blank separator, a label, and one indented "
                    // - " line per entry.
                    if (report.Errors.Count > 0)
                    {
                        summary.Add(string.Empty);
                        summary.Add(Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaSummaryErrorsLabel"));
                        summary.AddRange(report.Errors.Select(s => "  - " + s));
                    }
                    if (report.Warnings.Count > 0)
                    {
                        summary.Add(string.Empty);
                        summary.Add(Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaSummaryWarningsLabel"));
                        summary.AddRange(report.Warnings.Select(s => "  - " + s));
                    }
                }

                // The lines are joined with "\n" into one message.
                ShowMessage(string.Join("\n", summary),
                    Emds.AddIn.Properties.Resources.ResourceString("CreateStudyAreaCreatedCaption"));

                // Returned even after a failed or cancelled overlay, since the study record was
                // already created by the wizard.
                return (Guid?)createdId;
                }
                }
        }
    }
}
