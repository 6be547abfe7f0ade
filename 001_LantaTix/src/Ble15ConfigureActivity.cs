using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using LantaTix.Common;
using LantaTix.Configurations;
using System;
using System.Linq;
using System.Threading.Tasks;
using static Android.Widget.SeekBar;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class Ble15ConfigureActivity : BaseBleActivity
    {
        public DeviceInfo DeviceInfo { get; private set; }
        public Device Device { get; private set; }
        public Key MasterKey { get; private set; }
        public int Channel { get; private set; }

        Device15xxEncoder encoder;
        Device15xxData data;

        BleTransactionManager btm;

        Spinner functionSpinner;
        ImageView functionImage;
        TextView functionDescription;

        TextView minValue;
        TextView onOffValue;
        TextView regulationValue;
        TextView sceneValue;

        EditText name;

        SeekBar min;
        SeekBar onOff;
        SeekBar regulation;
        SeekBar scene;

        Switch memory;
        Switch blackout;

        Toolbar toolbar;

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.BleConfigure15);

            SetupUI();
            // UpdateUI needs Device and DeviceInfo from the database, so it has to wait for the
            // load to finish.
            await UpdateData();

            UpdateUI();

            AwakeDevices(Device, 10000);
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    // Stops any write still in progress before the screen closes.
                    btm?.Abort();
                    Finish();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            Channel = Intent.GetIntExtra(Parameters.DeviceChannel, 0);

            toolbar = FindViewById<Toolbar>(Resource.Id.my_toolbar);
            functionSpinner = FindViewById<Spinner>(Resource.Id.spinnerFunction);
            functionSpinner.ItemSelected += (sender, e) => SetFunction(e.Position);

            functionDescription = FindViewById<TextView>(Resource.Id.textViewFunctionDescription);
            functionImage = FindViewById<ImageView>(Resource.Id.imageViewDeviceFunction);

            min = FindViewById<SeekBar>(Resource.Id.seekBarMin);
            min.StopTrackingTouch += (sender, e) => SetMin(min.Progress);
            min.ProgressChanged += (sender, e) => UpdateMin(min.Progress);

            minValue = FindViewById<TextView>(Resource.Id.textViewMinValue);
            FindViewById<Button>(Resource.Id.ButtonMinInc).Click += (sender, e) => SetMin(min.Progress + 1);
            FindViewById<Button>(Resource.Id.ButtonMinDec).Click += (sender, e) => SetMin(min.Progress - 1);

            onOff = FindViewById<SeekBar>(Resource.Id.seekBarOnOff);
            onOff.StopTrackingTouch += (sender, e) => SetOnOff(onOff.Progress);
            onOff.ProgressChanged += (sender, e) => UpdateOnOff(onOff.Progress);

            onOffValue = FindViewById<TextView>(Resource.Id.textViewOnOffValue);
            FindViewById<Button>(Resource.Id.ButtonOnOffInc).Click += (sender, e) => SetOnOff(onOff.Progress + 1);
            FindViewById<Button>(Resource.Id.ButtonOnOffDec).Click += (sender, e) => SetOnOff(onOff.Progress - 1);

            scene = FindViewById<SeekBar>(Resource.Id.seekBarScene);
            scene.StopTrackingTouch += (sender, e) => SetScene(scene.Progress);
            scene.ProgressChanged += (sender, e) => UpdateScene(scene.Progress);

            sceneValue = FindViewById<TextView>(Resource.Id.textViewSceneValue);
            FindViewById<Button>(Resource.Id.ButtonSceneInc).Click += (sender, e) => SetScene(scene.Progress + 1);
            FindViewById<Button>(Resource.Id.ButtonSceneDec).Click += (sender, e) => SetScene(scene.Progress - 1);

            regulation = FindViewById<SeekBar>(Resource.Id.seekBarRegulation);
            regulation.StopTrackingTouch += (sender, e) => SetRegulation(regulation.Progress);
            regulation.ProgressChanged += (sender, e) => UpdateRegulation(regulation.Progress);

            regulationValue = FindViewById<TextView>(Resource.Id.textViewRegulationValue);
            FindViewById<Button>(Resource.Id.ButtonRegulationInc).Click += (sender, e) => SetRegulation(regulation.Progress + 1);
            FindViewById<Button>(Resource.Id.ButtonRegulationDec).Click += (sender, e) => SetRegulation(regulation.Progress - 1);

            memory = FindViewById<Switch>(Resource.Id.switchMemory);
            memory.CheckedChange += (sender, e) => SetMemory(memory.Checked);

            blackout = FindViewById<Switch>(Resource.Id.switchBlackout);
            blackout.CheckedChange += (sender, e) => SetBlackout(blackout.Checked);

            name = FindViewById<EditText>(Resource.Id.editTextName);
            name.AfterTextChanged += (sender, e) => SetName(name.Text);
            name.EditorAction += (sender, e) =>
            {
                if (e.ActionId == Android.Views.InputMethods.ImeAction.Next)
                    UXUtils.HideKeyboard(this, name);
            };

            FindViewById<Button>(Resource.Id.buttonSave).Click += HandleSaveClick;

            this.SetToolbarAsDefaultSupportActionBar(toolbar);
        }

        private void SetName(string value)
        {
            // Edits made before the asynchronous load completes are dropped; the same guard
            // applies to every setter below.
            if (data != null && DeviceInfo != null)
            {
                data.SetName(Channel, value);
                UpdateUI();
            }
        }

        private void SetMin(int value)
        {
            if (data != null && DeviceInfo != null)
            {
                // The slider measures the offset above the device's minimum dimming rate, so the
                // stored value is that rate plus the progress, never below the rate and capped at
                // 60. Example: a rate of 10 and progress 25 store 35.
                value = Math.Min(60, Device15xxData.GetMinDimmingRate(DeviceInfo.Tag) + Math.Max(value, 0));
                data.SetF1(Channel, value);
                UpdateUI();
            }
        }

        private void UpdateMin(int value)
        {
            if (data != null && DeviceInfo != null)
            {
                using (new Platform(this))
                {
                    // Shows the absolute percentage while dragging; only the release in
                    // StopTrackingTouch writes it to data.
                    minValue.Text = $"{Device15xxData.GetMinDimmingRate(DeviceInfo.Tag) + value} %";
                }
            }
        }

        private void SetOnOff(int value)
        {
            if (data != null && DeviceInfo != null)
            {
                // On/off ramp time is kept between 0 and 3; the increment and decrement buttons
                // can pass values just outside it.
                value = Math.Min(3, Math.Max(value, 0));
                data.SetDimOnoff(Channel, value);
                UpdateUI();
            }
        }

        private void UpdateOnOff(int value)
        {
            if (data != null && DeviceInfo != null)
            {
                using (new Platform(this))
                    onOffValue.Text = value.ToString();
            }
        }

        private void SetScene(int value)
        {
            if (data != null && DeviceInfo != null)
            {
                // Scene ramp time is kept between 0 and 3 and is shown one higher, so stored 0
                // reads as 1.
                value = Math.Min(3, Math.Max(value, 0));
                data.SetDimScene(Channel, value);
                UpdateUI();
            }
        }

        private void UpdateScene(int value)
        {
            if (data != null && DeviceInfo != null)
            {
                using (new Platform(this))
                    sceneValue.Text = (value + 1).ToString();
            }
        }

        private void SetRegulation(int value)
        {
            if (data != null && DeviceInfo != null)
            {
                // Regulation speed is kept between 0 and 15 and is shown one higher, so stored 0
                // reads as 1.
                value = Math.Min(15, Math.Max(value, 0));
                data.SetDimRegulation(Channel, value);
                UpdateUI();
            }
        }

        private void UpdateRegulation(int value)
        {
            if (data != null && DeviceInfo != null)
            {
                using (new Platform(this))
                    regulationValue.Text = (value + 1).ToString();
            }
        }

        private void SetFunction(int position)
        {
            if (data != null && DeviceInfo != null)
            {
                var adapter = functionSpinner.Adapter as FunctionListAdapter;

                if (adapter != null)
                {
                    var func = adapter[position];

                    data.SetFunction(Channel, func);
                    UpdateUI();
                }
            }
        }

        private void SetMemory(bool value)
        {
            if (data != null && DeviceInfo != null)
            {
                data.SetMemory(Channel, value);
                UpdateUI();
            }
        }

        private void SetBlackout(bool value)
        {
            if (data != null && DeviceInfo != null)
            {
                data.SetBlackout(Channel, value);
                UpdateUI();
            }
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                MasterKey = await db.LoadKey(Intent.GetIntExtra(Parameters.KeyId, 0));
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
            }

            encoder = await BleDeviceEncoder.CreateWithMasterKey<Device15xxEncoder>(Device);
        }

        private void UpdateUI()
        {
            if (Device != null)
            {
                SupportActionBar.Title = Title = Device.Name;

                // The configuration is deserialized only once; later calls keep the values the
                // user has edited.
                if (data == null)
                {
                    data = Device15xxData.Deserialize(Device);
                }

                // The adapter and the minimum slider range are set only on the first pass, because
                // both depend on DeviceInfo.
                if (functionSpinner.Adapter == null)
                {
                    var functions = Device15xxFunction.ByPosition(DeviceInfo.Tag, Channel).ToArray();
                    var adapter = new FunctionListAdapter(this, functions);

                    functionSpinner.Adapter = adapter;

                    // The slider range is the span between the device's minimum rate and 60, so
                    // progress 0 maps to the rate and the top end maps to 60.
                    min.Max = 60 - Device15xxData.GetMinDimmingRate(DeviceInfo.Tag);
                }
            }

            if (data != null)
            {
                using (new Platform(this))
                {
                    var func = data.GetFunction(DeviceInfo.Tag, Channel);
                    var content = data.GetName(Channel);

                    // Setting the text only when it differs stops AfterTextChanged from calling
                    // SetName and UpdateUI again in a loop.
                    if (content != name.Text)
                        name.Text = content;

                    // Converts the stored absolute minimum back to a slider offset, the inverse of
                    // SetMin.
                    min.Progress = data.GetF1(Channel) - Device15xxData.GetMinDimmingRate(DeviceInfo.Tag);
                    onOff.Progress = data.GetDimOnoff(Channel);
                    regulation.Progress = data.GetDimRegulation(Channel);
                    scene.Progress = data.GetDimScene(Channel);

                    minValue.Text = $"{data.GetF1(Channel)} %";
                    onOffValue.Text = data.GetDimOnoff(Channel).ToString();
                    sceneValue.Text = (data.GetDimScene(Channel) + 1).ToString();
                    regulationValue.Text = (data.GetDimRegulation(Channel) + 1).ToString();

                    memory.Checked = data.GetMemory(Channel);
                    blackout.Checked = data.GetBlackout(Channel);

                    functionSpinner.SetSelection(Device15xxFunction.GetPosition(func, DeviceInfo.Tag, Channel));
                    Ble15Helpers.DisplayFunction(this, functionImage, functionDescription, func);
                }
            }
        }

        async void HandleSaveClick(object sender, EventArgs e)
        {
            // Save does nothing until the configuration has loaded.
            if (data == null) return;
            ShowBusy(Resource.String.process_writing_configuration);

            // Values are normalized before the channel bytes are encoded, so the device receives
            // the same data that is saved afterwards.
            data.Normalize();

            // Channel 1 has its own characteristic; any other channel number writes to the channel
            // 2 characteristic.
            var uuid = Channel == 1 ? BleDeviceData.UuidChannel1 : BleDeviceData.UuidChannel2;
            var command = await encoder.EncodeCommand(1, data.GetChannelBytes(Channel), 32);

            btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                .OnConnect(() =>
                {
                    ShowBusy(Resource.String.process_command_execution);
                })
                .Write(uuid.ToUUID(), command)
                .Check(uuid.ToUUID(), b => b[0] == 0);

            try
            {
                await btm.Start();

                // The database and plant sync are updated only after the device has accepted the
                // write, so the stored configuration follows the device.
                using (var db = Platform.GetDatabase(this))
                {
                    Device.Configuration = data.Serialize();

                    await db.UpdateDevice(Device);
                    await db.MarkPlantForSync(Device.PlantHandle);
                }

                await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle);

                ShowMessage(Resource.String.process_configured);
                Finish();
            }
            catch (Exception ex)
            {
                ShowError(Resource.String.failed_writing_configuration, ex);
            }
            finally
            {
                // Cleared so that pressing Home afterwards does not abort a finished transaction.
                btm = null;
                HideBusy();
            }
        }

        class FunctionListAdapter : ArrayAdapterBase<Device15xxFunction>
        {
            public FunctionListAdapter(Activity context, Device15xxFunction[] items)
                : base(context, items)
            {
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                return GetCustomView(position, convertView, parent, false);
            }

            public override View GetDropDownView(int position, View convertView, ViewGroup parent)
            {
                return GetCustomView(position, convertView, parent, true);
            }

            private View GetCustomView(int position, View convertView, ViewGroup parent, bool isDropdown)
            {
                // Only drop-down rows reuse convertView; the collapsed view is inflated again each
                // time.
                var view = isDropdown ? convertView : null;

                if (view == null)
                {
                    view = isDropdown
                        ? Context.LayoutInflater.Inflate(Resource.Layout.Device13DropDownView, parent, false)
                        : Context.LayoutInflater.Inflate(Resource.Layout.Device13View, parent, false);
                }

                var func = this[position];
                // The description comes from a string resource named after the function tag;
                // GetIdentifier returns 0 when no such resource exists.
                var memberId = Context.Resources.GetIdentifier("device_1571_function_name_" + func.Tag, "string", Context.PackageName);

                view.FindViewById<TextView>(Resource.Id.textViewFunction).Text = $"({func.Tag})";
                view.FindViewById<TextView>(Resource.Id.textViewFunctionDescription).Text = (memberId != 0 ? Context.Resources.GetString(memberId) : null)
                    ?? $"MISSING DESCRIPTION FOR TAG: {func.Tag}";

                if (!isDropdown)
                    view.SetPadding(0, 0, 0, 0);

                return view;
            }
        }
    }
}
