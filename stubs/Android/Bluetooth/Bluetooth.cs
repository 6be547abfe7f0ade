// Stands in for Android.Bluetooth: the manager and adapter, remote devices and the GATT client, over the simulated radio.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.Content;
using Host.Ble;

namespace Android.Bluetooth
{
	public enum GattStatus
	{
		Success = 0,
		WriteNotPermitted = 3,
		InsufficientAuthentication = 5,
		Failure = 257,
	}

	public enum ProfileState
	{
		Disconnected = 0,
		Connected = 2,
	}

	public enum State
	{
		Off = 10,
		TurningOn = 11,
		On = 12,
	}

	public enum BluetoothTransports
	{
		Le = 2,
	}

	/// <summary>
	/// A binder thread of the Bluetooth stack: runs callbacks in order, off the UI thread, counted
	/// as background work. An exception the app leaves unhandled there crashes it on the UI thread.
	/// </summary>
	sealed class BinderThread
	{
		readonly Queue<Action> queue = new Queue<Action>();
		bool running;

		public void Post(Action action)
		{
			lock (queue)
			{
				queue.Enqueue(action);
				if (running)
					return;
				running = true;
			}
			Host.Phone.RunInBackground(Drain);
		}

		void Drain()
		{
			while (true)
			{
				Action action;
				lock (queue)
				{
					if (queue.Count == 0)
					{
						running = false;
						return;
					}
					action = queue.Dequeue();
				}
				try
				{
					action();
				}
				catch (Exception e)
				{
					var error = ExceptionDispatchInfo.Capture(e);
					OS.Looper.MainLooper.Post(error.Throw);
				}
			}
		}
	}

	public enum BluetoothDeviceType
	{
		Le = 2,
	}

	public sealed class BluetoothManager : Java.Lang.Object
	{
		public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
	}

	/// <summary>The phone's adapter: off until an app enables it; state changes are broadcast.</summary>
	public sealed class BluetoothAdapter : Java.Lang.Object
	{
		public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
		public const string ExtraState = "android.bluetooth.adapter.extra.STATE";

		const int SwitchOnMillis = 200;

		readonly LE.BluetoothLeScanner scanner = new LE.BluetoothLeScanner();
		readonly LE.BluetoothLeAdvertiser advertiser = new LE.BluetoothLeAdvertiser();
		State state = State.Off;

		BluetoothAdapter()
		{
		}

		public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

		public bool IsEnabled => state == State.On;

		public LE.BluetoothLeScanner BluetoothLeScanner => IsEnabled ? scanner : null;

		public LE.BluetoothLeAdvertiser BluetoothLeAdvertiser => IsEnabled ? advertiser : null;

		public bool Enable()
		{
			lock (this)
			{
				if (state != State.Off)
					return true;
				Switch(State.TurningOn);
			}
			Host.Phone.RunInBackground(() =>
			{
				Thread.Sleep(SwitchOnMillis);
				lock (this)
					Switch(State.On);
			});
			return true;
		}

		void Switch(State value)
		{
			state = value;
			var intent = new Intent(ActionStateChanged);
			intent.PutExtra(ExtraState, (int)value);
			App.Application.Context.SendBroadcast(intent);
		}

		public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address.ToUpperInvariant());

		/// <summary>Classic discovery never runs here, so there is nothing to cancel.</summary>
		public bool CancelDiscovery() => true;

		/// <summary>The old LE scan: each advert heard comes as its raw AD structures.</summary>
		public bool StartLeScan(ILeScanCallback callback)
		{
			if (!IsEnabled)
				return false;
			scanner.Listen(callback, device => callback.OnLeScan(new BluetoothDevice(device.Address), device.Rssi, device.Advertise().GetBytes()));
			return true;
		}

		public void StopLeScan(ILeScanCallback callback) => scanner.StopListening(callback);

