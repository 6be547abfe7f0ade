/*
 * Shows the stored settings of one channel of a device, reads the live channel configuration over
 * BLE and drives a hold-to-test button. On resume the device, plant and device info are loaded
 * from the database. UpdateDeviceData then builds a master-key encoder and runs a BLE transaction
 * that reads channel 1, writes a data command and records whether the reply's first byte was zero.
 * Each channel read is merged into the device record and saved before the views are redrawn from
 * it. The encoder built in that step is later used by SendTest and Configure, so both depend on it
 * having run.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using LantaTix;
using LantaTix.Common;
using LantaTix.Configurations;
using System;
using System.Threading.Tasks;
using Java.Util;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Ble15ChannelActivity : BaseBleActivity
    {
        /// <summary>
        /// Created in UpdateDeviceData from the device's master key; SendTest encodes with it and
        /// Configure reads its key id, so both need that step to have completed.
        /// </summary>
        private Device15xxEncoder encoder;
        /// <summary>
        /// Holds the BLE transaction only while it is running and is cleared in its finally block,
        /// so the Home button can abort a connection that is still in progress.
        /// </summary>
        private BleTransactionManager btm;

        public Plant Plant { get; private set; }
        public Device Device { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }
        /// <summary>
        /// Set from the check step of the transaction; UpdateUI shows the configure and test
        /// buttons only when it is true.
        /// </summary>
        public bool HasMasterKey { get; private set; }

        AndroidX.AppCompat.Widget.Toolbar toolbar;
        /// <summary>
        /// Channel number taken from the intent extra, defaulting to 0 when absent; it selects
        /// which values the data getters return and which test label is shown.
        /// </summary>
        int channel;
        Button configure;
        Button test;
        View buttonsGroup;
        TextView name, functionName, dimOnOff, dimMin, dimRegulation, dimScene, functionMemory, functionBlackout;
        TextView masterKeyError;
        ImageView functionImage;
        byte[] data1 = new byte[27];
        LinearLayout mainLayout;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Ble15ChannelLayout);

            SetupData();
            SetupUI();
        }

        protected override async void OnResume()
        {
            base.OnResume();

            // Order matters: Device and DeviceInfo must be loaded first, because the encoder and
            // the transaction's service UUID are built from them.
            await UpdateData();
            await UpdateDeviceData();

            UpdateUI();
            AwakeDevices(Device, 10000);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // Stops a BLE transaction that is still in progress before the activity closes;
                // btm is null once a transaction has ended, so this does nothing afterwards.
                if (btm != null) btm.Abort();
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        void SetupData()
        {
            channel = Intent.GetIntExtra(Parameters.DeviceChannel, 0);
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
            SupportActionBar.Title = Title = GetString(Resource.String.channel_settings);

            functionImage = FindViewById<ImageView>(Resource.Id.functionImage);

            buttonsGroup = FindViewById<View>(Resource.Id.buttonsGroup);
            configure = FindViewById<Button>(Resource.Id.configure);
            test = FindViewById<Button>(Resource.Id.test);

            name = FindViewById<TextView>(Resource.Id.name);
            functionName = FindViewById<TextView>(Resource.Id.functionName);

            dimOnOff = FindViewById<TextView>(Resource.Id.dimOnOff);
            dimMin = FindViewById<TextView>(Resource.Id.dimMin);
            dimRegulation = FindViewById<TextView>(Resource.Id.dimRegulation);
            dimScene = FindViewById<TextView>(Resource.Id.dimScene);

            functionMemory = FindViewById<TextView>(Resource.Id.functionMemory);
            functionBlackout = FindViewById<TextView>(Resource.Id.functionBlackout);

            masterKeyError = FindViewById<TextView>(Resource.Id.masterKeyError);

            // The test button listens to Touch rather than Click so that press and release can be
            // sent as separate signals.
            configure.Click += (sender, args) => { Configure(channel); };
            test.Touch += HandleTestTouch;

            mainLayout = FindViewById<LinearLayout>(Resource.Id.mainLayout);
        }

        async Task UpdateData()
        {
            using (Platform platform = new Platform(this))
            using (FinderDatabase db = platform.GetDatabase())
            {
                // The device id comes from the intent, defaulting to 0; the plant and device info
                // are then looked up by the loaded device's plant handle and tag.
                Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                Plant = await db.LoadPlant(Device.PlantHandle);
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
            }
        }

        async Task UpdateDeviceData()
        {
            this.ShowBusy(Resource.String.updating);

            encoder = await BleDeviceEncoder.CreateWithMasterKey<Device15xxEncoder>(Device);

            // The data command carries the key's secret as its payload.
            byte[] command = await encoder.EncodeCommand(BleDeviceData.CmdDataIO, encoder.Key.Secret);

            // The steps run in the order chained: show a status on connect, read channel 1 into
            // HandleChannelRead, write the command, then check the command characteristic,
            // treating a zero first byte as success and storing the result in HasMasterKey.
            btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                .OnConnect(() => { ShowBusy(Resource.String.getting_device_data); })
                .Read(BleDeviceData.UuidChannel1.ToUUID(), (uuid, data) => HandleChannelRead(1, data))
                .Write(BleDeviceData.UuidCommands.ToUUID(), command)
                .Check(BleDeviceData.UuidCommands.ToUUID(), (b) => b[0] == 0, (uuid, data, success) => { HasMasterKey = success; });

            try
            {
                await btm.Start();

                UpdateUI();
                // The main layout is revealed only after the whole transaction has succeeded.
                mainLayout.SetVisible(true);

                this.HideBusy();
            }
            catch (Exception e)
            {
                // On any failure the error is shown and the activity closes.
                ShowError(Resource.String.error_get_device_data, e);
                this.Finish();
            }
            finally
            {
                // After this, Home no longer aborts anything, since no transaction is pending.
                btm = null;
                this.HideBusy();
            }
        }

        void UpdateUI()
        {
            // Settings are deserialized from the device record, which HandleChannelRead keeps
            // updated; a null result throws.
            var data = Device15xxData.Deserialize(Device);
            if (data == null) throw new ArgumentNullException(nameof(data));

            // Returns before any view is touched if SetupUI has not yet assigned the views.
            if (name == null) return;

            var function = data.GetFunction(DeviceInfo.Tag, channel);

            // Only channel 1 has a stored name; any other channel shows an empty name.
            name.Text = (channel == 1) ? data.Ch1Name : "";
            test.SetText((channel == 1) ? Resource.String.test_button_c1 : Resource.String.test_button_c2);

            dimMin.Text = data.GetF1(channel).ToString();
            dimOnOff.Text = data.GetDimOnoff(channel).ToString();
            // Regulation and scene are shown with one added, so a stored 0 appears as 1 and a
            // stored 2 as 3.
            dimRegulation.Text = (data.GetDimRegulation(channel) + 1).ToString();
            dimScene.Text = (data.GetDimScene(channel) + 1).ToString();

            functionMemory.Text = Resources.GetString(data.GetMemory(channel) ? Resource.String.yes : Resource.String.no);
            functionBlackout.Text = Resources.GetString(data.GetBlackout(channel) ? Resource.String.yes : Resource.String.no);

            {
                var functionNameId = Ble15Helpers.GetFunctionName(this, function);
                functionName.Text = function.Tag + " - " + functionNameId;
            }

            {
                Ble15Helpers.DisplayFunction(this, functionImage, null, function);
            }

            // Without a master key the buttons become Invisible, keeping their space, and the
            // error text takes the opposite visibility.
            UXUtils.SetVisible(buttonsGroup, HasMasterKey, ViewStates.Invisible);
            masterKeyError.SetOppositeVisibility(buttonsGroup);
        }

        async void HandleChannelRead(int ch, byte[] data)
        {
            // Merges the raw bytes for channel ch into the device record, persists it and redraws;
            // the transaction above passes 1 as ch.
            Device15xxData.UpdateDeviceConfiguration(Device, ch, data);
            using (FinderDatabase db = Platform.GetDatabase(this))
            {
                await db.UpdateDevice(Device);
            }
            UpdateUI();
        }

        void HandleTestTouch(object sender, View.TouchEventArgs e)
        {
            // Down sends a press and Up or Cancel sends a release, so an interrupted gesture still
            // ends the test.
            if (e.Event.Action == MotionEventActions.Down)
            {
                SendTest(channel, true);
                e.Handled = true;
            }
            if (e.Event.Action == MotionEventActions.Up || e.Event.Action == MotionEventActions.Cancel)
            {
                SendTest(channel, false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Test 1571 using configuration from encoder.
        /// </summary>
        /// <param name="isPressed">True if pressing test button, False if released.</param>
        public async void SendTest(int channel, bool isPressed)
        {
            // While another advertisement is in progress a press is dropped, but a release waits
            // 500 ms and is then sent anyway, so a release is never lost.
            if (AdvertiseHelper.IsAdvertising)
            {
                // while a remote is sending, don't send anything else
                if (isPressed) return;
                await Task.Delay(500);
            }

            // The encoded press state is broadcast as a BLE advertisement, not written over the
            // connection used by the transaction.
            byte[] data = await encoder.EncodeButton(channel, isPressed);

            Platform.Debug("(1571 OVERVIEW) TEST: pressed = {0} data = {1}", isPressed, BitUtils.EncodeHexString(data, " "));

            AdvertiseHelper.SendAdvertise(data);
        }

        public void Configure(int channel)
        {
            var intent = new Intent(this, typeof(Ble15ConfigureActivity));
            intent.PutExtra(Parameters.DeviceId, Device.Id);
            intent.PutExtra(Parameters.DeviceChannel, channel);
            // Passes the id of the key the encoder was built with, alongside the device and
            // channel.
            intent.PutExtra(Parameters.KeyId, encoder.Key.Id);
            this.StartActivity(intent);
        }

        void ShowError(Exception e)
        {
            // Cancelled tasks raise no toast; any other exception shows the generic device-data
            // error.
            if (!(e is TaskCanceledException)) Toast.MakeText(this, Resource.String.error_get_device_data, ToastLength.Long).Show();
        }
    }
}
