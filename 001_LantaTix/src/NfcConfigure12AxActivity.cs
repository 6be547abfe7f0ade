/*
 * Edits the configuration of a 12Ax-style NFC device and writes it to the device. OnCreate builds
 * one Device12AxData from the intent, first from raw bytes and then from a saved or default
 * configuration. It also builds a ViewPager whose adapter creates general, settings, steps and
 * power-off pages from that data; which pages exist depends on DeviceInfo.Is12AxFamily.
 * ExecuteNfcAction stamps the current time, serializes DeviceData with the calendar or program
 * command, and sends it with a reversed multi-block write. NotifyConfigurationChanged pushes
 * DeviceData back into the page on screen, so its position checks must match GetItem's layout.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using LantaTix.Common;
using LantaTix.Configurations;
using VelveRio.Nfc;
using Java.Util;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class NfcConfigure12AxActivity : NfcConfigureActivityBase, IConfigurationManager
    {
        /// <summary>
        /// The one configuration model shared by all pages; each page receives a serialized
        /// snapshot of it and is refreshed from it.
        /// </summary>
        public Device12AxData DeviceData { get; private set; }
        ViewPager pager = null;
        /// <summary>
        /// Offset the base class uses for page 0, taken from Device12AxData's read offset.
        /// </summary>
        protected override int Page0Offset { get { return Device12AxData.ReadOffset; } }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Platform is only needed while LanviVex.GetDevice resolves the device info from the
            // tag extra.
            using (Platform p = new Platform(this))
            {
                DeviceInfo = LanviVex.GetDevice(p, this.Intent.GetStringExtra(Parameters.DeviceTag));
                DeviceData = new Device12AxData();
                byte[] buffer = this.Intent.GetByteArrayExtra(Parameters.DeviceData);
                if (buffer != null)
                    DeviceData.SetConfiguration(buffer);

                //Load either the previously saved device configuration (if it exists) or the default device configuration.
                DeviceConfiguration = ParcelableDeviceConfiguration.GetDeviceConfiguration(this.Intent.Extras, Parameters.DeviceConfiguration, true);
                // Applied after the raw buffer, so a saved or default configuration overrides the
                // bytes passed in Parameters.DeviceData.
                if (DeviceConfiguration != null)
                    DeviceData.SetConfiguration(DeviceConfiguration.Data);
            }

            SetContentView(Resource.Layout.ConfigureNfcDevice12Ax_Layout);

            Title = string.Format(Resources.GetString(Resource.String.device_configuration_title), DeviceInfo.Name);

            Button learnButton = FindViewById<Button>(Resource.Id.configurenfcdevicestepsbtnread);
            learnButton.Text = string.Format(Resources.GetString(Resource.String.configurenfcactivity_read_prompt), DeviceInfo.Name);
            learnButton.Click += (sender, e) =>
            {
                //Show the read/send progress dialog.
                NfcProgressDialog = new NfcProgressDialogFragment();
                NfcProgressDialog.Show(SupportFragmentManager, "dialog-nfc-progress");
            };

            //Standard Android setup
            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            // Passes the title formatted above with the device name.
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);
            FindViewById<PagerTabStrip>(Resource.Id.configurenfcdevicepagerpagetitle).SetTabIndicatorColorResource(Resource.Color.PagerTabIndicatorColor);
            pager = FindViewById<ViewPager>(Resource.Id.configurenfcdevicepager);
            pager.Adapter = new PagerAdapter(this);
            pager.PageSelected += (sender, e) =>
            {
                //Check what fragment has been selected and if steps fragment, update view.
                NfcConfigure12AxStepsFragment fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure12AxStepsFragment>(e.Position);
                // Only steps pages react; GetFragment returns null for pages of another type or
                // pages not currently alive.
                if (fragment != null)
                    fragment.UpdateView();

                //Make sure that there aren't any steps at the end of the other steps
                for (int i = 0; i < pager.Adapter.Count; i++)
                {
                    fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure12AxStepsFragment>(i);
                    if (fragment != null)
                        fragment.RemoveInvalidSteps();
                }
            };
        }

        protected async override Task ExecuteNfcAction(Android.Nfc.Tag tag, NfcDataDevice device, NfcAction action)
        {
            // The second byte is WriteOffset divided by 4 with integer division; for example, a
            // WriteOffset of 20 gives 5.
            byte[] uid = new byte[] { 0, (byte)(Device12AxData.WriteOffset / 4) };
            if (DeviceData.SyncOffset != null)
            {
                // GetOffset gives the phone time zone's UTC offset in milliseconds at the current
                // instant, daylight saving included; dividing by 60000 turns it into minutes.
                int offset = Java.Util.TimeZone.Default.GetOffset(Calendar.Instance.TimeInMillis) / 60000;
                // Moves local time to a clock whose UTC offset is SyncOffset minutes. With the
                // phone at UTC+2 (offset 120) and SyncOffset 60, the stamp is Now minus 60
                // minutes. Without SyncOffset, plain local time is used.
                DeviceData.DateAndTime = DateTime.Now.AddMinutes(DeviceData.SyncOffset.Value - offset);
            }
            else
                DeviceData.DateAndTime = System.DateTime.Now;

            //send the write config command to device
            if (action == NfcAction.SyncDateAndTime)
            {
                // The calendar update is serialized without a PIN, while the program update below
                // includes DevicePin; both use the same write call.
                byte[] data = DeviceData.GetConfiguration(NfcCommand.UpdateCalendar, null);
                Platform.Debug("Send = " + BitUtils.EncodeHexString(data, " "));
                NfcVCommands.SendWriteMultipleBlocksReverse(tag, uid, data, device);
            }
            else
            {
                byte[] data = DeviceData.GetConfiguration(NfcCommand.UpdateProgram, DevicePin);
                Platform.Debug("Send = " + BitUtils.EncodeHexString(data, " "));
                NfcVCommands.SendWriteMultipleBlocksReverse(tag, uid, data, device);
            }
            // Waits one second after the write before the completion dialog is shown.
            await Task.Delay(1000);
            ShowCompleteProgressDialog();
        }

        class PagerAdapter : FragmentStatePagerAdapter
        {
            readonly NfcConfigure12AxActivity activity;
            /// <summary>
            /// Maps each page position to the fragment last created for it, so the activity can
            /// reach live pages of the FragmentStatePagerAdapter.
            /// </summary>
            readonly Dictionary<int, Fragment> fragments;
	        
		    public PagerAdapter(NfcConfigure12AxActivity activity) : base(activity.SupportFragmentManager)
            {
                this.activity = activity;
                this.fragments = new Dictionary<int, Fragment>();
            }

            public override int Count
            {
                get
                {
                    // Non-family devices have no settings page and no first steps page, so they
                    // get 4 pages instead of 6.
                    if (!activity.DeviceInfo.Is12AxFamily)
                        return 4;
                    return 6;
                }
            }

            public override Fragment GetItem(int position)
            {
                Fragment fragment = null;
                // Tags ending in "1" get one channel and all other tags get two.
                int mode_channels = activity.DeviceInfo.Tag.EndsWith("1", StringComparison.Ordinal) ? 1 : 2;

                if (activity.DeviceInfo.Is12AxFamily)
                {
                    switch (position)
                    {
                        case 0:
                            fragment = new NfcConfigure12AxGeneralFragment();
                            break;
                        case 1:
                            fragment = new NfcConfigure12AxSettingsFragment();
                            break;
                        case 2:
                        case 3:
                        case 4:
                            fragment = new NfcConfigure12AxStepsFragment();
                            fragment.Arguments = new Bundle();
                            // Positions 2, 3 and 4 become modes 1, 2 and 3.
                            fragment.Arguments.PutInt(NfcConfigure12AxStepsFragment.ParameterMode, position - 1);
                            fragment.Arguments.PutInt(NfcConfigure12AxStepsFragment.ParameterChannels, mode_channels);
                            break;
                        case 5:
                            fragment = new NfcConfigure12AxPowerOffFragment();
                            break;
                    }
                }
                else
                {
                    switch (position)
                    {
                        case 0:
                            fragment = new NfcConfigure12AxGeneralFragment();
                            break;
                        case 1:
                        case 2:
                            fragment = new NfcConfigure12AxStepsFragment();
                            fragment.Arguments = new Bundle();
                            // Positions 1 and 2 become modes 2 and 3, so non-family devices never
                            // show mode 1; the titles in GetPageTitleFormatted match this.
                            fragment.Arguments.PutInt(NfcConfigure12AxStepsFragment.ParameterMode, position + 1);
                            fragment.Arguments.PutInt(NfcConfigure12AxStepsFragment.ParameterChannels, mode_channels);
                            break;
                        case 3:
                            fragment = new NfcConfigure12AxPowerOffFragment();
                            break;
                    }
                }
                // Reached only for a position outside the range Count allows.
                if (fragment == null)
                    throw new InvalidOperationException("invalid position: " + position);
                if (fragment.Arguments == null)
                    fragment.Arguments = new Bundle();
                // Each page gets a fresh snapshot of DeviceData under Parameters.DeviceData,
                // serialized with NfcCommand.None and no PIN.
                fragment.Arguments.PutByteArray(Parameters.DeviceData, activity.DeviceData.GetConfiguration(NfcCommand.None, null));
                // Replaces any earlier entry, so the map holds the fragment created last for each
                // position.
                fragments[position] = fragment;
                return fragment;
            }

	        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object objectValue)
	        {
			    base.DestroyItem(container, position, objectValue);
                // Dropping the entry stops GetFragment from returning a fragment that has been
                // destroyed.
                fragments.Remove(position);
		    }

            /// <summary>
            /// Titles follow the same position layout as GetItem for each device family.
            /// </summary>
            public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
            {
                if (activity.DeviceInfo.Is12AxFamily)
                {
                    switch (position)
                    {
                        case 0: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice_general_pager_title));
                        case 1: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice12ax_setitngs_power_pager_title));
                        case 2: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice12ax_steps_pager_title1));
                        case 3: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice12ax_steps_pager_title2));
                        case 4: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice12ax_steps_pager_title3));
                        case 5: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice_poweroff_pager_title));
                    }
                }
                else
                {
                    switch (position)
                    {
                        case 0: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice_general_pager_title));
                        case 1: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice12ax_steps_pager_title2));
                        case 2: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice12ax_steps_pager_title3));
                        case 3: return new SpannableString(activity.Resources.GetString(Resource.String.configurenfcdevice_poweroff_pager_title));
                    }
                }
                throw new InvalidOperationException("invalid position: " + position);
		    }

	        public T GetFragment<T>(int position) where T : Fragment
	        {
		        Fragment fragment;
		        // Returns null when the position has no live fragment or holds another fragment
		        // type.
		        return fragments.TryGetValue(position, out fragment) ? fragment as T : null;
		    }
        }

        protected override byte[] GetDeviceConfigurationData()
        {
            // The same serialization the pages receive, with no command and no PIN.
            return DeviceData.GetConfiguration(NfcCommand.None, null);
        }

		public override void NotifyConfigurationChanged()
		{
            // The checks mirror GetItem: family devices have settings at 1 and power-off at 5,
            // others have power-off at 3, and every remaining position is a steps page.
            if (DeviceInfo.Is12AxFamily)
            {
                if (pager.CurrentItem == 0)
                {
                    NfcConfigure12AxGeneralFragment fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure12AxGeneralFragment>(pager.CurrentItem);
                    if (fragment != null)
                        fragment.UpdateConfiguration(DeviceData);
                }
                else if (pager.CurrentItem == 1)
                {
                    NfcConfigure12AxSettingsFragment fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure12AxSettingsFragment>(pager.CurrentItem);
                    if (fragment != null)
                        fragment.UpdateConfiguration(DeviceData);
                }
                else if (pager.CurrentItem == 5)
                {
                    NfcConfigure12AxPowerOffFragment fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure12AxPowerOffFragment>(pager.CurrentItem);
                    if (fragment != null)
                        fragment.UpdateConfiguration(DeviceData);
                }
                else
                {
                    NfcConfigure12AxStepsFragment fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure12AxStepsFragment>(pager.CurrentItem);
                    if (fragment != null)
                        fragment.UpdateConfiguration(DeviceData);
                }
            }
            else
            {
                if (pager.CurrentItem == 0)
                {
                    NfcConfigure12AxGeneralFragment fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure12AxGeneralFragment>(pager.CurrentItem);
                    if (fragment != null)
                        fragment.UpdateConfiguration(DeviceData);
                }
                else if (pager.CurrentItem == 3)
                {
                    NfcConfigure12AxPowerOffFragment fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure12AxPowerOffFragment>(pager.CurrentItem);
                    if (fragment != null)
                        fragment.UpdateConfiguration(DeviceData);
                }
                else
                {
                    NfcConfigure12AxStepsFragment fragment = (pager.Adapter as PagerAdapter).GetFragment<NfcConfigure12AxStepsFragment>(pager.CurrentItem);
                    if (fragment != null)
                        fragment.UpdateConfiguration(DeviceData);
                }
            }
        }

        public int GetTotalStepCount()
        {
            return DeviceData.GetTotalStepCount();
        }
    }
}
