/*
 * Screen that lets the user pick one of four buttons of a device and returns that choice to the
 * caller, while live BLE scan results highlight whichever physical button is being pressed.
 * OnCreate wires the four buttons and Next, starts the scanner helper, loads the device, button
 * and plant named by intent extras, then paints the buttons. buttonNumber holds the user's pick
 * and enoceanNumber holds the button seen pressed in the latest scan result. UpdateUI redraws from
 * both after every click and every scan result. Next returns the pick, folded onto the odd button
 * of a pair when auto pairing is on.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using AndroidX.AppCompat.App;
using Android.Widget;
using System;
using System.Threading.Tasks;
using LantaTix.Common;
using LantaTix.Configurations;
using Android.Content;
using Android.Views;
using Android.Content.PM;
using Android.Util;
using static Android.Bluetooth.BluetoothAdapter;
using Android.Bluetooth.LE;
using Java.Util;
using static Android.Bluetooth.BluetoothGattCharacteristic;
using static Android.Bluetooth.BluetoothDevice;
using Android.Bluetooth;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class PlantButtonChooserActivity : AppCompatActivity
    {
        private BleScannerHelper scannerHelper;
        private Android.Widget.Button button1;
        private Android.Widget.Button button2;
        private Android.Widget.Button button3;
        private Android.Widget.Button button4;
        private AndroidX.AppCompat.Widget.Toolbar toolbar;
        private int buttonNumber;
        private int enoceanNumber;
        private bool isScenario;

        public Plant Plant { get; private set; }
        public DeviceInfo Device { get; private set; }
        public Common.Device DeviceInstance { get; private set; }
        public DeviceButton DeviceButton { get; private set; }

        /// <summary>
        /// OnCreate is async void, so it returns at the first await and the lifecycle carries on
        /// into OnResume while the database loads; UpdateUI must therefore cope with DeviceInstance
        /// still being null.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_plant_button_chooser);

            SetupUI();
            SetupBLE();
            await UpdateData();
            UpdateUI();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Scanning restarts only when the helper reports that resuming succeeded.
            if (scannerHelper?.Resume() == true)
            {
                scannerHelper?.Scan(true);
            }

            UpdateUI();
        }

        protected override void OnPause()
        {
            base.OnPause();
            scannerHelper?.Pause();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The helper is created in OnCreate, so it is disposed only when the activity is destroyed.
            scannerHelper?.Dispose();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            else
            {
                return base.OnOptionsItemSelected(item);
            }
        }

        private void SetupUI()
        {
            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            FindViewById<Android.Widget.Button>(Resource.Id.next).Click += HandleSaveClick;

            button1 = FindViewById<Android.Widget.Button>(Resource.Id.button1);
            button2 = FindViewById<Android.Widget.Button>(Resource.Id.button2);
            button3 = FindViewById<Android.Widget.Button>(Resource.Id.button3);
            button4 = FindViewById<Android.Widget.Button>(Resource.Id.button4);
            button1.Click += (sender, e) => HandleButtonClick(1);
            button2.Click += (sender, e) => HandleButtonClick(2);
            button3.Click += (sender, e) => HandleButtonClick(3);
            button4.Click += (sender, e) => HandleButtonClick(4);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            // Starts with no button picked, which also disables Next until the user taps one of
            // the four.
            HandleButtonClick(0);
        }

        private void SetupBLE()
        {
            scannerHelper = new BleScannerHelper(this);
            scannerHelper.ScanResultReceived += HandleScanResult;
            scannerHelper.Setup();
        }

        private void UpdateUI()
        {
            // Guards calls made before SetupUI has looked up the buttons.
            if (button1 == null)
            {
                return;
            }

            if (DeviceInstance != null)
            {
                bool is15xx = DeviceInfo.Is15xxFamilyTag(DeviceInstance.Tag);

                // The auto pairing option appears only for the 15xx family and never while editing
                // a scenario; Invisible keeps its space in the layout.
                UXUtils.SetVisible(FindViewById<View>(Resource.Id.autoPairOption), is15xx && !isScenario, ViewStates.Invisible);
            }

            // Every button is reset first, then the picked one is marked, then the pressed one;
            // when both are the same button, the pressed colour wins because it is applied last.
            button1.SetBackgroundResource(Resource.Color.roundbutton_nonselected);
            button2.SetBackgroundResource(Resource.Color.roundbutton_nonselected);
            button3.SetBackgroundResource(Resource.Color.roundbutton_nonselected);
            button4.SetBackgroundResource(Resource.Color.roundbutton_nonselected);

            switch (buttonNumber)
            {
                case 1: button1.SetBackgroundResource(Resource.Color.roundbutton_selected); break;
                case 2: button2.SetBackgroundResource(Resource.Color.roundbutton_selected); break;
                case 3: button3.SetBackgroundResource(Resource.Color.roundbutton_selected); break;
                case 4: button4.SetBackgroundResource(Resource.Color.roundbutton_selected); break;
            }
            
            switch (enoceanNumber)
            {
                case 1: button1.SetBackgroundResource(Resource.Color.roundbutton_pressed); break;
                case 2: button2.SetBackgroundResource(Resource.Color.roundbutton_pressed); break;
                case 3: button3.SetBackgroundResource(Resource.Color.roundbutton_pressed); break;
                case 4: button4.SetBackgroundResource(Resource.Color.roundbutton_pressed); break;
            }
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                // An absent extra is read as 0.
                DeviceInstance = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                DeviceButton = await db.LoadDeviceButton(Intent.GetIntExtra(Parameters.ButtonId, 0));
                Plant = await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
                // Needs DeviceInstance loaded first, since the device description is looked up by
                // its tag.
                Device = LanviVex.GetDevice(platform, DeviceInstance.Tag);

                // Any scenario index above zero marks this chooser as part of scenario editing.
                isScenario = Intent.GetIntExtra(Parameters.ScenarioIndex, 0) > 0;
            }
        }

        private void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            // Byte 4 of an ENOCEAN result is tested bit by bit and later tests overwrite earlier
            // ones. When several of the bits 0x02 to 0x10 are set, the highest wins, and a clear
            // bit 0x01 resets the result to 0 whatever else is set. For example 0x05 gives 2,
            // while 0x04 gives 0.
            if (args.Device.Device.Tag == "ENOCEAN")
            {
                if ((args.Device.Device.Data[4] & 0x02) == 0x02)
                {
                    enoceanNumber = 1;
                }

                if ((args.Device.Device.Data[4] & 0x04) == 0x04)
                {
                    enoceanNumber = 2;
                }

                if ((args.Device.Device.Data[4] & 0x08) == 0x08)
                {
                    enoceanNumber = 3;
                }

                if ((args.Device.Device.Data[4] & 0x10) == 0x10)
                {
                    enoceanNumber = 4;
                }

                if((args.Device.Device.Data[4] & 0x01) == 0)
                {
                    enoceanNumber = 0;
                }
            }

            // For 1YP2 devices button 1 is checked before button 2, and when neither is active the
            // pressed marker is cleared.
            if(args.Device.Device.Tag == "1YP2")
            {
                if(BleDeviceSupport.GetDeviceButtonStatus("1YP2", args.Device.Device.Data, 1) == DeviceStatus.Active)
                {
                    enoceanNumber = 1;
                }
                else if (BleDeviceSupport.GetDeviceButtonStatus("1YP2", args.Device.Device.Data, 2) == DeviceStatus.Active)
                {
                    enoceanNumber = 2;
                }
                else
                {
                    enoceanNumber = 0;
                }
            }

            UpdateUI();
        }

        /// <summary>
        /// Records the pick and enables Next only for buttons 1 to 4; 0 means nothing is picked.
        /// </summary>
        private void HandleButtonClick(int button)
        {
            buttonNumber = button;
            FindViewById<Android.Widget.Button>(Resource.Id.next).Enabled = button > 0;
            UpdateUI();
        }

        private void HandleSaveClick(object sender, EventArgs args)
        {
            bool isAutoPair = FindViewById<Switch>(Resource.Id.autoPairSwitch).Checked;

            // With auto pairing the even button of each pair is folded onto the odd one, so 2
            // becomes 1 and 4 becomes 3; odd picks pass through unchanged.
            if (isAutoPair)
            {
                if (buttonNumber == 2) buttonNumber = 1;
                if (buttonNumber == 4) buttonNumber = 3;
            }

            var intent = new Intent();
            
            // The incoming button id is returned unchanged, alongside the chosen number and the
            // auto pair flag.
            intent.PutExtra(Parameters.ButtonId, Intent.GetIntExtra(Parameters.ButtonId, 0));
            intent.PutExtra(Parameters.ButtonNumber, buttonNumber);
            intent.PutExtra(Parameters.ButtonIsAutoPair, isAutoPair);
            SetResult(Result.Ok, intent);
            Finish();
        }
    }
}
