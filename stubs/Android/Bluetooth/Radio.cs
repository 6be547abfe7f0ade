// Stands in for the air around the phone: the simulated BLE devices in range and the adverts scanners hear from them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Host.Ble
{
	/// <summary>
	/// The devices in range. A listening scanner hears each device's advert when it starts
	/// listening, when the device comes in range or changes, and again every advertising interval.
	/// </summary>
	static class Radio
	{
		const int AdvertisingInterval = 1000;

		static readonly List<SimulatedDevice> devices = new List<SimulatedDevice>();
		static readonly List<Action<SimulatedDevice>> listeners = new List<Action<SimulatedDevice>>();
		static readonly Timer timer = new Timer(_ => Advertise(), null, AdvertisingInterval, AdvertisingInterval);

		/// <summary>Puts a device in range (in place of one with the same address).</summary>
		public static void Add(SimulatedDevice device)
		{
			Remove(device.Address);
			lock (devices)
				devices.Add(device);
			Advertised(device);
		}

		/// <summary>Takes a device out of range; its connections drop.</summary>
		public static void Remove(string address)
		{
			var device = Find(address);
			if (device == null)
				return;
			lock (devices)
				devices.Remove(device);
			device.Lost();
		}

		internal static SimulatedDevice Find(string address)
		{
			lock (devices)
				return devices.FirstOrDefault(d => string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase));
		}

		internal static void Listen(Action<SimulatedDevice> listener)
		{
			lock (listeners)
				listeners.Add(listener);
			foreach (var device in InRange())
				listener(device);
		}

		internal static void StopListening(Action<SimulatedDevice> listener)
		{
			lock (listeners)
				listeners.Remove(listener);
		}

		/// <summary>Every listening scanner hears the device's advert as it is now.</summary>
		internal static void Advertised(SimulatedDevice device)
		{
			Action<SimulatedDevice>[] all;
			lock (listeners)
				all = listeners.ToArray();
			foreach (var listener in all)
				listener(device);
		}

		/// <summary>Every device in range hears the phone's advert.</summary>
		internal static void Transmit(Advert advert)
		{
			foreach (var device in InRange())
				device.Receive(advert);
		}

		static SimulatedDevice[] InRange()
		{
			lock (devices)
				return devices.ToArray();
		}

		static void Advertise()
		{
			foreach (var device in InRange())
				Advertised(device);
		}
	}
}
