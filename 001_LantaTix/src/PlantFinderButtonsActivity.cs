/*
 * Lists a plant's finder buttons, which are devices tagged "1YP2", and lets the user add or
 * configure one. On each resume it loads the plant, and optionally a device, once from the intent
 * ids, then refills the adapter from the plant's device list and shows the empty overlay when
 * nothing matches. The floating button starts BleDeviceInitActivity for tag "1YP2". An Ok result
 * from it, like tapping a listed button, opens BleDeviceConfigureButtonsActivity, but only when a
 * device was loaded. Coming back from configuration, with any result, closes this screen.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Runtime;
using AndroidX.AppCompat.Widget;
using Android.Views;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using Android.Widget;
using AndroidX.AppCompat.App;
using Google.Android.Material.FloatingActionButton;
using LantaTix.Common;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity (Theme="@style/LantaTix", ScreenOrientation=Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantFinderButtonsActivity : BaseActivity, ButtonsListAdapter.IButtonsManager
    {
        /// <summary>
        /// Request code for the pairing screen; its Ok result carries the new button id.
        /// </summary>
        const int RESULT_BUTTON_ID = 1;
        /// <summary>
        /// Request code for the configuration screen; any result for it finishes this activity.
        /// </summary>
        const int RESULT_BUTTON_CONFIGURED = 2;

        public Plant Plant { get; private set; }

        /// <summary>
        /// Set only when the intent carried a device id greater than zero; otherwise it stays null
        /// along with Device.
        /// </summary>
        public DeviceInfo DeviceInfo { get; private set; }

        public Device Device { get; private set; }

        private ButtonsListAdapter adapter;
        private RecyclerView list;
        private LinearLayoutManager layoutManager;
        private Toolbar toolbar;
        private View emptyOverlay;

        protected override void OnCreate (Bundle savedInstanceState)
        {
            base.OnCreate (savedInstanceState);

            SetContentView(Resource.Layout.PlantFinderButtonsActivity);
            SetupUI ();
        }

        protected override async void OnResume ()
        {
            base.OnResume ();

            // Load data
            await UpdateData ();

            // Update the view
            UpdateUI ();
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

        protected override void OnActivityResult (int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult (requestCode, resultCode, data);

            // Init Ble Result
            if (requestCode == RESULT_BUTTON_ID && resultCode == Result.Ok && Device != null) {
                // Reads the button id the pairing screen sent back in the returned data.
                StartBleDeviceConfigureButtonActivity (data?.GetIntExtra (Parameters.ButtonId, 0) ?? 0);
            }

            // Ble button has been configured
            if (requestCode == RESULT_BUTTON_CONFIGURED) {
                Finish ();
            }
        }

        protected override void SetupUI ()
        {
            base.SetupUI ();

            // Init toolbar
            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            emptyOverlay = FindViewById<View>(Resource.Id.emptyOverlay);

            // Create your application here
            adapter = new ButtonsListAdapter(this);
            layoutManager = new LinearLayoutManager(this);
            list = FindViewById<RecyclerView>(Resource.Id.list);
            // The list has a fixed size, and dividers follow the layout manager's orientation.
            list.HasFixedSize = true;
            list.AddItemDecoration(new DividerItemDecoration(this, layoutManager.Orientation));
            list.SetLayoutManager(layoutManager);
            list.SetAdapter(adapter);

            var fab = FindViewById<FloatingActionButton>(Resource.Id.fab);
            fab.Click += HandleAddClick;

            var emptyListLabel = FindViewById<TextView>(Resource.Id.emptyListLabel);
            emptyListLabel.SetText(Resource.String.finder_buttons_empty);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
        }

        private async System.Threading.Tasks.Task UpdateData()
        {
            using (var platform = new Platform(this))
            {
                using (var db = platform.GetDatabase())
                {
                    // Load plant and device
                    if (Plant == null)
                    {
                        // Defaults to 0 when absent, and only ids greater than 0 load a device.
                        var deviceInstanceId = this.Intent.GetIntExtra(Parameters.DeviceId, 0);
                        Plant = await db.LoadPlant(this.Intent.GetIntExtra(Parameters.PlantId, 0));
                        if (deviceInstanceId > 0)
                        {
                            Device = await db.LoadDevice(deviceInstanceId);
                            DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
                        }
                    }
                    // Show the buttons
                    var availableButtons = from b in (await db.ListDevicesByPlant(Plant.Handle))
                                      where b.Tag == "1YP2"
                                      select new PlantFinderButton(b, null, false);
                    // Clearing first keeps repeated resumes from adding the same buttons twice;
                    // the deferred query is enumerated when its rows are read during AddRange.
                    adapter.Clear();
                    adapter.AddRange(availableButtons);
                }
            }
        }

        private void UpdateUI()
        {
            // Update title
            if (Plant != null)
            {
                // The title is the generic settings string, not the plant's name, and is set only
                // once a plant is loaded.
                SupportActionBar.Title = Title = Resources.GetString(Resource.String.settings_title);
            }

            // Display overlay if needed
            emptyOverlay.Visibility = adapter.ItemCount > 0 ? ViewStates.Gone : ViewStates.Visible;
        }

        /// <summary>
        /// Sends plant, device and button ids with button type "FINDER", and forwards this screen's
        /// channel and scenario index extras, each defaulting to 0.
        /// </summary>
        private void StartBleDeviceConfigureButtonActivity(int buttonId)
        {
            var intent = new Intent(this, typeof(BleDeviceConfigureButtonsActivity));
            intent.PutExtra(Parameters.PlantId, Plant.Id);
            intent.PutExtra(Parameters.DeviceId, Device.Id);
            intent.PutExtra(Parameters.ButtonId, buttonId);
            intent.PutExtra(Parameters.ButtonType, "FINDER");
            intent.PutExtra(Parameters.DeviceChannel, this.Intent.GetIntExtra(Parameters.DeviceChannel, 0));
            intent.PutExtra(Parameters.ScenarioIndex, this.Intent.GetIntExtra(Parameters.ScenarioIndex, 0));
            StartActivityForResult(intent, RESULT_BUTTON_CONFIGURED);
        }

        /// <summary>
        /// Starts pairing for tag "1YP2" under this plant; the outcome returns through
        /// RESULT_BUTTON_ID.
        /// </summary>
        private void HandleAddClick (object sender, EventArgs e)
        {
            // Know we should list advertised ble devices with the right token
            var intent = new Intent(this, typeof(BleDeviceInitActivity));
            intent.PutExtra(Parameters.DeviceTag, "1YP2");
            intent.PutExtra(Parameters.PlantId, Plant.Id);
            StartActivityForResult(intent, RESULT_BUTTON_ID);
        }

        #region IButtonsManager implementation

        public void DeviceButtonClick (IDisplayDeviceButton item)
        {
            // Taps are ignored when no device was loaded, since configuring needs Device.Id.
            if (Device != null)
            {
                StartBleDeviceConfigureButtonActivity(item.Id);
            }
        }

        public void DeviceButtonDelete (IDisplayDeviceButton item)
        {
        }

        public void DeviceButtonRename (IDisplayDeviceButton item)
        {
        }


        #endregion
    }
}
