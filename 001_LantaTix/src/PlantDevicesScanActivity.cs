/*
 * Lists BLE devices found by the base scanner that can be added to a plant, loaded from the
 * PlantId extra. HandleScanResult filters results by Device.Tag. Supported tags get an Info2
 * status line built from bits and bytes of the advertised Data, while unsupported tags and
 * addresses already in the plant's configured devices are left out. An empty-state overlay shows
 * while the list has no rows. Tapping a row either starts a forced firmware upgrade, when the tag
 * has a newer available version, or stores the device and opens its setup activity; a successful
 * upgrade returns through OnActivityResult to the same setup path. While resumed, an awake
 * advertisement is sent every ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

using LantaTix.Common;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantDevicesScanActivity : BleScannerActivityBase
    {
        /// <summary>
        /// Request code for the forced-upgrade activity, kept apart from the base class's
        /// permission code 1001.
        /// </summary>
        private const int RequestForcedUpgrade = 1000;

        private View emptyOverlay;
        private Handler awakeDevicesHandler;
        private BleAdvertiseHelper advertiseHelper;

        public Plant Plant { get; private set; }

        public List<Device> ExistingDevices { get; private set; }

        public bool CanUpdateUI { get; private set; }

        private string channels;
        private string wiredButtons;
        private string channelOn;
        private string channelOff;
        /// <summary>
        /// Row waiting for a forced upgrade; it is set in HandleClick and cleared in
        /// OnActivityResult whatever the result.
        /// </summary>
        private IDisplayDevice lastScanDevice;

        /// <summary>
        /// OnCreate is async void: base.OnCreate runs first and may already start scanning before
        /// Plant and ExistingDevices load, which is why HandleScanResult adds nothing while
        /// ExistingDevices is null.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            this.advertiseHelper = new BleAdvertiseHelper();

            this.emptyOverlay = FindViewById<View>(Resource.Id.empty_overlay);
            this.emptyOverlay.Visibility = ViewStates.Visible;

            this.channels = this.Resources.GetString(Resource.String.label_channels);
            this.wiredButtons = this.Resources.GetString(Resource.String.label_wired_buttons);
            this.channelOn = this.Resources.GetString(Resource.String.label_channel_on);
            this.channelOff = this.Resources.GetString(Resource.String.label_channel_off);

            using (var platform = new Platform(this))
            {
                using (var database = platform.GetDatabase())
                {
                    // A missing PlantId extra falls back to 0.
                    this.Plant = await database.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
                    this.ExistingDevices = await database.ListDevicesByPlant(this.Plant.Handle);
                    // Leaving configuration-less devices out of ExistingDevices means the scan
                    // filter below lets them appear again in the list.
                    this.ExistingDevices.RemoveAll((x) => x.Configuration == null); // Remove any devices without a configuration
                }
            }
        }

        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == RequestForcedUpgrade)
            {
                // With no result intent the address is null; setup continues only for an Ok result
                // whose returned address matches the pending device.
                var address = data?.GetStringExtra(Parameters.DeviceAddress);
                if (address == this.lastScanDevice?.Device.Address && resultCode == Result.Ok)
                {
                    await this.SetupDevice(this.lastScanDevice);
                }

                this.lastScanDevice = null;
            }
        }

        protected override void OnPause()
        {
            // Cleared before the base pause so the next scheduled AwakeDevices run stops the loop
            // instead of sending again.
            this.CanUpdateUI = false;
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Must be set before AwakeDevices, which only schedules and sends while this is true.
            this.CanUpdateUI = true;

            this.AwakeDevices();
        }

        protected override void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            // diff refers to the same object as args.Device, so setting Info2 changes the result
            // passed to the adapter; setting it to null only marks the result as filtered.
            var diff = args.Device;

            switch (args.Device.Device.Tag)
            {
                case "1321":
                    // Bit 0 of Data[6] picks the channel label and bit 0 of Data[7] the
                    // wired-button label; for example Data[6]=0x01 and Data[7]=0x00 give the on
                    // label and then the off label.
                    diff.Info2 = $"{this.channels}: {((args.Device.Device.Data[6] & 0x01) == 0 ? this.channelOff : this.channelOn)}  {this.wiredButtons}: {((args.Device.Device.Data[7] & 0x01) == 0 ? this.channelOff : this.channelOn)}";
                    break;

                case "1322":
                case "1372":
                    // Two-channel tags read bit 0 (0x01) and bit 4 (0x10) of each byte; for
                    // example Data[6]=0x10 shows off/on for the channels.
                    diff.Info2 = $"{this.channels}: {((args.Device.Device.Data[6] & 0x01) == 0 ? this.channelOff : this.channelOn)}/{((args.Device.Device.Data[6] & 0x10) == 0 ? this.channelOff : this.channelOn)}  {this.wiredButtons}: {((args.Device.Device.Data[7] & 0x01) == 0 ? this.channelOff : this.channelOn)}/{((args.Device.Device.Data[7] & 0x10) == 0 ? this.channelOff : this.channelOn)}";
                    break;

                case "13S2":
                    // From firmware 16 on, Data[5] also supplies battery text shown before the
                    // channel states.
                    if (args.Device.Device.FirmwareVersion < 16)
                    {
                        diff.Info2 = $"{this.channels}: {((args.Device.Device.Data[6] & 0x01) == 0 ? this.channelOff : this.channelOn)}/{((args.Device.Device.Data[6] & 0x10) == 0 ? this.channelOff : this.channelOn)}  {this.wiredButtons}: {((args.Device.Device.Data[7] & 0x01) == 0 ? this.channelOff : this.channelOn)}/{((args.Device.Device.Data[7] & 0x10) == 0 ? this.channelOff : this.channelOn)}";
                    }
                    else
                    {
                        var battery = args.Device.Device.Data[5];
                        diff.Info2 = $"{GetBatteryString(battery)}  {this.channels}: {((args.Device.Device.Data[6] & 0x01) == 0 ? this.channelOff : this.channelOn)}/{((args.Device.Device.Data[6] & 0x10) == 0 ? this.channelOff : this.channelOn)}  {this.wiredButtons}: {((args.Device.Device.Data[7] & 0x01) == 0 ? this.channelOff : this.channelOn)}/{((args.Device.Device.Data[7] & 0x10) == 0 ? this.channelOff : this.channelOn)}";
                    }
                    break;

                case "1571":
                case "1521":
                case "1521LED":
                    // Data[4] is printed as a plain number followed by a percent sign.
                    diff.Info2 = $"{this.channels}: {args.Device.Device.Data[4]}%  {this.wiredButtons}: {((args.Device.Device.Data[7] & 0x01) == 0 ? this.channelOff : this.channelOn)}";
                    break;

                default:
                    diff = null;    // Filter any unsupported modules
                    break;
            }

            // A row is added or refreshed only for a supported tag, once ExistingDevices has
            // loaded, and when no stored device has the same address.
            if (diff != null && this.ExistingDevices != null && this.ExistingDevices.All((x) => x.Address != args.Device.Device.Address))
            {
                this.DeviceListAdapter.Update(args.Device);
            }

            // The overlay is recomputed after every result, including filtered ones.
            this.emptyOverlay.Visibility = this.DeviceListAdapter.ItemCount > 0 ? ViewStates.Gone : ViewStates.Visible;

            // Maps 112 to "--%", 0 and 100 to the empty and full labels, and any other value to
            // its number, so 57 gives "57%".
            string GetBatteryString(int percentage)
            {
                if (percentage == 112)
                {
                    return "--%";
                }

                if (percentage == 0)
                {
                    return this.Resources.GetString(Resource.String.label_battery_empty);
                }

                if (percentage == 100)
                {
                    return this.Resources.GetString(Resource.String.label_battery_full);
                }

                return percentage.ToString() + "%";
            }
        }

        protected override async void HandleClick(IDisplayDevice device)
        {
            // Check for forced upgrade required first...
            int availableVersion;
            // An upgrade is forced only for a tag in the table whose available version is strictly
            // greater; for example tag 1521 at firmware 12 upgrades (13 > 12), while firmware 13
            // goes straight to setup. Unlisted tags never upgrade.
            if (this.GetAvailableFirmwareVersions().TryGetValue(device.Device.Tag, out availableVersion) && availableVersion > device.Device.FirmwareVersion)
            {
                // Kept so OnActivityResult can check the returned address against it.
                this.lastScanDevice = device;

                var upgradeIntent = new Intent(this, typeof(BleDeviceUpgradeActivity));
                upgradeIntent.PutExtra(Parameters.PlantId, this.Plant.Id);
                upgradeIntent.PutExtra(Parameters.DeviceTag, device.Device.Tag);
                upgradeIntent.PutExtra(Parameters.DeviceAddress, device.Device.Address);
                upgradeIntent.PutExtra(Parameters.DeviceIsForcedUpgrade, true);
                this.StartActivityForResult(upgradeIntent, RequestForcedUpgrade);
                // Setup waits until the upgrade activity returns a matching Ok result.
                return;
            }

            await this.SetupDevice(device);
        }

        private async System.Threading.Tasks.Task SetupDevice(IDisplayDevice device)
        {
            // Create the device
            using (var db = Platform.GetDatabase(this))
            {
                // First check to see whether we already have the device stored
                var existing = await db.LoadDeviceByAddress(this.Plant.Handle, device.Device.Address);
                // A device found by address but tied to another plant handle is created again for
                // this plant; a matching one gets the latest advertised data and a UTC save time.
                if (existing == null || existing.PlantHandle != this.Plant.Handle)
                {
                    existing = await db.CreateDevice(device.Device, this.Plant.Handle, false);
                }
                else
                {
                    existing.Data = device.Device.Data;
                    existing.LastSave = DateTime.UtcNow;
                    await db.UpdateDevice(existing);
                }

                // The plant is marked for sync on both the create and the update path.
                await db.MarkPlantForSync(this.Plant.Handle);

                // Jump straight to the device's setup activity
                var setupIntent = new Intent(this, typeof(BleDeviceSetupActivity));
                setupIntent.PutExtra(Parameters.PlantId, this.Plant.Id);
                setupIntent.PutExtra(Parameters.DeviceId, existing.Id);
                StartActivity(setupIntent);
                // Finishing removes the scan screen from the back stack, so going back from setup
                // does not return here.
                Finish();
            }
        }

        protected override void HandleDelete(IDisplayDevice device)
        {
        }

        /// <summary>
        /// Builds a new table on each call; keys are compared with Device.Tag and values with
        /// FirmwareVersion.
        /// </summary>
        private IDictionary<string, int> GetAvailableFirmwareVersions()
        {
            var versions = new Dictionary<string, int>();

            versions.Add("1322", 10);
            versions.Add("13S2", 10);
            versions.Add("1521", 13);

            return versions;
        }

        /// <summary>
        /// Each run clears pending callbacks before scheduling itself again in 10,000 ms, so
        /// repeated OnResume calls leave one pending callback. An awake is sent only when no
        /// advertisement is running. Once CanUpdateUI is false, nothing is re-posted and the
        /// handler field is set to null, so the next resume creates a new Handler.
        /// </summary>
        private async void AwakeDevices()
        {
            Handler handler = null;

            if (this.CanUpdateUI)
            {
                handler = this.awakeDevicesHandler ?? (this.awakeDevicesHandler = new Handler());
                handler.RemoveCallbacksAndMessages(null);
                handler.PostDelayed(this.AwakeDevices, 10 * 1000);
                if (this.advertiseHelper != null && !this.advertiseHelper.IsAdvertising)
                {
                    await this.advertiseHelper.SendAwake(null, TransmitPower.Low);
                }
            }
            else
            {
                this.awakeDevicesHandler = handler;
            }
        }
    }
}
