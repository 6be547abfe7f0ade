/*
 * Scans for BLE devices and lists them in a hosted BleDevicesFragment. OnCreate picks either the
 * BluetoothLeScanner API or the older StartLeScan API and creates only the matching callback. Scan
 * starts and stops whichever one useLollipop selects. Both callbacks turn a result into a tagged
 * Device and pass it to AddDevice on the UI thread. Resuming turns the adapter on if needed and
 * starts scanning, either at once or when the state receiver reports that Bluetooth is on; pausing
 * unregisters the receiver and stops the scan.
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
	public class BleDevicesActivity: AndroidX.AppCompat.App.AppCompatActivity, IScanDeviceManager
	{
		/// <summary>
		/// Callback for the API 21+ scanner; results whose first advertised service UUID maps to no
		/// tag are ignored.
		/// </summary>
		class LollipopScanCallback: ScanCallback
		{
			private readonly BleDevicesActivity activity;

			public LollipopScanCallback(BleDevicesActivity activity)
			{
				this.activity = activity;
			}

			public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
			{
				// Advertisements without service UUIDs cannot be tagged, so they are skipped
				// before element 0 is read.
				if (result.ScanRecord.ServiceUuids == null || result.ScanRecord.ServiceUuids.Count == 0)
					return;
				// Only the first advertised UUID decides the tag. It is converted through its
				// string form into a Guid for GetDeviceTag, and a null tag means the device is not
				// listed.
				string tag = BleDeviceSupport.GetDeviceTag(new Guid(result.ScanRecord.ServiceUuids[0].Uuid.ToString()));
				Log.Debug(nameof(BleDevicesActivity), "ScanResult: {0} {1}", tag, result);
				if (tag != null)
				{
					activity.RunOnUiThread(() =>
					{
						// The name comes from the advertisement record rather than from the
						// BluetoothDevice.
						activity.AddDevice(new ScanDevice(new Device { Tag = tag, Name = result.ScanRecord.DeviceName, Address = result.Device.Address }, null, result.Rssi, null));
					});
				}
			}
		}
		/// <summary>
		/// Callback for the legacy StartLeScan API, which gives no parsed service list; every named
		/// LE-type device gets the fixed tag "1851".
		/// </summary>
		class JellyBeanScanCallback: Java.Lang.Object, BluetoothAdapter.ILeScanCallback
		{
			private readonly BleDevicesActivity activity;
			
			public JellyBeanScanCallback(BleDevicesActivity activity)
			{
				this.activity = activity;
			} 
			#region ILeScanCallback implementation

			public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
			{
				// Unnamed devices and non-LE device types are filtered out.
				if (device.Name == null || device.Type != BluetoothDeviceType.Le)
					return;

				string tag = "1851";

				// Logs the raw advertisement bytes as space-separated hex.
				Log.Debug(nameof(BleDevicesActivity), "ScanResult: {0} {1}", tag, BitUtils.EncodeHexString(scanRecord, " "));
				if (tag != null)
				{
					activity.RunOnUiThread(() => {
						activity.AddDevice(new LantaTix.Common.ScanDevice(new Device { Tag = tag, Name = device.Name, Address = device.Address } ,null, rssi, null));
					});
				}
			}

			#endregion
		}

		class BluetoothStateChangeReceiver : BroadcastReceiver
		{
			private readonly BleDevicesActivity activity;

			public BluetoothStateChangeReceiver(BleDevicesActivity activity)
			{
				this.activity = activity;
			}
			public override void OnReceive(Context context, Intent intent)
			{
				// Restarts scanning when the adapter reaches the On state, which covers the case
				// where OnResume had to enable Bluetooth first; every other state is ignored.
				if (intent.Action == BluetoothAdapter.ActionStateChanged)
				{
					// -1 is the fallback when the extra is absent, so it matches no case.
					int state = intent.GetIntExtra(BluetoothAdapter.ExtraState, -1);
					switch (state)
					{
						case (int)State.On:
							activity.Scan(true);
							break;
					}
				}
			}
		}

		#region fields
		private Button onoff;
		private ProgressBar progress;

		private BluetoothManager btManager;
		private BluetoothAdapter btAdapter;
		private BluetoothAdapter.ILeScanCallback jellyBeanScanCallback;
		private BluetoothStateChangeReceiver receiver;
		private LollipopScanCallback lollipopScanCallback;

		private bool scanning;
		/// <summary>
		/// Set once in OnCreate. It stays false below Lollipop or when accessing BluetoothLeScanner
		/// throws.
		/// </summary>
		private bool useLollipop;
		/// <summary>
		/// Request code checked in OnActivityResult; any other code is passed on to the base class.
		/// </summary>
		private const int REQUEST_ENABLE_BLUETOOTH = 1;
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

			// If getting the Bluetooth service fails, a toast is shown and Finish is called;
			// btAdapter then stays null, which Scan checks first.
			try
			{
				btManager = (BluetoothManager)GetSystemService(Context.BluetoothService);
				btAdapter = btManager.Adapter;
			}
			catch
			{
				Platform.Debug("WARNING: Platform with API level " + Build.VERSION.SdkInt + "doesn't support Bluetooth");
				global::Android.Widget.Toast.MakeText(this, "This device doesn't support Bluetooth even if advertised!", ToastLength.Long).Show();
				Finish();
			}
			FindViewById<ProgressBar>(Resource.Id.bledeviceslistprogress).Visibility = ViewStates.Visible;

			if (Platform.IsLollipop)
			{
				try
				{
					// Reading the property only probes whether the scanner API is usable; an
					// exception selects the legacy API.
					var x = btAdapter.BluetoothLeScanner;
					useLollipop = true;
				}
				catch
				{
					Platform.Debug("WARNING: Platform with API level " + Build.VERSION.SdkInt + "doesn't support BluetoothLeScanner");
					useLollipop = false;
				}
			}
			// Exactly one callback is created, and Scan checks the same flag to choose the API, so
			// the two always agree.
			if (useLollipop)
			{
				lollipopScanCallback = new LollipopScanCallback(this);
			}
			else
			{
				jellyBeanScanCallback = new JellyBeanScanCallback(this);
			}

			receiver = new BluetoothStateChangeReceiver(this);

			// Registered in OnResume and unregistered in OnPause, so the receiver is active only while the activity is resumed.

			SetupUI();
		}

		private void HandleOnOffClick(object sender, EventArgs e)
		{
			Scan(!scanning);
		}

		protected override void OnResume()
		{
			base.OnResume();
			RegisterReceiver(receiver, new IntentFilter(BluetoothAdapter.ActionStateChanged));
			// When the adapter is off, Enable is requested and scanning is left to the state
			// receiver, which calls Scan(true) once On is broadcast.
			if (!btAdapter.IsEnabled)
			{
				if (btAdapter.Enable())
				{
					global::Android.Widget.Toast.MakeText(this, Resources.GetString (Resource.String.lbl_ble_adapter_turning_on), ToastLength.Short).Show();
					return;
				}
			}
			else
			{
				Scan(true);
			}
		}
		protected override void OnPause()
		{
			base.OnPause();
			// Unregistering before the scan stops means a later state broadcast cannot restart
			// scanning while the activity is paused.
			UnregisterReceiver(receiver);
			Scan(false);
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			if (requestCode == REQUEST_ENABLE_BLUETOOTH)
			{
				// Canceling the request closes the screen; any other result starts scanning.
				if (resultCode == Result.Canceled)
				{
					Finish();
				}
				else
				{
					Scan(true);
				}
			}
			else
			{
				base.OnActivityResult(requestCode, resultCode, data);
			}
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
			if (btAdapter == null)
				return;

			if (enable)
			{
				// Cleared first so devices from the previous scan do not linger.
				WithBleDevicesFragment(f => { f.Clear(); });

				if (useLollipop)
				{
					ScanSettings settings = new ScanSettings.Builder().SetScanMode(ScanMode.LowLatency).Build();
					// A null filter list reports every advertisement, and LowLatency scans most
					// often; filtering by tag happens in the callback.
					btAdapter.BluetoothLeScanner.StartScan(null, settings , lollipopScanCallback);
				}
				else
				{
					// StartLeScan returns false when the scan cannot start, and the fragment is
					// then told that BLE is unavailable. The button and progress still switch to
					// the searching state.
					if (!btAdapter.StartLeScan(jellyBeanScanCallback))
						WithBleDevicesFragment(f => { f.NoBle(); });
				}

				onoff.SetText(Resource.String.lbl_searching);
				progress.Visibility = ViewStates.Visible;
			}
			else
			{
				if (useLollipop)
				{
					// BluetoothLeScanner is null while Bluetooth is off, hence the
					// null-conditional call.
					btAdapter.BluetoothLeScanner?.StopScan(lollipopScanCallback);
				}
				else
				{
					btAdapter.StopLeScan(jellyBeanScanCallback);
				}
				onoff.SetText(Resource.String.lbl_start_search);
				progress.Visibility = ViewStates.Gone;
			}
			scanning = enable;
		}
		private void AddDevice(ScanDevice device)
		{
			WithBleDevicesFragment(f => { f.Add(device); });
		}

		public void SelectDevice(ScanDevice device)
		{
			Intent intent = ConfigureNavigation.CreateConfigureIntent(this, device.Device.Tag, device.Device.Name, device.Device.Address);
			StartActivity(intent);
		}

		private void WithBleDevicesFragment(Action<BleDevicesFragment> action)
		{
			// Commit in SetupUI runs asynchronously, so until the transaction executes this lookup
			// finds nothing and the action is dropped.
			BleDevicesFragment fragment = SupportFragmentManager.FindFragmentByTag(nameof(BleDevicesFragment)) as BleDevicesFragment;
			if (fragment != null)
				action(fragment);

		}

		private void SetupUI()
		{
			BleDevicesFragment fragment = new BleDevicesFragment();
			SupportFragmentManager.BeginTransaction().Add(Resource.Id.devices_content, fragment, nameof(BleDevicesFragment)).Commit();
		}
	}
}
