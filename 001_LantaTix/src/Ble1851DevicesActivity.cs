/*
 * Lists results from the scanning base class, keeping only devices tagged "1851". An overlay stays
 * visible while the list is empty, and clicking a device opens its configuration screen.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using LantaTix.Common;
using Android.Views;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Ble1851DevicesActivity : BleScannerActivityBase
    {
        View emptyOverlay;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            emptyOverlay = FindViewById(Resource.Id.bledeviceslist_emptyoverlay);
            // Visible at start because nothing has been found yet.
            emptyOverlay.Visibility = ViewStates.Visible;
        }

        protected override void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            // Results with any other tag are dropped, but the overlay is still re-evaluated from
            // the adapter's item count.
            if (args.Device.Device.Tag == "1851")
                DeviceListAdapter.Update(args.Device, false);
            emptyOverlay.Visibility = DeviceListAdapter.ItemCount > 0 ? ViewStates.Gone : ViewStates.Visible;
        }

        protected override void HandleClick(IDisplayDevice device)
        {
			Intent intent = ConfigureNavigation.CreateConfigureIntent(this, device.Device.Tag, device.Device.Name, device.Device.Address);
			StartActivity(intent);
        }

        protected override void HandleDelete(IDisplayDevice device)
        {
        }
    }
}
