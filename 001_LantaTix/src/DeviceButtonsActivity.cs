/*
 * Manages the buttons paired to one channel of a BLE device: it lists the stored button keys,
 * pairs a new button picked in PlantButtonsActivity, and unpairs an existing one. The device, its
 * channel, its info and its plant are read once from the intent extras and the database. After
 * that, each UpdateData call reloads the button list and the next free key index, and UpdateUI
 * shows or hides the add button and the empty overlay from that list. Pairing and unpairing each
 * build an encoded command with BleDeviceEncoder and run it through a BleTransactionManager held
 * in btm. They touch the database only after that transaction's Start has completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Widget;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using LantaTix.Common;
using LantaTix.Configurations;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace LantaTix
{
	[Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
	public class DeviceButtonsActivity : BaseBleActivity, DeviceButtonListAdapter.IDeviceButtonManager
	{
		/// <summary>
		/// Request code used when starting PlantButtonsActivity; OnActivityResult acts only on this
		/// code.
		/// </summary>
		const int RESULT_BUTTON_ID_AND_NUMBER = 1;

        private DeviceButtonListAdapter adapter;
        /// <summary>
        /// The BLE transaction in progress, if any. It is set when pairing or unpairing begins and
        /// cleared in their finally blocks, so the Home action can abort it.
        /// </summary>
        private BleTransactionManager btm;
        private FloatingActionButton add;
		private RecyclerView list;
        private LinearLayoutManager layoutManager;
		private Toolbar toolbar;
        private View emptyOverlay;

        public Plant Plant { get; private set; }

        public DeviceInfo DeviceInfo { get; private set; }

        public Device Device { get; private set; }

		public int Channel { get; private set; }

        /// <summary>
        /// Slot index for the next key on the device, recomputed from the current button keys on
        /// every UpdateData. Pairing writes it into both the command and the stored key.
        /// </summary>
        public int FreeButtonIndex { get; private set; }

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            // SetupUI must run before UpdateData, because UpdateData fills the adapter that
            // SetupUI creates.
            base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.PlantDeviceButtonsActivity);
			SetupUI();

            await UpdateData();
            UpdateUI();
            AwakeDevices(interval: 10000);
        }

        protected override async void OnResume()
		{
			base.OnResume();

			await this.UpdateData();
			UpdateUI();
		}

        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // A cancelled pick or any other request code leaves the list untouched.
            if (requestCode == RESULT_BUTTON_ID_AND_NUMBER && (int)resultCode == (int)Result.Ok)
            {
                // Reloads first so FreeButtonIndex reflects the current keys before
                // HandleButtonSelected writes it into the pairing command. Missing extras fall
                // back to 0 and false.
                await this.UpdateData();

                var buttonId = data.GetIntExtra(Parameters.ButtonId, 0);
                var buttonNumber = data.GetIntExtra(Parameters.ButtonNumber, 0);
                var isAutoPair = data.GetBooleanExtra(Parameters.ButtonIsAutoPair, false);

                HandleButtonSelected(buttonId, buttonNumber, isAutoPair);
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // Stops any pairing or unpairing transaction that is still running before the
                // activity closes.
                this.btm?.Abort();
                this.Finish();
                return true;
            }
            
            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI()
		{
			base.SetupUI();

            this.toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            this.emptyOverlay = FindViewById<View>(Resource.Id.emptyOverlay);
            this.adapter = new DeviceButtonListAdapter(this);
            this.layoutManager = new LinearLayoutManager(this);
            this.list = FindViewById<RecyclerView>(Resource.Id.list);
            this.list.HasFixedSize = true;
            this.list.AddItemDecoration(new DividerItemDecoration(this, layoutManager.Orientation));
            this.list.SetLayoutManager(layoutManager);
            this.list.SetAdapter(adapter);

            this.add = FindViewById<FloatingActionButton>(Resource.Id.addItem);
            this.add.Click += HandleAddClick;

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, this.toolbar);
        }

        private async System.Threading.Tasks.Task UpdateData()
        {
			// Device, DeviceInfo, Channel and Plant are loaded only on the first call; later calls
			// reuse them and reload only the buttons. A missing DeviceId or DeviceChannel extra
			// becomes 0.
			if (Device == null)
			{
                using (var platform = new Platform(this))
                {
                    this.Channel = this.Intent.GetIntExtra(Parameters.DeviceChannel, 0);

				    using (var db = Platform.GetDatabase(this))
				    {
						this.Device = await db.LoadDevice(this.Intent.GetIntExtra(Parameters.DeviceId, 0));
						this.DeviceInfo = LanviVex.GetDevice(platform, this.Device.Tag);
						this.Plant = await db.LoadPlant(this.Device.PlantHandle);
					}
				}
			}

            using (var db = Platform.GetDatabase(this))
            {
                // Each tuple from the query is wrapped as a PlantDeviceButton. Its Key property is
                // what unpairing and the free-index lookup rely on.
                var buttons = 
                    (await db.ListDeviceButtonsByDevice(this.Device.Handle, this.Channel))
                    .Select(x => new PlantDeviceButton(x.Item1, x.Item2));

                // Clearing and refilling the adapter on each call makes deleted keys disappear
                // from the list.
                this.adapter.Clear();
                this.adapter.AddRange(buttons);
                this.FreeButtonIndex = db.GetDeviceButtonsFreeIndexByDevice(buttons.Select(x => x.Key));
            }
        }

        private void UpdateUI()
		{
			if (this.Device != null)
			{
				this.SupportActionBar.Title = this.Title = this.Device.GetDeviceChannelName(Channel);

				var data = BleDeviceData.Create(this.Device);
                // Hides the add button once the list holds as many entries as the device supports
                // on this channel. For example, with 4 supported and 4 listed it is hidden, and
                // with 3 listed it shows. The overlay appears only for an empty list.
                this.add.Visibility = this.adapter.ItemCount == data.GetSupportedButtonsCount(this.Channel) ? ViewStates.Gone : ViewStates.Visible;
                this.emptyOverlay.Visibility = this.adapter.ItemCount > 0 ? ViewStates.Gone : ViewStates.Visible;
            }
        }

        void HandleAddClick(object sender, EventArgs args)
		{
			// PlantButtonsActivity receives the plant and device ids, and returns the chosen
			// button id, button number and auto-pair flag to OnActivityResult.
			var intent = new Intent(this, typeof(PlantButtonsActivity));
			intent.PutExtra(Parameters.PlantId, this.Plant.Id);
			intent.PutExtra(Parameters.DeviceId, this.Device.Id);
			this.StartActivityForResult(intent, RESULT_BUTTON_ID_AND_NUMBER);
        }

        async void HandleButtonSelected(int buttonId, int buttonNumber, bool isAutoPair)
		{
            this.ShowBusy(Resource.String.device_button_list_added_busy);

            DeviceButton button;
            using (var db = Platform.GetDatabase(this))
            {
                button = await db.LoadDeviceButton(buttonId);
            }

            // The OnConnect callback only changes the busy message once the connection is up.
            this.btm = new BleTransactionManager(this, this.Device, this.DeviceInfo.GetDeviceUuid().ToUUID())
                .OnConnect(() => 
                {
                    this.ShowBusy(Resource.String.device_button_list_added_pairing_busy);
                });

            var encoder = await BleDeviceEncoder.CreateWithMasterKey(this.Device);

            // The 32 hex characters of the secret start at offset 5 when Data begins with 'F', and
            // at offset 17 otherwise. They are decoded with ':' passed as the separator.
            var secret = button.Data[0] == 'F'
                ? BitUtils.DecodeHexString(button.Data.Substring(5, 32), ":")
                : BitUtils.DecodeHexString(button.Data.Substring(17, 32), ":");

            // Payload layout: the secret is copied from byte 0, then the channel goes at 16, one
            // plus a bit for the button number at 17, the free key index at 18, and the auto-pair
            // flag at 19. For buttonNumber 2, byte 17 is (1 << 2) + 1 = 5.
            var data = new byte[20];

            Array.Copy(secret, data, secret.Length);
            data[16] = (byte)this.Channel;
            data[17] = (byte)((1 << buttonNumber) + 1);
            data[18] = (byte)this.FreeButtonIndex;
            data[19] = (byte)(isAutoPair ? 1 : 0);

            var command = await encoder.EncodeCommand(0x60, data, 32);

            // The write is registered on btm together with a check that passes only when the
            // response's first byte is 0. The transaction is started further down by btm.Start.
            btm.Write(BleDeviceData.UuidCommands.ToUUID(), command, null)
                .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);

            // Auto-pair adds a second entry for the next button number in the next key slot. It
            // reuses the same array, so the secret and byte 19 carry over. For buttonNumber 2 and
            // FreeButtonIndex 4, byte 17 becomes (1 << 3) + 1 = 9 and byte 18 becomes 5.
            if (isAutoPair)
            {
                data[16] = (byte)this.Channel;
                data[17] = (byte)((1 << (buttonNumber + 1)) + 1);
                data[18] = (byte)(this.FreeButtonIndex + 1);

                command = await encoder.EncodeCommand(0x60, data, 32);

                btm.Write(BleDeviceData.UuidCommands.ToUUID(), command, null)
                    .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);
            }

            try
            {
                // Keys are stored only after Start completes, so a failed exchange writes no key.
                // With auto-pair, a second key uses the button number and index one above the
                // first, matching the second command.
                await btm.Start();

                using (var db = Platform.GetDatabase(this))
                {
                    await db.CreateKey(this.Device.Handle, Common.Key.TypeEnocean, secret, k => {
                        k.DeviceButtonHandle = button.Handle;
                        k.Channel = this.Channel;
                        k.Button = buttonNumber;
                        k.Index = (byte)this.FreeButtonIndex;
                    });

                    if (isAutoPair)
                    {
                        await db.CreateKey(this.Device.Handle, Common.Key.TypeEnocean, secret, k => {
                            k.DeviceButtonHandle = button.Handle;
                            k.Channel = this.Channel;
                            k.Button = buttonNumber + 1;
                            k.Index = (byte)this.FreeButtonIndex + 1;
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the error is shown and the activity closes without storing any key.
                this.ShowError(Resource.String.device_button_list_added_failed, e);
                this.Finish();
            }
            finally
            {
                // Clearing btm leaves nothing for a later Home press to abort.
                this.btm = null;
            }

            this.Finish();
        }

        void DeviceButtonListAdapter.IDeviceButtonManager.DeviceButtonClick(IDisplayDeviceButton item)
        {
        }

        IDisplayDeviceButton buttonToDelete;

        /// <summary>
        /// Only PlantDeviceButton rows that carry a Key are unpaired; any other item is ignored
        /// without feedback.
        /// </summary>
        async void DeviceButtonListAdapter.IDeviceButtonManager.DeviceButtonDelete(IDisplayDeviceButton item)
        {
            var buttonItem = item as PlantDeviceButton;

            if (buttonItem != null)
            {
                var key = buttonItem.Key;

                if (key != null)
                {
                    this.ShowBusy(Resource.String.device_button_list_added_busy);
                    this.buttonToDelete = buttonItem;

                    this.btm = new BleTransactionManager(this, this.Device, this.DeviceInfo.GetDeviceUuid().ToUUID())
                        .OnConnect(() =>
                        {
                            this.ShowBusy(Resource.String.device_button_list_added_pairing_busy);
                        });

                    var encoder = await BleDeviceEncoder.CreateWithMasterKey(this.Device);
                    // Unpair payload of 19 bytes: bytes 0–15 stay zero, byte 16 holds the key's
                    // channel, 17 is zero, and 18 holds the key's slot index. It is sent as
                    // command 0x61.
                    var data = new byte[19];

                    data[16] = (byte)key.Channel;
                    data[17] = 0;
                    data[18] = (byte)key.Index;

                    var command = await encoder.EncodeCommand(0x61, data, 32);

                    btm.Write(BleDeviceData.UuidCommands.ToUUID(), command, null)
                        .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);

                    try
                    {
                        // The key row is deleted and the list reloaded only after Start completes,
                        // so a failure leaves the key listed.
                        await btm.Start();

                        using (var db = Platform.GetDatabase(this))
                        {
                            await db.DeleteKey(key.Id);
                            await this.UpdateData();
                        }

                        this.buttonToDelete = null;
                        this.UpdateUI();
                        this.HideBusy();
                    }
                    catch (Exception e)
                    {
                        // A failed unpair shows the error and then closes the activity.
                        this.ShowError(Resource.String.device_button_list_added_failed, e);
                        this.Finish();
                    }
                    finally
                    {
                        this.btm = null;
                    }
                }
            }
        }
    }
}
