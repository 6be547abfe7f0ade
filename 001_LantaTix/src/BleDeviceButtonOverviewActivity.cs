/*
 * Shows the overview of one stored device button, while the base class drives the list, renaming
 * and removal. This class supplies the view model, the dialog strings and the button's loading and
 * saving. UpdateData runs the base load first, then loads the button named by the ButtonId extra,
 * then refreshes the list items. The title shows the button's name once it has loaded.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using LantaTix.Common;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class BleDeviceButtonOverviewActivity : BleButtonOverviewActivityBase
    {
        private DeviceButton button;
        private BleDeviceButtonViewModel viewModel;

        protected override IUIListItemViewModel ViewModel { get { return viewModel; } }

        protected override int DialogRemoveTitle => Resource.String.RemoveWirelessButtonTitle;

        protected override int DialogRemoveText => Resource.String.RemoveWirelessButtonTitle;

        protected override void SetupData()
        {
            viewModel = new BleDeviceButtonViewModel();
        }

        /// <summary>
        /// Changes the loaded button in memory and then saves its row, so button must already have
        /// been loaded by UpdateData.
        /// </summary>
        protected override async Task ExecuteButtonRename(string newName)
        {
            button.Name = newName;
            using (var db = Platform.GetDatabase(this))
            {
                await db.UpdateDeviceButton(button);
            }
        }

        protected override string GetButtonName() => button.Name;

        protected override async Task UpdateData()
        {
            await base.UpdateData();
            using (var db = Platform.GetDatabase(this))
            {
                // A missing ButtonId extra becomes 0; if no button loads, UpdateUI leaves the
                // title unchanged.
                button = await db.LoadDeviceButton(Intent.GetIntExtra(Parameters.ButtonId, 0));

            }

            await viewModel.UpdateItems.Execute();
        }

        protected override void UpdateUI()
        {
            if (button != null)
            {
                SupportActionBar.Title = Title = button.Name;
            }
        }

    }
}
