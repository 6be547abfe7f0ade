using System;
using System.Collections.Generic;
using System.Threading.Tasks;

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
    /// Activity for the 8402 two-channel timer: one page per channel.
    /// </summary>
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class NfcConfigure8402Activity : NfcConfigureActivityBase, IConfigurationManager
    {
        private ViewPager pager;
        private Device8402Data deviceData;

        protected override int Page0Offset
        {
            get { return Device8402Data.ReadOffset; }
        }

        // The 8402 keeps no clock.
        protected override bool HasTimeSync
        {
            get { return false; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            using (var platform = new Platform(this))
            {
                DeviceInfo = LanviVex.GetDevice(platform, "8402");
                deviceData = new Device8402Data();

                var data = Intent.GetByteArrayExtra(Parameters.DeviceData);
                if (data != null)
                    deviceData.SetConfigBytes(data, Intent.GetIntExtra(Parameters.DeviceFirmwareVersion, Device8402Data.DefaultFirmwareVersion));

                DeviceConfiguration = ParcelableDeviceConfiguration.GetDeviceConfiguration(Intent.Extras, Parameters.DeviceConfiguration, isOptional: true);
                if (DeviceConfiguration != null)
                    deviceData.SetConfigBytes(DeviceConfiguration.Data, null);
            }

            // The 1281 layout holds the same toolbar, write button and pager.
            SetContentView(Resource.Layout.activity_device_nfc_configure1281);

            Title = string.Format(Resources.GetString(Resource.String.device_configure_title), DeviceInfo.Name);

            var button = FindViewById<Button>(Resource.Id.configure1251_button);
            button.Text = string.Format(Resources.GetString(Resource.String.device_button_write), DeviceInfo.Name);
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

        protected override async Task ExecuteNfcAction(Tag tag, NfcDataDevice device, NfcAction action)
        {
            var pageAddress = new byte[] { 0x00, (byte)(Device8402Data.WriteOffset / 4) };

            var data = deviceData.GetConfigBytes(NfcCommand.UpdateParameters, DevicePin);
            Platform.Debug("Send = " + data.EncodeHexString(" "));
            NfcVCommands.SendWriteMultipleBlocksReverse(tag, pageAddress, data, device);

            await Task.Delay(1000);
            ShowCompleteProgressDialog();
        }

        protected override byte[] GetDeviceConfigurationData()
        {
            return deviceData.GetConfigBytes(NfcCommand.None, null);
        }

        /// <summary>
        /// Reads only the visible page into deviceData, as the other NFC screens do.
        /// </summary>
        public override void NotifyConfigurationChanged()
        {
            (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure8402ChannelFragment>(pager.CurrentItem)?.UpdateConfiguration(deviceData);
        }

        private class PagerAdapter : FragmentStatePagerAdapter
        {
            private readonly NfcConfigure8402Activity mActivity;
            private readonly Dictionary<int, Fragment> mFragments;

            public PagerAdapter(NfcConfigure8402Activity activity)
                : base(activity.SupportFragmentManager)
            {
                mActivity = activity;
                mFragments = new Dictionary<int, Fragment>();
            }

            public override int Count
            {
                get { return 2; }
            }

            public override Fragment GetItem(int position)
            {
                var fragment = new NfcConfigure8402ChannelFragment();
                fragment.Arguments = new Bundle();
                fragment.Arguments.PutInt(Parameters.DeviceChannel, position + 1);
                fragment.Arguments.PutByteArray(Parameters.DeviceData, mActivity.deviceData.GetConfigBytes(NfcCommand.None, null));
                mFragments[position] = fragment;

                return fragment;
            }

            public override void DestroyItem(Android.Views.ViewGroup container, int position, Java.Lang.Object @object)
            {
                base.DestroyItem(container, position, @object);
                mFragments.Remove(position);
            }

            public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
            {
                return new SpannableString(mActivity.Resources.GetString(position == 0 ? Resource.String.timer_channel_1 : Resource.String.timer_channel_2));
            }

            public T GetFragment<T>(int position) where T : Fragment
            {
                Fragment fragment;
                if (!mFragments.TryGetValue(position, out fragment))
                    return null;

                return (T)fragment;
            }
        }
    }

    /// <summary>
    /// One channel: function, the two times with their scales, count mode, pause and reset. A time
    /// is set through NfcConfigure8402TimeDialogFragment, which reports back through SetTime.
    /// </summary>
    public class NfcConfigure8402ChannelFragment : ConfigurationFragment
    {
        private int channel;
        private ConfigurationSpinner mFunction;
        private TimeValue mT1;
        private TimeValue mT2;
        private ConfigurationCheckbox mCountMode;
        private ConfigurationCheckbox mPause;
        private ConfigurationCheckbox mReset;

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
        {
            var rootView = base.OnCreateView(inflater, container, savedInstanceState);

            channel = Arguments.GetInt(Parameters.DeviceChannel);
            var config = new Device8402Data(Arguments.GetByteArray(Parameters.DeviceData), Device8402Data.DefaultFirmwareVersion);
            bool first = channel == 1;

            mFunction = new ConfigurationSpinner(Activity)
            {
                Title = Resources.GetString(Resource.String.device_8402_function),
                EntriesReference = Resource.Array.device_8402_functions,
                Position = (first ? config.Ch1Function : config.Ch2Function) - 1
            };
            AddConfigurationView(mFunction);

            mT1 = new TimeValue(Activity, 1, first ? config.Ch1Scale1 : config.Ch2Scale1, first ? config.Ch1T1 : config.Ch2T1) { Title = Resources.GetString(Resource.String.device_8402_time1) };
            AddConfigurationView(mT1);
            mT2 = new TimeValue(Activity, 2, first ? config.Ch1Scale2 : config.Ch2Scale2, first ? config.Ch1T2 : config.Ch2T2) { Title = Resources.GetString(Resource.String.device_8402_time2) };
            AddConfigurationView(mT2);

            mCountMode = new ConfigurationCheckbox(Activity) { Title = Resources.GetString(Resource.String.device_8402_count_mode), Checked = (first ? config.Ch1CountMode : config.Ch2CountMode) == 1 };
            AddConfigurationView(mCountMode);
            mPause = new ConfigurationCheckbox(Activity) { Title = Resources.GetString(Resource.String.device_8402_pause), Checked = (first ? config.Ch1Pause : config.Ch2Pause) == 1 };
            AddConfigurationView(mPause);
            mReset = new ConfigurationCheckbox(Activity) { Title = Resources.GetString(Resource.String.reset), Checked = (first ? config.Ch1Reset : config.Ch2Reset) == 1 };
            AddConfigurationView(mReset);

            return rootView;
        }

        /// <summary>
        /// Called by the time dialog: time is 1 or 2, mode the time scale, value in tenths of a
        /// second.
        /// </summary>
        public void SetTime(int time, int mode, int value)
        {
            (time == 1 ? mT1 : mT2).Set(mode, value);
        }

        public void UpdateConfiguration(Device8402Data config)
        {
            if (channel == 1)
            {
                config.Ch1Function = mFunction.Position + 1;
                config.Ch1Scale1 = mT1.Scale;
                config.Ch1T1 = mT1.Tenths;
                config.Ch1Scale2 = mT2.Scale;
                config.Ch1T2 = mT2.Tenths;
                config.Ch1CountMode = mCountMode.Checked ? 1 : 0;
                config.Ch1Pause = mPause.Checked ? 1 : 0;
                config.Ch1Reset = mReset.Checked ? 1 : 0;
            }
            else
            {
                config.Ch2Function = mFunction.Position + 1;
                config.Ch2Scale1 = mT1.Scale;
                config.Ch2T1 = mT1.Tenths;
                config.Ch2Scale2 = mT2.Scale;
                config.Ch2T2 = mT2.Tenths;
                config.Ch2CountMode = mCountMode.Checked ? 1 : 0;
                config.Ch2Pause = mPause.Checked ? 1 : 0;
                config.Ch2Reset = mReset.Checked ? 1 : 0;
            }
        }

        private class TimeValue : ConfigurationValue
        {
            private readonly int time;

            public TimeValue(Android.Content.Context context, int time, int scale, int tenths) : base(context)
            {
                this.time = time;
                Scale = scale;
                Tenths = tenths;
                Value = TimeSpan.FromMilliseconds(tenths * 100).ToString(@"h\:mm\:ss\.f");
            }

            public int Scale { get; private set; }

            public int Tenths { get; private set; }

            public void Set(int scale, int tenths)
            {
                Scale = scale;
                Tenths = tenths;
                Value = TimeSpan.FromMilliseconds(tenths * 100).ToString(@"h\:mm\:ss\.f");
            }

            public override void Activate()
            {
                var dialog = NfcConfigure8402TimeDialogFragment.Create(Title, time, Scale, Tenths);
                dialog.SetTargetFragment(Fragment, 0);
                dialog.Show(Fragment.FragmentManager, "dialog");
            }
        }
    }
}
