/*
 * Simulates a BLE device search without touching Bluetooth. Starting a "scan" clears the list in
 * the hosted BleDevicesFragment and posts two timed callbacks that add fixed devices built from
 * string resources. The toggle button, the options menu and the resume/pause lifecycle all go
 * through Scan, which keeps the button text, progress bar and scanning flag in step. Picking a
 * device opens the configuration screen for its tag, name and address.
 */
using System;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
	[Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
	public class Ble1851DemoActivity: AndroidX.AppCompat.App.AppCompatActivity, IScanDeviceManager
	{
		#region fields
		private Button onoff;
		private ProgressBar progress;

		/// <summary>
		/// Holds the state set by the last Scan call; HandleOnOffClick toggles against it, so Scan
		/// must always update it.
		/// </summary>
		private bool scanning;
		#endregion

		#region override

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.BleDevices_Layout);
			Title = Resources.GetString(Resource.String.lbl_Title_Finder_devices);

			AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
			UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Resource.String.lbl_Title_Finder_devices);
			progress = FindViewById<ProgressBar>(Resource.Id.bledeviceslistprogress);
			onoff = FindViewById<Button>(Resource.Id.bledeviceslistonoff);
			onoff.Click += HandleOnOffClick;

			FindViewById<ProgressBar>(Resource.Id.bledeviceslistprogress).Visibility = ViewStates.Visible;

			SetupUI();
		}

		private void HandleOnOffClick(object sender, EventArgs e)
		{
			Scan(!scanning);
		}

        protected override void OnResume()
        {
            base.OnResume();
			Scan(true);
		}
		protected override void OnPause()
		{
			base.OnPause();
			Scan(false);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Android.Resource.Id.Home:
					Finish();
					return true;
				case Resource.Id.action_startScan:
					Scan(true);
					break;
				case Resource.Id.action_stopScan:
					Scan(false);
					break;
				default:
					break;
			}
			return base.OnOptionsItemSelected(item);
		}
		#endregion

		private void Scan(bool enable)
		{
			if (enable)
			{
				// Clears earlier results so each simulated scan starts from an empty list.
				WithBleDevicesFragment(f => { f.Clear(); });
				onoff.SetText(Resource.String.lbl_searching);
				progress.Visibility = ViewStates.Visible;

				var handler = new Handler();

				// The two devices appear 1 s and 4 s after the scan starts, device 1 first and
				// then device 2.
				handler.PostDelayed(() => HandleAddDevice(1), 1000);
				handler.PostDelayed(() => HandleAddDevice(2), 4000);
			}
			else
			{
				onoff.SetText(Resource.String.lbl_start_search);
				progress.Visibility = ViewStates.Gone;
			}
			scanning = enable;
		}

		void HandleAddDevice(int deviceId)
		{
			string tag = "1851_demo";
			Device device = null;
			switch (deviceId)
			{
				case 1:
					device = new Device { Tag = tag, Name = Resources.GetString(Resource.String.dummydevice_name1), Address = Resources.GetString(Resource.String.dummydevice_endpoint1) };
					break;
				case 2:
					device = new Device { Tag = tag, Name = Resources.GetString(Resource.String.dummydevice_name2), Address = Resources.GetString(Resource.String.dummydevice_endpoint2) };
					break;
			};
			// The third ScanDevice argument, in the slot the real scanner fills with RSSI, is
			// 7*deviceId - 19: -12 for device 1 and -5 for device 2. Any other deviceId leaves
			// device null. RunOnUiThread hands the add to the UI thread before the fragment is
			// changed.
			RunOnUiThread(() => AddDevice(new ScanDevice(device, null, (7*deviceId - 19), null)));
		}

		private void AddDevice(ScanDevice device)
		{
			WithBleDevicesFragment(f => { f.Add(device); });
		}

		public void SelectDevice(ScanDevice device)
		{
			Intent intent = ConfigureNavigation.CreateConfigureIntent(this, device.Device.Tag, device.Device.Name, device.Device.Address);
			// Besides what CreateConfigureIntent puts into the intent, the address is added again
			// under Parameters.DeviceAddress.
			intent.PutExtra(Parameters.DeviceAddress, device.Device.Address);
			StartActivity(intent);
		}

		private void WithBleDevicesFragment(Action<BleDevicesFragment> action)
		{
			// Looks the fragment up by the tag SetupUI gave it; if no fragment is found, the
			// action is skipped silently.
			var fragment = SupportFragmentManager.FindFragmentByTag(nameof(BleDevicesFragment)) as BleDevicesFragment;
			if (fragment != null)
				action(fragment);

		}

		private void SetupUI()
		{
			var fragment = new BleDevicesFragment();
			// The tag nameof(BleDevicesFragment) must match the one WithBleDevicesFragment
			// searches for.
			SupportFragmentManager.BeginTransaction().Add(Resource.Id.devices_content, fragment, nameof(BleDevicesFragment)).Commit();
		}
	}
}
