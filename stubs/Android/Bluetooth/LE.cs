// Stands in for Android.Bluetooth.LE: the scanner and the scan results it hears from the simulated radio.
using System;
using System.Collections.Generic;
using System.Linq;
using Host.Ble;

namespace Android.Bluetooth.LE
{
	public enum ScanMode
	{
		LowLatency = 2,
	}

	public enum ScanCallbackType
	{
		AllMatches = 1,
	}

	public sealed class ScanSettings : Java.Lang.Object
	{
		ScanSettings()
		{
		}

		public sealed class Builder : Java.Lang.Object
		{
			public Builder SetScanMode(ScanMode scanMode) => this;

			public ScanSettings Build() => new ScanSettings();
		}
	}

	public sealed class ScanFilter : Java.Lang.Object
	{
		ScanFilter()
		{
		}
	}

	public abstract class ScanCallback : Java.Lang.Object
	{
		public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
		{
		}
	}

	/// <summary>Hears every advert in range (filters are never given here) on its binder thread.</summary>
	public sealed class BluetoothLeScanner : Java.Lang.Object
	{
		readonly BinderThread binder = new BinderThread();
		readonly Dictionary<ScanCallback, Action<SimulatedDevice>> scans = new Dictionary<ScanCallback, Action<SimulatedDevice>>();

		internal BluetoothLeScanner()
		{
		}

		public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
		{
			Action<SimulatedDevice> listener = device => binder.Post(() =>
			{
				bool scanning;
				lock (scans)
					scanning = scans.ContainsKey(callback);
				if (scanning)
					callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(device));
			});
			lock (scans)
			{
				if (scans.ContainsKey(callback))
					return;
				scans[callback] = listener;
			}
			Radio.Listen(listener);
		}

		public void StopScan(ScanCallback callback)
		{
			Action<SimulatedDevice> listener;
			lock (scans)
				if (!scans.Remove(callback, out listener))
					return;
			Radio.StopListening(listener);
		}

		/// <summary>Results are reported as heard, so none are ever pending.</summary>
		public void FlushPendingScanResults(ScanCallback callback)
		{
		}
	}

	public sealed class ScanResult : Java.Lang.Object
	{
		internal ScanResult(SimulatedDevice device)
		{
			Device = new BluetoothDevice(device.Address);
			Rssi = device.Rssi;
			ScanRecord = new ScanRecord(device.Advertise());
		}

		public BluetoothDevice Device { get; }

		public int Rssi { get; }

		public ScanRecord ScanRecord { get; }
	}

	public sealed class ScanRecord : Java.Lang.Object
	{
		readonly Advert advert;

		internal ScanRecord(Advert advert)
		{
			this.advert = advert;
			if (advert.ServiceUuids.Length > 0)
				ServiceUuids = advert.ServiceUuids.Select(u => new OS.ParcelUuid(Java.Util.UUID.FromString(u.ToString()))).ToList();
		}

		public string DeviceName => advert.Name;

		/// <summary>Null when the advert carries no service UUIDs, as on Android.</summary>
		public IList<OS.ParcelUuid> ServiceUuids { get; }

		public byte[] GetManufacturerSpecificData(int manufacturerId) => advert.ManufacturerData != null && advert.ManufacturerId == manufacturerId ? advert.ManufacturerData.ToArray() : null;
	}
}

namespace Android.OS
{
	public sealed class ParcelUuid : Java.Lang.Object
	{
		public ParcelUuid(Java.Util.UUID uuid)
		{
			Uuid = uuid;
		}

		public Java.Util.UUID Uuid { get; }
	}
}
