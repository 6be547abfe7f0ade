using System;
using System.Threading.Tasks;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Widget;
using Android.OS;
using Android.Views;
using Android.Text;
using Android.Views.InputMethods;

using LantaTix.Common;
using LantaTix.Configurations;

using Toolbar = Android.Support.V7.Widget.Toolbar;
using ArrayAdapter = Android.Widget.ArrayAdapter;
using Android.Support.V7.App;

namespace LantaTix
{
    [Activity(
        Theme ="@style/LantaTix",
        WindowSoftInputMode = SoftInput.AdjustPan | SoftInput.StateHidden,
        ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class Ble1571ConfigureActivity : BaseBleActivity
    {
        private Device15xxEncoder encoder;
        private Device15xxData data;
        private BleTransactionManager btm;

        private Spinner functionSpinner;
        private ImageView functionImage;
        private TextView functionDescription;

        private TextView minValue;
        private TextView onOffValue;
        private TextView regulationValue;
        private TextView sceneValue;
        private EditText name;
        private SeekBar min;
        private SeekBar onOff;
        private SeekBar regulation;
        private SeekBar scene;
        private Switch memory;
        private Switch blackout;

        private Toolbar toolbar;

        public DeviceInfo DeviceInfo { get; private set; }
        public Device Device { get; private set; }
        public Key MasterKey { get; private set; }
        public int Channel { get; private set; }

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Ble1571Configure);

            SetupUI();
            await UpdateData();
            UpdateUI();
            // The wake-up runs only after the data has loaded and the UI has been filled.
            AwakeDevices(interval: 10000); // 10 sec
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
            switch (item.ItemId) {
            case Android.Resource.Id.Home:
                // This stops any transfer still running before the screen closes.
                btm?.Abort();
                Finish();
                return true;
            default:
                return base.OnOptionsItemSelected(item);
            }
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            Channel = Intent.GetIntExtra(Parameters.DeviceChannel, 0);

            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            // The functions offered depend on the channel number passed in the intent, which
            // defaults to 0.
            var adapter = new FunctionListAdapter(this, Device15xxFunction.ByPosition("1571", Channel).ToArray());

            functionSpinner = FindViewById<Spinner>(Resource.Id.c_1571_e_function);
            functionSpinner.Adapter = adapter;
            functionSpinner.ItemSelected  += (sender, e) => SetFunction(e.Position);
            functionDescription = FindViewById<TextView>(Resource.Id.c_1571_e_description);
            functionImage = FindViewById<ImageView>(Resource.Id.c_1571_e_image);

            min = FindViewById<SeekBar>(Resource.Id.c_1571_e_min);
            // StopTrackingTouch stores the value only when the drag ends. ProgressChanged just
            // refreshes the label, so progress set from UpdateUI never writes back to the data.
            min.StopTrackingTouch += (sender, e) => SetMin(min.Progress);
            min.ProgressChanged += (sender, e) => UpdateMin(min.Progress);
            minValue = FindViewById<TextView>(Resource.Id.c_1571_e_min_value);
            FindViewById<Button>(Resource.Id.c_1571_e_min_plus).Click += (sender, e) => SetMin(min.Progress + 1);
            FindViewById<Button>(Resource.Id.c_1571_e_min_minus).Click += (sender, e) => SetMin(min.Progress - 1);

            onOff = FindViewById<SeekBar>(Resource.Id.c_1571_e_on_off);
            onOff.StopTrackingTouch += (sender, e) => SetOnOff(onOff.Progress);
            onOff.ProgressChanged += (sender, e) => UpdateOnOff(onOff.Progress);
            onOffValue = FindViewById<TextView>(Resource.Id.c_1571_e_on_off_value);
            FindViewById<Button>(Resource.Id.c_1571_e_on_off_plus).Click += (sender, e) => SetOnOff(onOff.Progress + 1);
            FindViewById<Button>(Resource.Id.c_1571_e_on_off_minus).Click += (sender, e) => SetOnOff(onOff.Progress - 1);

            scene = FindViewById<SeekBar>(Resource.Id.c_1571_e_scene);
            scene.StopTrackingTouch += (sender, e) => SetScene(scene.Progress);
            scene.ProgressChanged += (sender, e) => UpdateScene(scene.Progress);
            sceneValue = FindViewById<TextView>(Resource.Id.c_1571_e_scene_value);
            FindViewById<Button>(Resource.Id.c_1571_e_scene_plus).Click += (sender, e) => SetScene(scene.Progress + 1);
            FindViewById<Button>(Resource.Id.c_1571_e_scene_minus).Click += (sender, e) => SetScene(scene.Progress - 1);

            regulation = FindViewById<SeekBar>(Resource.Id.c_1571_e_regulation);
            regulation.StopTrackingTouch += (sender, e) => SetRegulation(regulation.Progress);
            regulation.ProgressChanged += (sender, e) => UpdateRegulation(regulation.Progress);
            regulationValue = FindViewById<TextView>(Resource.Id.c_1571_e_regulation_value);
            FindViewById<Button>(Resource.Id.c_1571_e_regulation_plus).Click += (sender, e) => SetRegulation(regulation.Progress + 1);
            FindViewById<Button>(Resource.Id.c_1571_e_regulation_minus).Click += (sender, e) => SetRegulation(regulation.Progress - 1);

            memory = FindViewById<Switch>(Resource.Id.c_1571_e_memory);
            memory.CheckedChange += (sender, e) => SetMemory(memory.Checked);

            blackout = FindViewById<Switch>(Resource.Id.c_1571_e_blackout);
            blackout.CheckedChange += (sender, e) => SetBlackout(blackout.Checked);

            name = FindViewById<EditText>(Resource.Id.c_1571_e_name);
            name.AfterTextChanged += (sender, e) => SetName(name.Text);
            name.EditorAction += (sender, e) =>
            {
                if (e.ActionId == ImeAction.Done)
                    UXUtils.HideKeyboard(this, name);
            };

            FindViewById<Button>(Resource.Id.c_1571_e_save).Click += HandleSaveClick;

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
        }

        private void SetName(string value)
        {
            // Widget events such as the spinner's ItemSelected can fire before UpdateData
            // finishes. Until then there is nothing to edit, so the event is ignored.
            if (data == null) return;

            data.SetName(Channel, value);

            UpdateUI();
        }

        private void SetMin(int value)
        {
            if (data == null) return;

            // The slider runs from 0 while the stored level starts at 5 %, so progress is shifted
            // by 5 and capped at 60. For example, progress 12 stores 17, and a minus click at
            // progress 0 still stores 5.
            value = 5 + Math.Max(value, 0);
            value = Math.Min(60, value);

            data.SetF1(Channel, value);

            UpdateUI();
        }

        private void UpdateMin(int value)
        {
            if (data == null) return;

            using (new Platform(this)) {
                // The same +5 offset as SetMin, so the label shows the level that would be stored.
                minValue.Text = string.Format("{0} %", 5 + value);
            }
        }

        private void SetOnOff(int value)
        {
            if (data == null) return;

            // The on/off dimming value is kept within 0..3 and shown as is.
            value = Math.Min(3, Math.Max(value, 0));

            data.SetDimOnoff(Channel, value);

            UpdateUI();
        }

        private void UpdateOnOff(int value)
        {
            if (data == null) return;

            using (new Platform(this)) {
                onOffValue.Text = value.ToString();
            }
        }

        private void SetScene(int value)
        {
            if (data == null) return;

            // The scene dimming value is kept within 0..3 but shown as 1..4 by UpdateScene.
            value = Math.Min(3, Math.Max(value, 0));

            data.SetDimScene(Channel, value);

            UpdateUI();
        }

        private void UpdateScene(int value)
        {
            if (data == null) return;

            using (new Platform(this)) {
                sceneValue.Text = (value + 1).ToString();
            }
        }

        private void SetRegulation(int value)
        {
            if (data == null) return;

            // Regulation is kept within 0..15 and shown as 1..16.
            value = Math.Min(15, Math.Max(value, 0));

            data.SetDimRegulation(Channel, value);

            UpdateUI();
        }

        private void UpdateRegulation(int value)
        {
            if (data == null) return;

            using (new Platform(this)) {
                regulationValue.Text = (value + 1).ToString();
            }
        }

        private void SetFunction(int position)
        {
            if (data == null) return;

            var adapter = functionSpinner.Adapter as FunctionListAdapter;

            if (adapter == null) return;

            var item = adapter[position];
 
            data.SetFunction(Channel, item);

            UpdateUI();
        }

        private void SetMemory(bool value)
        {
            if (data == null) return;

            data.SetMemory(Channel, value);

            UpdateUI();
        }

        private void SetBlackout(bool value)
        {
            if (data == null) return;

            data.SetBlackout(Channel, value);

            UpdateUI();
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase()) {
                Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                MasterKey = await db.LoadKey(Intent.GetIntExtra(Parameters.KeyId, 0));

                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
            }

            // The encoder is created after the device is loaded, because it is built from that
            // Device.
            encoder = await BleDeviceEncoder.CreateWithMasterKey<Device15xxEncoder>(Device);
        }

