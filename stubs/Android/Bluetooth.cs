// Stands in for Android.Bluetooth: the adapter, LE scanner and advertiser, and GATT connections to the devices in range (none until some are put in range).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;

namespace Android.Bluetooth
{
	public enum State
	{
		Off = 10,
		TurningOn = 11,
		On = 12,
		TurningOff = 13,
	}

	public enum GattStatus
	{
		Success = 0,
		Failure = 257,
	}

	public enum ProfileState
	{
		Disconnected = 0,
		Connected = 2,
	}

	public enum BluetoothTransports
	{
		Le = 2,
	}

	public enum BluetoothDeviceType
	{
		Le = 2,
	}

	public class BluetoothManager : Java.Lang.Object
	{
		public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
	}

	public class BluetoothAdapter : Java.Lang.Object
	{
		public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
		public const string ExtraState = "android.bluetooth.adapter.extra.STATE";

		public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

		public bool IsEnabled => true;

		public bool Enable() => true;

		public bool CancelDiscovery() => true;

		public BluetoothLeScanner BluetoothLeScanner { get; } = new BluetoothLeScanner();

		public BluetoothLeAdvertiser BluetoothLeAdvertiser { get; } = new BluetoothLeAdvertiser();

		public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address);

		public bool StartLeScan(ILeScanCallback callback) => true;

		public void StopLeScan(ILeScanCallback callback)
		{
		}

		public interface ILeScanCallback
		{
			void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
		}
	}

	public class BluetoothDevice : Java.Lang.Object
	{
		internal BluetoothDevice(string address)
		{
			Address = address;
		}

		public string Address { get; }

		public string Name { get; internal set; }

		public BluetoothDeviceType Type => BluetoothDeviceType.Le;

		/// <summary>No device answers at this address: the attempt ends disconnected with the stack's GATT error, as on a phone.</summary>
		public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
		{
			var gatt = new BluetoothGatt(this, callback);
			gatt.Connect();
			return gatt;
		}
	}

	public class BluetoothGatt : Java.Lang.Object
	{
		readonly BluetoothGattCallback callback;

		internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
		{
			Device = device;
			this.callback = callback;
		}

		public BluetoothDevice Device { get; }

		public IList<BluetoothGattService> Services { get; } = new List<BluetoothGattService>();

		public bool Connect()
		{
			Looper.MainLooper.Post(() => callback.OnConnectionStateChange(this, (GattStatus)133, ProfileState.Disconnected), 1000);
			return true;
		}

		public void Disconnect()
		{
		}

		public void Close()
		{
		}

		public bool DiscoverServices() => false;

		public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic) => false;

		public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic) => false;

		public bool WriteDescriptor(BluetoothGattDescriptor descriptor) => false;

		public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable) => false;
	}

	public class BluetoothGattService : Java.Lang.Object
	{
		public Java.Util.UUID Uuid { get; internal set; }

		public BluetoothGattCharacteristic GetCharacteristic(Java.Util.UUID uuid) => null;
	}

	public class BluetoothGattCharacteristic : Java.Lang.Object
	{
		byte[] value;

		public Java.Util.UUID Uuid { get; internal set; }

		public byte[] GetValue() => value;

		public bool SetValue(byte[] value)
		{
			this.value = value;
			return true;
		}

		public BluetoothGattDescriptor GetDescriptor(Java.Util.UUID uuid) => null;
	}

	public class BluetoothGattDescriptor : Java.Lang.Object
	{
		public static IList<byte> EnableNotificationValue { get; } = new byte[] { 1, 0 };

		public static IList<byte> DisableNotificationValue { get; } = new byte[] { 0, 0 };

		public bool SetValue(byte[] value) => true;
	}

	public abstract class BluetoothGattCallback : Java.Lang.Object
	{
		public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
		{
		}

		public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
		{
		}

		public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
		{
		}

		public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
		{
		}

		public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
		{
		}

		public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
		{
		}
	}
}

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

	public class BluetoothLeScanner : Java.Lang.Object
	{
		public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
		{
		}

		public void StopScan(ScanCallback callback)
		{
		}

		public void FlushPendingScanResults(ScanCallback callback)
		{
		}
	}

	public class ScanFilter : Java.Lang.Object
	{
	}

	public abstract class ScanCallback : Java.Lang.Object
	{
		public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
		{
		}
	}

	public class ScanResult : Java.Lang.Object
	{
		public BluetoothDevice Device { get; internal set; }

		public int Rssi { get; internal set; }

		public ScanRecord ScanRecord { get; internal set; }
	}

	public class ScanRecord : Java.Lang.Object
	{
		internal readonly Dictionary<int, byte[]> ManufacturerData = new Dictionary<int, byte[]>();

		public IList<ParcelUuid> ServiceUuids { get; internal set; }

		public string DeviceName { get; internal set; }

		public byte[] GetManufacturerSpecificData(int manufacturerId) => ManufacturerData.TryGetValue(manufacturerId, out var data) ? data : null;
	}

	public class ParcelUuid : Java.Lang.Object
	{
		public Java.Util.UUID Uuid { get; internal set; }
	}

	public class ScanSettings : Java.Lang.Object
	{
		public class Builder : Java.Lang.Object
		{
			public Builder SetScanMode(ScanMode scanMode) => this;

			public ScanSettings Build() => new ScanSettings();
		}
	}

	public class BluetoothLeAdvertiser : Java.Lang.Object
	{
		public void StartAdvertising(AdvertiseSettings settings, AdvertiseData advertiseData, AdvertiseCallback callback) => Looper.MainLooper.Post(() => callback.OnStartSuccess(settings));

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

	public class AdvertiseSettings : Java.Lang.Object
	{
		public class Builder : Java.Lang.Object
		{
			public Builder SetAdvertiseMode(AdvertiseMode advertiseMode) => this;

			public Builder SetTxPowerLevel(AdvertiseTx txPowerLevel) => this;

			public Builder SetConnectable(bool connectable) => this;

			public Builder SetTimeout(int timeoutMillis) => this;

			public AdvertiseSettings Build() => new AdvertiseSettings();
		}
	}

	public class AdvertiseData : Java.Lang.Object
	{
		internal readonly Dictionary<int, byte[]> ManufacturerData = new Dictionary<int, byte[]>();

		public class Builder : Java.Lang.Object
		{
			readonly AdvertiseData data = new AdvertiseData();

			public Builder SetIncludeDeviceName(bool includeDeviceName) => this;

			public Builder SetIncludeTxPowerLevel(bool includeTxPowerLevel) => this;

			public Builder AddManufacturerData(int manufacturerId, byte[] manufacturerSpecificData)
			{
				data.ManufacturerData[manufacturerId] = manufacturerSpecificData;
				return this;
			}

			public AdvertiseData Build() => data;
		}
	}
}
