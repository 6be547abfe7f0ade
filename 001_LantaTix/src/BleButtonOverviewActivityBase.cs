/*
 * Provides the shared screen for one paired button of a device. The screen shows a list of menu
 * actions (rename, delete) driven by a subclass's view model, and it runs the reload and unlink
 * flow. On every resume, UpdateData reloads Device, DeviceInfo and ButtonKey from the database
 * using the DeviceId and KeyId intent extras, and the subclass's UpdateUI then refreshes the
 * title. Rename starts the rename screen for a result; the returned name goes through the
 * subclass's ExecuteButtonRename before the plant is marked for sync and pushed. Delete shows a
 * confirm dialog whose Ok callback sends an encoded command over BLE, and it deletes the key
 * locally only after that transaction completes.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using System;
using System.Threading.Tasks;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public abstract class BleButtonOverviewActivityBase : BaseBleActivity,
            OkCancelDialogFragment.IOkCancel
    {
        /// <summary>
        /// Set only by UpdateData, so these stay null until the first resume has finished loading.
        /// </summary>
        public Common.Device Device { get; private set; }
        public Common.DeviceInfo DeviceInfo { get; private set; }
        public Common.Key ButtonKey { get; private set; }

        /// <summary>
        /// Holds a BLE transaction only while Ok is running; the Home button aborts it if present,
        /// and Ok clears it in its finally block.
        /// </summary>
        protected BleTransactionManager Btm { get; private set; }

        /// <summary>
        /// Supplied by the subclass, which creates it in SetupData; SetupUI passes it to the list
        /// adapter, so it must exist before SetupUI runs.
        /// </summary>
        protected abstract IUIListItemViewModel ViewModel { get; }

        /// <summary>
        /// String resource ids for the confirm dialog opened by the delete action.
        /// </summary>
        protected abstract int DialogRemoveTitle { get; }

        protected abstract int DialogRemoveText { get; }

        RecyclerView list;
        LinearLayoutManager listManager;
        UIListItemAdapter listAdapter;
        Toolbar toolbar;

        /// <summary>
        /// Request code that pairs the rename screen launch with its result in OnActivityResult.
        /// </summary>
        const int UpdateDeviceName = 1;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.ActivityDeviceList);

            // SetupData must run first because SetupUI hands ViewModel to the adapter.
            SetupData();
            SetupUI();
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    // Aborts any BLE transaction still running from Ok before leaving the screen.
                    if (Btm != null)
                    {
                        Btm.Abort();
                    }

                    Finish();

                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override async void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only a confirmed rename is handled; the new name comes back in the DeviceName extra.
            if (requestCode == UpdateDeviceName && resultCode == Result.Ok)
            {
                await ExecuteButtonRename(data.GetStringExtra(Parameters.DeviceName));

                using (var db = Platform.GetDatabase(this))
                {
                    // The plant is marked dirty locally before UpdatePlant pushes it, and the
                    // reload afterwards lets the title show the new name.
                    await db.MarkPlantForSync(Device.PlantHandle);
                }

                await Common.LanviVex.UpdatePlant(new global::LantaTix.Platform(this), Device.PlantHandle);

                await UpdateData();
                UpdateUI();
            }
        }

        protected override async void OnResume()
        {
            base.OnResume();

            // Reloading on every resume keeps Device and ButtonKey current after returning from
            // other screens.
            await UpdateData();
            UpdateUI();
        }

        protected abstract void SetupData();

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<Toolbar>(Resource.Id.action_toolbar);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            listManager = new LinearLayoutManager(this);
            listAdapter = new UIListItemAdapter(this, ViewModel);
            listAdapter.ItemClick += (object sender, RecyclerClickEventArgs<IUIListItem> e) =>
            {
                ExecuteMenuAction(e.Item);
            };

            list = FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = false;
            list.SetLayoutManager(listManager);
            list.SetAdapter(listAdapter);
        }

        protected virtual async Task UpdateData()
        {
            using (var platform = new Platform(this))
            {
                using (var db = platform.GetDatabase())
                {
                    // A missing extra yields id 0; DeviceInfo is looked up by the loaded device's
                    // Tag, so it depends on Device being loaded first.
                    Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                    DeviceInfo = Common.LanviVex.GetDevice(platform, Device.Tag);
                    ButtonKey = await db.LoadKey(Intent.GetIntExtra(Parameters.KeyId, 0));
                }
            }
        }

        protected abstract void UpdateUI();

        protected abstract Task ExecuteButtonRename(string newName);

        protected abstract string GetButtonName();

        public void ExecuteMenuAction(IUIListItem menuItem)
        {
            Intent intent = null;

            // These ids match the Id values of the view model's items; any other id, such as a
            // spacer, does nothing.
            switch (menuItem.Id)
            {
                case "action-rename":
                    intent = new Intent(this, typeof(CommonRenameActivity));
                    intent.PutExtra(Parameters.DeviceName, GetButtonName());
                    // The current name is passed so the rename screen can show it; the result
                    // arrives in OnActivityResult under UpdateDeviceName.
                    StartActivityForResult(intent, UpdateDeviceName);
                    break;

                case "action-delete":
                    // The dialog answers through IOkCancel, so Ok or Cancel on this activity runs
                    // when the user responds.
                    OkCancelDialogFragment.Create(this, DialogRemoveTitle, DialogRemoveText, Resource.String.ok, Resource.String.cancel).Show(SupportFragmentManager, "DIALOG");
                    break;
            }
        }

        /// <summary>
        /// Confirmed delete; when no ButtonKey is loaded, nothing happens.
        /// </summary>
        public async void Ok()
        {
            if (ButtonKey != null)
            {
                ShowBusy(Resource.String.please_wait);

                // The transaction targets the service UUID looked up by the device's tag, and the
                // OnConnect callback switches the busy text once connected.
                Btm = new BleTransactionManager(this, Device, Configurations.BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                    .OnConnect(() =>
                    {
                        ShowBusy(Resource.String.please_wait_pairing);
                    });

                // The command is encoded with the device's master key.
                var encoder = await global::LantaTix.Configurations.BleDeviceEncoder.CreateWithMasterKey(Device);

                // The payload is 19 bytes: the first 16 stay zero and the last three carry the
                // key's channel, a zero byte and the key's index, so channel 2 and index 5 end in
                // 2, 0, 5; the byte casts keep only the low 8 bits.
                byte[] data = new byte[19];

                data[16] = (byte)ButtonKey.Channel;
                data[17] = 0;
                data[18] = (byte)ButtonKey.Index;

                var cmd = await encoder.EncodeCommand(97, data, 32);

                // The write is queued together with a check on the command characteristic whose
                // predicate requires the first byte to be 0.
                Btm.Write(Configurations.BleDeviceData.UuidCommands.ToUUID(), cmd)
					.Check(Configurations.BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);

                try
                {
                    // Start runs the queued write and check; the local key is deleted, the data
                    // reloaded and the plant synced only if Start completes without throwing.
                    await Btm.Start();

                    using (var db = Platform.GetDatabase(this))
                    {
                        await db.DeleteKey(ButtonKey.Id);

                        await UpdateData();

                        await db.MarkPlantForSync(Device.PlantHandle);
                    }

                    await Common.LanviVex.UpdatePlant(new global::LantaTix.Platform(this), Device.PlantHandle);

                    UpdateUI();
                    HideBusy();
                }
                catch (Exception e)
                {
                    // On failure the local key is left in place and an error is shown.
                    ShowError(Resource.String.failed_to_unlink_finder_button, e);

					Finish();
                }
                finally
                {
                    // Btm is cleared whether or not the transaction succeeded, so the Home button
                    // no longer tries to abort it.
                    Btm = null;

					Finish();
                }
            }
        }

        public void Cancel()
        {
        }
    }
}
