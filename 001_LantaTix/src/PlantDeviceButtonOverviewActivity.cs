/*
 * Shows the action list for one stored device button of a plant. OnCreate builds the view model
 * before SetupUI, because the adapter is constructed with it. Each resume reloads the plant handle
 * and the button from the intent extras and the database, passes the button's device count to the
 * view model, runs its UpdateItems command and then sets the title. Rename opens a rename screen
 * whose result is saved, marked for plant sync and pushed with LanviVex.UpdatePlant. Delete shows
 * a confirmation whose Ok removes the button, syncs the plant and closes the screen.
 */
using System;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using AndroidX.RecyclerView.Widget;
using System.Threading.Tasks;
using LantaTix.Common;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity (Theme="@style/LantaTix", ScreenOrientation=Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantDeviceButtonOverviewActivity : BaseBleActivity, OkCancelDialogFragment.IOkCancel
    {
        /// <summary>
        /// Request code used to recognise the rename screen's result in OnActivityResult.
        /// </summary>
        const int UpdateDeviceName = 100;

        public DeviceButton DeviceButton{ get; private set; }

        public string PlantHandle{ get; private set; }

        private RecyclerView list;
        private LinearLayoutManager listManager;
        private UIListItemAdapter listAdapter;
        private Toolbar toolbar;

        PlantDeviceButtonViewModel settingsViewModel;

        protected override void OnCreate (Bundle savedInstanceState)
        {
            base.OnCreate (savedInstanceState);

            SetContentView(Resource.Layout.BaseListLayout);
            // SetupData must run first, since SetupUI passes settingsViewModel to the adapter and
            // would otherwise pass null.
            SetupData ();
            SetupUI ();
        }

        public override bool OnOptionsItemSelected (IMenuItem item)
        {
            // Check for back 
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Only an Ok result for the rename request is handled; any other request code or result
        /// leaves the data untouched.
        /// </summary>
        protected override async void OnActivityResult (int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult (requestCode, resultCode, data);

            // Update name
            if (requestCode == UpdateDeviceName && resultCode == Result.Ok) {
                var newName = data.GetStringExtra (Parameters.DeviceName);
                using (var db = Platform.GetDatabase(this)) {
                    // The button is reloaded from the database and edited there, rather than
                    // through the DeviceButton property, and then saved and the plant marked for
                    // sync.
                    var dfbutton = await db.LoadDeviceButton (DeviceButton.Id);
                    dfbutton.Name = newName;
                    await db.UpdateDeviceButton (dfbutton);
                    await db.MarkPlantForSync (PlantHandle);
                }
                // Runs after the database block has been disposed, pushing the marked plant with a
                // new Platform instance.
                await LanviVex.UpdatePlant (new Platform (this), PlantHandle);

                // Load data
                await UpdateData ();

                // Update the view
                UpdateUI ();
            }
        }

        private void SetupData()
        {
            settingsViewModel = new PlantDeviceButtonViewModel();
        }

        /// <summary>
        /// Reloads on every return to the screen, so edits made elsewhere, such as a rename, are
        /// shown.
        /// </summary>
        protected override async void OnResume ()
        {
            base.OnResume ();

            // Load data
            await UpdateData ();

            // Update the view
            UpdateUI ();
        }

        protected override void SetupUI ()
        {
            base.SetupUI ();

            // Init toolbar 
            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            // Create your application here
            listManager = new LinearLayoutManager(this);

            listAdapter = new UIListItemAdapter(this, settingsViewModel);
            // The adapter raises ItemClick with the tapped IUIListItem, whose Id chooses the
            // action.
            listAdapter.ItemClick += (object sender, RecyclerClickEventArgs<IUIListItem> e) =>
            {
                ExecuteMenuAction(e.Item);
            };

            list = FindViewById<RecyclerView>(Resource.Id.list);
            // The row count changes whenever the view model rebuilds its items, so the size is not
            // fixed.
            list.HasFixedSize = false;
            list.SetLayoutManager(listManager);
            list.SetAdapter(listAdapter);
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            {
                using (var db = platform.GetDatabase())
                {
                    // Load plant and device
                    PlantHandle = this.Intent.GetStringExtra (Parameters.PlantHandle);
                    // If the ButtonId extra is missing, id 0 is looked up.
                    DeviceButton = await db.LoadDeviceButton(this.Intent.GetIntExtra(Parameters.ButtonId, 0));
                }
            }
            // Set before UpdateItems runs, so the rebuild sees the current device count; a missing
            // extra gives 0.
            settingsViewModel.DeviceButtonDeviceCount = this.Intent.GetIntExtra (Parameters.ButtonDeviceCount, 0);
            await settingsViewModel.UpdateItems.Execute();
        }

        private void UpdateUI()
        {
            // Update title
            if (DeviceButton != null)
            {
                // Sets both the action bar title and the activity's own Title to the button name;
                // with no button loaded, the title is left as it was.
                SupportActionBar.Title = Title = DeviceButton.Name;
            }
        }

        #region IMenu methods

        public void ExecuteMenuAction (IUIListItem menuItem)
        {
            Intent intent = null;
            // Ids with no case here, such as spacers, fall through and do nothing.
            switch (menuItem.Id)
            {
                case "action-rename":
                    intent = new Intent (this, typeof(CommonRenameActivity));
                    intent.PutExtra (Parameters.DeviceName, DeviceButton.Name);
                    StartActivityForResult (intent, UpdateDeviceName);
                    break;

                case "action-delete":
                    // The dialog is created with this activity, which reports the user's choice
                    // through the IOkCancel methods Ok and Cancel below.
                    OkCancelDialogFragment.Create (this, Resource.String.plant_alert_finder_button_remove_title, Resource.String.plant_alert_finder_button_remove_text, Resource.String.action_ok, Resource.String.action_cancel).Show (SupportFragmentManager, "DIALOG");
                    break;
            }
        }

        #endregion

        #region IOkCancel implementation

        /// <summary>
        /// Order matters: delete the button and mark the plant in the database, push the plant,
        /// then close the screen.
        /// </summary>
        public async void Ok ()
        {
            using (var db = Platform.GetDatabase (this)) {
                await db.DeleteDeviceButton (DeviceButton.Id);
                await db.MarkPlantForSync (PlantHandle);
            }
            await LanviVex.UpdatePlant (new Platform (this), PlantHandle);
            Finish ();
        }

        /// <summary>
        /// Cancel changes nothing, so the button is kept.
        /// </summary>
        public void Cancel ()
        {
        }

        #endregion
    }
}
