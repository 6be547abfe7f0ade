/*
 * Shows one stored plant's name and two sharing switches, lets the user edit them, and saves the
 * result. OnCreate binds the views and wires the switch handlers. Each OnResume reloads the plant
 * from the local database by the PlantId extra and then copies it into the views. Saving writes
 * the edited name locally and marks the plant for sync, then sends the switch states through
 * LanviVex.UpdatePlant and closes the screen. The two switch handlers read the loaded Plant, so
 * they rely on UpdateData having run first.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using LantaTix.Common;

using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class PlantSettingsActivity : BaseActivity
    {
        /// <summary>
        /// Set by UpdateData on each resume and null until the first load completes; UpdateUI skips
        /// filling the views while it is null.
        /// </summary>
        public Plant Plant { get; private set; }

        // UI elements.
        EditText name;
        Switch showInDorririaSwitch;
        Switch setAsOwnerSwitch;
        Toolbar toolbar;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetContentView(Resource.Layout.PlantSettings);

            SetupUI();
        }

        /// <summary>
        /// Runs on every return to the screen, so changes made elsewhere show up; the await keeps
        /// UpdateUI from running before Plant is loaded.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();
            await this.UpdateData();
            this.UpdateUI();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_save_home, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    this.Finish();
                    return true;
                // The menu_refresh item acts as the save action here, and after starting the save
                // it falls through to the base call instead of returning true.
                case Resource.Id.menu_refresh:
                    this.HandleSaveClick();
                    break;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            // set up the toolbar.
            toolbar = this.FindViewById<Toolbar>(Resource.Id.toolbar);

            // setup ui elements.
            name = this.FindViewById<EditText>(Resource.Id.name);
            showInDorririaSwitch = this.FindViewById<Switch>(Resource.Id.showInDorririaSwitch);
            showInDorririaSwitch.CheckedChange += HandleShowInDorririaSwitch;
            
            setAsOwnerSwitch = this.FindViewById<Switch>(Resource.Id.setAsOwnerSwitch);
            setAsOwnerSwitch.CheckedChange += HandleSetAsOwnerSwitch;

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                // A missing PlantId extra gives 0, which is passed to LoadPlant as is.
                this.Plant = await db.LoadPlant(this.Intent.GetIntExtra(Parameters.PlantId, 0));
            }
        }

        private void UpdateUI()
        {
            if (this.Plant != null)
            {
                SupportActionBar.Title = Title = this.Plant.Name;

                this.name.Text = this.Plant.Name;
                // Assigning Checked raises the CheckedChange handlers wired in SetupUI when the
                // value differs, so their permission checks run against the plant just loaded.
                this.showInDorririaSwitch.Checked = this.Plant.ShowInHome;
                this.setAsOwnerSwitch.Checked = this.Plant.IsOwner;
            }
        }

        /// <summary>
        /// Async void, so the menu handler does not wait for it. The name is saved to the local
        /// database and marked for sync before the switch states go out through
        /// LanviVex.UpdatePlant. The switches are not copied into Plant itself, so they reach
        /// storage only through that call. Finish runs after all three awaits complete.
        /// </summary>
        private async void HandleSaveClick()
        {
            using (var platform = new Platform(this))
            {
                using (var db = platform.GetDatabase())
                {
                    this.Plant.Name = this.name.Text;
                    await db.UpdatePlant(this.Plant);
                    await db.MarkPlantForSync(this.Plant.Handle);
                }
                // Runs after the database is disposed but while platform is still in scope.
                await LanviVex.UpdatePlant(platform, Plant.Handle, showInDorririaSwitch.Checked, setAsOwnerSwitch.Checked);
                this.Finish();
            }
        }

        /// <summary>
        /// Acts only when the plant cannot be shown at home: it shows a message, restores the
        /// stored value and locks both switches. Otherwise the new position is kept until the user
        /// saves.
        /// </summary>
        private void HandleShowInDorririaSwitch(object sender, EventArgs e)
        {
            if (!Plant.CanShowInHome)
            {
                Android.Widget.Toast.MakeText(this, this.Resources.GetString(Resource.String.plant_share_not_allowed), ToastLength.Long).Show();
                this.showInDorririaSwitch.Checked = Plant.ShowInHome;
                this.setAsOwnerSwitch.Enabled = false;
                this.showInDorririaSwitch.Enabled = false;
                return;
            }

        }

        /// <summary>
        /// Turning ownership on forces the home switch on and locks it, so an owner is saved with
        /// showing enabled. Turning it off unlocks the home switch but leaves it checked. When
        /// ownership is not allowed, the switch returns to the stored IsOwner and both switches are
        /// locked.
        /// </summary>
        private void HandleSetAsOwnerSwitch(object sender, EventArgs e)
        {
            if (!Plant.CanBecomeOwner)
            {
                Android.Widget.Toast.MakeText(this, this.Resources.GetString(Resource.String.plant_share_not_allowed), ToastLength.Long).Show();
                this.setAsOwnerSwitch.Checked = Plant.IsOwner;
                this.setAsOwnerSwitch.Enabled = false;
                this.showInDorririaSwitch.Enabled = false;
                return;
            }

            if (setAsOwnerSwitch.Checked)
            {
                this.showInDorririaSwitch.Checked = true;
                this.showInDorririaSwitch.Enabled = false;
            }
            else
            {
                this.showInDorririaSwitch.Enabled = true;
            }
        }
    }
}
