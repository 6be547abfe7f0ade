// Stands in for Android.Bluetooth.LE: the scanner and the scan results it hears from the simulated radio, and the phone's own advertiser.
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
		readonly Dictionary<object, Action<SimulatedDevice>> scans = new Dictionary<object, Action<SimulatedDevice>>();

		internal BluetoothLeScanner()
		{
		}

		public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback) =>
			Listen(callback, device => callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(device)));

		public void StopScan(ScanCallback callback) => StopListening(callback);

		/// <summary>Reports each advert heard until the scan of this callback stops; a second start of it does nothing.</summary>
		internal void Listen(object callback, Action<SimulatedDevice> report)
		{
			Action<SimulatedDevice> listener = device => binder.Post(() =>
			{
				bool scanning;
				lock (scans)
					scanning = scans.ContainsKey(callback);
				if (scanning)
					report(device);
			});
			lock (scans)
			{
				if (scans.ContainsKey(callback))
					return;
				scans[callback] = listener;
			}
			Radio.Listen(listener);
		}

		internal void StopListening(object callback)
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

		public byte[] GetBytes() => advert.GetBytes();
	}
}

namespace Android.Bluetooth.LE
{
	public enum AdvertiseMode
	{
		LowLatency = 2,
	}

	public enum AdvertiseTx
	{
		PowerHigh = 3,
	}

	public enum AdvertiseFailure
	{
		InternalError = 4,
	}

	/// <summary>The phone's own adverts: the devices in range hear each one as it starts.</summary>
	public sealed class BluetoothLeAdvertiser : Java.Lang.Object
	{
		internal BluetoothLeAdvertiser()
		{
		}

		public void StartAdvertising(AdvertiseSettings settings, AdvertiseData advertiseData, AdvertiseCallback callback)
		{
			Radio.Transmit(advertiseData.Advert);
			OS.Looper.MainLooper.Post(() => callback.OnStartSuccess(settings));
		}

		/// <summary>The advert was heard as it started; stopping sends nothing more.</summary>
		public void StopAdvertising(AdvertiseCallback callback)
		{
		}
	}

	public abstract class AdvertiseCallback : Java.Lang.Object
	{
		public virtual void OnStartSuccess(AdvertiseSettings settingsInEffect)
		{
		}

		public virtual void OnStartFailure(AdvertiseFailure errorCode)
		{
		}
	}

	public sealed class AdvertiseSettings : Java.Lang.Object
	{
		AdvertiseSettings()
		{
		}

		public sealed class Builder : Java.Lang.Object
		{
			public Builder SetAdvertiseMode(AdvertiseMode advertiseMode) => this;

			public Builder SetTxPowerLevel(AdvertiseTx txPowerLevel) => this;

			public Builder SetConnectable(bool connectable) => this;

			public Builder SetTimeout(int timeoutMillis) => this;

			public AdvertiseSettings Build() => new AdvertiseSettings();
		}
	}

	/// <summary>What the phone advertises; it never includes its name or power level here.</summary>
	public sealed class AdvertiseData : Java.Lang.Object
	{
		internal Advert Advert { get; } = new Advert();

		AdvertiseData()
		{
		}

		public sealed class Builder : Java.Lang.Object
		{
			readonly AdvertiseData data = new AdvertiseData();

			public Builder SetIncludeDeviceName(bool includeDeviceName) => this;

			public Builder SetIncludeTxPowerLevel(bool includeTxPowerLevel) => this;

			public Builder AddManufacturerData(int manufacturerId, byte[] manufacturerSpecificData)
			{
				data.Advert.ManufacturerId = manufacturerId;
				data.Advert.ManufacturerData = manufacturerSpecificData.ToArray();
				return this;
			}

			public AdvertiseData Build() => data;
		}
	}
}

namespace Android.OS
{
	public sealed class ParcelUuid : Java.Lang.Object
	{
		internal ParcelUuid(Java.Util.UUID uuid)
		{
			Uuid = uuid;
		}

		public Java.Util.UUID Uuid { get; }
	}
}
