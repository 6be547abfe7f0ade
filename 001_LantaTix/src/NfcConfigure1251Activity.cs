/*
 * Lets the user edit a 1251 device's settings on a tabbed pager and write them to the device over
 * NFC. OnCreate builds one Device1251Data from the intent's raw bytes and any parcelable
 * configuration, and the pager adapter gives each page a serialised copy of it. A general page
 * edits time-zone and daily/weekly programming settings, and each schedule page edits one timer
 * state. When a page reports a change, NotifyConfigurationChanged copies only the visible page's
 * values back into deviceData. ExecuteNfcAction stamps a clock value into deviceData and writes
 * either a calendar update or a program update to the tag.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Android.Text;
using Java.Util;
using Android.Nfc;
using VelveRio.Nfc;

using LantaTix.Common;
using LantaTix.Configurations;

using Fragment = AndroidX.Fragment.App.Fragment;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class NfcConfigure1251Activity : NfcConfigureActivityBase, IConfigurationManager
    {
        private ViewPager pager;
        /// <summary>
        /// The activity's single working copy of the settings. Fragments only receive byte copies
        /// of it and change it only through their UpdateConfiguration methods, so anything not
        /// copied back is lost on write.
        /// </summary>
        private Device1251Data deviceData;

        protected override int Page0Offset
        {
            get { return Device1251Data.ReadOffset; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The Platform instance is needed only for the device lookup and is disposed at the
            // end of this block.
            using (var platform = new Platform(this))
            {
                DeviceInfo = LanviVex.GetDevice(platform, "1251");
                deviceData = new Device1251Data();

                var data = Intent.GetByteArrayExtra(Parameters.DeviceData);
                if (data != null)
                    deviceData.SetConfigBytes(data);

                // This is applied after the raw byte extra, so when both extras are present the
                // parcelable configuration's bytes are the last ones set; isOptional means a
                // missing extra yields null instead of failing.
                DeviceConfiguration = ParcelableDeviceConfiguration.GetDeviceConfiguration(Intent.Extras, Parameters.DeviceConfiguration, isOptional: true);
                if (DeviceConfiguration != null)
                    deviceData.SetConfigBytes(DeviceConfiguration.Data);
            }

            SetContentView(Resource.Layout.activity_device_nfc_configure1251);

            // Set up some other elements
            Title = string.Format(Resources.GetString(Resource.String.device_configure_title), DeviceInfo.Name);

            var button = FindViewById<Button>(Resource.Id.configure1251_button);
            button.Text = string.Format(Resources.GetString(Resource.String.device_button_write), DeviceInfo.Name);
            // The click does nothing but create and show the NFC progress dialog.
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
        /// The device clock is derived in one of two ways. If a sync offset was chosen, the local
        /// offset is removed and the chosen one applied; otherwise the phone's local time is used.
        /// Either way it is stored in deviceData before the bytes are built, so both commands carry
        /// it.
        /// </summary>
        protected override async Task ExecuteNfcAction(Tag tag, NfcDataDevice device, NfcAction action)
        {
            var pageAddress = new byte[] { 0x00, (byte)(Device1281Data.WriteOffset / 4) };

            if (deviceData.SyncOffset != null)
            {
                // GetOffset returns milliseconds from UTC at this instant, including daylight
                // saving. For example, a phone at +120 minutes with SyncOffset 60 gives
                // DateTime.Now.AddMinutes(-60).
                var currentOffset = Java.Util.TimeZone.Default.GetOffset(Calendar.Instance.TimeInMillis) / (60 * 1000);
                deviceData.DateAndTime = DateTime.Now.AddMinutes((double)deviceData.SyncOffset - currentOffset);
            }
            else
            {
                deviceData.DateAndTime = DateTime.Now;
            }

            if (action == NfcAction.SyncDateAndTime)
            {
                // The calendar update is built with a null PIN, while the program update below
                // uses DevicePin.
                var data = deviceData.GetConfigBytes(NfcCommand.UpdateCalendar, null);
                Platform.Debug("Send = " + data.EncodeHexString(" "));
                NfcVCommands.SendWriteMultipleBlocksReverse(tag, pageAddress, data, device);
            }
            else
            {
                // ProgramIndex 0 is daily; any other value selects weekly.
                var command = deviceData.ProgramIndex == 0 ? NfcCommand.UpdateProgDaily : NfcCommand.UpdateProgWeekly;
                var data = deviceData.GetConfigBytes(command, DevicePin);
                Platform.Debug("Send = " + data.EncodeHexString(" "));
                NfcVCommands.SendWriteMultipleBlocksReverse(tag, pageAddress, data, device);
            }

            // The progress dialog is switched to its completed state only after a one-second pause
            // following the write call.
            await Task.Delay(1000);
            ShowCompleteProgressDialog();
        }

        /// <summary>
        /// Serialises the settings with no command and no PIN, the same form used to seed every
        /// pager fragment.
        /// </summary>
        protected override byte[] GetDeviceConfigurationData()
        {
            return deviceData.GetConfigBytes(NfcCommand.None, null);
        }

        /// <summary>
        /// Pulls values only from the fragment at the current pager position. Other pages keep
        /// their edits in their views until they become current and report a change. A fragment not
        /// yet tracked by the adapter is skipped silently.
        /// </summary>
        public override void NotifyConfigurationChanged()
        {
            if (pager.CurrentItem == 0)
            {
                var fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure1251GeneralFragment>(pager.CurrentItem);
                if (fragment != null)
                {
                    // The mode is read before the fragment writes its values so that a change of
                    // ProgramIndex can be detected. The replacement adapter also rebuilds every
                    // page from the updated bytes.
                    var prevWeekly = deviceData.IsProgramWeekly;
                    fragment.UpdateConfiguration(deviceData);

                    // Switching between daily and weekly programming changes the pages, so recreate the adapter
                    if (prevWeekly != deviceData.IsProgramWeekly)
                        FindViewById<ViewPager>(Resource.Id.configure1251_pager).Adapter = new PagerAdapter(this);
                }
            }
            else
            {
                // Any position other than 0 is a schedule page, which writes its timer state into
                // the Program slot for its day.
                var fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure1251ScheduleFragment>(pager.CurrentItem);
                if (fragment != null)
                    fragment.UpdateConfiguration(deviceData);
            }
        }

        /// <summary>
        /// Builds pages on demand from deviceData and tracks the live fragments by position, so the
        /// activity can reach the one currently shown.
        /// </summary>
        private class PagerAdapter : FragmentStatePagerAdapter
        {
            private readonly NfcConfigure1251Activity mActivity;
            /// <summary>
            /// Position-to-fragment map filled in GetItem and emptied in DestroyItem; it holds only
            /// fragments the adapter currently keeps.
            /// </summary>
            private readonly Dictionary<int, Fragment> mFragments;

            public PagerAdapter(NfcConfigure1251Activity activity)
                : base(activity.SupportFragmentManager)
            {
                mActivity = activity;
                mFragments = new Dictionary<int, Fragment>();
            }

            public override int Count
            {
                // In weekly mode there are eight pages: the general page plus seven day pages. In
                // daily mode there are two: the general page and one schedule page.
                get { return mActivity.deviceData.IsProgramWeekly ? 8 : 2; }
            }

            public override Fragment GetItem(int position)
            {
                Fragment fragment;
                if (position == 0)
                    fragment = new NfcConfigure1251GeneralFragment();
                else
                    fragment = new NfcConfigure1251ScheduleFragment();

                fragment.Arguments = new Bundle();
                // Each fragment gets a snapshot taken at creation time. Later changes to
                // deviceData reach an existing page only if the adapter is recreated.
                fragment.Arguments.PutByteArray(Parameters.DeviceData, mActivity.deviceData.GetConfigBytes(NfcCommand.None, null));

                // In daily mode the single schedule page edits Program[0]. In weekly mode position
                // N edits Program[N], so positions 1 to 7 map to Program[1] to Program[7].
                if (position > 0)
                {
                    if (!mActivity.deviceData.IsProgramWeekly)
                        fragment.Arguments.PutInt(NfcConfigure1251ScheduleFragment.ParameterDay, 0);
                    else
                        fragment.Arguments.PutInt(NfcConfigure1251ScheduleFragment.ParameterDay, position);
                }

                // Overwrites any earlier entry for the same position, so the map always points at
                // the most recently created fragment.
                mFragments[position] = fragment;
                return fragment;
            }

            public override void DestroyItem(Android.Views.ViewGroup container, int position, Java.Lang.Object objectValue)
            {
                base.DestroyItem(container, position, objectValue);
                // Removing the entry makes GetFragment return null for pages the pager has
                // released.
                mFragments.Remove(position);
            }

            public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
            {
                if (position == 0)
                {
                    return new SpannableString(
                        mActivity.Resources.GetString(Resource.String.device_configure_general));
                }
                else if (!mActivity.deviceData.IsProgramWeekly)
                {
                    return new SpannableString(
                        mActivity.Resources.GetString(Resource.String.device_configure_schedule));
                }
                else
                {
                    // Day pages start at position 1, so position 1 takes element 0 of the
                    // days-of-week array.
                    return new SpannableString(
                        mActivity.Resources.GetStringArray(Resource.Array.device_configure_schedule_days_of_week)[position - 1]);
                }
            }

            /// <summary>
            /// Returns null for positions with no live fragment. The cast is unchecked, so asking
            /// for the wrong fragment type at a position throws InvalidCastException.
            /// </summary>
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
    /// Shows the sync time zone, legal time zone and programming mode, initialised from the byte
    /// snapshot in its arguments. An absent snapshot falls back to a default Device1251Data.
    /// </summary>
    public class NfcConfigure1251GeneralFragment : ConfigurationFragment
    {
        private ConfigurationTz mSyncTz;
        private ConfigurationSpinner mLegalTimeZone;
        private ConfigurationSpinner mProgramming;

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
        {
            var rootView = base.OnCreateView(inflater, container, savedInstanceState);

            var data = Arguments.GetByteArray(Parameters.DeviceData);
            var config = data != null ? new Device1251Data(data) : new Device1251Data();

            // The sync time-zone picker always starts at position 0 and is not read from the
            // stored configuration.
            mSyncTz = new ConfigurationTz(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_synctz),
                NullEntry = Resources.GetString(Resource.String.device_sync_current_tz),
                Position = 0
            };

            AddConfigurationView(mSyncTz);

            mLegalTimeZone = new ConfigurationSpinner(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_legal_time_zone),
                EntriesReference = Resource.Array.device_configure_time_zones,
                Position = config.LegalTimeZoneIndex
            };

            AddConfigurationView(mLegalTimeZone);

            mProgramming = new ConfigurationSpinner(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_programming),
                EntriesReference = Resource.Array.device_configure_programming,
                Position = config.IsProgramWeekly ? 1 : 0
            };

            AddConfigurationView(mProgramming);

            return rootView;
        }

        /// <summary>
        /// Copies the three spinner selections into the given configuration. ProgramIndex receives
        /// the raw spinner position.
        /// </summary>
        public void UpdateConfiguration(Device1251Data config)
        {
            config.LegalTimeZoneIndex = mLegalTimeZone.Position;
            config.ProgramIndex = mProgramming.Position;
            config.SyncOffset = mSyncTz.TzOffset;
        }
    }

    /// <summary>
    /// Edits the timer state of one program day, which it picks from its arguments. It reports
    /// edits, copy and paste to the hosting context when that context implements
    /// IDeviceConfigurationManager.
    /// </summary>
    public class NfcConfigure1251ScheduleFragment : Fragment
    {
        public static readonly string ParameterDay = "com.zentavik.Toolbox.NfcConfigure125xScheduleFragment.Day";
        public static readonly string ParameterState = "com.zentavik.Toolbox.NfcConfigure125xScheduleFragment.State";
        public static readonly string ParameterPasteState = "com.zentavik.Toolbox.NfcConfigure125xScheduleFragment.PasteState";

        private IDeviceConfigurationManager mManager;
        private int mDay;

        public override void OnAttach(Android.Content.Context context)
        {
            base.OnAttach(context);
            // mManager stays null if the context does not implement the interface. The event
            // handlers below call it without a check.
            mManager = context as IDeviceConfigurationManager;
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
        {
            var rootView = inflater.Inflate(Resource.Layout.activity_device_nfc_configure1251_schedule, container, false);

            if (Arguments != null)
            {
                // A missing day argument defaults to 0, the daily slot.
                mDay = Arguments.GetInt(ParameterDay, 0);

                var data = Arguments.GetByteArray(Parameters.DeviceData);
                if (data != null)
                    UpdateView(rootView, new Device1251Data(data), mDay);
            }

            // This runs after the argument-based setup, so a saved timer state replaces the one
            // from the snapshot.
            if (savedInstanceState != null)
                UpdateView(rootView, savedInstanceState.GetLong(ParameterState, 0));

            var timerView = rootView.FindViewById<Timer48View>(Resource.Id.timer);

            timerView.EditModeChanged += (sender, e) =>
            {
                var editMode = (sender as Timer48View).IsEditMode;
                // Swiping is locked while the timer is being edited. Leaving edit mode unlocks it
                // and triggers the copy back into deviceData.
                Activity.FindViewById<LockableViewPager>(Resource.Id.configure1251_pager).IsLocked = editMode;
                if (!editMode)
                    mManager.NotifyConfigurationChanged();
            };

            // Copy stores only this page's timer state in the manager's paste bundle, where any
            // other schedule page can paste it.
            timerView.CopyInvoked += (sender, e) =>
            {
                var bundle = new Bundle();
                bundle.PutLong(ParameterPasteState, (sender as Timer48View).GetState());
                mManager.SetPasteBundle(bundle);
            };

            // Paste does nothing when nothing has been copied. Otherwise it applies the stored
            // state and immediately commits it to deviceData.
            timerView.PasteInvoked += (sender, e) =>
            {
                var bundle = mManager.PasteBundle;
                if (bundle != null)
                {
                    (sender as Timer48View).SetState(bundle.GetLong(ParameterPasteState, 0));
                    mManager.NotifyConfigurationChanged();
                }
            };

            return rootView;
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // Saves the current timer state so the restore path in OnCreateView can reapply it
            // after recreation.
            outState.PutLong(ParameterState, View.FindViewById<Timer48View>(Resource.Id.timer).GetState());
        }

        private static void UpdateView(Android.Views.View view, Device1251Data config, int day)
        {
            // Loads the timer state for the given day index from the configuration's Program
            // array.
            UpdateView(view, config.Program[day]);
        }

        private static void UpdateView(Android.Views.View view, long state)
        {
            view.FindViewById<Timer48View>(Resource.Id.timer).SetState(state);
        }

        public void UpdateConfiguration(Device1251Data config)
        {
            // Writes this page's timer state into the Program slot it was created for.
            config.Program[mDay] = View.FindViewById<Timer48View>(Resource.Id.timer).GetState();
        }
    }
}
