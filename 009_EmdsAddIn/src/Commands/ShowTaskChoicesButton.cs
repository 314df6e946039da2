/*
 * Button that starts the task creation flow for the selected workspace, passing along the selected
 * study, analysis and task. It then reloads the main view model and selects the task the flow
 * returned, if any.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using System;

namespace Emds.AddIn.Commands
{
    internal class ShowTaskChoicesButton : Button
    {
        protected override async void OnClick()
        {
            var vm = EmdsMainViewModel.Current;
            var workspaceId = vm?.SelectedWorkspaceId;
            // This is the same check as the create study area button: a missing workspace, one the
            // pane cannot operate on, or a mismatch with the open project stops with a message.
            if (workspaceId == null || vm?.CanOperateOnSelectedWorkspace != true
                || !vm.SelectedWorkspaceMatchesCurrentProjectNow())
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(
                    Resources.ResourceString("SelectWorkspaceInDockpaneFirst"),
                    Resources.ResourceString("CreateTaskEmDashCaption"));
                return;
            }

            // Each of these may be null, and the flow receives them as they are.
            var studyId = vm?.SelectedStudyId;
            var analysisId = vm?.SelectedAnalysisId;
            var taskId = vm?.SelectedTaskId;

            var created = await WizardLauncher.ShowTaskCreationFlowAsync(
                workspaceId.Value, studyId, analysisId, taskId);
            // Reflect new Analysis/task rows after the wizards; select the created task.
            if (vm is not null)
            {
                await vm.LoadAsync();
                if (created is not null)
                    vm.SelectCreatedTask(created);
            }
        }

        protected override void OnUpdate()
        {
            Enabled = EmdsMainViewModel.Current?.CanOperateOnSelectedWorkspace ?? false;
        }
    }
}
