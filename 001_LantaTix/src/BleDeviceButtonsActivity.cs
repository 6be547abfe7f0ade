/*
 * Lets the user see and add wireless buttons for one stored device. On every resume the device,
 * its device info and its plant are reloaded from the database using the device id from the
 * launching intent, and the view model's list is rebuilt from them. Tapping a channel header opens
 * a picker activity for that channel. The picker's result goes through OnActivityResult to
 * HandleButtonSelected, which sends a command (two when auto-pairing) over a BLE transaction. Only
 * after that transaction succeeds are matching keys stored and the plant marked for sync. The btm
 * field holds the running transaction so the Home action can abort it.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

using LantaTix.Common;
using LantaTix.Configurations;

using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class BleDeviceButtonsActivity : BaseBleActivity
    {
        /// <summary>
        /// Request code for the button picker started from HandleAddClick; OnActivityResult acts
        /// only on results carrying this code.
        /// </summary>
        private const int RESULT_BUTTON_ID_AND_NUMBER = 1;

        public Device Device { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }
        public Plant Plant { get; private set; }

        public int Channel { get; private set; }
        public int FreeButtonIndex { get; private set; }

        /// <summary>
        /// Holds the transaction started in HandleButtonSelected so the Home action can abort it.
        /// It is cleared in that method's finally block.
        /// </summary>
        private BleTransactionManager btm;

        private RecyclerView list;
        private LinearLayoutManager listManager;
        private ButtonsPartsListAdapter listAdapter;

        private Toolbar toolbar;

        private BleDeviceButtonsViewModel viewModel;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.devicebuttons);

            SetupData();
            SetupUI();
        }

        private void SetupData()
        {
            this.viewModel = new BleDeviceButtonsViewModel(this);
        }

        /// <summary>
        /// The device is only known after UpdateData has finished, so the title update and
        /// AwakeDevices run after it is awaited.
        /// </summary>
        protected async override void OnResume()
        {
            base.OnResume();

            await UpdateData();

            UpdateUI();

            AwakeDevices(this.Device);
        }

        /// <summary>
        /// Handles the picker's answer. UpdateData runs first because Device.Handle is needed to
        /// ask the database for a free button index. That index is stored in FreeButtonIndex before
        /// HandleButtonSelected reads it for both the command bytes and the saved keys.
        /// </summary>
        protected async override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == RESULT_BUTTON_ID_AND_NUMBER)
            {
                if (resultCode == Result.Ok)
                {
                    await UpdateData();
                    this.Channel = data.GetIntExtra(Parameters.DeviceChannel, 0);
                    using (var db = Platform.GetDatabase(this))
                    {
                        FreeButtonIndex = await db.GetButtonsFreeIndexByDevice(Device.Handle, Channel);
                    }
                    var id = data.GetIntExtra(Parameters.ButtonId, 0);
                    var buttonNumber = data.GetIntExtra(Parameters.ButtonNumber, 0);
                    var isAutoPair = data.GetBooleanExtra(Parameters.ButtonIsAutoPair, false);
                    this.HandleButtonSelected(id, buttonNumber, isAutoPair);
                }
            }
        }

        /// <summary>
        /// Reloads all state from the DeviceId intent extra. Both OnResume and the end of
        /// HandleButtonSelected call it, so the list reflects keys written in between.
        /// </summary>
        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                this.Device = await db.LoadDevice(this.Intent.GetIntExtra(Parameters.DeviceId, 0));
                this.DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
                this.Plant = await db.LoadPlant(Device.PlantHandle);
            }

            await this.viewModel.UpdateItems.Execute(this.Device);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // Aborts a BLE transaction still in progress before the activity closes.
                this.btm?.Abort();
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<Toolbar>(Resource.Id.appbar);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            listManager = new LinearLayoutManager(this);
            listAdapter = new ButtonsPartsListAdapter(this, this.viewModel);
            listAdapter.ItemClick += (sender, e) =>
            {
                this.ItemClickHandler(e.Item);
            };
            list = FindViewById<RecyclerView>(Resource.Id.data_list);
            list.HasFixedSize = false;
            list.SetLayoutManager(listManager);
            list.SetAdapter(listAdapter);
        }

        private void UpdateUI()
        {
            if (Device != null)
            {
                SupportActionBar.SetTitle(Resource.String.device_buttons_title);
            }
        }

        /// <summary>
        /// Header rows lead to the add flow, and device-button rows open their overview with the
        /// device, key and button ids. Any other row type does nothing.
        /// </summary>
        private void ItemClickHandler(IDisplayItem e)
        {
            switch (e.UIItemType)
            {
                case "L10N-HEADER":
                    this.HandleAddClick(e);
                    break;
                case "DEVICE-BUTTON":
                    var btn = e as PlantDeviceButton;
                    var intent = new Intent(this, typeof(BleDeviceButtonOverviewActivity));
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    intent.PutExtra(Parameters.KeyId, btn.Key.Id);
                    intent.PutExtra(Parameters.ButtonId, btn.Id);
                    StartActivity(intent);
                    break;
            }
        }

        /// <summary>
        /// Only headers whose ShowAction is set react. The header id selects channel 1 or 2, and
        /// any other id leaves intent null, so nothing is started.
        /// </summary>
        private void HandleAddClick(IDisplayItem e)
        {
            var pi = e as PlantItem;
            if (!pi.ShowAction)
            {
                return;
            }

            Intent intent = null;
            switch (pi.Id)
            {
                case "header-channel1-wireless-buttons":
                    intent = new Intent(this, typeof(PlantButtonsActivity));
                    intent.PutExtra(Parameters.DeviceChannel, 1);
                    break;
                case "header-channel2-wireless-buttons":
                    intent = new Intent(this, typeof(PlantButtonsActivity));
                    intent.PutExtra(Parameters.DeviceChannel, 2);
                    break;
            }

            if (intent != null)
            {
                intent.PutExtra(Parameters.PlantId, Plant.Id);
                intent.PutExtra(Parameters.DeviceId, Device.Id);

                StartActivityForResult(intent, RESULT_BUTTON_ID_AND_NUMBER);
            }
        }

        /// <summary>
        /// Writes one button, or two consecutive buttons when auto-pairing, to the device in a
        /// single BLE transaction, then mirrors them as keys in the database. If Start throws, no
        /// key is created and an error is shown. Either way the finally block clears btm and
        /// reloads the list.
        /// </summary>
        private async void HandleButtonSelected(int buttonId, int buttonNumber, bool isAutoPair)
        {
            ShowBusy(Resource.String.status_checking);

            AwakeDevices(this.Device);

            DeviceButton button;
            using (var db = Platform.GetDatabase(this))
            {
                button = await db.LoadDeviceButton(buttonId);
            }

            var uuid = BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID();

            btm = new BleTransactionManager(this, Device, uuid)
                .OnConnect(() =>
                {
                    this.ShowBusy(Resource.String.status_connecting);
                });

            // The encoder is built from the device's master key and encodes every command sent in
            // this method.
            var encoder = await BleDeviceEncoder.CreateWithMasterKey(this.Device);

            // The secret is a 32-character hex run taken from button.Data with ":" as the
            // separator. It starts at offset 5 when the data begins with 'F' and at offset 17
            // otherwise.
            var secret = button.Data[0] == 'F' ? Common.BitUtils.DecodeHexString(button.Data.Substring(5, 32), ":") : Common.BitUtils.DecodeHexString(button.Data.Substring(17, 32), ":");
            // The 20-byte payload has the decoded secret at the start, followed by four parameter
            // bytes at 16 to 19.
            var data = new byte[20];
            Array.Copy(secret, data, secret.Length);
            data[16] = (byte)Channel;
            // The value is the bit for buttonNumber plus one; for example, buttonNumber 2 gives (1
            // << 2) + 1 = 5.
            data[17] = (byte)((1 << buttonNumber) + 1);
            data[18] = (byte) FreeButtonIndex;
            data[19] = (byte) (isAutoPair ? 1 : 0);

            var command = await encoder.EncodeCommand(96, data);
            // The write is chained onto btm together with a check on the same characteristic that
            // expects a first byte of 0. Nothing is sent until Start is awaited below.
            btm
                .Write(BleDeviceData.UuidCommands.ToUUID(), command)
                .Check(BleDeviceData.UuidCommands.ToUUID(), (b) => b[0] == 0);

            if (isAutoPair)
            {

                // The auto-pair command reuses the same payload with the next button and the next
                // index, while byte 19 stays 1. Here + binds tighter than <<, so buttonNumber 2
                // gives (1 << 3) + 1 = 9 and FreeButtonIndex 4 becomes 5.
                data[16] = (byte)Channel;
                data[17] = (byte)((1 << buttonNumber+1) + 1);
                data[18] = (byte)(FreeButtonIndex+1);

                command = await encoder.EncodeCommand(96, data);

                  btm.Write(BleDeviceData.UuidCommands.ToUUID(), command)
                      .Check(BleDeviceData.UuidCommands.ToUUID(), (b) => b[0] == 0);
            }

            try
            {
                await btm.Start();

                // Copy into database
                using (var db = Platform.GetDatabase(this))
                {
                    // The stored key copies the values that were sent: the secret, the channel,
                    // the button number and the index.
                    await db.CreateKey(Device.Handle, Key.TypeEnocean, secret, (k) =>
                    {
                        k.DeviceButtonHandle = button.Handle;
                        k.Channel = Channel;
                        k.Button = buttonNumber;
                        k.Index = (byte) this.FreeButtonIndex;
                    });

                    if(isAutoPair)
                    {
                       await db.CreateKey(Device.Handle, Key.TypeEnocean, secret, (k) =>
                        {
                            k.DeviceButtonHandle = button.Handle;
                            k.Channel = Channel;
                            k.Button = buttonNumber+1;
                            k.Index = (byte) this.FreeButtonIndex + 1;
                        });
                    }

                    // After the keys are saved, the plant is marked for sync and
                    // LanviVex.UpdatePlant is called for it.
                    await db.MarkPlantForSync(this.Device.PlantHandle);

                    await LanviVex.UpdatePlant(new Platform(this), this.Device.PlantHandle);
                }
            }
            catch (Exception ex)
            {
                ShowError(Resource.String.status_failed, ex);

                await UpdateData();
                UpdateUI();
                HideBusy();
            }
            finally
            {
                this.btm = null;

                await UpdateData();
                UpdateUI();
                HideBusy();
            }
        }
    }
}
