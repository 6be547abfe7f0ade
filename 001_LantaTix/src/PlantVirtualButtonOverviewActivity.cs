/*
 * Action screen for one virtual button: rename it, send a test transmission, or delete it.
 * SetupData creates the BLE advertise helper and the view model before SetupUI hands the model to
 * the adapter. Every resume reloads the plant handle and the button from the intent and the
 * database, passes the device count to the model, and refreshes the items and the title. Rename
 * results are saved, marked for plant sync and pushed with LanviVex.UpdatePlant. The test action
 * encodes a frame with a key derived from the button and advertises it over BLE, and delete asks
 * for confirmation before removing the button and closing.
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
using LantaTix.Configurations;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantVirtualButtonOverviewActivity : BaseBleActivity, OkCancelDialogFragment.IOkCancel
    {
        /// <summary>
        /// Request code used to match the rename screen's result in OnActivityResult.
        /// </summary>
        const int UpdateVirtualButtonName = 100;

        public VirtualButton VirtualButton { get; private set; }

        public String PlantHandle { get; private set; }

        private RecyclerView list;
        private LinearLayoutManager listManager;
        private UIListItemAdapter listAdapter;
        private Toolbar toolbar;

        /// <summary>
        /// Created once in SetupData and reused by every test send on this screen.
        /// </summary>
        BleAdvertiseHelper advertiseHelper;
        /// <summary>
        /// Replaced by a new encoder on each test, built from the current button's key.
        /// </summary>
        Device13xxEncoder encoder;
        PlantVirtualButtonViewModel settingsViewModel;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.BaseListLayout);
            // Must precede SetupUI, because the adapter is built with settingsViewModel.
            SetupData ();
            SetupUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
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
        /// Only an Ok result for the rename request is acted on.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult (requestCode, resultCode, data);

            // Update name
            if (requestCode == UpdateVirtualButtonName && resultCode == Result.Ok) {
                var newName = data.GetStringExtra (Parameters.DeviceName);
                using (var db = Platform.GetDatabase(this)) {
                    // Loads a fresh copy from the database, sets the new name, saves it and marks
                    // the plant before pushing it after the database is disposed.
                    var dfbutton = await db.LoadVirtualButton (VirtualButton.Id);
                    dfbutton.Name = newName;
                    await db.UpdateVirtualButton (dfbutton);
                    await db.MarkPlantForSync (PlantHandle);
                }
                await LanviVex.UpdatePlant (new Platform (this), PlantHandle);

                // Load data
                await UpdateData ();

                // Update the view
                UpdateUI ();
            }
        }

        private void SetupData ()
        {
            advertiseHelper = new BleAdvertiseHelper ();
            settingsViewModel = new PlantVirtualButtonViewModel ();
        }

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
            listAdapter.ItemClick += (object sender, RecyclerClickEventArgs<IUIListItem> e) =>
            {
                ExecuteMenuAction(e.Item);
            };

            list = FindViewById<RecyclerView>(Resource.Id.list);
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
                    VirtualButton = await db.LoadVirtualButton(this.Intent.GetIntExtra(Parameters.ButtonId, 0));
                }
            }
            // Set before UpdateItems runs; PlantVirtualButtonViewModel drops "action-delete" when
            // this is non-zero, and a missing extra gives 0, which keeps delete.
            settingsViewModel.VirtualButtonDeviceCount = this.Intent.GetIntExtra (Parameters.ButtonDeviceCount, 0);
            await settingsViewModel.UpdateItems.Execute();
        }

        private void UpdateUI()
        {
            // Update title
            if (VirtualButton != null)
            {
                SupportActionBar.Title = Title = VirtualButton.Name;
            }
        }

        #region IMenu methods

        /// <summary>
        /// Declared async void because the test branch awaits SendTest; the rename and delete
        /// branches finish without awaiting.
        /// </summary>
        public async void ExecuteMenuAction (IUIListItem menuItem)
        {
            Intent intent = null;
            switch (menuItem.Id)
            {
                case "action-rename":
                    intent = new Intent (this, typeof(CommonRenameActivity));
                    intent.PutExtra (Parameters.DeviceName, VirtualButton.Name);
                    StartActivityForResult (intent, UpdateVirtualButtonName);
                    break;

                case "action-test":
                    await SendTest ();
                    break;

                case "action-delete":
                    // The dialog reports back through Ok and Cancel on this activity.
                    OkCancelDialogFragment.Create (this, Resource.String.plant_alert_scenario_button_remove_title, Resource.String.plant_alert_scenario_button_remove_text, Resource.String.action_remove, Resource.String.action_cancel).Show (SupportFragmentManager, "DIALOG");
                    break;
            }
        }

        private async Task SendTest ()
        {
            // If an advertisement is still running, this waits 500 ms once and then sends
            // regardless, without checking again.
            if (advertiseHelper.IsAdvertising) {
                await Task.Delay(500);
            }
            // The key comes from the virtual button, so the frame is encoded for this button
            // specifically.
            var key = Key.FromVirtualButton (VirtualButton);
            encoder = BleDeviceEncoder.CreateWithKey<Device13xxEncoder>(key);
            var data = await encoder.EncodeButton (-1, false);
            // Logs the encoded bytes as hex separated by spaces; the log labels the second
            // EncodeButton argument as pressed.
            Platform.Debug("TEST: pressed = {0} data = {1}", new object[] { false, BitUtils.EncodeHexString(data, " ") });
            // Broadcasts the encoded frame through the helper created in SetupData.
            advertiseHelper.SendAdvertise (data);
        }

        #endregion

        #region IOkCancel implementation

        /// <summary>
        /// Deletes the button and marks the plant for sync, then pushes the plant and closes the
        /// screen, in that order.
        /// </summary>
        public async void Ok ()
        {
            using (var db = Platform.GetDatabase (this)) {
                await db.DeleteVirtualButton (VirtualButton.Id);
                await db.MarkPlantForSync (PlantHandle);
            }
            await LanviVex.UpdatePlant (new Platform (this), PlantHandle);
            Finish ();
        }

        /// <summary>
        /// Cancel keeps the button and does nothing further.
        /// </summary>
        public void Cancel ()
        {
        }

        #endregion
    }
}
