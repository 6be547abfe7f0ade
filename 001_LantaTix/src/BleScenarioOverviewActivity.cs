/*
 * Shows one scenario of a device, chosen by the DeviceId and ScenarioIndex intent extras, with
 * actions to edit, test and delete it. Testing encodes a button press from the scenario's virtual
 * button and sends it as a BLE advertisement. Deleting asks for confirmation first. The dialog's
 * Ok callback then sends command 100 over a BLE transaction, and only after the device accepts
 * does it remove the scenario from the database and mark the plant for sync. The encoder used for
 * both actions depends on whether the device belongs to the 13xx or the 15xx family. The activity
 * closes once the delete attempt ends.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;

using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class BleScenarioOverviewActivity : BaseBleActivity, OkCancelDialogFragment.IOkCancel
    {
        BleAdvertiseHelper advertiseHelper;
        /// <summary>
        /// Set while the delete transaction runs, so the Home action can abort it, and cleared in
        /// Ok's finally block.
        /// </summary>
        BleTransactionManager btm;

        RecyclerView list;
        LinearLayoutManager listManager;
        UIListItemAdapter listAdapter;

        Toolbar toolbar;

        BleVirtualButtonViewModel settingsViewModel;

        public Device Device { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }

        public ScenarioInfo ScenarioInfo { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.scenariooverview);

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

        private void SetupData()
        {
            advertiseHelper = new BleAdvertiseHelper();

            settingsViewModel = new BleVirtualButtonViewModel();
        }

        protected async override void OnResume()
        {
            base.OnResume();

            await UpdateData();

            UpdateUI();
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<Toolbar>(Resource.Id.appbar);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            listManager = new LinearLayoutManager(this);
            listAdapter = new UIListItemAdapter(this, settingsViewModel);
            listAdapter.ItemClick += (sender, e) =>
            {
                this.ExecuteMenuAction(e.Item);
            };

            list = FindViewById<RecyclerView>(Resource.Id.data_list);
            list.HasFixedSize = false;
            list.SetLayoutManager(listManager);
            list.SetAdapter(listAdapter);
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                // The scenario index defaults to 0 when the extra is missing, and together with
                // the device handle it selects the scenario.
                var scenarioIndex = this.Intent.GetIntExtra(Parameters.ScenarioIndex, 0);

                this.Device = await db.LoadDevice(this.Intent.GetIntExtra(Parameters.DeviceId, 0));
                this.DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);

                this.ScenarioInfo = await db.LoadScenarioByDeviceAndIndex(this.Device.Handle, scenarioIndex);
            }

            await settingsViewModel.UpdateItems.Execute();
        }

        private void UpdateUI()
        {
            if (this.ScenarioInfo != null)
            {
                // Sets both the activity title and the action bar title to the scenario name.
                SupportActionBar.Title = (this.Title = ScenarioInfo.Scenario.Name);
            }
        }

        /// <summary>
        /// Menu ids map to the actions. Delete only opens the confirmation dialog, and the work
        /// happens in Ok.
        /// </summary>
        public async void ExecuteMenuAction(IUIListItem menuItem)
        {
            switch (menuItem.Id)
            {
                case "action-edit":
                    this.EditScenario();
                    break;
                case "action-test":
                    await this.SendTest();
                    break;
                case "action-delete":
                    OkCancelDialogFragment.Create(this, Resource.String.device_virtualbuttons_delete_title, Resource.String.device_automations_delete_message, Resource.String.action_delete, Resource.String.action_cancel).Show(SupportFragmentManager, "DIALOG");
                    break;
            }
        }

        /// <summary>
        /// If an advertisement is still running, this waits 500 ms before starting the next one.
        /// The key is built from the scenario's virtual button, and the encoder type follows the
        /// device family.
        /// </summary>
        private async Task SendTest()
        {
            if (advertiseHelper.IsAdvertising)
            {
                await Task.Delay(500);
            }

            byte[] dataTest = null;
            var key = Key.FromVirtualButton(ScenarioInfo.VirtualButton);
            if (DeviceInfo.Is13xxFamily)
            {
                dataTest = await BleDeviceEncoder.CreateWithKey<Device13xxEncoder>(key).EncodeButton(-1, false);
            }
            else if (DeviceInfo.Is15xxFamily)
            {
                dataTest = await BleDeviceEncoder.CreateWithKey<Device15xxEncoder>(key).EncodeButton(-1, false);
            }

            Platform.Debug("TEST: pressed = {0} data = {1}", false,
                Common.BitUtils.EncodeHexString(dataTest, " "));

            advertiseHelper.SendAdvertise(dataTest);
        }

        public void EditScenario()
        {
            var intent = new Intent(this, typeof(ScenarioActivity));
            intent.PutExtra(Parameters.DeviceId, this.Device.Id);
            intent.PutExtra(Parameters.ScenarioIndex, this.ScenarioInfo.Scenario.Index);
            StartActivity(intent);

        }

        /// <summary>
        /// Dialog confirmation for delete. The 21-byte buffer carries the scenario index in its
        /// last byte and is encoded as command 100 with the device's master key. The device must
        /// answer with a first byte of 0 before the local scenario is deleted.
        /// </summary>
        public async void Ok()
        {
            ShowBusy(Resource.String.status_checking);

            AwakeDevices(this.Device);

            byte[] buffer = new byte[21];
            buffer[20] = (byte)ScenarioInfo.Scenario.Index;

            byte[] data = null;
            if (DeviceInfo.Is13xxFamily)
            {
                data = await (await BleDeviceEncoder.CreateWithMasterKey<Device13xxEncoder>(this.Device)).EncodeCommand(100, buffer);
            }
            else if (DeviceInfo.Is15xxFamily)
            {
                data = await (await BleDeviceEncoder.CreateWithMasterKey<Device15xxEncoder>(this.Device)).EncodeCommand(100, buffer);
            }

            var uuid = BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID();
            this.btm = new BleTransactionManager(this, Device, uuid)
                .OnConnect(() =>
                {
                    this.ShowBusy(Resource.String.status_connecting);
                })
                .Write(BleDeviceData.UuidCommands.ToUUID(), data)
                .Check(BleDeviceData.UuidCommands.ToUUID(), (b) => b[0] == 0);

            // Start the transaction.

            try
            {
                await btm.Start();

                // Remove the scenario from the database.
                using (var db = Platform.GetDatabase(this))
                {
                    await db.DeleteScenario(ScenarioInfo.Scenario.Id);

                    await db.MarkPlantForSync(Device.PlantHandle);
                }

                await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle);

                UpdateUI();
            }
            catch (Exception ex)
            {
                ShowError(ex);
                HideBusy();
            }
            finally
            {
                this.btm = null;

                // Runs after both success and failure, so the activity closes whatever happened to
                // the delete.
                Finish();
            }
        }

        /// <summary>
        /// A TaskCanceledException shows no toast, while any other exception shows the generic
        /// failure message.
        /// </summary>
        private void ShowError(Exception e)
        {
            if (!(e is System.Threading.Tasks.TaskCanceledException))
            {
                Android.Widget.Toast.MakeText(this, Resource.String.status_failed, Android.Widget.ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Cancelling the dialog needs no action.
        /// </summary>
        public void Cancel()
        {
        }
    }
}
