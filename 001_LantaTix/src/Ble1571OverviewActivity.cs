/*
 * Shows one 1571 Bluetooth LE device on a tabbed screen. The first tab is channel 1; the
 * device-settings and scenario tabs appear only after the device has accepted the master key. On
 * create, it loads the device, its plant, its button count and its scenarios from the local
 * database. It then runs one BLE transaction that reads channel 1 and sends a command whose
 * checked reply sets HasMasterKey. The pager adapter is created only after that transaction
 * succeeds. The fragments call the public methods here, which start other activities, write to the
 * database, or run a new BleTransactionManager kept in btm while it is running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix {
    [Activity(Theme = "@style/LantaTix",
        MainLauncher = false,
        ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class Ble1571OverviewActivity : BaseBleActivity {
        /// <summary>
        /// Built in UpdateDeviceData from the device's master key. SendTest, Configure, ResetDevice
        /// and DeleteScenario all read it, so they depend on that step having completed.
        /// </summary>
        Device15xxEncoder encoder;
        /// <summary>
        /// Non-null only while a transaction is running, because each finally block clears it. The
        /// Home menu item aborts it when set.
        /// </summary>
        BleTransactionManager btm;

        Toolbar toolbar;
        ViewPager pager;
        /// <summary>
        /// Number of buttons linked to the device, shown on the channel page and reloaded by
        /// UpdateData.
        /// </summary>
        int buttonsCount;
        /// <summary>
        /// Feeds the scenario page. It is reloaded by UpdateData and again after a successful
        /// DeleteScenario.
        /// </summary>
        List<ScenarioInfo> scenarios;

        public Plant Plant { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }
        public Device Device { get; private set; }
        /// <summary>
        /// Set by the reply check in UpdateDeviceData. It decides whether the adapter has 3 pages
        /// or 1, and whether pages 1 and 2 are refreshed.
        /// </summary>
        public bool HasMasterKey { get; private set; }

        /// <summary>
        /// The order matters: UpdateData must fill Device and DeviceInfo before UpdateDeviceData
        /// builds the encoder and the service UUID from them.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Ble1571OverviewLayout);
            SetupUI();
            await UpdateData();
            await UpdateDeviceData();
            UpdateUI();
            AwakeDevices(interval: 10000);
        }

        protected override void OnPause() {
            base.OnPause();
        }

        /// <summary>
        /// Reloads from the database so changes made in the activities this screen starts show up
        /// on return. It does not reconnect to the device.
        /// </summary>
        protected override async void OnResume() {
            base.OnResume();
            await UpdateData();
            UpdateUI();
        }

        public override bool OnCreateOptionsMenu(IMenu menu) {
            MenuInflater.Inflate(Resource.Menu.ble1571_overview_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item) {
            switch (item.ItemId) {
                case Android.Resource.Id.Home:
                    // Stops any transaction still in flight before the activity finishes.
                    if (btm != null) btm.Abort();
                    Finish();
                    return true;

                case Resource.Id.associateMaster:
                    AssociateMaster();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI() {
            base.SetupUI();
            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            pager = FindViewById<ViewPager>(Resource.Id.viewPager);
            // Fragments get data only through UpdateFragment, so the selected page is refreshed on
            // every tab change.
            pager.PageSelected += (sender, e) => {
                UpdateFragment(e.Position);
            };
            FindViewById<Android.Support.Design.Widget.TabLayout>(Resource.Id.tabs).SetupWithViewPager(pager);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
        }

        /// <summary>
        /// Takes the device id from the intent extra, defaulting to 0, then loads everything else
        /// through that device's tag and handles. Platform and database are disposed when loading
        /// ends.
        /// </summary>
        async Task UpdateData() {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase()) {
                Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
                Plant = await db.LoadPlant(Device.PlantHandle);
                buttonsCount = await db.GetDeviceButtonsByDeviceCount(Device.Handle, 1);
                scenarios = await db.ListScenariosByDeviceHandle(Device.Handle, 8);
            }
        }

        void UpdateUI() {
            if (Device != null) {
                SupportActionBar.Title = Title = Device.Name;
            }
            // Refreshes all three positions. Positions 1 and 2 are skipped inside UpdateFragment
            // unless HasMasterKey is set.
            UpdateFragment(0);
            UpdateFragment(1);
            UpdateFragment(2);
        }

        void UpdateFragment(int position) {
            // No adapter exists until the first transaction succeeds, so calls made earlier (from
            // OnResume or channel reads) do nothing.
            if (pager.Adapter == null) return;
            if (Device != null) {
                // The stored configuration is deserialized on every call, whichever page is being
                // refreshed.
                var data = Device15xxData.Deserialize(Device);
                switch (position) {
                    case 0:
                        // GetItem creates the fragment if it is not cached. The fragment's own
                        // UpdateUI ignores the call if its views are not built yet.
                        if ((pager.Adapter as PagerAdapter).GetItem(0) is Ble1571OverviewFragment fragment) {
                            fragment.UpdateUI(data, buttonsCount);
                        }
                        break;

                    case 1:
                        if (HasMasterKey && (pager.Adapter as PagerAdapter).GetItem(1) is Ble1571OverviewDeviceFragment config) {
                            config.UpdateUI(Device);
                        }
                        break;

                    case 2:
                        if (HasMasterKey && (pager.Adapter as PagerAdapter).GetItem(2) is Ble1571OverviewScenarioFragment scenario) {
                            scenario.UpdateUI(scenarios);
                        }
                        break;
                }
            }
        }

        async Task UpdateDeviceData() {
            ShowBusy(Resource.String.activity_working_data);
            encoder = await BleDeviceEncoder.CreateWithMasterKey<Device15xxEncoder>(Device);
            // Command 0x70 carries the key secret as its argument, with 32 as the last parameter.
            // The check step below inspects the reply.
            var data = await encoder.EncodeCommand(0x70, encoder.Key.Secret, 32);
            // Chains, in this order: a connect handler, a read of channel 1, the command write,
            // and a check of the command characteristic.
            btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo).ToUUID())
                .OnConnect(() => {
                    ShowBusy(Resource.String.activity_retrieving_data);
                })
                .Read(BleDeviceData.UuidChannel1.ToUUID(), (uuid, d) => {
                    HandleChannelRead(1, d);
                })
                .Write(BleDeviceData.UuidCommands.ToUUID(), data, null)
                .Check(BleDeviceData.UuidCommands.ToUUID(), (b) => {
                    // The check passes when the first reply byte is 0x00. The status given to the
                    // next callback becomes HasMasterKey.
                    return b[0] == 0x00;
                }, (uuid, d, status) => {
                    HasMasterKey = status;
                });
            try {
                await btm.Start();
                // The adapter is created only now, so its Count reads HasMasterKey after the check
                // has run.
                pager.Adapter = new PagerAdapter(this);
                UpdateUI();
                HideBusy();
            }
            catch (Exception e) {
                ShowError(Resource.String.error_communicating_with_device, e);
                // Any failure in the transaction shows the error and closes the screen.
                Finish();
            }
            finally {
                btm = null;
            }
        }

        /// <summary>
        /// Called from the channel read callback. It merges the bytes into the device, saves the
        /// device, then refreshes the UI. During the first transaction the refresh does nothing
        /// because the adapter is not set yet.
        /// </summary>
        async void HandleChannelRead(int channel, byte[] data) {
            Device15xxData.UpdateDeviceConfiguration(Device, channel, data);
            using (var db = Platform.GetDatabase(this))
                await db.UpdateDevice(Device);
            UpdateUI();
        }

        public async void SendTest(int channel, bool isPressed) {
            // While an advertisement is still running, presses are dropped, and a release waits
            // 500 ms before it is sent.
            if (AdvertiseHelper.IsAdvertising) {
                if (isPressed) return; // Do not send button presses if we are advertising
                await Task.Delay(500);
            }
            var data = await encoder.EncodeButton(channel, isPressed);
            Platform.Debug("(1571 OVERVIEW) TEST: pressed = {0} data = {1}", isPressed, BitUtils.EncodeHexString(data, " "));
            AdvertiseHelper.SendAdvertise(data);
        }

        public void Configure(int channel) {
            var intent = new Android.Content.Intent(this, typeof(Ble1571ConfigureActivity));
            intent.PutExtra(Parameters.DeviceId, Device.Id);
            intent.PutExtra(Parameters.DeviceChannel, channel);
            // Passes the encoder's key id, so this works only after UpdateDeviceData has built the
            // encoder.
            intent.PutExtra(Parameters.KeyId, encoder.Key.Id);
            StartActivity(intent);
        }

        public void AssociateMaster() {
            var intent = new Android.Content.Intent(this, typeof(BleDeviceSetupActivity));
            intent.PutExtra(Parameters.DeviceId, Device.Id);
            StartActivity(intent);
        }

        public void AssociateButton(int channel) {
            var intent = new Android.Content.Intent(this, typeof(DeviceButtonsActivity));
            intent.PutExtra(Parameters.DeviceId, Device.Id);
            intent.PutExtra(Parameters.DeviceChannel, channel);
            StartActivity(intent);
        }

        public async void UpdateDeviceName(string name) {
            Device.Name = name;
            using (var db = Platform.GetDatabase(this))
                await db.UpdateDevice(Device);
            UpdateUI();
            Android.Widget.Toast.MakeText(this, Resource.String.activity_overview_settings_saved, Android.Widget.ToastLength.Short).Show();
        }

        public async void RemoveDevice() {
            // Deletes the local record only. Nothing is sent to the device.
            using (var db = Platform.GetDatabase(this)) await db.DeleteDevice(Device.Id);
            Finish();
        }

        public async void ResetDevice() {
            ShowBusy(Resource.String.activity_working_data);
            // Command 0x52 with an empty argument array. The transaction writes it without
            // checking a reply.
            var data = await encoder.EncodeCommand(0x52, new byte[0], 32);
            btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo).ToUUID())
                .OnConnect(() => {
                    ShowBusy(Resource.String.activity_resetting_device);
                })
                .Write(BleDeviceData.UuidCommands.ToUUID(), data, null);
            try {
                await btm.Start();
            }
            catch (Exception e) {
                ShowError(Resource.String.error_communicating_with_device, e);
            }
            finally {
                btm = null;
            }
            // This runs after the transaction whether it succeeded or threw, so the record is
            // deleted and the screen closed in both cases.
            using (var db = Platform.GetDatabase(this)) await db.DeleteDevice(Device.Id);
            Finish();
        }

        public void EditScenario(ScenarioInfo scenario) {
            var intent = new Android.Content.Intent(this, typeof(ScenarioActivity));
            intent.PutExtra(Parameters.DeviceId, Device.Id);
            intent.PutExtra(Parameters.ScenarioIndex, scenario.Scenario.Index);
            StartActivity(intent);
        }

        public async Task DeleteScenario(ScenarioInfo scenario) {
            ShowBusy(Resource.String.activity_working_data);
            // A 21-byte argument block that is all zero except the last byte, which holds the
            // scenario index. For example, index 3 gives twenty zero bytes followed by 0x03.
            var scenarioArgs = new byte[21];
            scenarioArgs[scenarioArgs.Length - 1] = (byte)scenario.Scenario.Index;
            var data = await encoder.EncodeCommand(0x64, scenarioArgs, 32);
            btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo).ToUUID())
                .OnConnect(() => {
                    ShowBusy(Resource.String.activity_resetting_device);
                })
                .Write(BleDeviceData.UuidCommands.ToUUID(), data, null)
                .Check(BleDeviceData.UuidCommands.ToUUID(), (b) => {
                    return b[0] == 0x00;
                });
            try {
                await btm.Start();
                // This is reached only if Start did not throw, so a failed device write leaves the
                // local scenario and the list unchanged.
                using (var db = Platform.GetDatabase(this)) {
                    await db.DeleteScenario(scenario.Scenario.Id);
                    scenarios = await db.ListScenariosByDeviceHandle(Device.Handle, 8);
                }
                UpdateFragment(2);
            }
            catch (Exception e) {
                ShowError(Resource.String.error_communicating_with_device, e);
            }
            finally {
                btm = null;
            }
            // Runs on both success and failure, because the catch block does not rethrow.
            HideBusy();
        }

        /// <summary>
        /// Caches up to three fragments by position, creating each one lazily in GetItem and
        /// dropping it in DestroyItem. UpdateFragment therefore reaches the cached instance instead
        /// of making a new one while it is alive.
        /// </summary>
        class PagerAdapter : FragmentStatePagerAdapter {
            readonly Ble1571OverviewActivity activity;
            readonly Android.Support.V4.App.Fragment[] fragments;
            public PagerAdapter(Ble1571OverviewActivity activity)
                : base(activity.SupportFragmentManager) {
                this.activity = activity;
                fragments = new Android.Support.V4.App.Fragment[3];
            }

            /// <summary>
            /// Count is evaluated on each call, so the number of tabs follows HasMasterKey.
            /// </summary>
            public override int Count => activity.HasMasterKey ? 3 : 1;

            public override Android.Support.V4.App.Fragment GetItem(int position) {
                var frag = fragments[position];
                if (frag == null) {
                    switch (position) {
                        case 0:
                            frag = new Ble1571OverviewFragment();
                            frag.Arguments = new Bundle();
                            // The channel page is always channel 1 (position 0 + 1).
                            frag.Arguments.PutInt(Parameters.DeviceChannel, position + 1);
                            break;

                        case 1:
                            frag = new Ble1571OverviewDeviceFragment();
                            break;

                        case 2:
                            frag = new Ble1571OverviewScenarioFragment();
                            break;
                    }
                    fragments[position] = frag;
                }
                return frag;
            }

            public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) {
                base.DestroyItem(container, position, @object);
                // Clears the slot so a later GetItem builds a new fragment instead of returning a
                // destroyed one.
                fragments[position] = null;
            }

            public override Java.Lang.ICharSequence GetPageTitleFormatted(int position) {
                switch (position) {
                    case 0:
                        // The channel tab title fills the number 1 into the format resource.
                        return new Android.Text.SpannableString(string.Format(activity.Resources.GetString(Resource.String.tab_title_channel), 1));

                    case 1:
                        return new Android.Text.SpannableString(activity.Resources.GetString(Resource.String.tab_title_device));

                    case 2:
                        return new Android.Text.SpannableString(activity.Resources.GetString(Resource.String.tab_title_scenarios));

                }
                // Any position other than 0, 1 or 2 throws.
                throw new InvalidOperationException("invalid position: " + position);
            }
        }
    }
}
