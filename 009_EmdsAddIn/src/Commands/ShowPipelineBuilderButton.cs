/*
 * Tracks one pipeline builder window in the static _instance field and hands it over between view
 * models. OpenBuilder reads the open builder's view model through the window content's
 * DataContext. A handoff has two steps: PrepareDraftHandoffAsync settles unsaved edits of the open
 * builder and records its identity and edit state in a DraftHandoffApproval. ShowDraftBuilderAsync
 * then checks that the recorded identity and state still hold, renewing the approval at most three
 * times, before it closes the old window and shows the new one. The click and ShowOrActivate both
 * defer to WizardLauncher to open a builder from the current selection.
 */
using ArcGIS.Desktop.Framework.Contracts;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using Emds.AddIn.Views;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Emds.AddIn.Commands
{
    internal class ShowPipelineBuilderButton : Button
    {
        /// <summary>
        /// How many times ShowDraftBuilderAsync renews an approval whose builder or edit state has
        /// moved before it gives up and returns false.
        /// </summary>
        private const int MaxHandoffAttempts = 3;

        private static PipelineBuilderWindow _instance;

        private static PipelineBuilderViewModel OpenBuilder =>
            (_instance?.Content as FrameworkElement)?.DataContext as PipelineBuilderViewModel;

        /// <summary>
        /// Returns null when no builder window is open or when WizardLauncher says the open builder
        /// cannot be reused for definitionId's draft.
        /// </summary>
        internal static PipelineBuilderViewModel GetOpenBuilderFor(Guid definitionId)
        {
            var builder = OpenBuilder;
            if (builder == null || !WizardLauncher.CanReusePipelineBuilderForDraft(builder, definitionId))
                return null;
            return builder;
        }

        /// <summary>
        /// An approval with a null builder and an empty state means no window was open. A null
        /// result means the user cancelled or the save left changes unsaved, and callers treat it
        /// as a refusal.
        /// </summary>
        internal static async Task<DraftHandoffApproval> PrepareDraftHandoffAsync(
            Guid? targetDefinitionId = null, CancellationToken ct = default)
        {
            var builder = OpenBuilder;
            if (builder == null)
                return new DraftHandoffApproval(null, "");

            // Replacing a different or scenario-mode builder settles its unsaved edits first.
            var replacing = builder.IsScenarioMode || builder.WorkflowDefinitionId != targetDefinitionId;
            if (replacing && await WizardLauncher.PipelineBuilderHasUnsavedChangesAsync(builder, ct))
            {
                var answer = ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(
                    Resources.ResourceString("MainPaneAssistantSaveOpenBuilderPrompt"),
                    Resources.ResourceString("PipelineBuilderCaption"),
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Cancel aborts the handoff. No continues without saving.
                if (answer == MessageBoxResult.Cancel)
                    return null;
                if (answer == MessageBoxResult.Yes)
                {
                    await builder.SaveAsync(ct);
                    // SaveAsync reports validation errors or a missing workspace only through its
                    // status message, so the unsaved check runs again to catch a save that did not
                    // happen.
                    if (await WizardLauncher.PipelineBuilderHasUnsavedChangesAsync(builder, ct))
                        return null;
                }
            }

            ct.ThrowIfCancellationRequested();
            // The edit state taken here is what ShowDraftBuilderAsync later compares with the open
            // builder's state, to detect edits made while awaiting.
            return new DraftHandoffApproval(builder, WizardLauncher.PipelineBuilderEditState(builder));
        }

        internal static async Task<bool> ShowDraftBuilderAsync(PipelineBuilderViewModel vm,
            DraftHandoffApproval approval, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // The target builder is already the shown one, so it is only brought to the front.
            if (ReferenceEquals(OpenBuilder, vm))
            {
                _instance?.BringToFront();
                return true;
            }

            var attempt = 0;
            while (true)
            {
                var current = OpenBuilder;
                // The approval holds when the same builder, or still no builder, is open and its
                // edit state is unchanged. Otherwise it is renewed; for example, an edit made
                // after approval changes the state and triggers a fresh check, up to three
                // renewals.
                if (ReferenceEquals(current, approval.PreviousBuilder)
                    && (current == null || WizardLauncher.PipelineBuilderEditState(current) == approval.PreviousState))
                    break;
                if (attempt >= MaxHandoffAttempts)
                    return false;
                var renewed = await PrepareDraftHandoffAsync(ct: ct);
                if (renewed is null)
                    return false;
                approval = renewed;
                attempt++;
            }

            var previous = _instance;
            if (previous is not null)
            {
                previous.Close();
                // If the old window is still open after Close, the handoff returns false rather
                // than tracking a second window.
                if (previous.IsOpen)
                    return false;
                // The Closed handler may already have cleared or replaced _instance, so it is
                // cleared here only while it still points at the old window.
                if (ReferenceEquals(_instance, previous))
                    _instance = null;
            }

            ShowBuilder(vm);
            return true;
        }

        internal static async Task<bool> ShowOrActivateForAsync(PipelineBuilderViewModel vm,
            CancellationToken ct = default)
        {
            var open = GetOpenBuilderFor(vm.WorkflowDefinitionId);
            // The open builder is reused without any prompt only when neither it nor the requested
            // one is in scenario mode. The passed vm is then not shown.
            if (open != null && !open.IsScenarioMode && !vm.IsScenarioMode)
            {
                _instance?.BringToFront();
                return true;
            }

            var approval = await PrepareDraftHandoffAsync(ct: ct);
            return approval is not null && await ShowDraftBuilderAsync(vm, approval, ct);
        }

        protected override async void OnClick()
        {
            await WizardLauncher.OpenPipelineBuilderFromCurrentSelectionAsync();
        }

        public static async void ShowOrActivate()
        {
            await WizardLauncher.OpenPipelineBuilderFromCurrentSelectionAsync();
        }

        /// <summary>
        /// Async void entry point for callers that cannot await. An async void method has no task
        /// to carry exceptions, so cancellations are swallowed and other exceptions are shown in an
        /// error box.
        /// </summary>
        public static async void ShowOrActivateFor(PipelineBuilderViewModel vm)
        {
            try
            {
                await ShowOrActivateForAsync(vm);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(ex.Message,
                    Resources.ResourceString("PipelineBuilderCaption"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void ShowBuilder(PipelineBuilderViewModel vm)
        {
            var window = new PipelineBuilderWindow();
            _instance = window;
            // The identity check keeps a late Closed event from an older window from clearing the
            // tracking of a newer one.
            window.Closed += (_, _) =>
            {
                if (ReferenceEquals(_instance, window))
                    _instance = null;
            };
            window.BindTo(vm);
            window.Show();
        }

        /// <summary>
        /// Captures what was open when the handoff was approved, so a later check can tell whether
        /// it changed.
        /// </summary>
        internal sealed record DraftHandoffApproval(PipelineBuilderViewModel PreviousBuilder, string PreviousState);
    }
}
