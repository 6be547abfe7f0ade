/*
 * Screen for configuring one device over NFC, with tabs for starting a new configuration, opening
 * saved ones and, when signed in, opening shared ones. OnCreate resolves the device from the
 * intent's tag. OnResume turns on NFC listening unless a read is already running. When a tag
 * arrives in OnNewIntent, a progress dialog opens and ExecuteNfcAction reads the firmware version
 * and the device's configuration blocks into a pending intent. That intent is started only when
 * the dialog is dismissed, and it is dropped if the dialog is cancelled. The isUsingNfc flag, the
 * dialog reference and the pending intent are the state shared by these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Nfc;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;

using Android.Text;

using VelveRio.Nfc;

using LantaTix.Common;

using Fragment = AndroidX.Fragment.App.Fragment;

namespace LantaTix
{

    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class NfcConfigureActivity :
        AppCompatActivity,
        NfcProgressDialogFragment.INfcProgressManager
    {

        #region Variables

        /// <summary>
        /// Null when no device matches the tag passed in the intent; the title is then empty and
        /// the new-tab texts are skipped.
        /// </summary>
        public DeviceInfo Device { get; private set; }

        NfcIntegration mNfc;
        NfcProgressDialogFragment mNfcProgressDialog;
        ViewPager mPager;
        DeviceConfiguration mDeviceConfigurationToShare;

        /// <summary>
        /// True from the moment a tag is received until the progress dialog is cancelled or
        /// dismissed. While it is set, OnResume does not restart NFC listening.
        /// </summary>
        bool isUsingNfc = false;

        /// <summary>
        /// Configure intent prepared by ExecuteNfcAction. It is held until ProgressDismissed starts
        /// it, or ProgressCanceled throws it away.
        /// </summary>
        Intent newActivityIntent;

        #endregion


        #region Lifetime

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.configure_nfc_activity);

            String title;
            using (IFinderPlatform platform = new Platform(this))
                Device = LanviVex.GetDevice(platform, Intent.GetStringExtra(Parameters.DeviceTag));
            title = Device != null ? String.Format(Resources.GetString(Resource.String.configure_nfc_title), Device.Name) : "";

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, title);

            FindViewById<PagerTabStrip>(Resource.Id.pagertabstrip).SetTabIndicatorColorResource(Resource.Color.material_color_brown_700);
            
            mPager = FindViewById<ViewPager>(Resource.Id.pager);
            
            mNfc = new NfcIntegration(this);
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            // Stores the device tag so it can be carried across recreation. Device is assumed
            // non-null at this point.
            outState.PutString(Parameters.DeviceTag, Device.Tag);
            base.OnSaveInstanceState(outState);
        }

        protected override void OnStart()
        {
            base.OnStart();

            // A new adapter is made on each start, so its fragment map is empty until the pager
            // asks for pages again.
            mPager.Adapter = new PagerAdapter(this);
        }

        protected override void OnPause()
        {
            base.OnPause();

            Platform.Debug("ON PAUSE");

            mNfc.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();

            Platform.Debug("ON RESUME");

            // While a read is in progress, NFC is not resumed here; ProgressCanceled resumes it
            // instead. When NFC exists but is switched off, the user is asked to turn it on.
            if (!isUsingNfc)
            {
                mNfc.OnResume();

                if (mNfc.IsNfcAvailable && !mNfc.IsNfcEnabled)
                    EnableNfc();
            }

            // Reloads the saved and shared lists, for example after returning from a configure
            // screen that may have changed them.
            UpdateUI();
        }

        /// <summary>
        /// Called when the NFC dispatch delivers a new intent to this activity. Only intents that
        /// carry a tag start a read.
        /// </summary>
        protected override async void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            Tag tag = (Tag)intent.GetParcelableExtra(NfcAdapter.ExtraTag);

            Platform.Debug("ON NEW INTENT: tag = {0}", tag);

            if (tag != null)
            {
                isUsingNfc = true;

                // Reuses a dialog opened earlier by LoadDeviceConfiguration rather than stacking a
                // second one.
                if (mNfcProgressDialog == null)
                {
                    mNfcProgressDialog = new NfcProgressDialogFragment();
                    mNfcProgressDialog.Show(SupportFragmentManager, "dialog-nfc-progress");
                }

                mNfcProgressDialog.ShowProgress();

                await ExecuteNfcAction(tag);
            }
        }

        #endregion


        #region NFC

        /// <summary>
        /// Offers a shortcut to system settings. The negative button only closes the dialog.
        /// </summary>
        void EnableNfc()
        {
            var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
            builder.SetTitle(Resource.String.nfc_enable_title);
            builder.SetMessage(Resource.String.nfc_enable_message);
            builder.SetPositiveButton(Resource.String.nfc_enable_text, (sender, args) =>
            {
                // The dedicated NFC settings action is used on JellyBean and later; older versions
                // open the general wireless settings.
                Intent intent = (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBean) ?
                    new Intent(Android.Provider.Settings.ActionNfcSettings) :
                    new Intent(Android.Provider.Settings.ActionWirelessSettings);

                StartActivity(intent);
            });
            builder.SetNegativeButton(Resource.String.nfc_enable_cancel, (sender, args) =>
            {                   
            });
            builder.Show();
        }

        void UpdateUI()
        {
            // saved tab

            var fsaved = (mPager.Adapter as PagerAdapter).GetFragment<NfcConfigureTabSavedFragment>(1);
            if (fsaved != null)
                fsaved.Update();

            // shared tab

            var fshared = (mPager.Adapter as PagerAdapter).GetFragment<NfcConfigureTabSharedFragment>(2);
            if (fshared != null)
                fshared.Update();
        }

        /// <summary>
        /// Reads the tag and prepares the configure intent, then after one second switches the
        /// dialog to its complete state if it is still open. A decode failure is only logged and
        /// still reaches that step, but an unknown device family returns early and never calls
        /// ShowComplete.
        /// </summary>
        async Task ExecuteNfcAction(Tag tag)
        {
            NfcDataDevice ndd;
            {
                var systemInfo = NfcVCommands.SendGetSystemInfo(tag, out ndd);
                if (NfcDataDevice.DecodeSystemInfoInto(ndd, systemInfo))
                {
                    byte startBlock;
                    int blockCount;
                    int firmwareVersionOffset = 0;
                    if (Device.Is1251Family)
                    {
                        // Reads are made in 4-byte blocks. The byte offset is divided down to a
                        // block index, and the size is rounded up to whole blocks. For example,
                        // offset 8 gives block 2, and a size of 10 bytes gives (10+3)/4 = 3
                        // blocks, or 12 bytes.
                        startBlock = (byte)(Configurations.Device1251Data.ReadOffset / 4);
                        blockCount = (Configurations.Device1251Data.ConfigSize + 3) / 4;
                    }
                    else if (Device.Is1281Family)
                    {
                        startBlock = (byte)(Configurations.Device1281Data.ReadOffset / 4);
                        blockCount = (Configurations.Device1281Data.ConfigSize + 3) / 4;
                    }
                    else if (Device.Is12AxFamily || Device.Is126xFamily)
                    {
                        startBlock = (byte)(Configurations.Device12AxData.ReadOffset / 4);
                        blockCount = (Configurations.Device12AxData.ConfigSize + 3) / 4;
                    }
                    else if (Device.Is8402Family)
                    {
                        startBlock = (byte)(Configurations.Device8402Data.ReadOffset / 4);
                        blockCount = (Configurations.Device8402Data.ConfigSize + 3) / 4;

                        // Only this family sets a firmware version offset. The other families keep
                        // 0, so they use the first byte of the first read.
                        firmwareVersionOffset = Configurations.Device8402Data.FirmwareVersionPageOffset + Configurations.Device8402Data.FirmwareVersionOffset;
                    }
                    else
                        return;

                    // read the firmware version

                    byte[] range = { 0, 0 };
                    // The first read asks for 8 blocks with the range bytes both 0.
                    byte[] data = NfcVCommands.SendReadMultipleBlocks(tag, range, 8, ndd);

                    // copy to a temp buffer

                    byte[] tmp = new byte[data.Length - 1];
                    // The first byte of each response is skipped; only the bytes after it are
                    // kept.
                    Array.Copy(data, 1, tmp, 0, tmp.Length);

                    // decode the firmware version

                    int firmwareVersion = tmp.Length > firmwareVersionOffset ? tmp[firmwareVersionOffset] : -1;

                    Platform.Debug("Read = {0}", BitUtils.EncodeHexString(tmp, " "));

                    // read device data

                    range[1] = startBlock;
                    data = NfcVCommands.SendReadMultipleBlocks(tag, range, blockCount, ndd);

                    Platform.Debug("Read = {0}", BitUtils.EncodeHexString(data, " "));

                    // copy to a temp buffer

                    tmp = new byte[data.Length - 1];
                    Array.Copy(data, 1, tmp, 0, tmp.Length);

                    // create a config intent

                    newActivityIntent = ConfigureNavigation.CreateConfigureIntent(this, Device.Tag, name: null, address: null);
                    // CreateConfigureIntent may return null. No extras are added then, and nothing
                    // is launched on dismiss.
                    if (newActivityIntent != null)
                    {
                        newActivityIntent.PutExtra(Parameters.DeviceData, tmp);
                        newActivityIntent.PutExtra(Parameters.DeviceFirmwareVersion, firmwareVersion);
                    }
                }
                else
                    Platform.Error("Unable to decode NFC system information");
            }

            await Task.Delay(1000);

            // The dialog may have been cancelled during the read or the delay. In that case the
            // field is null and nothing is shown.
            if (mNfcProgressDialog != null)
                mNfcProgressDialog.ShowComplete();
        }

        /// <summary>
        /// The toolbar's home button closes this screen.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        #endregion


        #region Callbacks

        /// <summary>
        /// Loads this device's locally stored configurations for the current user. The database is
        /// disposed once the array has been built.
        /// </summary>
        public DeviceConfiguration[] GetDeviceConfigurations()
        {
            using (FinderDatabase db = Platform.GetDatabase(this))
                return db.ListDeviceConfigurations(Device.Tag, LanviVex.UserId).ToArray();
        }

        /// <summary>
        /// Shared configurations need a signed-in user. Otherwise an empty array is returned, so
        /// callers never get null.
        /// </summary>
        public DeviceConfigurationShared[] GetDeviceConfigurationsShared()
        {
            if (LanviVex.IsAuthenticated)
            {
                using (FinderDatabase db = Platform.GetDatabase(this))
                    return db.ListDeviceConfigurationsShared(Device.Tag, LanviVex.UserId.Value).ToArray();
            }
            else
                return new DeviceConfigurationShared[0];
        }

        #endregion


        #region Navigation

        public void NewDeviceConfiguration()
        {
            Intent intent = ConfigureNavigation.CreateConfigureIntent(this, Device.Tag, name: null, address: null);
            StartActivity(intent);
        }

        /// <summary>
        /// Opens the progress dialog to wait for a tag. The read itself starts only when
        /// OnNewIntent delivers one.
        /// </summary>
        public void LoadDeviceConfiguration()
        {
            if (mNfcProgressDialog == null)
            {
                mNfcProgressDialog = new NfcProgressDialogFragment();
                mNfcProgressDialog.Show(SupportFragmentManager, "dialog-nfc-progress");
            }
        }

        #endregion


        #region NfcProgressDialogFragment.INfcProgressManager

        /// <summary>
        /// Cancelling drops any prepared intent and resumes the NFC listening that OnResume skipped
        /// while the read was running.
        /// </summary>
        public void ProgressCanceled()
        {
            Platform.Debug("NFC PROGRESS DIALOG CANCELLED: isUsingNfc = {0}", isUsingNfc);
            
            mNfcProgressDialog = null;

            newActivityIntent = null;

            isUsingNfc = false;

            mNfc.OnResume();            
        }

        /// <summary>
        /// The prepared intent is started once and then cleared, so a later dismissal cannot start
        /// it again.
        /// </summary>
        public void ProgressDismissed()
        {
            Platform.Debug("NFC PROGRESS DIALOG DISMISSED: isUsingNfc = {0}", isUsingNfc);

            mNfcProgressDialog = null;

            isUsingNfc = false;

            if (newActivityIntent != null)
            {
                StartActivity(newActivityIntent);
                newActivityIntent = null;
            }
        }
        
        #endregion


        #region Device configuration interactions

        /// <summary>
        /// Passes the configuration as a parcelable extra so the configure screen opens with it
        /// loaded.
        /// </summary>
        public void OpenDeviceConfiguration(DeviceConfiguration dc)
        {
            Intent intent = ConfigureNavigation.CreateConfigureIntent(this, Device.Tag, name: null, address: null);
            intent.PutExtra(Parameters.DeviceConfiguration, new ParcelableDeviceConfiguration(dc));

            StartActivity(intent);
        }

        public void OpenDeviceConfiguration(DeviceConfigurationShared dcs)
        {
            Intent intent = ConfigureNavigation.CreateConfigureIntent(this, Device.Tag, name: null, address: null);
            // A shared configuration is first turned into an ordinary DeviceConfiguration, so both
            // overloads hand over the same type.
            intent.PutExtra(Parameters.DeviceConfiguration, new ParcelableDeviceConfiguration(dcs.CreateDeviceConfiguration()));

            StartActivity(intent);
        }

        /// <summary>
        /// The lists are refreshed whether or not the delete succeeded; a failure only adds a long
        /// toast. The platform object stays alive until the awaited call ends.
        /// </summary>
        public async void DeleteDeviceConfiguration(DeviceConfiguration dc)
        {
            using (var platform = new Platform(this))
            {
                var response = await LanviVex.DeleteConfiguration(platform, dc);
                if (!response.IsSuccess)
                    Toast.MakeText(this, Resources.GetString(Resource.String.unable_to_delete), ToastLength.Long).Show();

                UpdateUI();
            }
        }

        public async void DeleteDeviceConfigurationShared(DeviceConfigurationShared dcs)
        {
            using (var platform = new Platform(this))
            {
                var response = await LanviVex.DeleteConfigurationShared(platform, dcs);
                if (!response.IsSuccess)
                    Toast.MakeText(this, Resources.GetString(Resource.String.unable_to_delete), ToastLength.Long).Show();

                UpdateUI();
            }
        }

        /// <summary>
        /// The configuration is kept in a field because the share dialog reports back later, with
        /// only a code, through ShareDeviceConfigurationComplete.
        /// </summary>
        public void ShareDeviceConfiguration(DeviceConfiguration dc)
        {
            mDeviceConfigurationToShare = dc;
            new ConfigureShareDialogFragment().Show(SupportFragmentManager, "dialog-configure-save");
        }

        /// <summary>
        /// Shares the configuration stored by ShareDeviceConfiguration under the given code, then
        /// reloads the lists. The response is not inspected.
        /// </summary>
        public async void ShareDeviceConfigurationComplete(string code)
        {
            using (var platform = new Platform(this))
            {
                await LanviVex.ShareConfiguration(platform, mDeviceConfigurationToShare, code);
                UpdateUI();
            }
        }

        #endregion


        #region FragmentStatePagerAdapter

        /// <summary>
        /// Pager adapter for the three tabs. It records each fragment it creates by position so the
        /// activity can reach a live tab through GetFragment.
        /// </summary>
        class PagerAdapter : FragmentStatePagerAdapter
        {
            readonly NfcConfigureActivity mActivity;
            readonly Dictionary<int, Fragment> mFragments;

            public PagerAdapter(NfcConfigureActivity activity) :
                base(activity.SupportFragmentManager)
            {
                mActivity = activity;
                mFragments = new Dictionary<int, Fragment>();
            }

            public override int Count
            {
                // The shared tab, at position 2, exists only for signed-in users.
                get { return LanviVex.IsAuthenticated ? 3 : 2; }
            }

            public override Fragment GetItem(int position)
            {
                Fragment fragment;
                switch (position)
                {
                    case 0: { fragment = new NfcConfigureTabNewFragment(); break; }
                    case 1: { fragment = new NfcConfigureTabSavedFragment(); break; }
                    case 2: { fragment = new NfcConfigureTabSharedFragment(); break; }

                    default: { throw new InvalidOperationException("invalid position: " + position); }
                }

                // Overwrites any earlier entry for the same position, so the map holds the latest
                // fragment for each page.
                mFragments[position] = fragment;

                return fragment;
            }

            public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
            {
                base.DestroyItem(container, position, @object);

                // Removing the entry makes GetFragment return null for a destroyed page, so
                // UpdateUI skips it.
                mFragments.Remove(position);
            }

            public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
            {
                switch (position)
                {
                    case 0: { return new SpannableString(mActivity.Resources.GetString(Resource.String.configure_nfc_tab_new)); }
                    case 1: { return new SpannableString(mActivity.Resources.GetString(Resource.String.configure_nfc_tab_saved)); }
                    case 2: { return new SpannableString(mActivity.Resources.GetString(Resource.String.configure_nfc_tab_shared)); }

                    default: { throw new InvalidOperationException("invalid position: " + position); }
                }
            }

            /// <summary>
            /// Returns null when the page is not in the map. Asking for a type that differs from
            /// the stored fragment throws an invalid cast.
            /// </summary>
            public T GetFragment<T>(int position) where T : Fragment
            {
                Fragment fragment;
                if (mFragments.TryGetValue(position, out fragment))
                    return (T)fragment;
                else
                    return null;
            }
        }

        #endregion
    }


    #region Nfc configure tab panels

    /// <summary>
    /// First tab: shows text that names the device and two buttons. One starts a blank
    /// configuration and the other waits for an NFC read.
    /// </summary>
    public class NfcConfigureTabNewFragment :
        Fragment
    {
        NfcConfigureActivity ConfigureActivity
        {
            get { return Activity as NfcConfigureActivity; }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.configure_nfc_tab_new, container, false);

            var device = ConfigureActivity.Device;
            // With no resolved device, the layout's own text is left as it is.
            if (device != null)
            {
                view.FindViewById<TextView>(Resource.Id.text).Text = String.Format(Activity.Resources.GetString(Resource.String.configure_nfc_tab_new_1), device.Name);
                view.FindViewById<TextView>(Resource.Id.text2).Text = String.Format(Activity.Resources.GetString(Resource.String.configure_nfc_tab_new_3), device.Name);
            }

            view.FindViewById<Button>(Resource.Id.button_personalize).Click += (sender, e) => ConfigureActivity.NewDeviceConfiguration();
            view.FindViewById<Button>(Resource.Id.button_read).Click += (sender, e) => ConfigureActivity.LoadDeviceConfiguration();

            return view;
        }
    }

    /// <summary>
    /// Second tab: lists saved configurations. A tap opens one, and each row has a menu to apply,
    /// delete or share it, or to sign in.
    /// </summary>
    public class NfcConfigureTabSavedFragment :
        Fragment
    {
        NfcConfigureActivity ConfigureActivity
        {
            get { return Activity as NfcConfigureActivity; }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.configure_nfc_tab_saved, container, false);

            var list = view.FindViewById<ListView>(Resource.Id.list);
            list.Adapter = new DeviceConfigurationListAdapter(Activity, ConfigureActivity.GetDeviceConfigurations());
            list.ItemClick += (sender, e) =>
            {
                var adapter = (DeviceConfigurationListAdapter)list.Adapter;
                var dc = adapter[e.Position];
                ConfigureActivity.OpenDeviceConfiguration(dc);
            };

            return view;
        }

        /// <summary>
        /// Skipped while the fragment has no view or is detached, because the list and the host
        /// activity are needed.
        /// </summary>
        public void Update()
        {
            if (View != null && Activity != null)
            {
                var adapter = View.FindViewById<ListView>(Resource.Id.list).Adapter as DeviceConfigurationListAdapter;
                if (adapter != null)
                    adapter.Update(ConfigureActivity.GetDeviceConfigurations());
            }
        }

        class DeviceConfigurationListAdapter : ArrayAdapterBase<DeviceConfiguration>
        {
            public DeviceConfigurationListAdapter(Activity context, DeviceConfiguration[] items) :
                base(context, items)
            {
            }

            /// <summary>
            /// Inflates a new row on every call instead of reusing convertView, and looks up the
            /// device once per row.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            { 
                View view = Context.LayoutInflater.Inflate(Resource.Layout.configure_listitem, null); 

                var dc = this[position];

                DeviceInfo device;
                using (IFinderPlatform platform = new Platform(Context))
                    device = LanviVex.GetDevice(platform, dc.Tag);
                // The row image is found by the name "device_" followed by the tag. GetIdentifier
                // returns 0 when no such drawable exists.
                int id = Context.Resources.GetIdentifier("device_" + dc.Tag, "drawable", Context.PackageName);

                String text2 = String.Format(Context.Resources.GetString(Resource.String.configure_list_last_save), UXUtils.FormatDateHhMm(dc.LastSave));

                view.FindViewById<TextView>(Resource.Id.title).Text = device.Name + " ⸱ " + dc.Name;
                view.FindViewById<TextView>(Resource.Id.text).Text = text2;
                view.FindViewById<ImageView>(Resource.Id.image).SetImageResource(id);

                view.FindViewById<ImageButton>(Resource.Id.menu).Click += (sender, e) =>
                {
                    var popup = new PopupMenu(Context, (View)sender);
                    popup.MenuInflater.Inflate(Resource.Menu.configuration_item, popup.Menu);

                    // Share is offered only to signed-in users, and a login entry takes its place
                    // otherwise.
                    popup.Menu.FindItem(Resource.Id.share).SetVisible(LanviVex.IsAuthenticated);
                    popup.Menu.FindItem(Resource.Id.login).SetVisible(!LanviVex.IsAuthenticated);

                    popup.MenuItemClick += (sender2, e2) =>
                    {
                        switch (e2.Item.ItemId)
                        {
                            // The casts assume the adapter was created with NfcConfigureActivity
                            // as its context, as in OnCreateView above.
                            case Resource.Id.apply: { ((NfcConfigureActivity)Context).OpenDeviceConfiguration(dc); break; }
                            case Resource.Id.delete: { ((NfcConfigureActivity)Context).DeleteDeviceConfiguration(dc); break; }
                            case Resource.Id.share: { ((NfcConfigureActivity)Context).ShareDeviceConfiguration(dc); break; }

                            case Resource.Id.login: { Context.StartActivity(typeof(LoginActivity)); break; }
                        }
                    };
                    popup.Show();
                };

                return view;
            }
        }
    }

    #endregion
}
