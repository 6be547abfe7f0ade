/*
 * Presents a device's overview as a list built by DeviceOverviewViewModel, and routes each tapped
 * item id to another activity or to the rename, reset and remove flows. On every resume the
 * device, plant and device info are reloaded, and the list items are refreshed. A rename result is
 * saved, the plant is marked for sync and LanviVex.UpdatePlant pushes the change. Remove and reset
 * share one OK/Cancel dialog: a flag records which action opened it, and the Ok callback acts on
 * that flag. Reset first writes a command to the device over BLE, and only if that succeeds is the
 * device deleted locally like a removal.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;

using LantaTix.Common;
using LantaTix.Configurations;

using Java.Util;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class Ble13OverviewActivity : 
        BaseBleActivity,
        OkCancelDialogFragment.IOkCancel
    {
        /// <summary>
        /// Request code for the rename screen, matched in OnActivityResult.
        /// </summary>
        private const int UpdateDeviceName = 100;
        private Device13xxEncoder encoder;
        /// <summary>
        /// Set only while the reset transaction runs in Ok; Home aborts it if present.
        /// </summary>
        private BleTransactionManager btm;

        private AndroidX.AppCompat.Widget.Toolbar toolbar;
        private RecyclerView list;
        private LinearLayoutManager listManager;
        private UIListItemAdapter listAdapter;
        private DeviceOverviewViewModel settingsViewModel;

        /// <summary>
        /// Remove and reset share one dialog, and these flags tell Ok which of them asked; Cancel
        /// clears both.
        /// </summary>
        private bool isRemoveDeviceOk;
        private bool isResetDeviceOk;

        public Plant Plant { get; private set; }
        public Device Device { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Ble13Overview);

            SetupData();
            SetupUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                if (btm != null)
                {
                    btm.Abort();
                }
                Finish();

                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override async void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // The new name comes back in the DeviceName extra. The device row is saved and the
            // plant is marked for sync, and LanviVex.UpdatePlant runs before the toast.
            if (requestCode == UpdateDeviceName && resultCode == Result.Ok)
            {
                using (var db = Platform.GetDatabase(this))
                {
                    Device.Name = data.GetStringExtra(Parameters.DeviceName);
                    await db.UpdateDevice(Device);
                    await db.MarkPlantForSync(Device.PlantHandle);
                    await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle);

                    Toast.MakeText(this, Resource.String.DeviceRenamed, ToastLength.Short).Show();
                }
            }
        }

        private void SetupData()
        {
            // The view model must exist before SetupUI builds the adapter on it, hence the call
            // order in OnCreate.
            settingsViewModel = new DeviceOverviewViewModel();
        }

        protected override async void OnResume()
        {
            base.OnResume();

            // Reloading on every resume keeps the title and list in line with the database
            // whenever this screen comes back to the front.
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
            listAdapter.ItemClick += (sender, e) => ExecuteMenuAction(e.Item);

            list = FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = false;
            list.SetLayoutManager(listManager);
            list.SetAdapter(listAdapter);
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                // A missing DeviceId extra becomes 0, and Device.PlantHandle is read next, so a
                // device that does not load throws here.
                Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                Plant = await db.LoadPlant(Device.PlantHandle);
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
            }

            // DeviceInfo is assigned before UpdateItems runs, so the items are rebuilt with the
            // device info loaded just now.
            settingsViewModel.DeviceInfo = DeviceInfo;
            await settingsViewModel.UpdateItems.Execute();
        }

        private void UpdateUI()
        {
            // The title is set only when both the plant and the device loaded.
            if (Plant != null && Device != null)
            {
                SupportActionBar.Title = Title = Device.Name;
            }
        }

        /// <summary>
        /// Maps a list item's Id to an action, and an Id not listed here does nothing. Rename is
        /// the only activity started for a result, and reset and delete open the confirmation
        /// dialog instead of a screen.
        /// </summary>
        public void ExecuteMenuAction(IUIListItem menuItem)
        {
            Intent intent = null;

            switch (menuItem.Id)
            {
                case "action-rename":
                    intent = new Intent(this, typeof(CommonRenameActivity));
                    intent.PutExtra(Parameters.DeviceName, Device.Name);
                    StartActivityForResult(intent, UpdateDeviceName);
                    break;

                // Both channel items open the same activity and differ only in the channel extra.
                case "action-channel1":
                    intent = new Intent(this, typeof(Ble13ChannelActivity));
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    intent.PutExtra(Parameters.DeviceChannel, 1);
                    StartActivity(intent);
                    break;

                case "action-channel2":
                    intent = new Intent(this, typeof(Ble13ChannelActivity));
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    intent.PutExtra(Parameters.DeviceChannel, 2);
                    StartActivity(intent);
                    break;

                // Clone, become-master and update read Plant.Id, so they need Plant to be loaded.
                case "action-clone":
                    intent = new Intent(this, typeof(BleDeviceInitActivity));
                    intent.PutExtra(Parameters.DeviceTag, Device.Tag);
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

                // The upgrade screen receives the plant id, tag and address rather than the device
                // id.
                case "action-update":
                    intent = new Intent(this, typeof(BleDeviceUpgradeActivity));
                    intent.PutExtra(Parameters.PlantId, Plant.Id);
                    intent.PutExtra(Parameters.DeviceTag, Device.Tag);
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

        /// <summary>
        /// The flag is set before the dialog is shown, because the dialog's Ok callback relies on
        /// it to know that a removal was asked for.
        /// </summary>
        public void RemoveDevice()
        {
            isRemoveDeviceOk = true;
            var dialog = OkCancelDialogFragment.Create(this, Resource.String.RemoveDeviceTitle, Resource.String.RemoveDeviceMessage, Resource.String.Remove, Resource.String.Cancel);
            dialog.Show(SupportFragmentManager, "DIALOG");
        }

        public void ResetDevice()
        {
            isResetDeviceOk = true;
            var dialog = OkCancelDialogFragment.Create(this, Resource.String.ResetDeviceTitle, Resource.String.ResetDeviceMessage, Resource.String.Reset, Resource.String.Cancel);
            dialog.Show(SupportFragmentManager, "DIALOG");
        }
        private void ShowError(System.Exception e)
        {
            if (!(e is TaskCanceledException))
            {
                Toast.MakeText(this, Resource.String.DeviceOperationFailed, ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Removal deletes the local row, marks the plant for sync, updates the plant through
        /// LanviVex and closes the screen. Each flag is cleared before any await begins.
        /// </summary>
        public async void Ok()
        {
            if (isRemoveDeviceOk)
            {
                isRemoveDeviceOk = false;
                using (var db = Platform.GetDatabase(this))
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
                // The reset command goes out with an empty payload over a connect-then-write
                // transaction. Only after it succeeds are the device row and plant updated, the
                // same way as for a removal.
                ShowBusy(Resource.String.ConnectingToDevice);

                encoder = await BleDeviceEncoder.CreateWithMasterKey<Device13xxEncoder>(Device);
                var packet = await encoder.EncodeCommand((byte)82, new byte[0], 32);

                btm = new BleTransactionManager(
                    this,
                    Device,
                    BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                    .OnConnect(() => ShowBusy(Resource.String.ResettingDevice))
                    .Write(BleDeviceData.UuidCommands.ToUUID(), packet)
                    ;

                try
                {
                    await btm.Start();
                }
                catch (Exception e)
                {
                    ShowError(e);
                    Finish();
                    return;
                }
                finally
                {
                    // Clearing btm stops Home from aborting a transaction that has already ended.
                    btm = null;
                }
                using (var db = Platform.GetDatabase(this))
                {
                    await db.DeleteDevice(Device.Id);
                    await db.MarkPlantForSync(Device.PlantHandle);
                }
                await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle);
                Finish();
            }
        }

        /// <summary>
        /// Dialog cancel callback; clearing both flags keeps a later Ok from acting on an old
        /// request.
        /// </summary>
        public void Cancel()
        {
            isResetDeviceOk = false;
            isRemoveDeviceOk = false;
        }
    }
}
