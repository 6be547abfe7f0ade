/*
 * Lists a plant's wireless and finder buttons and keeps a BLE scan running while the screen is
 * visible, folding live device state into the list. The plant and optional device are loaded once
 * from the PlantId and DeviceId extras, and the view model is refreshed by plant handle on every
 * resume. Scan results become plant devices whose second info line shows the on/off state of
 * buttons 1 and 2, and these are fed to the view model. Tapping a header starts adding a new
 * button, and tapping an existing button opens the button chooser. Only a chooser's Ok result is
 * passed back to this screen's caller, with the channel extra added, before closing.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using System.Threading.Tasks;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantWirelessButtonsActivity : BaseBleActivity
    {
        /// <summary>
        /// Created once in SetupBLE and disposed in OnDestroy; it is paused and resumed along with
        /// the activity.
        /// </summary>
        BleScannerHelper scannerHelper;

        PlantPartsViewModel viewModel;
        PlantPartsListAdapter adapter;
        RecyclerView list;
        LinearLayoutManager layoutManager;
        Toolbar toolbar;

        public Common.Plant Plant { get; private set; }
        public Common.Device Device { get; private set; }
        public Common.DeviceInfo DeviceInfo { get; private set; }

        /// <summary>
        /// Localized strings read in SetupUI and used by HandleScanResult to build each device's
        /// status line.
        /// </summary>
        string wiredButtons;
        string channelOn;
        string channelOff;

        /// <summary>
        /// Request codes: RESULT_BUTTON_NEW for adding a button and RESULT_BUTTON_NUMBER for the
        /// chooser; only the chooser's result is acted on.
        /// </summary>
        const int RESULT_BUTTON_NEW = 1;
        const int RESULT_BUTTON_NUMBER = 2;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.PartialPlantParts);

            SetupData();
            SetupUI();
            // SetupBLE is called as if permissions were already granted, so the permission check
            // is skipped here.
            SetupBLE(true);
        }

        protected override async void OnResume()
        {
            base.OnResume();

            // Scanning restarts only when Resume returns true; a null helper counts as false.
            if (scannerHelper?.Resume() ?? false)
            {
                scannerHelper?.Scan(true);
            }

            await UpdateData();
        }

        protected override void OnPause()
        {
            base.OnPause();

            scannerHelper?.Pause();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The helper is disposed when the activity is destroyed.
            scannerHelper?.Dispose();
            scannerHelper = null;
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();

                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // The chooser's result data gets this screen's own DeviceChannel extra added (0 if
            // absent) and is otherwise passed on unchanged before this screen closes.
            if (requestCode == RESULT_BUTTON_NUMBER && resultCode == Result.Ok)
            {
                data.PutExtra(Parameters.DeviceChannel, Intent.GetIntExtra(Parameters.DeviceChannel, 0));

                SetResult(Result.Ok, data);
                Finish();
            }
        }

        protected override void SetupUI()
        {
            // SetupUI runs before SetupBLE in OnCreate, so these strings are ready before the
            // first scan result arrives.
            wiredButtons = Resources.GetString(Resource.String.device_configure_invalid_corner);
            channelOn = Resources.GetString(Resource.String.io_on);
            channelOff = Resources.GetString(Resource.String.io_off);

            toolbar = FindViewById<Toolbar>(Resource.Id.action_toolbar);

            layoutManager = new LinearLayoutManager(this);
            adapter = new PlantPartsListAdapter(this, viewModel);
            adapter.ItemClick += (object sender, RecyclerClickEventArgs<Common.IDisplayItem> e) =>
            {
                HandleItemClick(e.Item);
            };

            list = FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = true;
            list.SetLayoutManager(layoutManager);
            list.SetAdapter(adapter);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            SupportActionBar.Title = Title = Resources.GetString(Resource.String.plant_configure_tab_wireless_buttons_title);
        }

        void SetupData()
        {
			// The filter limits the view model to device buttons and finder buttons.
			viewModel = new PlantPartsViewModel(this, PlantPartsViewModelFilter.DeviceButtons | PlantPartsViewModelFilter.FinderButtons);
        }

        private async Task UpdateData()
        {
            using (var p = new global::LantaTix.Platform(this))
            {
                using (var db = p.GetDatabase())
                {
                    // Plant and device load only on the first call; later resumes reuse them and
                    // only refresh the list.
                    if (Plant == null)
                    {
                        Plant = await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));

                        var deviceId = Intent.GetIntExtra(Parameters.DeviceId, 0);

                        // The device is optional: without a positive DeviceId, Device and
                        // DeviceInfo stay null.
                        if (deviceId > 0)
                        {
                            Device = await db.LoadDevice(deviceId);
                            DeviceInfo = Common.LanviVex.GetDevice(p, Device.Tag);
                        }
                    }
                }
            }

            await viewModel.UpdateItems.Execute(Plant.Handle);
        }

        void SetupBLE(bool permissionsGranted = false)
        {
            if (scannerHelper == null)
            {
                scannerHelper = new BleScannerHelper(this);
                scannerHelper.ScanResultReceived += HandleScanResult;
            }

            // When permissionsGranted is false, scanning starts only if the helper reports that
            // permissions are granted.
            if (permissionsGranted || scannerHelper.CheckForPermissions())
            {
                if (scannerHelper.Setup())
                {
                    // Scan for devices
                    scannerHelper.Scan(true);

                    // get devices awake
                    AwakeDevices(null, 10000);
                }
                else
                {
                    // If setup fails, the user is told and the screen closes.
                    Android.Widget.Toast.MakeText(this, "This device doesn't support Bluetooth even if advertised!", Android.Widget.ToastLength.Long).Show();

                    Finish();
                }
            }
        }

        async void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            // Every scan result is wrapped with the same fixed flags and the type "DEVICE".
            var plantDevice = new Common.PlantDevice(args.Device.Device, null, true, false, "DEVICE");
            // Buttons 1 and 2 are read from the advertised data using the 1YP2 layout; for
            // example, button 1 on and button 2 off gives "wiredButtons: channelOn/channelOff".
            plantDevice.Info2 = string.Format("{0}: {1}/{2}",
                                  wiredButtons,
                                  (Configurations.BleDeviceSupport.GetDeviceButtonStatus("1YP2", plantDevice.Device.Data, 1) == Configurations.DeviceStatus.On) ? channelOn : (channelOff),
                                  (Configurations.BleDeviceSupport.GetDeviceButtonStatus("1YP2", plantDevice.Device.Data, 2) == Configurations.DeviceStatus.On) ? channelOn : (channelOff)
                                 );

            await viewModel.UpdateFromDevice.Execute(plantDevice);
        }

        void HandleItemClick(Common.IDisplayItem e)
        {
            Intent intent = null;
            // Defaults to the chooser's request code; only the header cases switch it to
            // RESULT_BUTTON_NEW.
            int resultId = RESULT_BUTTON_NUMBER;

            switch (e.UIItemType)
            {
                case "L10N-HEADER":
                    // Other headers leave intent null, so nothing starts.
                    if ((e as Common.PlantItem).Id == "header-wireless-buttons")
                    {
                        resultId = RESULT_BUTTON_NEW;
                        intent = new Intent(this, typeof(PlantButtonScanActivity));
                        intent.PutExtra(Parameters.DeviceTag, "ENOCEAN");
                    }
                    else if ((e as Common.PlantItem).Id == "header-finder-buttons")
                    {
                        resultId = RESULT_BUTTON_NEW;
                        intent = new Intent(this, typeof(BleDeviceInitActivity));
                        intent.PutExtra(Parameters.DeviceTag, "1YP2");
                    }
                    break;

                // An existing button opens the chooser with its id and a ButtonType that tells the
                // chooser which table to load from.
                case "DEVICE-BUTTON":
                    var deviceButton = e as Common.PlantDeviceButton;

                    intent = new Intent(this, typeof(BleDeviceButtonChooserActivity));
                    intent.PutExtra(Parameters.ButtonId, deviceButton.Id);
                    intent.PutExtra(Parameters.ButtonType, "ENOCEAN");
                    intent.PutExtra(Parameters.DeviceId, Device.Id);

                    break;

                case "FINDER-BUTTON":
                    var finderButton = e as Common.PlantFinderButton;

                    intent = new Intent(this, typeof(BleDeviceButtonChooserActivity));
                    intent.PutExtra(Parameters.ButtonId, finderButton.Id);
                    intent.PutExtra(Parameters.ButtonType, "FINDER");
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    break;
            }

            if (intent != null)
            {
                // Every started screen also receives the plant id and the incoming scenario index.
                intent.PutExtra(Parameters.PlantId, Plant.Id);
                intent.PutExtra(Parameters.ScenarioIndex, Intent.GetIntExtra(Parameters.ScenarioIndex, 0));

                StartActivityForResult(intent, resultId);
            }
        }
    }
}
