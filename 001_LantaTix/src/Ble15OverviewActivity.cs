/*
 * Lists the management actions for a device and carries out rename, delete and factory reset here,
 * opening other activities for the rest. OnResume loads the device, plant and device info from the
 * database and hands the info to the view model, whose UpdateItems refreshes the list. Tapping an
 * item goes to ExecuteMenuAction, which either starts another activity with the device's id, tag,
 * address or plant, or opens a confirmation. Remove and reset share one Ok/Cancel dialog, so a
 * flag set before showing it tells Ok which action was confirmed, and Cancel clears both. Rename
 * returns through OnActivityResult, which saves the new name and syncs the plant.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;
using System;
using AndroidX.AppCompat.App;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class Ble15OverviewActivity : BaseBleActivity, OkCancelDialogFragment.IOkCancel
    {
        /// <summary>
        /// Request code for the rename screen; OnActivityResult acts only on results carrying this
        /// code.
        /// </summary>
        const int UpdateDeviceName = 100;

        /// <summary>
        /// Built only when a reset is confirmed, to encode the reset command with the master key.
        /// </summary>
        private Device13xxEncoder encoder;
        /// <summary>
        /// Non-null only while the reset transaction runs, which lets the Home button abort it.
        /// </summary>
        private BleTransactionManager btm;

        public Plant Plant { get; private set; }
        public Device Device { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }

        AndroidX.AppCompat.Widget.Toolbar toolbar;
        AndroidX.RecyclerView.Widget.RecyclerView list;
        AndroidX.RecyclerView.Widget.LinearLayoutManager listManager;
        UIListItemAdapter listAdapter;

        DeviceOverviewViewModel settingsViewModel;
        /// <summary>
        /// These record which action the shared confirmation dialog was opened for; Ok reads and
        /// clears them.
        /// </summary>
        bool isRemoveDeviceOk;
        bool isResetDeviceOk;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Ble15OverviewLayout);

            SetupData();
            SetupUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                if (btm != null) btm.Abort();
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override async void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Only an Ok result from the rename screen is handled; a cancelled rename leaves the
            // device unchanged.
            if (requestCode == UpdateDeviceName && resultCode == Result.Ok)
            {
                using (FinderDatabase db = Platform.GetDatabase(this))
                {
                    // The new name is saved, then the plant is marked for sync and updated so the
                    // change goes out with the plant data.
                    Device.Name = data.GetStringExtra(Parameters.DeviceName);
                    await db.UpdateDevice(Device);
                    await db.MarkPlantForSync(Device.PlantHandle);
                    await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle);

                    Toast.MakeText(this, Resource.String.device_renamed, ToastLength.Short).Show();
                }
            }
        }

        void SetupData()
        {
            settingsViewModel = new DeviceOverviewViewModel();
        }

        protected override async void OnResume()
        {
            base.OnResume();

            // Data must be loaded before UpdateUI, which sets the title only once both plant and
            // device exist.
            await UpdateData();
            UpdateUI();
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            listManager = new LinearLayoutManager(this);
            listAdapter = new UIListItemAdapter(this, settingsViewModel);
            listAdapter.ItemClick += (sender, e) =>
            {
                // Each tapped item is dispatched by its Id.
                ExecuteMenuAction(e.Item);
            };

            list = FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = false;
            list.SetLayoutManager(listManager);
            list.SetAdapter(listAdapter);
        }

        async System.Threading.Tasks.Task UpdateData()
        {
            using (Platform platform = new Platform(this))
            using (FinderDatabase db = platform.GetDatabase())
            {
                // The device id comes from the intent, defaulting to 0; plant and device info
                // follow from the loaded device.
                Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                Plant = await db.LoadPlant(Device.PlantHandle);
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
            }

            // DeviceInfo is handed to the view model before UpdateItems refreshes the list items.
            settingsViewModel.DeviceInfo = DeviceInfo;
            await settingsViewModel.UpdateItems.Execute();
        }

        void UpdateUI()
        {
            if (Plant != null && Device != null)
            {
                SupportActionBar.Title = Title = Device.Name;
            }
        }

        public void ExecuteMenuAction(IUIListItem menuItem)
        {
            Intent intent = null;

            // Item ids are fixed strings; an id not listed here does nothing.
            switch (menuItem.Id)
            {
                case "action-rename":
                    intent = new Intent(this, typeof(CommonRenameActivity));
                    intent.PutExtra(Parameters.DeviceName, Device.Name);
                    // Rename waits for a result, which OnActivityResult matches by
                    // UpdateDeviceName.
                    StartActivityForResult(intent, UpdateDeviceName);
                    break;
                case "action-channel":
                    intent = new Intent(this, typeof(Ble15ChannelActivity));
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    // This overview always opens channel 1.
                    intent.PutExtra(Parameters.DeviceChannel, 1);
                    StartActivity(intent);
                    break;
                case "action-clone":
                    intent = new Intent(this, typeof(BleDeviceInitActivity));
                    intent.PutExtra(Parameters.DeviceTag, Device.Tag);
                    // Clone starts device init with the source device's tag and id plus the plant
                    // id.
                    intent.PutExtra(Parameters.DeviceCloneId, Device.Id);
                    intent.PutExtra(Parameters.PlantId, Plant.Id);
                    StartActivity(intent);
                    break;
                case "action-become-master":
                    intent = new Intent(this, typeof(BleDeviceSetupActivity));
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    intent.PutExtra(Parameters.PlantId, Plant.Id);
                    StartActivity(intent);
                    break;
                case "action-associate-virtual-buttons":
                    intent = new Intent(this, typeof(BleScenarioActivity));
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    StartActivity(intent);
                    break;
                case "action-associate-wireless-buttons":
                    intent = new Intent(this, typeof(BleDeviceButtonsActivity));
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    StartActivity(intent);
                    break;
                case "action-associate-finder-buttons":
                    intent = new Intent(this, typeof(BleFinderButtonsActivity));
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    StartActivity(intent);
                    break;
                case "action-update":
                    intent = new Intent(this, typeof(BleDeviceUpgradeActivity));
                    intent.PutExtra(Parameters.PlantId, Plant.Id);
                    intent.PutExtra(Parameters.DeviceTag, Device.Tag);
                    // The upgrade screen receives the device's tag and address rather than its id.
                    intent.PutExtra(Parameters.DeviceAddress, Device.Address);
                    StartActivity(intent);
                    break;
                case "action-reset":
                    ResetDevice();
                    break;
                case "action-delete":
                    RemoveDevice();
                    break;
            }
        }

        public void RemoveDevice()
        {
            // The flag is set before the dialog is shown so that Ok knows a delete was requested.
            isRemoveDeviceOk = true;
            OkCancelDialogFragment.Create(this, Resource.String.delete_dialog_title, Resource.String.delete_dialog_message, Resource.String.delete, Resource.String.cancel)
                .Show(SupportFragmentManager, "DIALOG");
        }

        public void ResetDevice()
        {
            isResetDeviceOk = true;
            // Both dialogs are shown under the same tag, so only the flags tell them apart.
            OkCancelDialogFragment.Create(this, Resource.String.reset_dialog_title, Resource.String.reset_dialog_message, Resource.String.reset, Resource.String.cancel)
                .Show(SupportFragmentManager, "DIALOG");
        }

        void ShowError(Exception e)
        {
            // Cancelled tasks raise no toast; any other exception shows the generic device-data
            // error.
            if (!(e is System.Threading.Tasks.TaskCanceledException)) Toast.MakeText(this, Resource.String.error_get_device_data, ToastLength.Long).Show();
        }

        public async void Ok()
        {
            // Delete removes the record, marks the plant for sync, updates the plant and closes
            // the screen.
            if (isRemoveDeviceOk)
            {
                isRemoveDeviceOk = false;
                using (FinderDatabase db = Platform.GetDatabase(this))
                {
                    await db.DeleteDevice(Device.Id);
                    await db.MarkPlantForSync(Device.PlantHandle);
                }
                await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle);
                Finish();
            }

            if (isResetDeviceOk)
            {
                isResetDeviceOk = false;

                ShowBusy(Resource.String.updating);

                encoder = await BleDeviceEncoder.CreateWithMasterKey<Device13xxEncoder>(Device);

                // The reset command is sent with an empty payload.
                byte[] data = await encoder.EncodeCommand(BleDeviceData.CmdReset, new byte[] { });

                btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                    .OnConnect(() => { ShowBusy(Resource.String.resetting); })
                    .Write(BleDeviceData.UuidCommands.ToUUID(), data);

                // A failed reset shows an error but does not stop what follows: the device record
                // is deleted from the database either way.
                try
                {
                    await btm.Start();
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
                finally
                {
                    btm = null;
                }

                using (FinderDatabase db = Platform.GetDatabase(this))
                {
                    await db.DeleteDevice(Device.Id);
                    await db.MarkPlantForSync(Device.PlantHandle);
                }
                await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle);
                Finish();
            }
        }

        public void Cancel()
        {
            // Clearing both flags stops a later Ok from running an action that was cancelled here.
            isResetDeviceOk = false;
            isRemoveDeviceOk = false;
        }
    }
}
