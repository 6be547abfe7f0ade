/*
 * Specializes the button overview for a finder button, which is stored as a device of its own.
 * After the base reload, UpdateData loads that device by the ButtonId extra and refreshes the
 * fixed menu. Renaming writes the new name straight to that device's row, and the title shows the
 * button's name once it has loaded.
 */
using System;
using System.Threading.Tasks;
using Android.App;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class BleFinderButtonOverviewActivity : BleButtonOverviewActivityBase
    {
        Common.Device button;

        BleFinderButtonViewModel viewModel;

        protected override int DialogRemoveTitle { get { return Resource.String.finder_button_remove_dialog_title; } }

        protected override int DialogRemoveText { get { return Resource.String.finder_button_remove_dialog_text; } }

        protected override IUIListItemViewModel ViewModel { get { return viewModel; } }

        protected override void SetupData()
        {
            viewModel = new BleFinderButtonViewModel();
        }

        /// <summary>
        /// The loaded button is changed in place and then saved, so this relies on UpdateData
        /// having loaded it.
        /// </summary>
        protected override async Task ExecuteButtonRename(string newName)
        {
            button.Name = newName;

            using (var db = Platform.GetDatabase(this))
            {
                await db.UpdateDevice(button);
            }
        }

        protected override string GetButtonName()
        {
            return button.Name;
        }

        protected override async Task UpdateData()
        {
            await base.UpdateData();

            using (var db = Platform.GetDatabase(this))
            {
                // The button id comes from ButtonId, separate from the DeviceId the base class
                // loads.
                button = await db.LoadDevice(Intent.GetIntExtra(Parameters.ButtonId, 0));
            }

            await viewModel.UpdateItems.Execute();
        }

        protected override void UpdateUI()
        {
            if (button != null)
            {
                // Sets both the action bar title and the activity title.
                SupportActionBar.Title = Title = button.Name;
            }
        }
    }
}
