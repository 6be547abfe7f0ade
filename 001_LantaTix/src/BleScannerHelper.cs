/*
 * Wraps Android Bluetooth LE scanning for one activity and turns recognised advertisements into
 * device events. Setup must run first: it gets the adapter, tries to switch Bluetooth on,
 * registers a state receiver and creates the scan callback. Scan and Toggle then start or stop an
 * unfiltered low-latency scan, and Pause and Dispose stop it. Tagged advertisements are posted to
 * the UI thread, where OnScanResult builds a device record and raises ScanResultReceived. The
 * Scanning flag decides both whether a scan starts and whether results are delivered.
 */
using System;
using System.Linq;
using Android.Bluetooth.LE;
using Android.Bluetooth;
using Android.App;
using Android.Widget;
using Manifest = Android.Manifest;
using Android.Content.PM;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using LantaTix.Configurations;

namespace LantaTix
{
	public class BleScannerHelper
	{
		/// <summary>
		/// Request code passed to RequestPermissions, so the activity's permission-result callback
		/// can recognise this request.
		/// </summary>
		public const int REQUEST_PERMISSIONS = 1001;

		private class LollipopScanCallback : ScanCallback
		{
			private readonly BleScannerHelper helper;

			public LollipopScanCallback (BleScannerHelper helper)
			{
				this.helper = helper;
			}

			/// <summary>
			/// Without service UUIDs, the finder manufacturer block is tried first and needs at
			/// least 8 bytes. Only when it is absent or shorter is the EnOcean block tried, which
			/// needs 9 bytes. A finder block of 8 or more bytes whose tag is null is not retried as
			/// EnOcean. With service UUIDs, only the first UUID decides the tag, and data stays
			/// null.
			/// </summary>
			public override void OnScanResult (ScanCallbackType callbackType, ScanResult result)
			{
				string tag = null;
				byte [] data = null;

				if ((result.ScanRecord.ServiceUuids == null) || (result.ScanRecord.ServiceUuids.Count == 0)) {
					data = result.ScanRecord.GetManufacturerSpecificData (Common.LanviVex.FinderBluetoothManufacturerId);
					if ((data != null) && (data.Length >= 8)) {
						tag = BleDeviceSupport.GetDeviceTag (Common.LanviVex.FinderBluetoothManufacturerId, data, out _);
					} else {
						data = result.ScanRecord.GetManufacturerSpecificData (Common.LanviVex.EnoceanBluetoothManufacturerId);
						if ((data != null) && (data.Length >= 9)) {
							bool legacyRawValue;
							tag = BleDeviceSupport.GetDeviceTag (Common.LanviVex.EnoceanBluetoothManufacturerId, data, out legacyRawValue);
							legacyRawValue |= result.Device.Name == "R"; // force round waved buttons to always be considered "legacy" raw values
							// An EnOcean tag flagged as a legacy raw value is dropped, so the
							// advertisement is ignored. An unrecognised EnOcean payload falls back
							// to the generic ENOCEAN tag.
							if (tag != null) {
								if (legacyRawValue) {
									tag = null;
								}
							} else {
								tag = "ENOCEAN";
							}
						}
					}
				} else {
					tag = BleDeviceSupport.GetDeviceTag (new Guid (result.ScanRecord.ServiceUuids [0].Uuid.ToString ()));
				}
				// Untagged advertisements stop here. Tagged ones reach the helper on the
				// activity's UI thread, together with whichever manufacturer block was read.
				if (tag != null) {
					helper.activity.RunOnUiThread (() => {
						helper.OnScanResult (result, tag, data);
					});
				}
			}
		}

		private class BluetoothStateChangeReceiver : Android.Content.BroadcastReceiver
		{
			private readonly BleScannerHelper helper;

			public BluetoothStateChangeReceiver (BleScannerHelper helper)
			{
				this.helper = helper;
			}

			public override void OnReceive (Android.Content.Context context, Android.Content.Intent intent)
			{
				if (intent.Action == BluetoothAdapter.ActionStateChanged) {
					var state = intent.GetIntExtra (BluetoothAdapter.ExtraState, int.MinValue);
					// Clearing Scanning first makes Scan(true) call StartScan again once the
					// adapter is back on. This starts a scan even if none was running before.
					if (state == (int)State.On) {
						helper.Scanning = false;
						helper.Scan (true);
					}
					Platform.Debug ("BLE STATE CHANGE({0:X}): OnReceive({1}): state = {2}", this, intent, (State)state);
				}
			}
		}

		private Activity activity;

		private BluetoothManager btManager;
		private BluetoothAdapter btAdapter;