		public interface ILeScanCallback
		{
			void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
		}
	}

	public sealed class BluetoothDevice : Java.Lang.Object
	{
		internal BluetoothDevice(string address)
		{
			Address = address;
		}

		public string Address { get; }

		/// <summary>The name the device advertises; null while it is out of range.</summary>
		public string Name => Radio.Find(Address)?.Advertise().Name;

		public BluetoothDeviceType Type => BluetoothDeviceType.Le;

		public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
		{
			var gatt = new BluetoothGatt(this, callback);
			gatt.Connect();
			return gatt;
		}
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

	/// <summary>
	/// A GATT client link to one device. One request runs at a time (a call while one is
	/// outstanding returns false); results and notifications come back on this link's binder
	/// thread. A connect to a device out of range fails after the page timeout.
	/// </summary>
	public sealed class BluetoothGatt : Java.Lang.Object
	{
		const int PageTimeoutMillis = 500;

		readonly BluetoothGattCallback callback;
		readonly BinderThread binder = new BinderThread();
		readonly HashSet<Java.Util.UUID> notifying = new HashSet<Java.Util.UUID>();
		SimulatedDevice peer;
		bool busy, closed;

		internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
		{
			Device = device;
			this.callback = callback;
		}

		public BluetoothDevice Device { get; }

		public IList<BluetoothGattService> Services { get; private set; } = new List<BluetoothGattService>();

		public bool Connect()
		{
			binder.Post(() =>
			{
				if (closed || peer != null)
					return;
				var device = Radio.Find(Device.Address);
				if (device == null)
				{
					Thread.Sleep(PageTimeoutMillis);
					if (!closed)
						callback.OnConnectionStateChange(this, GattStatus.Failure, ProfileState.Disconnected);
					return;
				}
				device.Connect(this);
				peer = device;
				callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
			});
			return true;
		}

		public void Disconnect() => binder.Post(() =>
		{
			if (closed || peer == null)
				return;
			Release();
			callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected);
		});

		public void Close()
		{
			closed = true;
			binder.Post(Release);
		}

		void Release()
		{
			peer?.Disconnect(this);
			peer = null;
			busy = false;
		}

		/// <summary>The device dropped the link (out of range).</summary>
		internal void Dropped() => binder.Post(() =>
		{
			if (peer == null)
				return;
			peer = null;
			busy = false;
			if (!closed)
				callback.OnConnectionStateChange(this, GattStatus.Failure, ProfileState.Disconnected);
		});

		public bool DiscoverServices()
		{
			binder.Post(() =>
			{
				var device = peer;
				if (closed || device == null)
					return;
				Services = device.Characteristics.GroupBy(c => c.Service)
					.Select(g => new BluetoothGattService(g.Key, g.Select(c => new BluetoothGattCharacteristic(c.Uuid, c.Notifies)).ToList()))
					.ToList();
				callback.OnServicesDiscovered(this, GattStatus.Success);
			});
			return true;
		}

		/// <summary>Starts a request on the device; false when not connected or one is outstanding.</summary>
		bool Request(Action<SimulatedDevice> request)
		{
			lock (binder)
			{
				if (peer == null || busy)
					return false;
				busy = true;
			}
			binder.Post(() =>
			{
				var device = peer;
				if (closed || device == null)
					return;
				request(device);
			});
			return true;
		}

		void Done()
		{
			lock (binder)
				busy = false;
		}

		public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic) => Request(device =>
		{
			var status = device.Read(characteristic.Uuid, out var value);
			if (status == GattStatus.Success)
				characteristic.SetValue(value);
			Done();
			callback.OnCharacteristicRead(this, characteristic, status);
		});

		public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
		{
			var value = characteristic.GetValue();
			return Request(device =>
			{
				var status = device.Write(characteristic.Uuid, value);
				Done();
				callback.OnCharacteristicWrite(this, characteristic, status);
			});
		}

		public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
		{
			var value = descriptor.GetValue();
			return Request(device =>
			{
				device.Configure(this, descriptor.Characteristic.Uuid, value);
				Done();
			});
		}

		/// <summary>Lets this client pass the characteristic's notifications to the callback.</summary>
		public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
		{
			lock (notifying)
			{
				if (enable)
					notifying.Add(characteristic.Uuid);
				else
					notifying.Remove(characteristic.Uuid);
			}
			return true;
		}

		internal void Notified(Guid uuid, byte[] value) => binder.Post(() =>
		{
			var characteristic = Services.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Uuid.ToString() == uuid.ToString());
			bool enabled;
			lock (notifying)
				enabled = characteristic != null && notifying.Contains(characteristic.Uuid);
			if (closed || peer == null || !enabled)
				return;
			characteristic.SetValue(value);
			callback.OnCharacteristicChanged(this, characteristic);
		});
	}

	public sealed class BluetoothGattService : Java.Lang.Object
	{
		internal BluetoothGattService(Guid uuid, IList<BluetoothGattCharacteristic> characteristics)
		{
			Uuid = Java.Util.UUID.FromString(uuid.ToString());
			Characteristics = characteristics;
		}

		public Java.Util.UUID Uuid { get; }

		internal IList<BluetoothGattCharacteristic> Characteristics { get; }

		public BluetoothGattCharacteristic GetCharacteristic(Java.Util.UUID uuid) => Characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
	}

	public sealed class BluetoothGattCharacteristic : Java.Lang.Object
	{
		byte[] value;

		internal BluetoothGattCharacteristic(Guid uuid, bool notifies)
		{
			Uuid = Java.Util.UUID.FromString(uuid.ToString());
			Descriptors = notifies ? new[] { new BluetoothGattDescriptor(this) } : Array.Empty<BluetoothGattDescriptor>();
		}

		public Java.Util.UUID Uuid { get; }

		internal BluetoothGattDescriptor[] Descriptors { get; }

		public byte[] GetValue() => value;

		public bool SetValue(byte[] value)
		{
			this.value = value?.ToArray();
			return true;
		}

		public BluetoothGattDescriptor GetDescriptor(Java.Util.UUID uuid) => Descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
	}

	/// <summary>The client characteristic configuration descriptor, the only one the devices here have.</summary>
	public sealed class BluetoothGattDescriptor : Java.Lang.Object
	{
		public static readonly IList<byte> EnableNotificationValue = new byte[] { 0x01, 0x00 };
		public static readonly IList<byte> DisableNotificationValue = new byte[] { 0x00, 0x00 };

		byte[] value;

		internal BluetoothGattDescriptor(BluetoothGattCharacteristic characteristic)
		{
			Characteristic = characteristic;
		}

		public Java.Util.UUID Uuid { get; } = Java.Util.UUID.FromString(SimulatedDevice.ClientConfiguration.ToString());

		internal BluetoothGattCharacteristic Characteristic { get; }

		internal byte[] GetValue() => value;

		public bool SetValue(byte[] value)
		{
			this.value = value?.ToArray();
			return true;
		}
	}
}
