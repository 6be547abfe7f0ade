/*
 * Serves as the abstract base for an activity that scans for Bluetooth LE devices and shows them
 * in a RecyclerView. OnCreate builds the list UI and resolves Device from the intent's device-tag
 * extra. It then sets up a BleScannerHelper, whose ScanResultReceived events reach
 * DeviceListAdapter.Update through the overridable HandleScanResult. Scanning starts after setup
 * or a permission grant, restarts in OnResume when the helper asks for it, and the helper is
 * paused in OnPause and disposed in OnDestroy. Scan keeps the on/off button label and the progress
 * bar in step with the helper's Scanning flag, and subclasses decide what a row tap or delete
 * does.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

using LantaTix.Common;

namespace LantaTix
{
    public abstract class BleScannerActivityBase : AppCompatActivity, DeviceListAdapter.IDeviceManager
    {
        /// <summary>
        /// Request code matched in OnRequestPermissionsResult; subclasses that start activities for
        /// results use different codes so the two paths don't collide.
        /// </summary>
        private const int RequestForPermissions = 1001;

        public DeviceInfo Device { get; private set; }

        public DeviceListAdapter DeviceListAdapter { get; private set; }

        private Button onoff;
        private ProgressBar progress;
        private BleScannerHelper scannerHelper;
        private RecyclerView list;
        private LinearLayoutManager layoutManager;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            this.SetContentView(Resource.Layout.activity_ble_scan);

            // SetupUI must run before SetupBLE, because SetupBLE may call Scan, which uses the
            // adapter, the button and the progress bar created here.
            this.SetupUI();

            // The Platform instance is disposed right after the lookup; only the returned
            // DeviceInfo is kept.
            using (var platform = new Platform(this))
            {
                this.Device = LanviVex.GetDevice(platform, Intent.GetStringExtra(Parameters.DeviceTag));
            }

            this.Title = this.Resources.GetString(Resource.String.title_ble_scan);
            var toolbar = this.FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);
            
            this.SetupBLE();
        }
        protected abstract void HandleClick(IDisplayDevice device);
        protected abstract void HandleDelete(IDisplayDevice device);

        protected override void OnResume()
        {
            base.OnResume();

            // With a null helper the null-conditional yields null rather than true, so no scan
            // starts; a true result from Resume restarts scanning, which also clears the list.
            if (this.scannerHelper?.Resume() == true)
            {
                this.Scan(true);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();

            this.scannerHelper?.Pause();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            this.scannerHelper?.Dispose();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode == RequestForPermissions)
            {
                // Only the first result is checked; an empty array, as Android delivers when the
                // request is interrupted, counts as a denial and closes the activity.
                if (grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
                {
                    // Passing true skips CheckForPermissions, so the helper goes straight to
                    // Setup.
                    this.SetupBLE(true);
                }
                else
                {
                    this.Finish();
                }
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // Home closes the activity and returns true; the start and stop items toggle
                // scanning and then fall through to the base handler.
                case Android.Resource.Id.Home:
                    this.Finish();
                    return true;

                case Resource.Id.menu_start:
                    this.Scan(true);
                    break;

                case Resource.Id.menu_stop:
                    this.Scan(false);
                    break;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// The adapter finds these two handlers by casting the activity it was given, and they
        /// forward row taps to the subclass's abstract methods.
        /// </summary>
        void DeviceListAdapter.IDeviceManager.DeviceClick(IDisplayDevice item)
        {
            this.HandleClick(item);
        }

        void DeviceListAdapter.IDeviceManager.DeviceDelete(IDisplayDevice item)
        {
            this.HandleDelete(item);
        }

        private void SetupUI()
        {
            this.progress = FindViewById<ProgressBar>(Resource.Id.progress);
            this.onoff = FindViewById<Button>(Resource.Id.onoff);
            this.onoff.Click += this.HandleOnOffClick;

            this.DeviceListAdapter = new DeviceListAdapter(this);
            this.layoutManager = new LinearLayoutManager(this);

            this.list = FindViewById<RecyclerView>(Resource.Id.list);
            this.list.HasFixedSize = true;
            this.list.AddItemDecoration(new DividerItemDecoration(this, this.layoutManager.Orientation));
            this.list.SetLayoutManager(this.layoutManager);
            this.list.SetAdapter(this.DeviceListAdapter);
        }

        private void SetupBLE(bool permissionsGranted = false)
        {
            // The helper is created and subscribed only once, even though SetupBLE runs again
            // after a permission grant, so each result is delivered a single time.
            if (this.scannerHelper == null)
            {
                this.scannerHelper = new BleScannerHelper(this);
                this.scannerHelper.ScanResultReceived += this.HandleScanResult;
            }

            // If permissions are neither granted nor available yet, nothing more happens here
            // until SetupBLE is called again.
            if (permissionsGranted || this.scannerHelper.CheckForPermissions())
            {
                if (this.scannerHelper.Setup())
                {
                    this.Scan(true);
                }
                else
                {
                    // A false result from Setup is treated as missing Bluetooth support, so the
                    // user gets a toast and the activity closes.
                    Toast.MakeText(this, "This device doesn't support Bluetooth even if advertised!", ToastLength.Long).Show();
                    this.Finish();
                }
            }
        }

        private void HandleOnOffClick(object sender, EventArgs e)
        {
            this.Scan(!this.scannerHelper.Scanning);
        }

        private void Scan(bool enable)
        {
            if (this.scannerHelper == null)
            {
                return;
            }

            // UI changes depend on the helper's state before the call: enabling while already
            // scanning leaves the list and button alone, and disabling while idle changes nothing
            // on screen, but the helper's Scan is called in every case.
            if (enable && !this.scannerHelper.Scanning)
            {
                // Every fresh start empties the list, so only devices seen since the latest start
                // are shown.
                this.DeviceListAdapter.Clear();
                this.onoff.SetText(Resource.String.label_stop);
                this.progress.Visibility = ViewStates.Visible;
            }

            if (this.scannerHelper.Scanning && !enable)
            {
                this.onoff.SetText(Resource.String.label_start);
                this.progress.Visibility = ViewStates.Gone;
            }

            this.scannerHelper.Scan(enable);
        }

        /// <summary>
        /// Virtual so subclasses can filter or annotate results before they reach the adapter.
        /// </summary>
        protected virtual void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            this.DeviceListAdapter.Update(args.Device);
        }
    }
}
