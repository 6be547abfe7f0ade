using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Widget;
using Android.OS;
using Android.Views;

using LantaTix.Common;
using LantaTix.Configurations;

using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace LantaTix
{
    [Activity(
        Theme ="@style/LantaTix",
        ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantDetailsActivity : BaseActivity
    {
        private Toolbar toolbar;
        private List<PlantShared> plantsShared;

        public Plant Plant { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.PlantDetails);

            SetupUI();
        }

        /// <summary>
        /// Data is reloaded on every resume, so changes made in the screens opened from here show
        /// up on return.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();

            await UpdateData();
            UpdateUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            int id = item.ItemId;
            if (id == Android.Resource.Id.Home) {
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            FindViewById<Button>(Resource.Id.c_pd_btn_devices).Click += HandleDevicesClick;
            FindViewById<Button>(Resource.Id.c_pd_btn_settings).Click += HandleSettingsClick;
            FindViewById<Button>(Resource.Id.c_pd_btn_sharing).Click += HandleSharingClick;
            FindViewById<Button>(Resource.Id.c_pd_btn_sharing_yesly).Click += HandleSharingYeslyClick;

            using (var platform = new Platform(this)) {
                // Sharing needs an authenticated client, so both sharing buttons are hidden
                // without one.
                if (!platform.ClientIsAuthenticated) {
                    FindViewById<Button>(Resource.Id.c_pd_btn_sharing).SetVisible(false);
                    FindViewById<Button>(Resource.Id.c_pd_btn_sharing_yesly).SetVisible(false);
                }
            }
                
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
            // The screen stays covered until OnResume has loaded the plant and HideBusy runs in
            // UpdateData.
            ShowBusy();     // Hide screen until update completes
        }

        private void UpdateUI()
        {
            if (Plant != null) {
                SupportActionBar.Title = Title = Plant.Name;
            }
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase()) {
                Plant = await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
                // Without its plant the screen has nothing to show, so it closes.
                if (Plant == null) { Finish(); return; }
                // The shared list is refreshed from the server before being read from the local
                // database.
                await LanviVex.CheckPlantsShared(platform, Plant.Handle);
                plantsShared = await db.ListPlantsShared(Plant.Handle);
            }
            HideBusy();
        }

        private void HandleDevicesClick(object sender, System.EventArgs e)
        {
            var i = new Intent(this, typeof(PlantDevicesActivity));
            i.PutExtra(Parameters.PlantId, Plant.Id);
            StartActivity(i);
        }

        private void HandleSettingsClick(object sender, System.EventArgs e)
        {
            var i = new Intent(this, typeof(PlantSettingsActivity));
            i.PutExtra(Parameters.PlantId, Plant.Id);
            StartActivity(i);
        }

        private void HandleSharingClick(object sender, System.EventArgs e)
        {
            var i = new Intent(this, typeof(PlantSharingActivity));
            i.PutExtra(Parameters.PlantId, Plant.Id);
            StartActivity(i);
        }

        private void HandleSharingYeslyClick(object sender, System.EventArgs e)
        {
            var email = LanviVex.Configuration.UserEmail;
            // If the current user is already among the recipients, the sharing screen opens.
            // Otherwise the share screen opens. plantsShared is filled only after UpdateData has
            // completed.
            var sharing = plantsShared.Any(x => x.RecipientEmail == email);
            var i = sharing
                ? new Intent(this, typeof(PlantSharingActivity))
                : new Intent(this, typeof(PlantShareActivity));

            i.PutExtra(Parameters.PlantId, Plant.Id);
            // This tells the opened screen that the recipient is the user's own account.
            i.PutExtra(Parameters.RecipientIsMyYesly, true);

            StartActivity(i);
        }
    }
}
