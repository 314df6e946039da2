/*
 * ArcGIS Pro button that opens the create study area wizard for the workspace selected in the main
 * view model and then refreshes that view model. OnUpdate enables it from CanCreateStudy alone, so
 * the click still tests the selection itself before launching.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Emds.AddIn.Properties;
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Emds.AddIn.Commands
{
    internal class ShowCreateStudyAreaButton : Button
    {
        protected override async void OnClick()
        {
            var main = EmdsMainViewModel.Current;
            var workspaceId = main?.SelectedWorkspaceId;
            // Any one of three conditions stops with a message: no selected workspace, the pane
            // not allowing operations on it, or the selected workspace no longer matching the open
            // project.
            if (workspaceId == null || main?.CanOperateOnSelectedWorkspace != true
                || !main.SelectedWorkspaceMatchesCurrentProjectNow())
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(
                    Resources.ResourceString("SelectWorkspaceInDockpaneFirst"),
                    Resources.ResourceString("CreateStudyAreaEmDashCaption"));
                return;
            }

            await WizardLauncher.ShowCreateStudyAreaAsync(workspaceId.Value);
            // Current is read again after the await instead of reusing main, so the refresh
            // reaches whichever main view model exists once the wizard has closed.
            EmdsMainViewModel.Current?.Refresh();
        }

        protected override void OnUpdate()
        {
            Enabled = EmdsMainViewModel.Current?.CanCreateStudy ?? false;
        }
    }
}
