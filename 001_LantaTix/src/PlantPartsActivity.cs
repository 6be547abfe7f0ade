/*
 * Shows one plant's parts as a list and updates the device rows with live BLE scan results.
 * OnCreate builds the view model, then the list bound to it, then the scanner. The scanner's
 * results are turned into status text and handed to the view model. Each resume reloads the plant
 * from the database and refreshes the list by the plant's handle. Clicks on rows, headers and menu
 * items start other screens that carry the plant's id. The share item first checks whether the
 * user's own account already receives the plant. The scanner is paused and resumed with the
 * activity and disposed when the activity is destroyed.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using LantaTix.Configurations;
using System.Linq;
using System.Threading.Tasks;

namespace LantaTix
{
    /// <summary>
    /// The plant's own screen: its parts by kind with the live state of those in range, and the
    /// plant's settings and sharing in the menu.
    /// </summary>
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantPartsActivity : BaseActivity
    {
        /// <summary>
        /// Created in SetupBLE, resumed and paused with the activity, and disposed in OnDestroy.
        /// </summary>
        BleScannerHelper scannerHelper;

        PlantPartsViewModel viewModel;
        PlantPartsListAdapter adapter;
        RecyclerView list;
        LinearLayoutManager layoutManager;
        Toolbar toolbar;

        /// <summary>
        /// Null until the first UpdateData finishes; it is set only there, on each resume.
        /// </summary>
        public Common.Plant Plant { get; private set; }

        /// <summary>
        /// Localized labels loaded in SetupUI and used in the status text that HandleScanResult
        /// builds.
        /// </summary>
        string channels;
        string wiredButtons;
        string channelOn;
        string channelOff;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.PlantPartsActivity);

            // SetupData must run first, because SetupUI hands the view model to the adapter.
            // SetupUI runs before SetupBLE, so the labels exist before any scan result is handled.
            SetupData();
            SetupUI();
            SetupBLE();
        }

        protected override async void OnResume()
        {
            base.OnResume();

            // Scanning restarts only when Resume reports success.
            if (scannerHelper.Resume())
            {
                scannerHelper.Scan(true);
            }

            await UpdateData();
        }

        protected override void OnPause()
        {
            base.OnPause();

            scannerHelper.Pause();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            scannerHelper.Dispose();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_plant_parts, menu);

            // Sharing needs an authenticated client.
            using (var platform = new Platform(this))
            {
                // Visibility is decided when the menu is built, from the authentication state at
                // that moment.
                menu.FindItem(Resource.Id.menu_plant_sharing).SetVisible(platform.ClientIsAuthenticated);
                menu.FindItem(Resource.Id.menu_plant_share).SetVisible(platform.ClientIsAuthenticated);
            }

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The toolbar's up arrow closes this screen.
                case Android.Resource.Id.Home:
                    Finish();

                    return true;

                // Each plant screen receives the plant's database id through StartPlantActivity.
                case Resource.Id.menu_plant_devices:
                    StartPlantActivity(typeof(PlantDevicesActivity));

                    return true;

                case Resource.Id.menu_plant_settings:
                    StartPlantActivity(typeof(PlantSettingsActivity));

                    return true;

                case Resource.Id.menu_plant_sharing:
                    StartPlantActivity(typeof(PlantSharingActivity));

                    return true;

                case Resource.Id.menu_plant_share:
                    ShareWithOwnAccount();

                    return true;
            }

            // Items not handled here fall through to the base activity.
            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            channels = Resources.GetString(Resource.String.title_channels);
            wiredButtons = Resources.GetString(Resource.String.title_button);
            channelOn = Resources.GetString(Resource.String.title_channel_on);
            channelOff = Resources.GetString(Resource.String.title_channel_off);

            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);

            layoutManager = new LinearLayoutManager(this);
            adapter = new PlantPartsListAdapter(this, viewModel);
            // Clicks are routed by the item's UIItemType in HandleItemClick.
            adapter.ItemClick += (sender, e) => HandleItemClick(e.Item);

            list = FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = true;
            list.SetLayoutManager(layoutManager);
            list.SetAdapter(adapter);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
        }

        void SetupData()
        {
            viewModel = new PlantPartsViewModel(this);
        }

        private async Task UpdateData()
        {
            // Reloaded on every resume, so a name changed in the settings shows on return.
            using (var db = Platform.GetDatabase(this))
            {
                // The plant id comes from the intent and is 0 when absent.
                Plant = await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
            }

            // Sets both the activity title and the toolbar title to the plant's name.
            SupportActionBar.Title = Title = Plant.Name;

            // The list is loaded by the plant's Handle, not by its database Id.
            await viewModel.UpdateItems.Execute(Plant.Handle);
        }

        void SetupBLE()
        {
            scannerHelper = new BleScannerHelper(this);
            scannerHelper.ScanResultReceived += HandleScanResult;

            // Scanning starts here only when permissions are held and setup succeeds; otherwise
            // only OnResume can start it, when Resume returns true.
            if (scannerHelper.CheckForPermissions() && scannerHelper.Setup())
            {
                scannerHelper.Scan(true);
            }
        }

        async void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            // Finder buttons show their two buttons, other devices their channels.
            var device = args.Device.Device;
            // Each result becomes a DEVICE row, the type that HandleItemClick opens as a device
            // overview.
            var plantDevice = new Common.PlantDevice(device, null, true, false, "DEVICE");

            if (Common.DeviceInfo.IsFinderButton(device.Tag))
            {
                plantDevice.Info2 = string.Format("{0}: {1}/{2}", wiredButtons,
                    OnOff(BleDeviceSupport.GetDeviceButtonStatus(device.Tag, device.Data, 1)),
                    OnOff(BleDeviceSupport.GetDeviceButtonStatus(device.Tag, device.Data, 2)));
            }
            else
            {
                // 13xx-family devices show two channels and others channel 1 only. Example: a 13xx
                // device with channel 1 on and channel 2 off gives the channels label followed by
                // the on label, a slash, and the off label.
                plantDevice.Info2 = string.Format("{0}: {1}", channels, Common.DeviceInfo.Is13xxFamilyTag(device.Tag)
                    ? OnOff(BleDeviceSupport.GetDeviceChannelStatus(device.Tag, device.Data, 1)) + "/" + OnOff(BleDeviceSupport.GetDeviceChannelStatus(device.Tag, device.Data, 2))
                    : OnOff(BleDeviceSupport.GetDeviceChannelStatus(device.Tag, device.Data, 1)));
            }

            // The handler is async void, so the view model update is awaited here and not by the
            // scanner.
            await viewModel.UpdateFromDevice.Execute(plantDevice);
        }

        /// <summary>
        /// A header's icon adds a part of its kind; a part opens the screen that reads it.
        /// </summary>
        void HandleItemClick(Common.IDisplayItem item)
        {
            // Stays null for an unknown item type or header id, and then nothing starts.
            Intent intent = null;

            switch (item.UIItemType)
            {
                case "L10N-HEADER":
                    switch ((item as Common.PlantItem).Id)
                    {
                        case "header-yesly-devices":
                            intent = new Intent(this, typeof(PlantDevicesScanActivity));
                            break;

                        case "header-virtual-buttons":
                            intent = new Intent(this, typeof(PlantVirtualButtonAddActivity));
                            break;

                        case "header-wireless-buttons":
                            intent = new Intent(this, typeof(PlantButtonScanActivity));
                            break;

                        case "header-finder-buttons":
                            intent = new Intent(this, typeof(BleDeviceInitActivity));
                            // The finder header passes a fixed device tag to the init screen.
                            intent.PutExtra(Parameters.DeviceTag, "1YP2");
                            break;
                    }
                    break;

                case "DEVICE":
                    var device = (item as Common.PlantDevice).Device;

                    // 13xx-family tags open the 13 overview; every other tag opens the 15
                    // overview.
                    intent = new Intent(this, Common.DeviceInfo.Is13xxFamilyTag(device.Tag) ? typeof(Ble13OverviewActivity) : typeof(Ble15OverviewActivity));
                    intent.PutExtra(Parameters.DeviceId, device.Id);
                    break;

                case "DEVICE-BUTTON":
                    intent = ButtonIntent(typeof(PlantDeviceButtonOverviewActivity), item as Common.IDisplayDeviceButton);
                    break;

                case "FINDER-BUTTON":
                    intent = ButtonIntent(typeof(PlantFinderButtonOverviewActivity), item as Common.IDisplayDeviceButton);
                    break;

                case "VIRTUAL-BUTTON":
                    intent = ButtonIntent(typeof(PlantVirtualButtonOverviewActivity), item as Common.IDisplayDeviceButton);
                    break;
            }

            if (intent != null)
            {
                // Every screen started from a click also receives the plant's database id.
                intent.PutExtra(Parameters.PlantId, Plant.Id);
                StartActivity(intent);
            }
        }

        Intent ButtonIntent(System.Type activity, Common.IDisplayDeviceButton button)
        {
            var intent = new Intent(this, activity);
            // Button screens get the plant's handle here and its database id in HandleItemClick.
            intent.PutExtra(Parameters.PlantHandle, Plant.Handle);
            intent.PutExtra(Parameters.ButtonId, button.Id);
            // A null device count is sent as 0.
            intent.PutExtra(Parameters.ButtonDeviceCount, button.DeviceCount ?? 0);
            return intent;
        }

        string OnOff(DeviceStatus status)
        {
            // Any status other than On reads as off.
            return status == DeviceStatus.On ? channelOn : channelOff;
        }

        void StartPlantActivity(System.Type activity)
        {
            var intent = new Intent(this, activity);
            intent.PutExtra(Parameters.PlantId, Plant.Id);
            StartActivity(intent);
        }

        /// <summary>
        /// Opens the sharing list when the user's own account is already among the recipients,
        /// else the share wizard with the own account as recipient.
        /// </summary>
        async void ShareWithOwnAccount()
        {
            bool sharing;

            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                // The shared-plants check is awaited before the local list is read.
                await Common.LanviVex.CheckPlantsShared(platform, Plant.Handle);
                var email = Common.LanviVex.Configuration.UserEmail;
                // The email match is exact, letter case included.
                sharing = (await db.ListPlantsShared(Plant.Handle)).Any(x => x.RecipientEmail == email);
            }

            var intent = new Intent(this, sharing ? typeof(PlantSharingActivity) : typeof(PlantShareActivity));
            intent.PutExtra(Parameters.PlantId, Plant.Id);
            // The recipient flag is sent to whichever of the two screens opens.
            intent.PutExtra(Parameters.RecipientIsMyYesly, true);
            StartActivity(intent);
        }
    }
}
