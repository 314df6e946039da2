/*
 * ArcGIS Pro button whose click only calls EmdsMainViewModel.Show.
 */
using ArcGIS.Desktop.Framework.Contracts;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Commands
{
    internal class ShowEmdsMainButton : Button
    {
        protected override void OnClick()
        {
            EmdsMainViewModel.Show();
        }
    }
}