        private void UpdateUI()
        {
            if (Device != null) {
                SupportActionBar.Title = Title = Device.Name;
                // The data is deserialized only once, so later calls to UpdateUI keep the user's
                // unsaved edits instead of reloading the stored configuration.
                if (data == null)
                    data = Device15xxData.Deserialize(Device);
            }

            if (data != null) {
                using (new Platform(this)) {
                    var name = data.GetName(Channel);
                    var function = data.GetFunction("1571", Channel);

                    // Setting Text fires AfterTextChanged, which calls SetName and then UpdateUI
                    // again. Writing only when the text differs stops that loop and avoids
                    // resetting the cursor while the user types.
                    if (name != this.name.Text) {
                        this.name.Text = name;
                    }

                    // This reverses the +5 offset from SetMin. A stored 17 puts the slider at 12.
                    min.Progress = data.GetF1(Channel) - 5;
                    onOff.Progress = data.GetDimOnoff(Channel);
                    regulation.Progress = data.GetDimRegulation(Channel);
                    scene.Progress = data.GetDimScene(Channel);

                    minValue.Text = string.Format("{0} %", data.GetF1(Channel));
                    onOffValue.Text = data.GetDimOnoff(Channel).ToString();
                    sceneValue.Text = (data.GetDimScene(Channel) + 1).ToString();
                    regulationValue.Text = (data.GetDimRegulation(Channel) + 1).ToString();
                    memory.Checked = data.GetMemory(Channel);
                    blackout.Checked = data.GetBlackout(Channel);
                    functionSpinner.SetSelection(Device15xxFunction.GetPosition(function, "1571", Channel));
                    Ble1571Helpers.DisplayFunction(this, functionImage, functionDescription, function);
                }
            }
        }

