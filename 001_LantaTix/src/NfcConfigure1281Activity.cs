/*
 * Lets the user edit a 1281 device's settings on a two-page pager and write them to the device
 * over NFC. OnCreate loads a Device1281Data from the intent extras, and each page receives a
 * serialised copy of it through its arguments. The general page edits the sync and legal time
 * zones. The schedule page edits location, forced on/off times and dawn/dusk offsets, and switches
 * between postal-code and manual coordinate entry. NotifyConfigurationChanged copies only the
 * visible page's values back into deviceData. ExecuteNfcAction then writes either a calendar
 * update or an astro update, both with the device PIN.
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
    public class NfcConfigure1281Activity : NfcConfigureActivityBase, IConfigurationManager
    {
        private ViewPager pager;
        /// <summary>
        /// The activity's working copy of the settings; pages only change it through their
        /// UpdateConfiguration methods.
        /// </summary>
        private Device1281Data deviceData;

        protected override int Page0Offset
        {
            get { return Device1281Data.ReadOffset; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            using (var platform = new Platform(this))
            {
                DeviceInfo = LanviVex.GetDevice(platform, "1281");
                deviceData = new Device1281Data();

                var data = Intent.GetByteArrayExtra(Parameters.DeviceData);
                if (data != null)
                    deviceData.SetConfigBytes(data);

                // Read after the raw byte extra, so its Data is set last when both extras are
                // present. When the extra is absent, the call returns null and it is skipped.
                DeviceConfiguration = ParcelableDeviceConfiguration.GetDeviceConfiguration(Intent.Extras, Parameters.DeviceConfiguration, isOptional: true);
                if (DeviceConfiguration != null)
                    deviceData.SetConfigBytes(DeviceConfiguration.Data);
            }

            SetContentView(Resource.Layout.activity_device_nfc_configure1281);

            // Set up some other elements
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
            // The second address byte is WriteOffset divided by 4; an offset of 0x40, for example,
            // gives 0x10.
            var pageAddress = new byte[] { 0x00, (byte)(Device1281Data.WriteOffset / 4) };

            // When a sync offset was chosen, the local UTC offset in minutes is removed and the
            // chosen one applied. For example, a phone at +60 with SyncOffset 0 is sent
            // DateTime.Now minus 60 minutes.
            if (deviceData.SyncOffset != null)
            {
                var currentOffset = Java.Util.TimeZone.Default.GetOffset(Calendar.Instance.TimeInMillis) / (60 * 1000);
                deviceData.DateAndTime = DateTime.Now.AddMinutes((double)deviceData.SyncOffset - currentOffset);
            }
            else
            {
                deviceData.DateAndTime = DateTime.Now;
            }

            if (action == NfcAction.SyncDateAndTime)
            {
                var data = deviceData.GetConfigBytes(NfcCommand.UpdateCalendar, DevicePin);
                Platform.Debug("Send = " + data.EncodeHexString(" "));
                NfcVCommands.SendWriteMultipleBlocksReverse(tag, pageAddress, data, device);
            }
            else
            {
                // Any action other than a date/time sync sends the astro update, which carries all
                // schedule settings together with the refreshed clock.
                var data = deviceData.GetConfigBytes(NfcCommand.UpdateAstro, DevicePin);
                Platform.Debug("Send = " + data.EncodeHexString(" "));
                NfcVCommands.SendWriteMultipleBlocksReverse(tag, pageAddress, data, device);
            }

            // The completed progress dialog is shown only after a fixed one-second pause.
            await Task.Delay(1000);
            ShowCompleteProgressDialog();
        }

        protected override byte[] GetDeviceConfigurationData()
        {
            return deviceData.GetConfigBytes(NfcCommand.None, null);
        }

        /// <summary>
        /// Only the page at the current position is read. Values on the other page are committed
        /// when that page becomes current and reports a change.
        /// </summary>
        public override void NotifyConfigurationChanged()
        {
            if (pager.CurrentItem == 0)
            {
                var fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure1281GeneralFragment>(pager.CurrentItem);
                if (fragment != null)
                    fragment.UpdateConfiguration(deviceData);
            }
            else
            {
                var fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure1281ScheduleFragment>(pager.CurrentItem);
                if (fragment != null)
                    fragment.UpdateConfiguration(deviceData);
            }
        }

        private class PagerAdapter : FragmentStatePagerAdapter
        {
            private readonly NfcConfigure1281Activity mActivity;
            private readonly Dictionary<int, Fragment> mFragments;

            public PagerAdapter(NfcConfigure1281Activity activity)
                : base(activity.SupportFragmentManager)
            {
                mActivity = activity;
                mFragments = new Dictionary<int, Fragment>();
            }

            /// <summary>
            /// The page count is fixed because this device has only one schedule page.
            /// </summary>
            public override int Count
            {
                get { return 2; }
            }

            public override Fragment GetItem(int position)
            {
                Fragment fragment;
                if (position == 0)
                    fragment = new NfcConfigure1281GeneralFragment();
                else
                    fragment = new NfcConfigure1281ScheduleFragment();

                fragment.Arguments = new Bundle();
                // Every page starts from the serialised configuration as it stood when the page
                // was created.
                fragment.Arguments.PutByteArray(Parameters.DeviceData, mActivity.deviceData.GetConfigBytes(NfcCommand.None, null));
                mFragments[position] = fragment;

                return fragment;
            }

            public override void DestroyItem(Android.Views.ViewGroup container, int position, Java.Lang.Object @object)
            {
                base.DestroyItem(container, position, @object);
                mFragments.Remove(position);
            }

            /// <summary>
            /// Only positions 0 and 1 exist. Any other position throws rather than returning a
            /// title.
            /// </summary>
            public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
            {
                switch (position)
                {
                    case 0:
                        return new SpannableString(mActivity.Resources.GetString(Resource.String.device_configure_general));
                    case 1:
                        return new SpannableString(mActivity.Resources.GetString(Resource.String.device_configure_schedule));
                    default:
                        throw new InvalidOperationException("invalid position: " + position);
                }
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
    /// Shows the sync and legal time-zone pickers. The sync picker always starts at position 0, and
    /// the legal time zone comes from the snapshot.
    /// </summary>
    public class NfcConfigure1281GeneralFragment : ConfigurationFragment
    {
        private ConfigurationTz mSyncTz;
        private ConfigurationSpinner mLegalTimeZone;

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
        {
            var rootView = base.OnCreateView(inflater, container, savedInstanceState);

            var data = Arguments.GetByteArray(Parameters.DeviceData);
            var config = data != null ? new Device1281Data(data) : new Device1281Data();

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

            return rootView;
        }

        /// <summary>
        /// Stores the legal time-zone index and the sync offset. The offset is the nullable value
        /// ExecuteNfcAction tests before adjusting the clock.
        /// </summary>
        public void UpdateConfiguration(Device1281Data config)
        {
            config.LegalTimeZoneIndex = mLegalTimeZone.Position;
            config.SyncOffset = mSyncTz.TzOffset;
        }
    }

    /// <summary>
    /// Edits the location and switching rules. The filter spinner chooses between country and
    /// postal code (position 0) and manual latitude, longitude and time zone (position 1). The
    /// dependent fields are enabled to match, both on creation and in NotifyConfigurationChanged.
    /// UpdateConfiguration converts the widget values back into the device fields, clamping
    /// coordinates and mapping disabled forced times to -5.
    /// </summary>
    public class NfcConfigure1281ScheduleFragment : ConfigurationFragment
    {
        private ConfigurationSpinner mFilter;
        private ConfigurationSpinner mCountry;
        private ConfigurationValue mZip;
        private ConfigurationLatLng mLat;
        private ConfigurationLatLng mLng;
        private ConfigurationTz mTz;
        private ConfigurationCheckboxTime mForceOff;
        private ConfigurationCheckboxTime mForceOn;
        private ConfigurationSpinner mDawn;
        private ConfigurationSpinner mDusk;

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
        {
            var rootView = base.OnCreateView(inflater, container, savedInstanceState);

            var data = Arguments.GetByteArray(Parameters.DeviceData);
            var config = data != null ? new Device1281Data(data) : new Device1281Data();

            mFilter = new ConfigurationSpinner(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_filter),
                EntriesReference = Resource.Array.device_configure_filters,
                Position = config.IsManualModeEnabled ? 1 : 0
            };
            AddConfigurationView(mFilter);

            mCountry = new ConfigurationSpinner(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_country),
                EntriesReference = Resource.Array.device_configure_countries,
                Placeholder = "-",
                Position = config.Country
            };
            AddConfigurationView(mCountry);

            // The postal code is editable only in non-manual mode, while latitude, longitude and
            // time zone are editable only in manual mode.
            mZip = new ConfigurationValue(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_zipcode),
                Value = config.PostalCode,
                Placeholder = GetZipPlaceholder(config),
                Disabled = config.IsManualModeEnabled
            };
            AddConfigurationView(mZip);

            mLat = new ConfigurationLatLng(Activity, "lat")
            {
                Title = Resources.GetString(Resource.String.device_label_latitude),
                Value = config.Lat.ToString(),
                Disabled = !config.IsManualModeEnabled
            };
            AddConfigurationView(mLat);

            mLng = new ConfigurationLatLng(Activity, "lng")
            {
                Title = Resources.GetString(Resource.String.device_label_longitude),
                Value = config.Lng.ToString(),
                Disabled = !config.IsManualModeEnabled
            };
            AddConfigurationView(mLng);

            // The stored time zone is multiplied by 6 for the picker, and UpdateConfiguration
            // divides by 6. A stored 2 becomes 12 and returns as 2; a picker value of 13 truncates
            // back to 2.
            mTz = new ConfigurationTz(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_timezone),
                TzOffset = config.TimeZone * 6,
                Disabled = !config.IsManualModeEnabled
            };
            AddConfigurationView(mTz);

            mForceOff = new ConfigurationCheckboxTime(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_forceoff),
                TextOff = Resources.GetString(Resource.String.off),
                Value = config.TimeOff >= 0 ? UXUtils.FormatMinutes(config.TimeOff, 1) : "0:00",
                Checked = config.TimeOff >= 0
            };
            AddConfigurationView(mForceOff);

            mForceOn = new ConfigurationCheckboxTime(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_forceon),
                TextOff = Resources.GetString(Resource.String.off),
                Value = config.TimeOn >= 0 ? UXUtils.FormatMinutes(config.TimeOn, 1) : "0:00",
                Checked = config.TimeOn >= 0
            };
            AddConfigurationView(mForceOn);

            // Range(-9, 19) yields -9 to 9, so the entries run from "-90 min" to "90 min" in
            // 10-minute steps. Offset -9 maps to position 0, offset 0 to position 9, and offset 9
            // to position 18.
            var minutes = Enumerable.Range(-9, 19).Select(x => (x * 10).ToString() + " min").ToArray();
            mDawn = new ConfigurationSpinner(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_dawn_offset),
                Entries = minutes,
                Position = config.OffsetDawn + 9
            };
            AddConfigurationView(mDawn);

            mDusk = new ConfigurationSpinner(Activity)
            {
                Title = Resources.GetString(Resource.String.device_label_dusk_offset),
                Entries = minutes,
                Position = config.OffsetDusk + 9
            };
            AddConfigurationView(mDusk);

            return rootView;
        }

        /// <summary>
        /// Re-applies the enabled states whenever the filter spinner changes, so each set of
        /// location fields is editable only in its own mode.
        /// </summary>
        public override void NotifyConfigurationChanged()
        {
            base.NotifyConfigurationChanged();

            var manual = mFilter.Position == 1;
            mCountry.Disabled = manual;
            mZip.Disabled = manual;
            mLat.Disabled = !manual;
            mLng.Disabled = !manual;
            mTz.Disabled = !manual;

            if (mForceOn.Checked && mForceOn.Value == "-5") mForceOn.Value = "0";
            if (mForceOff.Checked && mForceOff.Value == "-5") mForceOff.Value = "0";
        }

        private static string GetZipPlaceholder(Device1281Data config)
        {
            if (config.Country == 6)
                return "Two-letter code";
            else
                return "00";
        }

        public void UpdateConfiguration(Device1281Data config)
        {
            // Country is set to the country spinner position in postal-code mode and to 16 in
            // manual mode. IsManualModeEnabled is read after this assignment, so the new Country
            // value is already stored.
            config.Country = (byte)(mFilter.Position == 0 ? mCountry.Position : 16);
            if (config.IsManualModeEnabled)
            {
                config.PostalCode = null;
                // Unparseable text counts as 0, and the result is multiplied by the integer value
                // of Direction, then clamped. If Direction converts to -1, "45" becomes -45; "80"
                // with a positive direction is clamped to 75.
                config.Lat = (mLat.Value.ParseInt32(0) * (int)mLat.Direction).Clamp(-55, 75);
                config.Lng = (mLng.Value.ParseInt32(0) * (int)mLng.Direction).Clamp(-179, 179);
                config.TimeZone = (sbyte)(mTz.TzOffset / 6);
            }
            else
            {
                // In postal-code mode the coordinates and time zone are zeroed, so only the postal
                // code carries the location.
                config.PostalCode = mZip.Value;
                config.Lat = 0;
                config.Lng = 0;
                config.TimeZone = 0;
            }

            // Unchecked forced times are stored as -5. That negative value is what unchecks the
            // box the next time the page is built.
            config.TimeOn = mForceOn.Checked ? mForceOn.Value.ParseMinutes() : -5;
            config.TimeOff = mForceOff.Checked ? mForceOff.Value.ParseMinutes() : -5;
            // Subtracting 9 reverses the position mapping used when the spinners were filled; for
            // example, position 12 gives an offset of 3.
            config.OffsetDawn = (sbyte)(mDawn.Position - 9);
            config.OffsetDusk = (sbyte)(mDusk.Position - 9);
        }
    }
}
