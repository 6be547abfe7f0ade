/*
 * Lets the user edit the two channel configurations of an 8402 device and write them to its tag
 * over NFC. The activity builds one shared Device8402Data from the intent's bytes. A configuration
 * passed under DeviceConfiguration is applied after them, so its bytes win. The activity gives
 * each channel page a byte copy of that data. Each page keeps its own fields and copies them back
 * into the shared data through UpdateConfiguration when the activity's NotifyConfigurationChanged
 * runs. CheckFirmwareVersion grades the chosen functions against the firmware page.
 * ExecuteNfcAction serializes the shared data with the update command and the PIN and writes it to
 * the tag block by block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using Android.Widget;
using Android.Text;
using Android.Nfc;
using VelveRio.Nfc;

using LantaTix.Common;
using LantaTix.Configurations;

using Fragment = AndroidX.Fragment.App.Fragment;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    /// <summary>
    /// Activity for the 8402 device: one page per channel. The device has no clock, so the only
    /// action is sending the configuration.
    /// </summary>
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class NfcConfigure8402Activity : NfcConfigureActivityBase, IConfigurationManager
    {
        /// <summary>
        /// Its adapter tracks which pages are live, so NotifyConfigurationChanged can find the
        /// visible one.
        /// </summary>
        private ViewPager pager;
        /// <summary>
        /// The single configuration that the write and GetDeviceConfigurationData read; pages only
        /// hold copies of it and push their fields back into it.
        /// </summary>
        private Device8402Data deviceData;

        protected override int Page0Offset
        {
            get { return Device8402Data.ReadOffset; }
        }

        protected override int FirmwarePageOffset
        {
            get { return Device8402Data.FirmwareVersionPageOffset; }
        }

        protected override bool HasTimeSync
        {
            get { return false; }
        }

        protected override bool SkipNfcDialogOnExplicitSend
        {
            get { return true; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            using (var platform = new Platform(this))
            {
                DeviceInfo = LanviVex.GetDevice(platform, "8402");
                deviceData = new Device8402Data();

                // Intent bytes are decoded for the firmware version passed with them, or for the
                // default version when none is passed.
                var data = Intent.GetByteArrayExtra(Parameters.DeviceData);
                if (data != null)
                    deviceData.SetConfigBytes(data, Intent.GetIntExtra(Parameters.DeviceFirmwareVersion, Device8402Data.DefaultFirmwareVersion));

                // Applied second, so a passed configuration's bytes replace those taken from the
                // intent; they are decoded with null in place of a firmware version.
                DeviceConfiguration = ParcelableDeviceConfiguration.GetDeviceConfiguration(Intent.Extras, Parameters.DeviceConfiguration, isOptional: true);
                if (DeviceConfiguration != null)
                    deviceData.SetConfigBytes(DeviceConfiguration.Data, null);
            }

            // The 1281 layout holds the same toolbar, write button and pager.
            SetContentView(Resource.Layout.activity_device_nfc_configure1281);

            Title = string.Format(Resources.GetString(Resource.String.device_configure_title), DeviceInfo.Name);

            var button = FindViewById<Button>(Resource.Id.configure1251_button);
            button.Text = string.Format(Resources.GetString(Resource.String.device_button_write), DeviceInfo.Name);
            // The click only opens the progress dialog and writes nothing itself.
            button.Click += (sender, e) =>
            {
                NfcProgressDialog = new NfcProgressDialogFragment();
                NfcProgressDialog.Show(SupportFragmentManager, "dialog-nfc-progress");
            };

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);

            FindViewById<PagerTabStrip>(Resource.Id.pager_tab_strip)
                .SetTabIndicatorColorResource(Resource.Color.lantatixYellow);

            pager = FindViewById<ViewPager>(Resource.Id.configure1251_pager);
            pager.Adapter = new PagerAdapter(this);
        }

        /// <summary>
        /// A function newer than the device's firmware stops the write; CE, which the earlier
        /// firmware also runs, only warns.
        /// </summary>
        protected override int CheckFirmwareVersion(byte[] page, out string errorMessage)
        {
            errorMessage = null;

            var firmwareVersion = Device8402Data.GetFirmwareVersion(page);
            // The result is 0 when every function is supported, 1 when a function is too new but
            // runs on earlier firmware, and 2 when it is too new and does not. Because of level >=
            // result, the message follows the highest level and, on a tie, the later channel.
            // Example: Ch1 too new but compatible (1), Ch2 too new and not (2) gives 2 with Ch2's
            // function tag.
            var result = 0;
            foreach (var code in new[] { deviceData.Ch1Function, deviceData.Ch2Function })
            {
                // The stored code is mapped to an entry of the function list valid for this
                // firmware, and that entry's own minimum version is then compared.
                var function = Device8402Function.ById[Device8402Function.GetFunctionIndex(code, firmwareVersion)];
                if (Device8402Function.GetMinimumFirmwareVersion(function) <= firmwareVersion)
                    continue;

                var level = Device8402Function.IsCompatibleWithPreviousFirmware(code) ? 1 : 2;
                if (level >= result)
                {
                    result = level;
                    errorMessage = string.Format(Resources.GetString(Resource.String.device_8402_firmware_function), function.Tag);
                }
            }

            return result;
        }

        protected override async Task ExecuteNfcAction(Tag tag, NfcDataDevice device, NfcAction action)
        {
            // A block number, high byte first as NfcVCommands expects. WriteOffset is a byte
            // offset and blocks are four bytes, so a byte offset of 16 would give block 4.
            var pageAddress = new byte[] { 0x00, (byte)(Device8402Data.WriteOffset / 4) };

            // NfcVCommands writes these bytes last block first, so the first block, which carries
            // the command, lands after the rest.
            var data = deviceData.GetConfigBytes(NfcCommand.UpdateParameters, DevicePin);
            Platform.Debug("Send = " + data.EncodeHexString(" "));
            NfcVCommands.SendWriteMultipleBlocksReverse(tag, pageAddress, data, device);

            await Task.Delay(1000);
            ShowCompleteProgressDialog();
        }

        protected override byte[] GetDeviceConfigurationData()
        {
            // The same serialization the page snapshots use: no command and no PIN.
            return deviceData.GetConfigBytes(NfcCommand.None, null);
        }

        /// <summary>
        /// Reads only the visible page into deviceData; the other page pushed its edits when they
        /// were made.
        /// </summary>
        public override void NotifyConfigurationChanged()
        {
            // A page that has been destroyed is absent from the adapter's map, so GetFragment
            // returns null and nothing is read.
            var fragment = (pager.Adapter as PagerAdapter).GetFragment(pager.CurrentItem);
            if (fragment != null)
                fragment.UpdateConfiguration(deviceData);
        }

        /// <summary>
        /// Keeps a position-to-fragment map of live pages, filled in GetItem and cleared in
        /// DestroyItem, which is how the activity reaches the visible page.
        /// </summary>
        private class PagerAdapter : FragmentStatePagerAdapter
        {
            private readonly NfcConfigure8402Activity mActivity;
            private readonly Dictionary<int, NfcConfigure8402ChannelFragment> mFragments;

            public PagerAdapter(NfcConfigure8402Activity activity)
                : base(activity.SupportFragmentManager)
            {
                mActivity = activity;
                mFragments = new Dictionary<int, NfcConfigure8402ChannelFragment>();
            }

            public override int Count
            {
                get { return 2; }
            }

            /// <summary>
            /// Page n edits channel n + 1, from a byte snapshot of deviceData taken at creation.
            /// </summary>
            public override Fragment GetItem(int position)
            {
                var fragment = new NfcConfigure8402ChannelFragment();
                fragment.Arguments = new Bundle();
                // The snapshot is taken each time a page is created, so a page rebuilt after the
                // other page pushed its edits into deviceData shows those edits too.
                fragment.Arguments.PutByteArray(Parameters.DeviceData, mActivity.deviceData.GetConfigBytes(NfcCommand.None, null));
                fragment.Arguments.PutInt(Parameters.DeviceFirmwareVersion, mActivity.deviceData.FirmwareVersion);
                fragment.Arguments.PutInt(Parameters.DeviceChannel, position + 1);
                // Replaces any earlier entry for the same position.
                mFragments[position] = fragment;

                return fragment;
            }

            public override void DestroyItem(Android.Views.ViewGroup container, int position, Java.Lang.Object @object)
            {
                base.DestroyItem(container, position, @object);
                // Dropping the entry makes GetFragment return null for a page that is no longer
                // live.
                mFragments.Remove(position);
            }

            public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
            {
                // Position 0 is titled channel 1; any other position is titled channel 2.
                return new SpannableString(mActivity.Resources.GetString(position == 0 ? Resource.String.timer_channel_1 : Resource.String.timer_channel_2));
            }

            /// <summary>
            /// Returns null when the page is not live.
            /// </summary>
            public NfcConfigure8402ChannelFragment GetFragment(int position)
            {
                NfcConfigure8402ChannelFragment fragment;
                return mFragments.TryGetValue(position, out fragment) ? fragment : null;
            }
        }
    }

    /// <summary>
    /// One channel of the 8402: function, times T1 and T2 each in its time scale, count mode, pause
    /// and reset. Times are in tenths of a second; a time row is open only when the function takes
    /// that parameter.
    /// </summary>
    public class NfcConfigure8402ChannelFragment : ConfigurationFragment
    {
        /// <summary>
        /// 1 or 2, taken from the arguments, and 1 when the argument is absent.
        /// </summary>
        private int mChannel;
        /// <summary>
        /// Index 0 belongs to T1 and index 1 to T2; each holds a scale code from 1 to 6, the range
        /// FormatTime knows.
        /// </summary>
        private readonly int[] mScales = new int[2];
        /// <summary>
        /// Values in tenths of a second, indexed as mScales.
        /// </summary>
        private readonly int[] mTimes = new int[2];
        private ConfigurationSpinner mFunction;
        private TimeValue[] mTimeValues;
        private ConfigurationCheckbox mCountMode;
        private ConfigurationCheckbox mPause;
        private ConfigurationCheckbox mReset;

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
        {
            var rootView = base.OnCreateView(inflater, container, savedInstanceState);

            mChannel = Arguments.GetInt(Parameters.DeviceChannel, 1);
            var firmwareVersion = Arguments.GetInt(Parameters.DeviceFirmwareVersion, Device8402Data.DefaultFirmwareVersion);
            var data = Arguments.GetByteArray(Parameters.DeviceData);
            // Without data, the page starts from a default Device8402Data.
            var config = data != null ? new Device8402Data(data, firmwareVersion) : new Device8402Data();

            var first = mChannel == 1;
            mScales[0] = first ? config.Ch1Scale1 : config.Ch2Scale1;
            mScales[1] = first ? config.Ch1Scale2 : config.Ch2Scale2;
            mTimes[0] = first ? config.Ch1T1 : config.Ch2T1;
            mTimes[1] = first ? config.Ch1T2 : config.Ch2T2;

            // The stored code becomes a spinner position through the firmware-aware lookup, while
            // UpdateConfiguration turns a position back into a code through ById[position].Code.
            // The spinner entries must therefore follow ById's order.
            var functionIndex = Device8402Function.GetFunctionIndex(first ? config.Ch1Function : config.Ch2Function, firmwareVersion);
            mFunction = new ConfigurationSpinner(Activity)
            {
                Title = Resources.GetString(Resource.String.device_8402_function),
                EntriesReference = Resource.Array.device_8402_functions,
                Position = functionIndex
            };
            AddConfigurationView(mFunction);

            // Row i is open only when the function takes more than i times. With ParameterTCount
            // 1, T1 is open and T2 is disabled; with 0, both rows are disabled. TimeValue numbers
            // its rows from 1.
            mTimeValues = new[] { Resource.String.device_8402_time1, Resource.String.device_8402_time2 }.Select((title, i) => new TimeValue(this, i + 1)
            {
                Title = Resources.GetString(title),
                Value = FormatTime(mScales[i], mTimes[i]),
                Placeholder = "-",
                Disabled = Device8402Function.ById[functionIndex].ParameterTCount <= i
            }).ToArray();
            foreach (var timeValue in mTimeValues)
                AddConfigurationView(timeValue);

            // A box is checked only for a stored 1, and UpdateConfiguration writes back 1 or 0, so
            // any other stored value comes back as 0.
            mCountMode = CreateCheckbox(Resource.String.device_8402_count_mode, first ? config.Ch1CountMode : config.Ch2CountMode);
            mPause = CreateCheckbox(Resource.String.device_8402_pause, first ? config.Ch1Pause : config.Ch2Pause);
            mReset = CreateCheckbox(Resource.String.reset, first ? config.Ch1Reset : config.Ch2Reset);

            return rootView;
        }

        private ConfigurationCheckbox CreateCheckbox(int title, int value)
        {
            var view = new ConfigurationCheckbox(Activity)
            {
                Title = Resources.GetString(title),
                Checked = value == 1
            };
            AddConfigurationView(view);
            return view;
        }

        /// <summary>
        /// Opens only the time rows the chosen function takes.
        /// </summary>
        public override void NotifyConfigurationChanged()
        {
            base.NotifyConfigurationChanged();

            // The spinner position indexes ById directly, as the disabled flags in OnCreateView
            // do, so both rows follow a function change at once.
            var count = Device8402Function.ById[mFunction.Position].ParameterTCount;
            mTimeValues[0].Disabled = count < 1;
            mTimeValues[1].Disabled = count < 2;
        }

        /// <summary>
        /// Called by NfcConfigure8402TimeDialogFragment with the time (1 or 2), its scale and its
        /// value.
        /// </summary>
        public void SetTime(int time, int mode, int value)
        {
            // time is 1 or 2, so time - 1 indexes the arrays; mode is the scale code that
            // FormatTime reads.
            mScales[time - 1] = mode;
            mTimes[time - 1] = value;
            mTimeValues[time - 1].Value = FormatTime(mode, value);
        }

        private void ShowTimeDialog(int time)
        {
            // The dialog starts from this row's current scale and value.
            var dialog = NfcConfigure8402TimeDialogFragment.Create(mTimeValues[time - 1].Title, time, mScales[time - 1], mTimes[time - 1]);
            // The target fragment lets the dialog reach this page to call SetTime.
            dialog.SetTargetFragment(this, 0);
            dialog.Show(FragmentManager, "dialog");
        }

        /// <summary>
        /// Shows the time in the units of its scale, as the time dialog splits it, then the scale.
        /// </summary>
        private string FormatTime(int scale, int value)
        {
            // The value is in tenths. Example: 754 gives 75 seconds, so scale 1 shows 75.4 s,
            // scale 2 shows 75 s, scale 3 shows 1 min 15 s and scale 4 shows 1 min. 45000 gives
            // 4500 seconds, so scale 5 shows 1 h 15 min and scale 6 shows 1 h. Smaller units are
            // cut off, not rounded.
            var seconds = value / 10;
            var s = Resources.GetString(Resource.String.Sec);
            var min = Resources.GetString(Resource.String.min);
            var h = Resources.GetString(Resource.String.Hour);

            string time;
            switch (scale)
            {
                case 1: time = $"{seconds}.{value % 10} {s}"; break;
                case 2: time = $"{seconds} {s}"; break;
                case 3: time = $"{seconds / 60} {min} {seconds % 60} {s}"; break;
                case 4: time = $"{seconds / 60} {min}"; break;
                case 5: time = $"{seconds / 3600} {h} {seconds % 3600 / 60} {min}"; break;
                case 6: time = $"{seconds / 3600} {h}"; break;
                // Any scale outside 1 to 6 gets no text, and the method returns before the scale
                // names are looked up.
                default: return null;
            }

            // The scale-name array starts at scale 1, so entry 0 names scale 1.
            return time + " (" + Resources.GetStringArray(Resource.Array.device_8402_time_scales)[scale - 1] + ")";
        }

        public void UpdateConfiguration(Device8402Data config)
        {
            var function = Device8402Function.ById[mFunction.Position].Code;
            // Only this page's channel is written; the other channel's fields in config are left
            // as they were.
            if (mChannel == 1)
            {
                config.Ch1Function = function;
                config.Ch1Scale1 = mScales[0];
                config.Ch1Scale2 = mScales[1];
                config.Ch1T1 = mTimes[0];
                config.Ch1T2 = mTimes[1];
                config.Ch1CountMode = mCountMode.Checked ? 1 : 0;
                config.Ch1Pause = mPause.Checked ? 1 : 0;
                config.Ch1Reset = mReset.Checked ? 1 : 0;
            }
            else
            {
                config.Ch2Function = function;
                config.Ch2Scale1 = mScales[0];
                config.Ch2Scale2 = mScales[1];
                config.Ch2T1 = mTimes[0];
                config.Ch2T2 = mTimes[1];
                config.Ch2CountMode = mCountMode.Checked ? 1 : 0;
                config.Ch2Pause = mPause.Checked ? 1 : 0;
                config.Ch2Reset = mReset.Checked ? 1 : 0;
            }
        }

        /// <summary>
        /// A time row that opens the 8402 time dialog instead of a text dialog.
        /// </summary>
        private class TimeValue : ConfigurationValue
        {
            private readonly NfcConfigure8402ChannelFragment mOwner;
            /// <summary>
            /// 1 for T1 and 2 for T2, passed on to ShowTimeDialog.
            /// </summary>
            private readonly int mTime;

            public TimeValue(NfcConfigure8402ChannelFragment owner, int time) : base(owner.Activity)
            {
                mOwner = owner;
                mTime = time;
            }

            public override void Activate()
            {
                // A disabled row ignores activation, so no dialog opens for a time the function
                // does not take.
                if (!Disabled)
                    mOwner.ShowTimeDialog(mTime);
            }
        }
    }
}
