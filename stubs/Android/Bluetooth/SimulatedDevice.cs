// Stands in for a BLE device's own side: what it advertises and its GATT server with the values it keeps.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth;

namespace Host.Ble
{
	/// <summary>What a device advertises: a local name, service UUIDs, manufacturer data.</summary>
	sealed class Advert
	{
		public string Name { get; set; }

		public Guid[] ServiceUuids { get; set; } = Array.Empty<Guid>();

		public int ManufacturerId { get; set; }

		public byte[] ManufacturerData { get; set; }

		/// <summary>The advert's AD structures as sent over the air: local name, 128-bit service UUIDs, manufacturer data.</summary>
		public byte[] GetBytes()
		{
			var bytes = new List<byte>();
			void Structure(byte type, IEnumerable<byte> data)
			{
				var value = data.ToArray();
				bytes.Add((byte)(value.Length + 1));
				bytes.Add(type);
				bytes.AddRange(value);
			}
			if (Name != null)
				Structure(0x09, System.Text.Encoding.UTF8.GetBytes(Name));
			if (ServiceUuids.Length > 0)
				Structure(0x07, ServiceUuids.SelectMany(u => Convert.FromHexString(u.ToString("N")).Reverse()));
			if (ManufacturerData != null)
				Structure(0xff, new[] { (byte)ManufacturerId, (byte)(ManufacturerId >> 8) }.Concat(ManufacturerData));
			return bytes.ToArray();
		}
	}

	/// <summary>A characteristic of the device's GATT server and the value it holds.</summary>
	sealed class Characteristic
	{
		internal Characteristic(Guid service, Guid uuid, byte[] value, bool notifies)
		{
			Service = service;
			Uuid = uuid;
			Value = value;
			Notifies = notifies;
		}

		public Guid Service { get; }

		public Guid Uuid { get; }

		public byte[] Value { get; set; }

		public bool Notifies { get; }
	}

	/// <summary>
	/// A simulated device in range. A model builds its GATT table with Add, says what it advertises
	/// in Advert, and overrides Read/Write where it does more than keep the value; it calls
	/// Notify for a value it reports and Changed when its advert changes. All calls into a device
	/// are serialised on the device.
	/// </summary>
	abstract class SimulatedDevice
	{
		internal static readonly Guid ClientConfiguration = new Guid("00002902-0000-1000-8000-00805f9b34fb");

		/// <summary>The centrals connected now, with the characteristics each subscribed to.</summary>
		readonly Dictionary<BluetoothGatt, HashSet<Characteristic>> links = new Dictionary<BluetoothGatt, HashSet<Characteristic>>();

		protected SimulatedDevice(string address)
		{
			Address = address.ToUpperInvariant();
		}

		/// <summary>Makes a factory-fresh device of a model, as the Launcher's `ble add` names it.</summary>
		public static SimulatedDevice Create(string model, string address, int firmware)
		{
			switch (model)
			{
				case "1851":
					return new Device1851(address);
				default:
					throw new ArgumentException("no simulated BLE device of model " + model);
			}
		}

		public string Address { get; }

		public int Rssi => -60;

		internal List<Characteristic> Characteristics { get; } = new List<Characteristic>();

		/// <summary>The advert as the device sends it now.</summary>
		protected internal abstract Advert Advert { get; }

		protected Characteristic Add(Guid service, Guid uuid, byte[] value, bool notifies = false)
		{
			var characteristic = new Characteristic(service, uuid, value, notifies);
			Characteristics.Add(characteristic);
			return characteristic;
		}

		protected virtual GattStatus Read(Characteristic characteristic, out byte[] value)
		{
			value = characteristic.Value;
			return GattStatus.Success;
		}

		protected virtual GattStatus Write(Characteristic characteristic, byte[] value)
		{
			characteristic.Value = value;
			return GattStatus.Success;
		}

		/// <summary>A central subscribed to the characteristic's notifications.</summary>
		protected virtual void Subscribed(Characteristic characteristic)
		{
		}

		/// <summary>The device heard an advert the phone sent.</summary>
		protected virtual void Heard(Advert advert)
		{
		}

		/// <summary>The last central disconnected.</summary>
		protected virtual void Disconnected()
		{
		}

		/// <summary>Keeps the value and sends it to the centrals subscribed to it.</summary>
		protected void Notify(Characteristic characteristic, byte[] value)
		{
			characteristic.Value = value;
			foreach (var link in links.Where(l => l.Value.Contains(characteristic)))
				link.Key.Notified(characteristic.Uuid, value);
		}

		/// <summary>The advert changed: scanners hear it at once.</summary>
		protected void Changed() => Radio.Advertised(this);

		internal Characteristic Find(Java.Util.UUID uuid) => Characteristics.FirstOrDefault(c => c.Uuid == Guid.Parse(uuid.ToString()));

		internal Advert Advertise()
		{
			lock (this)
				return Advert;
		}

		internal void Receive(Advert advert)
		{
			lock (this)
				Heard(advert);
		}

		internal void Connect(BluetoothGatt central)
		{
			lock (this)
				links[central] = new HashSet<Characteristic>();
		}

		internal void Disconnect(BluetoothGatt central)
		{
			lock (this)
				if (links.Remove(central) && links.Count == 0)
					Disconnected();
		}

		internal GattStatus Read(Java.Util.UUID uuid, out byte[] value)
		{
			lock (this)
				return Read(Find(uuid), out value);
		}

		internal GattStatus Write(Java.Util.UUID uuid, byte[] value)
		{
			lock (this)
				return Write(Find(uuid), value);
		}

		/// <summary>A central wrote the characteristic's client configuration descriptor.</summary>
		internal GattStatus Configure(BluetoothGatt central, Java.Util.UUID uuid, byte[] value)
		{
			lock (this)
			{
				var characteristic = Find(uuid);
				if (!links.TryGetValue(central, out var subscriptions))
					return GattStatus.Failure;
				if (value != null && value.Length > 0 && value[0] != 0)
				{
					subscriptions.Add(characteristic);
					Subscribed(characteristic);
				}
				else
					subscriptions.Remove(characteristic);
				return GattStatus.Success;
			}
		}

		/// <summary>The device went out of range: every link drops.</summary>
		internal void Lost()
		{
			BluetoothGatt[] centrals;
			lock (this)
			{
				centrals = links.Keys.ToArray();
				links.Clear();
				Disconnected();
			}
			foreach (var central in centrals)
				central.Dropped();
		}
	}
}