        private async void HandleSaveClick(object sender, EventArgs e)
        {
            if (data == null) return;
            ShowBusy(Resource.String.static_transfering);

            data.Normalize();

            // Any channel other than 1 is written to the second channel's characteristic.
            var uuid = Channel == 1
                ? BleDeviceData.UuidChannel1
                : BleDeviceData.UuidChannel2;

            var response = await encoder.EncodeCommand(0x01, data.GetChannelBytes(Channel), 0x20);

            // The write succeeds only if the device answers with a first byte of 0x00. Otherwise
            // Start throws and the catch reports the error.
            btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo).ToUUID())
                .OnConnect(() => ShowBusy(Resource.String.static_configuring))
                .Write(uuid.ToUUID(), response)
                .Check(uuid.ToUUID(), b => b[0] == 0x00);

            try {
                await btm.Start();

                // The configuration is stored locally only after the device accepts it. A failed
                // transfer leaves the database unchanged.
                using (var db = Platform.GetDatabase(this)) {
                    Device.Configuration = data.Serialize();
                    await db.UpdateDevice(Device);
                }

                ShowMessage(Resource.String.static_ble_success, ToastLength.Short);

                Finish();
            }
            catch (Exception ex) {
                ShowError(Resource.String.ble_command_error, ex);
            }
            finally {
                // Clearing btm means Home has nothing to abort once the transaction has ended,
                // whether it succeeded or failed.
                btm = null;
            }
        }

        class FunctionListAdapter : ArrayAdapterBase<Device15xxFunction>
        {
            public FunctionListAdapter(Activity context, Device15xxFunction[] items) : base(context, items)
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
                // Only drop-down rows reuse convertView. The closed spinner view is inflated fresh
                // each time, because it uses the boxed layout.
                var view = isDropdown ? convertView : null;

                if (view == null) {
                    view = isDropdown
                        ? Context.LayoutInflater.Inflate(Resource.Layout.Ble1571FunctionSingle, parent, false)
                        : Context.LayoutInflater.Inflate(Resource.Layout.Ble1571FunctionSingleBoxed, parent, false);
                }

                var item = this[position];
                // The display name is looked up by the function tag, so each tag needs a matching
                // device_1571_function_name_ string resource.
                var nameId = Context.Resources.GetIdentifier("device_1571_function_name_" + item.Tag, "string", Context.PackageName);

                view.FindViewById<TextView>(Resource.Id.c_1571_fp_code).Text = "(" + item.Tag + ")";
                view.FindViewById<TextView>(Resource.Id.c_1571_e_description).Text = Context.Resources.GetString(nameId) ?? ("MISSING DESCRIPTION FOR TAG: " + item.Tag);

                // Padding is removed only from the boxed view shown in the closed spinner.
                if (!isDropdown)
                    view.SetPadding(0, 0, 0, 0);

                return view;
            }
        }
    }
}
