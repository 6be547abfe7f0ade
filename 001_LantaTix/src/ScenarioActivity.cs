/*
 * Scenario editing for one device. A list adapter shows a device's scenarios, and ScenarioActivity
 * runs a step-by-step wizard that ends by writing the scenario to the device over BLE and saving
 * it locally. The wizard goes from STEP1 (name) to STEP2 (virtual button), hands off to
 * PlantVirtualButtonsActivity, then shows a tag-specific STEP3 configuration fragment when that
 * result returns. It then shows STEP4 (device button), optionally hands off to
 * PlantWirelessButtonsActivity, and finally calls SaveScenario. Public step methods advance the
 * wizard, and the state gathered along the way is kept on Scenario and in value1 and value2 until
 * the save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.Fragment.App;
using Android.Widget;
using Android.Content;
using AndroidX.AppCompat.App;
using Android.OS;
using Android.Views;
using Android.Runtime;
using Android.Bluetooth;
using Java.Util;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
    public class ScenarioListAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Receives row clicks from the adapter; ScenarioDelete has an empty default body, so
        /// implementers need only provide ScenarioClick.
        /// </summary>
        public interface IScenarioManager
        {
            void ScenarioClick(ScenarioInfo item);
            void ScenarioDelete(ScenarioInfo item) { }
        }

        /// <summary>
        /// Caches the row's views and the three format strings once per holder, so binding only has
        /// to fill in text and colours.
        /// </summary>
        private class ScenarioViewHolder : RecyclerView.ViewHolder
        {
            private readonly View view;
            private readonly TextView name;
            private readonly TextView description;
            private readonly TextView info1;
            private readonly TextView info2;
            private readonly ImageView icon;
            private readonly ImageButton delete;
            private readonly string scenarioDefaultTitleFormat;
            private readonly string scenarioUnconfigured;
            private readonly string buttonNumberFormat;

            public ScenarioViewHolder(View itemView) : base(itemView)
            {
                view = itemView;
                name = itemView.FindViewById<TextView>(Resource.Id.name);
                description = itemView.FindViewById<TextView>(Resource.Id.description);
                info1 = itemView.FindViewById<TextView>(Resource.Id.info1);
                info2 = itemView.FindViewById<TextView>(Resource.Id.info2);
                icon = itemView.FindViewById<ImageView>(Resource.Id.icon);
                delete = itemView.FindViewById<ImageButton>(Resource.Id.delete);
                scenarioDefaultTitleFormat = itemView.Resources.GetString(Resource.String.ScenarioDefaultTitleFormat);
                scenarioUnconfigured = itemView.Resources.GetString(Resource.String.ScenarioUnconfigured);
                buttonNumberFormat = itemView.Resources.GetString(Resource.String.ButtonNumberFormat);
            }

            public void Update(ScenarioInfo item)
            {
                // A row counts as configured only when the scenario exists and has a virtual
                // button; otherwise it shows the default numbered title and the unconfigured text
                // in the inactive colour.
                if (item.Scenario.Exists && item.VirtualButton != null)
                {
                    var vbutton = item.VirtualButton.Name;
                    // The device button part is added only when a button key is set, giving
                    // "<virtual> / <button> - <formatted number>"; without a key the description
                    // is just the virtual button name.
                    var button = item.ButtonKey != null ? $" / {item.Button.Name} - {string.Format(buttonNumberFormat, item.ButtonKey.Button)}" : "";
                    name.Text = item.Scenario.Name;
                    description.Text = $"{vbutton}{button}";
                }
                else
                {
                    name.Text = string.Format(scenarioDefaultTitleFormat, item.Scenario.Index);
                    description.Text = scenarioUnconfigured;
                }

                // The delete button and the info and icon views are always hidden in these rows.
                UXUtils.SetVisible(delete, false, ViewStates.Gone);

                if (item.Scenario.Exists && item.VirtualButton != null)
                {
                    name.SetTextColor(view.Resources.GetColor(Resource.Color.Foreground));
                }
                else
                {
                    name.SetTextColor(view.Resources.GetColor(Resource.Color.Inactive));
                }

                UXUtils.SetVisible(info1, false, ViewStates.Gone);
                UXUtils.SetVisible(info2, false, ViewStates.Gone);
                UXUtils.SetVisible(icon, false, ViewStates.Gone);
            }
        }
        
        private readonly IScenarioManager manager;
        private readonly List<ScenarioInfo> items;

        public override int ItemCount => items.Count;

        public ScenarioListAdapter(IScenarioManager manager)
        {
            this.manager = manager;
            items = new List<ScenarioInfo>();
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.row_item_scenario, parent, false);
            var vh = new ScenarioViewHolder(view);

            // The click reads the holder's current position rather than the one at creation,
            // because holders are reused for other rows; -1 means the holder is no longer bound to
            // a position, and the click is ignored.
            view.Click += (sender, evt) =>
            {
                if (vh.AdapterPosition != -1)
                {
                    manager.ScenarioClick(items[vh.AdapterPosition]);
                }
            };

            return vh;
        }
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            if (holder is ScenarioViewHolder sholder)
            {
                sholder.Update(items[position]);
            }
        }

        /// <summary>
        /// Copies the given items into the adapter's own list, so later changes to the source do
        /// not show until SetItems is called again.
        /// </summary>
        public void SetItems(IEnumerable<ScenarioInfo> items)
        {
            this.items.Clear();
            this.items.AddRange(items);
            NotifyDataSetChanged();
        }

        public void Clear()
        {
            items.Clear();
            NotifyDataSetChanged();
        }
    }

    [Activity(Theme = "@style/LantaTix", WindowSoftInputMode = Android.Views.SoftInput.StateHidden | Android.Views.SoftInput.AdjustPan, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ScenarioActivity : BaseBleActivity
    {
        /// <summary>
        /// Request codes that tell OnActivityResult which child activity answered.
        /// </summary>
        private const int RESULT_DEVICE_BUTTON_ID_AND_NUMBER = 1;
        private const int RESULT_VIRTUAL_BUTTON_ID = 2;

        private BleDeviceEncoder encoder;
        private BleTransactionManager btm;
        private AndroidX.AppCompat.Widget.Toolbar toolbar;
        /// <summary>
        /// Channel values from the configuration step, kept until SaveScenario encodes them; -1 is
        /// a special value that SaveScenario handles differently for each device family.
        /// </summary>
        private int value1 = 0;
        private int value2 = 0;

        public DeviceInfo DeviceInfo { get; private set; }
        public Device Device { get; private set; }
        public ScenarioInfo Scenario { get; private set; }
        public Key MasterKey { get; private set; }
        public Plant Plant { get; private set; }

        /// <summary>
        /// SetupUI queues STEP1 at once; because OnCreate is async void, the data arrives later,
        /// and UpdateUI then fills in the title and the name field.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_edit_scenario);

            SetupUI();
            await UpdateData();
            UpdateUI();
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
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // btm is set by SaveScenario and cleared when its transfer ends, so leaving by the
                // Home button aborts an unfinished transfer.
                if (btm != null)
                {
                    btm.Abort();
                }
                Finish();
                return true;
            }
            else
            {
                return base.OnOptionsItemSelected(item);
            }
        }

        protected override async void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // After a virtual button is picked, its record and key are loaded onto Scenario, and
            // the STEP3 configuration fragment is chosen by device tag, each fed from the device's
            // stored configuration. A tag not listed leaves the content unchanged but still
            // commits the transaction.
            if (requestCode == RESULT_VIRTUAL_BUTTON_ID && resultCode == Result.Ok)
            {
                var vbutton = data.GetIntExtra(Parameters.ButtonId, 0);

                using (var db = Platform.GetDatabase(this))
                {
                    Scenario.VirtualButton = await db.LoadVirtualButton(vbutton);
                    Scenario.VirtualButtonKey = Key.FromVirtualButton(Scenario.VirtualButton);
                }

                var transaction = SupportFragmentManager.BeginTransaction();

                switch (Device.Tag)
                {
                    case "1321":
                    {
                        var configuration = Device13xx1ChData.Deserialize(Device.Configuration, Device.Tag);

                        transaction.Replace(Resource.Id.content, new Scenario13ConfigurationFragment {
                            Ch1Function = configuration.GetFunction(1),
                            HasChannel2 = false
                        }, "STEP3");

                        break;
                    }
                    case "1322":
                    case "1372":
                    {
                        var configuration = Device13xx2ChData.Deserialize(Device.Configuration, Device.Tag);

                        transaction.Replace(Resource.Id.content, new Scenario13ConfigurationFragment
                        {
                            Ch1Function = configuration.GetFunction(1),
                            HasChannel2 = true
                        }, "STEP3");
                    
                        break;
                    }
                    case "13S2":
                    {
                        // 13S2 firmware below 0x10 uses the two-channel fragment like 1322; newer
                        // firmware gets its own fragment, fed only channel 1's function.
                        if (Device.FirmwareVersion < 0x10)
                        {
                            var configuration = Device13xx2ChData.Deserialize(Device.Configuration, Device.Tag);

                            transaction.Replace(Resource.Id.content, new Scenario13ConfigurationFragment
                            {
                                Ch1Function = configuration.GetFunction(1),
                                HasChannel2 = true
                            }, "STEP3");
                        }
                        else
                        {
                            var configuration = Device13xx2ChData.Deserialize(Device.Configuration, Device.Tag);

                            transaction.Replace(Resource.Id.content, new Scenario13S2ConfigurationFragment
                            {
                                Ch1Function = configuration.GetFunction(1)
                            }, "STEP3");
                        }

                        break;
                    }
                    case "1571":
                    case "1521":
                    case "1521LED":
                    {
                        var configuration = Device15xxData.Deserialize(Device.Configuration, Device.Tag);

                        // For the 15xx tags the fragment receives Ch1F1 as its minimum.
                        transaction.Replace(Resource.Id.content, new Scenario15ConfigurationFragment
                        {
                            Min = configuration.Ch1F1
                        }, "STEP3");
                    
                        break;
                    }
                }

                transaction.Commit();
            }

            // ENOCEAN results name a device button directly; any other type names a device, whose
            // master key is loaded to build both the button and its key. The scenario is then
            // saved straight away.
            if (requestCode == RESULT_DEVICE_BUTTON_ID_AND_NUMBER && resultCode == Result.Ok)
            {
                var device = data.GetIntExtra(Parameters.ButtonId, 0);
                var number = data.GetIntExtra(Parameters.ButtonNumber, 0);
                var type = data.GetStringExtra(Parameters.ButtonType);

                using (var db = Platform.GetDatabase(this))
                {
                    if (type == "ENOCEAN")
                    {
                        Scenario.Button = await db.LoadDeviceButton(device);
                        Scenario.ButtonKey = Key.FromDeviceButton(Scenario.Button, number);
                    }
                    else
                    {
                        var button = await db.LoadDevice(device);
                        var key = await db.LoadKeyByDevice(button.Handle, Key.TypeMaster);

                        Scenario.Button = DeviceButton.FromFinderButton(button);
                        Scenario.ButtonKey = Key.FromFinderButton(button, key, number);
                    }
                }

                await SaveScenario();
            }
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);

            // STEP1 is added here; every later step replaces it in the same container, so only one
            // step is shown at a time.
            SupportFragmentManager.BeginTransaction().Add(Resource.Id.content, new ScenarioNameFragment(), "STEP1").Commit();

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
        }

        private void UpdateUI()
        {
            if (Device != null)
            {
                SupportActionBar.Title = Title = Device.Name;
            }
            if (Scenario != null)
            {
                // The name field is refreshed only while STEP1 is the fragment found under that
                // tag.
                if (SupportFragmentManager.FindFragmentByTag("STEP1") is ScenarioNameFragment fragment)
                {
                    fragment.UpdateView(Scenario);
                }
            }
        }

        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = Platform.GetDatabase(this))
            {
                var index = Intent.GetIntExtra(Parameters.ScenarioIndex, 0);

                // The device is loaded first because the plant, master key and scenario lookups
                // all use its handles; the encoder is created after the database is closed and
                // needs the loaded device.
                Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                Plant = await db.LoadPlant(Device.PlantHandle);
                MasterKey = await db.LoadKeyByDevice(Device.Handle, Key.TypeMaster);
                Scenario = await db.LoadScenarioByDeviceAndIndex(Device.Handle, index);
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
            }
            encoder = await BleDeviceEncoder.CreateWithMasterKey(Device);
        }

        public void NameNext(string name)
        {
            // The name is stored as typed, even when blank; SaveScenario later replaces a blank
            // name with the default numbered title.
            Scenario.Scenario.Name = name;

            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content, new ScenarioVirtualButtonFragment(), "STEP2").Commit();

            UpdateUI();
        }

        public void VirtualButtonNext()
        {
            var intent = new Intent(this, typeof(PlantVirtualButtonsActivity));

            intent.PutExtra(Parameters.PlantId, Plant.Id);
            intent.PutExtra(Parameters.DeviceId, Device.Id);
            StartActivityForResult(intent, RESULT_VIRTUAL_BUTTON_ID);

            UpdateUI();
        }

        /// <summary>
        /// Called by the configuration step; the values wait in fields until SaveScenario encodes
        /// them.
        /// </summary>
        public void ConfigureNext(int channel1Value, int channel2Value)
        {
            value1 = channel1Value;
            value2 = channel2Value;

            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content, new ScenarioDeviceButtonFragment(), "STEP4").Commit();

            UpdateUI();
        }

        public async void DeviceButtonNext(bool skipDeviceButtonSelection)
        {
            // Skipping clears any device button, so SaveScenario sends no button command;
            // otherwise the wireless button picker is opened, and the save happens in
            // OnActivityResult.
            if (skipDeviceButtonSelection)
            {
                Scenario.Button = null;
                Scenario.ButtonKey = null;
                await SaveScenario();
            }
            else
            {
                var intent = new Intent(this, typeof(PlantWirelessButtonsActivity));

                intent.PutExtra(Parameters.PlantId, Plant.Id);
                intent.PutExtra(Parameters.DeviceId, Device.Id);
                intent.PutExtra(Parameters.ScenarioIndex, Scenario.Scenario.Index);
                StartActivityForResult(intent, RESULT_DEVICE_BUTTON_ID_AND_NUMBER);
            }
        }

        public async Task SaveScenario()
        {
            var configuration = new ScenarioConfiguration();

            ShowBusy(Resource.String.InProgress_Connecting);

            // A missing or whitespace name falls back to the default title format filled with the
            // scenario index, so index 3 fills the format with 3.
            if (string.IsNullOrWhiteSpace(Scenario.Scenario.Name))
            {
                var nameFormat = Resources.GetString(Resource.String.ScenarioDefaultTitleFormat);
                var name = string.Format(nameFormat, Scenario.Scenario.Index);
                Scenario.Scenario.Name = name;
            }

            // The busy text switches from connecting to sending once the transaction manager
            // reports a connection.
            btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                .OnConnect(() => ShowBusy(Resource.String.InProgress_Sending));

            {
                // The first command (0x64) carries only the scenario index, at byte 20 of a
                // 21-byte payload; each write is followed by a check that the reply's first byte
                // is 0x00.
                byte[] raw = new byte[21];
                raw[20] = (byte)Scenario.Scenario.Index;
                var encoded = await encoder.EncodeCommand(0x64, raw, 32);

                btm.Write(BleDeviceData.UuidCommands.ToUUID(), encoded, null)
                    .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0x00);
            }
            {
                // The second command (0x63) holds the virtual button secret from byte 0, the index
                // at byte 20, then the channel bytes from byte 21. The configuration fields are
                // assigned inside the same expressions, so what is stored matches what is sent.
                byte[] raw = new byte[24];
                Array.Copy(Scenario.VirtualButton.Secret, raw, Scenario.VirtualButton.Secret.Length);
                raw[20] = (byte)Scenario.Scenario.Index;

                switch (Device.Tag)
                {
                    case "1321":
                    case "1322":
                    case "1372":
                    {
                        // On 1321, 1322, 1372 and older 13S2 firmware each channel has its own
                        // byte and -1 is sent as 0xFF; for example value1 -1 and value2 40 give
                        // bytes 0xFF and 0x28.
                        raw[21] = (byte)(configuration.Channel1 = (value1 == -1 ? (byte)0xFF : (byte)value1));
                        raw[22] = (byte)(configuration.Channel2 = (value2 == -1 ? (byte)0xFF : (byte)value2));
                        break;
                    }
                    case "13S2":
                    {
                        if (Device.FirmwareVersion < 0x10)
                        {
                            raw[21] = (byte)(configuration.Channel1 = (value1 == -1 ? (byte)0xFF : (byte)value1));
                            raw[22] = (byte)(configuration.Channel2 = (value2 == -1 ? (byte)0xFF : (byte)value2));
                        }
                        else
                        {
                            // Same single-byte rule as the 15xx family below.
                            if (value1 == -1)
                            {
                                raw[21] = (byte)(configuration.Channel1 = (128 | value2));
                            }
                            else
                            {
                                raw[21] = (byte)(configuration.Channel1 = value1);
                            }
                        }

                        break;
                    }
                    case "1571":
                    case "1521":
                    case "1521LED":
                    {
                        // Only byte 21 is used here. A value1 of -1 sends value2 with bit 128 set,
                        // so value2 5 gives 133 (0x85); otherwise value1 goes out as it is and
                        // value2 is dropped. Channel2 of the stored configuration stays unset.
                        if (value1 == -1)
                        {
                            raw[21] = (byte)(configuration.Channel1 = (128 | value2));
                        } 
                        else
                        {
                            raw[21] = (byte)(configuration.Channel1 = value1);
                        }
                        break;
                    }
                }

                var msg = await encoder.EncodeCommand(0x63, raw, 32);

                btm.Write(BleDeviceData.UuidCommands.ToUUID(), msg, null)
                    .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0x00);
            }

            // The third command (0x60) is sent only when a device button was chosen.
            if (Scenario.Button != null)
            {
                var key = Scenario.ButtonKey.Secret;
                byte[] raw = new byte[24];
                Array.Copy(key, raw, key.Length);
                // Byte 17 is a bit mask with bit 0 set plus the bit of the button number; for
                // example button 3 gives (1 << 3) + 1 = 9.
                raw[17] = (byte)((1 << Scenario.ButtonKey.Button) + 1);
                raw[19] = 2;
                raw[20] = (byte)Scenario.Scenario.Index;

                var encoded = await encoder.EncodeCommand(0x60, raw, 32);

                btm.Write(BleDeviceData.UuidCommands.ToUUID(), encoded, null)
                    .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0x00);
            }

            // The writes above are only chained onto btm; Start runs them. The scenario is saved
            // locally and the plant marked for sync only after Start completes without throwing.
            try
            {
                await btm.Start();

                using (var db = Platform.GetDatabase(this))
                {
                    await db.UpdateScenario(Scenario, configuration);
                    await db.MarkPlantForSync(Device.PlantHandle);
                }
                await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle);
                
            }
            catch (Exception ex)
            {
                // Any failure in the transfer or in saving shows an error and closes the wizard.
                ShowError(Resource.String.Error_Scenario, ex);
                Finish();
            }
            finally
            {
                // Cleared in all cases, so a later Home press no longer aborts a finished
                // transfer.
                btm = null;
            }

            Finish();
        }
    }
}
