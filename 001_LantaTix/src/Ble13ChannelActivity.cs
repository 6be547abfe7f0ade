/*
 * Displays and operates one channel of a device, chosen by the channel extra of the starting
 * intent. On every resume the device, its plant and its device info are reloaded from the
 * database. Unless the screen is returning from a successful edit, it then connects over BLE to
 * read the channel data and check the master key. The channel payloads are stored into Device and
 * saved, and the command reply sets HasMasterKey. UpdateUI deserializes Device according to its
 * tag and fills the views. The encoder created during the read is reused by the test button's
 * press and release packets and by the configure screen, which is started for a result.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;

using LantaTix.Common;
using LantaTix.Configurations;

using static Android.Widget.LinearLayout;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Ble13ChannelActivity : BaseBleActivity
    {
        /// <summary>
        /// Request code for the configure screen; OnActivityResult matches it against an Ok result
        /// to set justEdited.
        /// </summary>
        private const int CHANNEL_EDIT = 100;

        /// <summary>
        /// Created with the master key in UpdateDeviceData and reused by SendTest and Configure, so
        /// both need a completed device read first.
        /// </summary>
        private Device13xxEncoder encoder;
        /// <summary>
        /// Holds the BLE transaction only while UpdateDeviceData runs; its finally block resets it
        /// to null, so Home aborts only an in-flight read.
        /// </summary>
        private BleTransactionManager btm;

        private AndroidX.AppCompat.Widget.Toolbar toolbar;
        /// <summary>
        /// Channel number from the intent extra, 0 if absent; 1 selects the input title and the
        /// channel-1 fields, and any other value takes the output title and the channel-2 field
        /// paths.
        /// </summary>
        private int channel;
        private View deviceInfo;
        private View buttonsGroup;
        private View t1Group, t2Group, rGroup;
        private Button configure;
        private Button test;
        private TextView name;
        private TextView functionName;
        private TextView t1;
        private TextView t2;
        private TextView r;
        private TextView masterKeyError;
        private TextView bothChannelsMessage;
        private TextView zeroCrossingValue;
        private TextView warning13S2Message;

        /// <summary>
        /// Holds 27 bytes, of which HandleChannelRead fills only the first 18 from the channel-1
        /// payload.
        /// </summary>
        private byte[] data1 = new byte[18+9];
        private ImageView functionImage;
        private FrameLayout zeroCrossingLayout;

        public Device Device { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }
        public Plant Plant { get; private set; }
        /// <summary>
        /// Set by the Check on the command reply, true when the reply's first byte is 0; it decides
        /// whether the configure and test buttons or the key error are shown.
        /// </summary>
        public bool HasMasterKey { get; private set; }
        /// <summary>
        /// Set when the configure screen returns Ok; OnResume then skips the BLE read, and UpdateUI
        /// may show the 13S2 warning. Nothing here clears it, so later resumes also skip the read.
        /// </summary>
        private bool justEdited;

        private LinearLayout mainlayout;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.BleDeviceSetup13);

            // SetupData must run first because SetupUI picks the toolbar title from channel.
            SetupData();
            SetupUI();
        }

        protected override async void OnResume()
        {
            base.OnResume();

            // The database load comes first because UpdateDeviceData needs Device and DeviceInfo,
            // and UpdateUI deserializes Device.
            await UpdateData();

            // After an edit the BLE read is skipped, so the encoder and HasMasterKey from the
            // earlier read stay in use.
            if (!justEdited)
            {
                await UpdateDeviceData();
            }

            // Runs on every resume; when the device was read, UpdateDeviceData has already called
            // it once after the transaction.
            UpdateUI();

            AwakeDevices(Device, 10000);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == CHANNEL_EDIT && resultCode == Result.Ok)
            {
                justEdited = true;
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // btm is non-null only while a read is in progress, and aborting it stops that
                // transaction before the activity finishes.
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
            channel = Intent.GetIntExtra(Parameters.DeviceChannel, 0);
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            // Need channel information in app bar title
            if (channel == 1)
            {
                // Provisional title; UpdateUI later replaces it with the channel name, or with the
                // output string for tag 1321.
                SupportActionBar.Title = Title = GetString(Resource.String.InputConfiguration);
            }
            else
            {
                SupportActionBar.Title = Title = GetString(Resource.String.OutputConfiguration);
            }

            deviceInfo = FindViewById<View>(Resource.Id.deviceInformation);
            buttonsGroup = FindViewById<View>(Resource.Id.cell13ButtonsGroup);
            t1Group = FindViewById<View>(Resource.Id.t1Group);
            t2Group = FindViewById<View>(Resource.Id.t2Group);
            rGroup = FindViewById<View>(Resource.Id.rGroup);
            functionImage = FindViewById<ImageView>(Resource.Id.functionImage);
            configure = FindViewById<Button>(Resource.Id.buttonConfigure);
            test = FindViewById<Button>(Resource.Id.buttonTest);
            name = FindViewById<TextView>(Resource.Id.cell13Name);
            functionName = FindViewById<TextView>(Resource.Id.functionName);
            t1 = FindViewById<TextView>(Resource.Id.t1Value);
            t2 = FindViewById<TextView>(Resource.Id.t2Value);
            r = FindViewById<TextView>(Resource.Id.pulseCountValue);
            masterKeyError = FindViewById<TextView>(Resource.Id.masterKeyProcessingError);
            bothChannelsMessage = FindViewById<TextView>(Resource.Id.bothChannelsMessage);
            zeroCrossingLayout = FindViewById<FrameLayout>(Resource.Id.zeroCrossingLayout);
            zeroCrossingValue = FindViewById<TextView>(Resource.Id.zeroCrossingValue);
            warning13S2Message = FindViewById<TextView>(Resource.Id.warning13S2Message);

            configure.Click += (s,args) =>
            {
                Configure(channel);
            };

            // Touch is used instead of Click so that press and release can be sent as separate
            // packets.
            test.Touch += HandleTestTouch;

            mainlayout = FindViewById<LinearLayout>(Resource.Id.Ble13ChannelLayout);
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                // A missing DeviceId extra becomes 0; Device.PlantHandle is read next, so a device
                // that does not load throws here.
                Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                Plant = await db.LoadPlant(Device.PlantHandle);
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
            }
        }

        private async Task UpdateDeviceData()
        {
            ShowBusy(Resource.String.ConnectingToDevice);
             
            // The encoder's key Secret is the payload of the command written below, and the reply
            // to that command decides HasMasterKey.
            encoder = await BleDeviceEncoder.CreateWithMasterKey<Device13xxEncoder>(Device);
            var packet = await encoder.EncodeCommand((byte)112, encoder.Key.Secret, 32);
            
            // Each channel read hands its payload to HandleChannelRead, which stores it into
            // Device and saves it.
            btm = new BleTransactionManager(
                this,
                Device,
                BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                .OnConnect(() => ShowBusy(Resource.String.ReadingDeviceData))
                .Read(BleDeviceData.UuidChannel1.ToUUID(), (uuid, data) => HandleChannelRead(1, data));
            // UpdateUI deserializes tag 1321 as one-channel data, so channel 2 is read only for
            // the other tags.
            if (DeviceInfo.Tag != "1321")
            {
                btm.Read(BleDeviceData.UuidChannel2.ToUUID(), (uuid, data) => HandleChannelRead(2, data));
            }
            // The Check passes when the reply starts with 0, and its success flag becomes
            // HasMasterKey.
            btm.Write(BleDeviceData.UuidCommands.ToUUID(), packet)
            .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0, (uuid, data, success) => HasMasterKey = success)
            ;

            try 
            {
                await btm.Start();
                HideBusy();

                UpdateUI();
            }
            catch (Exception e) 
            {
                // Any failure finishes the activity; ShowError stays silent only for
                // TaskCanceledException.
                ShowError(e);
                Finish();
            }
            finally
            {
                btm = null;
            }
        }

        private void UpdateUI()
        {
            Device13xxData data = null;
            // The tag picks the deserializer: 1321 gets one-channel data and 1322, 1372 and 13S2
            // get two-channel data. Any other tag leaves data null and throws below.
            switch (Device.Tag)
            {
                case "1321":
                    data = Device13xx1ChData.Deserialize(Device);
                    break;

                case "1322":
                case "1372":
                case "13S2":
                    data = Device13xx2ChData.Deserialize(Device);
                    break;
            }

            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // The views are bound in SetupUI; if name is still null, none of the fields below can
            // be filled, so the method returns.
            if (name == null)
            {
                return;
            }

            UXUtils.SetVisible(mainlayout, true);

            var function = data.GetFunction(channel);
            // On the channel-2 screen the channel-1 function decides the layout. A channel-1-only
            // function hides the device info and shows the both-channels message, and a
            // single-button function disables Test.
            if (channel == 2)
            {
                var channel1Function = data.GetFunction(1);
                if (channel1Function.IsChannel1Only)
                {
                    deviceInfo.SetVisible(false);
                    UXUtils.SetVisible(bothChannelsMessage, true);
                }
                else
                {
                    deviceInfo.SetVisible(true);
                    UXUtils.SetVisible(bothChannelsMessage, false);
                }

                test.Enabled = !channel1Function.IsChannel1SingleButton;
            }
            else
            {
                UXUtils.SetVisible(bothChannelsMessage, false);
            }

            // Channel 1 is read through a direct cast, while channel 2 uses as and ?. so that
            // one-channel data yields a null name.
            name.Text = (channel == 1) ? ((Device13xx1ChData)data).Ch1Name : (data as Device13xx2ChData)?.Ch2Name;
            test.SetText(channel == 1 ? Resource.String.Test1Button: Resource.String.Test2Button);
            if (Device.Tag == "1321")
            {
                Title = SupportActionBar.Title = GetString(Resource.String.OutputConfiguration);
            }
            else
            {
                Title = SupportActionBar.Title = name.Text;
            }

            // The warning appears only right after an edit, on a 13S2 whose firmware version is
            // 0x010 or above.
            if (justEdited && "13S2" == Device.Tag && Device.FirmwareVersion >= 0x010)
            {
                UXUtils.SetVisible(warning13S2Message, true);
            }
            else
            {
                UXUtils.SetVisible(warning13S2Message, false);
            }
            
            var functionName = Ble13Helpers.GetFunctionName(this, function);
            this.functionName.Text = $"{function.Tag} - {functionName}";

            // T1 follows the function; T2 is also forced visible on 13S2, and the R group appears
            // only on 13S2.
            t1Group.SetVisible(function.HasParameterT1);
            t2Group.SetVisible(function.HasParameterT2 || Device.Tag == "13S2");
            rGroup.SetVisible(Device.Tag == "13S2");
            using (var platform = new Platform(this))
            {
                // Channel-2 values fall back to 0 when data is not two-channel data, then go
                // through FormatT like channel 1.
                t1.Text = Device13xxData.FormatT(platform, (channel == 1) ? ((Device13xx1ChData)data).Ch1T1 : ((data as Device13xx2ChData)?.Ch2T1 ?? 0));
                t2.Text = Device13xxData.FormatT(platform, (channel == 1) ? ((Device13xx1ChData)data).Ch1T2 : ((data as Device13xx2ChData)?.Ch2T2 ?? 0));
                r.Text = Device13xxData.FormatT(platform, (channel == 1) ? ((Device13xx1ChData)data).Ch1R : ((data as Device13xx2ChData)?.Ch2R ?? 0));
            }
            Ble13Helpers.DisplayFunction(this, functionImage, null, Device.Tag, function);

            // Without a master key, the configure and test buttons hide and the key error takes
            // their place.
            buttonsGroup.SetVisible(HasMasterKey);
            UXUtils.SetOppositeVisibility(masterKeyError, buttonsGroup);

            // Zero crossing is shown only for 1321; a ZeroCrossing of 0 reads as off and any other
            // value as on.
            UXUtils.SetVisible(zeroCrossingLayout, Device.Tag == "1321");
            zeroCrossingValue.SetText(((Device13xx1ChData)data).ZeroCrossing == 0 ? Resource.String.ZeroCrossingOff : Resource.String.ZeroCrossingOn);

        }

        /// <summary>
        /// Called for each channel read during the transaction: the payload is written into
        /// Device's configuration for that channel and the device row is saved, so the next
        /// UpdateUI deserializes the new values.
        /// </summary>
        private async void HandleChannelRead(int ch, byte[] data)
        {
            // Bytes 5 through 22 of the payload land in data1[0..17], and a payload shorter than
            // 23 bytes makes Array.Copy throw.
            if (ch == 1)
            {
                // Save the first channel data in case the second channel data is
                // overwritten because the device only supports single channel.
                Array.Copy(data, 5, data1, 0, 18);
            }

            Device13xxData.UpdateDeviceConfiguration(Device, ch, data);
            using (var db = Platform.GetDatabase(this))
            {
                await db.UpdateDevice(Device);
            }
        }
        
        /// <summary>
        /// Down sends a press and Up or Cancel sends a release, so an interrupted touch still ends
        /// with a release; marking the event handled consumes it.
        /// </summary>
        private void HandleTestTouch(object sender, View.TouchEventArgs e)
        {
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
        /// While an advertisement is running, a press is dropped and a release waits 500 ms before
        /// it is sent. For example, a press and release made during an advertisement send only the
        /// release, half a second later.
        /// </summary>
        public async void SendTest(int channel, bool isPressed)
        {
            if (AdvertiseHelper.IsAdvertising)
            {
                if (isPressed)
                {
                    return;
                }
                await Task.Delay(500);
            }
            // encoder is set only by UpdateDeviceData, so this needs the device read to have run.
            var packet = await encoder.EncodeButton(channel, isPressed);
                    
            Platform.Debug("(1372 OVERVIEW) TEST: pressed = {0} data = {1}", isPressed, BitUtils.EncodeHexString(packet, " "));
            AdvertiseHelper.SendAdvertise(packet);
        }

        /// <summary>
        /// The screen is started for a result with CHANNEL_EDIT, so an Ok return sets justEdited;
        /// the key id passed is that of the encoder used for the read.
        /// </summary>
        public void Configure(int channel)
        {
            var intent = new Intent(this, typeof(Ble13ConfigureActivity));
            intent.PutExtra(Parameters.DeviceId, Device.Id);
            intent.PutExtra(Parameters.DeviceChannel, channel);
            intent.PutExtra(Parameters.KeyId, encoder.Key.Id);
            StartActivityForResult(intent, CHANNEL_EDIT);
        }
        private void ShowError(System.Exception e)
        {
            if (!(e is TaskCanceledException))
            {
                Toast.MakeText(this, Resource.String.DeviceOperationFailed, ToastLength.Long).Show();
            }
        }

    }
}