		public bool Scanning { get; private set; }
		private BluetoothStateChangeReceiver receiver;
		private LollipopScanCallback scanCallback;

		public BleScannerHelper (Activity activity)
		{
			this.activity = activity ?? throw new ArgumentNullException (nameof (activity));
		}

		/// <summary>
		/// False when no adapter was obtained. True when the adapter is on or the enable request
		/// succeeds; a toast reports success.
		/// </summary>
		bool CheckEnabled ()
		{
			if (btAdapter != null) {
				if (!btAdapter.IsEnabled) {
					var ok = btAdapter.Enable ();
					if (ok)
						Toast.MakeText (activity, Resource.String.ble_enabled, ToastLength.Short).Show ();
					return ok;
				} else {
					return true;
				}
			}
			return false;
		}

		public bool Resume ()
		{
			return CheckEnabled ();
		}

		public bool Pause ()
		{
			Scan (false);
			return true;
		}

		public void Dispose ()
		{
			Scan (false);
			if (receiver != null) {
				try {
					activity.UnregisterReceiver (receiver);
				} catch { }
			}
		}

		public bool CheckForPermissions ()
		{
			if (ContextCompat.CheckSelfPermission (activity, Manifest.Permission.AccessFineLocation) != Permission.Granted) {
				ActivityCompat.RequestPermissions (activity, new string [] { Manifest.Permission.AccessFineLocation }, REQUEST_PERMISSIONS);
				return false;
			} else {
				return true;
			}
		}

		/// <summary>
		/// Fills btAdapter and scanCallback, which Scan needs. The receiver is registered only
		/// after the service lookup and enabling both succeed.
		/// </summary>
		public bool Setup ()
		{
			try {
				btManager = (BluetoothManager)activity.GetSystemService ("bluetooth");
				btAdapter = btManager.Adapter;
			} catch {
				return false;
			}
			if (!CheckEnabled ()) {
				return false;
			}
			receiver = new BluetoothStateChangeReceiver (this);
			activity.RegisterReceiver (receiver, new Android.Content.IntentFilter (BluetoothAdapter.ActionStateChanged));
			scanCallback = new LollipopScanCallback (this);
			return true;
		}

		public bool Toggle ()
		{
			return Scan (!Scanning);
		}

		/// <summary>
		/// StartScan runs only when going from off to on, and StopScan only when going from on to
		/// off. Repeated calls with the same value just set the flag. Null filters let every
		/// advertisement through. Returns false when there is no adapter or LE scanner.
		/// </summary>
		public bool Scan (bool enable)
		{
			if (btAdapter == null || btAdapter.BluetoothLeScanner == null) {
				return false;
			}
			if (enable && !Scanning) {
				ScanSettings settings = new ScanSettings.Builder ()
					.SetScanMode (ScanMode.LowLatency)
					.Build ();
				btAdapter.BluetoothLeScanner.StartScan (null, settings, scanCallback);
			}
			if (Scanning && !enable) {
				btAdapter.BluetoothLeScanner.StopScan (scanCallback);
				btAdapter.BluetoothLeScanner.FlushPendingScanResults (scanCallback);
			}
			Scanning = enable;
			return Scanning;
		}

		public event ScanResultEventhandler ScanResultReceived;

		/// <summary>
		/// The Scanning check drops results posted after scanning stopped. An address decoded from
		/// the payload wins over the radio address. An advertised name replaces the default name
		/// with control characters stripped.
		/// </summary>
		protected virtual void OnScanResult (ScanResult result, string tag, byte [] data)
		{
			if (tag == null || !Scanning) return;

			var dev = new Common.Device {
				Tag = tag,
				Address = BleDeviceSupport.GetDeviceAddress (tag, data) ?? result.Device.Address,
				Data = data,
				Name = BleDeviceSupport.GetDeviceDefaultName (tag),
				FirmwareVersion = BleDeviceSupport.GetDeviceFirmwareVersion (tag, data),
			};
			if (!string.IsNullOrEmpty (result.ScanRecord.DeviceName)) {
				dev.Name = new string ((from x in result.ScanRecord.DeviceName where !char.IsControl (x) select x).ToArray ());
			}

			var handler = ScanResultReceived;
			if (handler != null)
				handler (this, new ScanResultEventArgs (result, new Common.ScanDevice (dev, null, result.Rssi)));
		}
	}

	public class ScanResultEventArgs : EventArgs
	{
		public ScanResultEventArgs (ScanResult result, Common.ScanDevice device)
		{
			this.Result = result;
			this.Device = device;
		}
		public ScanResult Result { get; private set; }
		public Common.ScanDevice Device { get; private set; }
	}
}
