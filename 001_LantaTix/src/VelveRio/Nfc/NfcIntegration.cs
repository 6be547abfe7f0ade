/*
 * Routes NFC-V tag discoveries to one activity while it is in the foreground. The constructor
 * prepares a pending intent that reopens the same activity as single-top, a tech-discovered
 * filter, and a tech list limited to NfcV. OnResume enables foreground dispatch with these and
 * OnPause disables it, so the activity must call both from its matching lifecycle methods. The
 * availability checks query the package manager and the adapter on every read.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Nfc;
using Android.Nfc.Tech;
using Android.Util;
using Java.Lang;

namespace VelveRio.Nfc
{
    public class NfcIntegration
    {
        private readonly Android.App.Activity activity;
        private readonly PendingIntent pendingIntent;
        private readonly IntentFilter[] intentFilters;
        private readonly string[][] techLists;

        public NfcIntegration(Android.App.Activity activity)
        {
            if (activity == null)
                throw new ArgumentNullException("activity");

            this.activity = activity;

            // SingleTop sends the tag intent to the running instance of the activity instead of
            // creating a new one.
            pendingIntent = PendingIntent.GetActivity(activity, 0, new Intent(activity, activity.GetType()).AddFlags(ActivityFlags.SingleTop), 0);

            intentFilters = new IntentFilter[] { new IntentFilter(NfcAdapter.ActionTechDiscovered) };

            // Setup a tech list for all NfcV tags.
            techLists = new string[][] { new[] { Class.FromType(typeof(NfcV)).CanonicalName } };
        }

        #region public
        public bool IsNfcAvailable
        {
            get
            {
                // True when NFC hardware and an adapter exist, even if the user has switched NFC
                // off; IsNfcEnabled also requires it to be on.
                return activity.PackageManager.HasSystemFeature(PackageManager.FeatureNfc) && NfcAdapter.GetDefaultAdapter(activity) != null;
            }
        }

        public bool IsNfcEnabled
        {
            get
            {
                if (activity.PackageManager.HasSystemFeature(PackageManager.FeatureNfc))
                {
                    NfcAdapter nfcAdapter = NfcAdapter.GetDefaultAdapter(activity);
                    return nfcAdapter != null && nfcAdapter.IsEnabled;
                }

                return false;
            }
        }

        public void OnPause()
        {
            Log.Debug(GetType().Name, "OnPause(): switch off NFC foreground dispatch");

            var adapter = NfcAdapter.GetDefaultAdapter(activity);
            // While NFC is off, dispatch is neither enabled nor disabled, and the adapter state is
            // read again on each call.
            if (adapter != null && adapter.IsEnabled)
                adapter.DisableForegroundDispatch(activity);
        }

        public void OnResume()
        {
            Log.Debug(GetType().Name, "OnResume(): switch on NFC foreground dispatch");

            var adapter = NfcAdapter.GetDefaultAdapter(activity);
            if (adapter != null && adapter.IsEnabled)
                adapter.EnableForegroundDispatch(activity, pendingIntent, intentFilters, techLists);
        }
        #endregion
    }
}
