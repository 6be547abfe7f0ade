/*
 * Runs a demo of a device configuration screen with no real connection: it hosts
 * BleConfigure1851Fragment, fills it with random values, and keeps the current lux, tempo,
 * sensitivity and name in fields. Each Send call stores its value and then pushes the whole
 * configuration to the fragment, unless the device name marks the device as locked and no PIN has
 * been entered yet. In that case a PIN dialog is shown and the push waits for ISetPin.SetPin.
 * Every fragment update goes through a tag lookup run on the UI thread.
 */
using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using LantaTix.Common;
using LantaTix.Configurations;
using AndroidX.Fragment.App;
using Activity = AndroidX.AppCompat.App.AppCompatActivity;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class BleConfigure1851DemoActivity : Activity, AskPinDialogFragment.ISetPin, IBle1851Manager
    {
        private int luxValue;
        private int sensiValue;
        private int tempoValue;
        private string deviceAddress;
        private string deviceName;
        private string pin;
        private string name;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_ble1851_demo);

            Title = Resources.GetString(Resource.String.device_title_1851);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Resource.String.device_title_1851);

            if (Intent != null)
            {
                // The device name decides whether a PIN is required and supplies the name shown on
                // first update.
                deviceName = Intent.GetStringExtra(Parameters.DeviceName);
                deviceAddress = Intent.GetStringExtra(Parameters.DeviceAddress);
            }

            SetupUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public void SendLux(int value)
        {
            luxValue = value;
            if (!CheckNeedsPin()) UpdateConfiguration();
        }

        public void SendTempo(int value)
        {
            tempoValue = value;
            if (!CheckNeedsPin()) UpdateConfiguration();
        }

        public void SendSensi(int value)
        {
            sensiValue = value;
            if (!CheckNeedsPin()) UpdateConfiguration();
        }

        public void SendName(string value)
        {
            // Asterisks are removed, then characters are dropped from the end until the UTF-8 form
            // fits NameLength bytes; a non-ASCII character takes several bytes, so removing one
            // can free more than one byte.
            name = value.Trim().Replace("*", "");
            while (Encoding.UTF8.GetByteCount(name) > Device1851Data.NameLength)
            {
                name = name.Substring(0, name.Length - 1);
            }

            if (!CheckNeedsPin()) UpdateConfiguration();
        }

        /// <summary>
        /// Stores the PIN without pushing anything to the fragment.
        /// </summary>
        public void SendPin(string value)
        {
            pin = value;
        }

        private bool CheckNeedsPin()
        {
            // Once any PIN is stored, later Send calls update at once without asking again.
            if (ScanDevice.GetIsLockedFromName(deviceName) && pin == null)
            {
                AskPinDialogFragment.CreateAskPin(this).Show(SupportFragmentManager, "DIALOG");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cancelling keeps the values already stored; they are not shown until a PIN is given.
        /// </summary>
        void AskPinDialogFragment.ISetPin.Cancel()
        {
        }

        void AskPinDialogFragment.ISetPin.SetPin(string value)
        {
            pin = value;
            UpdateConfiguration();
        }

        void WithBleConfigure1851FragmentOnUiThread(Action<BleConfigure1851Fragment> action)
        {
            RunOnUiThread(() =>
            {
                // If no fragment is found under the tag, for example before it has been added, the
                // action is dropped.
                if (SupportFragmentManager.FindFragmentByTag("BleConfigure1851Fragment") is BleConfigure1851Fragment f)
                {
                    action(f);
                }
            });
        }

        private void SetupUI()
        {
            var fragment = new BleConfigure1851Fragment();
            // This tag must match the one looked up in WithBleConfigure1851FragmentOnUiThread.
            SupportFragmentManager.BeginTransaction().Add(Resource.Id.fragment, fragment, "BleConfigure1851Fragment").Commit();

            // Fills the fields first so the posted update has values to show.
            RandomizeConfiguration();
            // The fragment has its views only once the screen has started, so the values are
            // shown from the message queue.
            new Handler(Looper.MainLooper).Post(() =>
            {
                RandomizeDeviceData();
                UpdateConfiguration();
            });
        }

        void UpdateConfiguration()
        {
            WithBleConfigure1851FragmentOnUiThread(f =>
            {
                // On the first update the name is filled through the out parameter and the
                // unlocked state goes to SetConnected; once name is non-null this step is skipped.
                if (name == null)
                {
                    f.SetConnected(deviceAddress, !ScanDevice.GetIsLockedFromName(deviceName, out name));
                }
                f.SetName(name);
                f.SetLux(luxValue);
                f.SetTempo(tempoValue);
                f.SetSensi(sensiValue);
            });
        }

        private void RandomizeConfiguration()
        {
            var r = new Random();
            // Random.Next excludes its upper bound, so lux falls from LuxMin up to LuxMax minus
            // one; tempo works the same way.
            luxValue = r.Next(Device1851Data.LuxMin, Device1851Data.LuxMax);
            tempoValue = r.Next(Device1851Data.TempoMin, Device1851Data.TempoMax);
            sensiValue = r.Next(2, 4);
            if (sensiValue == 4) sensiValue = 5;
        }

        private void RandomizeDeviceData()
        {
            var r = new Random();
            var crepu = r.Next(Device1851Data.CrepuMin, Device1851Data.CrepuMax);
            // The relay state is 0 or 1.
            var rele = r.Next(0, 2);
            WithBleConfigure1851FragmentOnUiThread(f =>
            {
                f.SetRele(rele);
                f.SetCrepu(crepu);
            });
        }
    }
}
