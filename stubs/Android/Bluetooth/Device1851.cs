// Stands in for an 1851 motion and light sensor with relay: its advert, its settings, its PIN lock and the readings it reports.
using System;
using System.Linq;
using System.Text;
using Android.Bluetooth;

namespace Host.Ble
{
	/// <summary>
	/// Advertises its name (with a trailing '*' while a PIN is set) and its service. The settings
	/// are one byte each: lux threshold in steps of 4 lux, sensitivity, delay in steps of 6 s; the
	/// name is 14 bytes of zero-padded UTF-8. While a PIN is set, a central must write it to fff7
	/// before it may change anything; reading fff7 answers four zero bytes once access is granted.
	/// Writing fff7 with access sets the PIN, four zero bytes clear it.
	/// </summary>
	sealed class Device1851 : SimulatedDevice
	{
		const int NameLength = 14;

		static readonly Guid Service = Uuid(0xfff0);
		static readonly byte[] NoPin = new byte[4];
		static readonly byte[] Denied = { 0xff, 0xff, 0xff, 0xff };

		readonly Characteristic pin, name;
		byte[] code = NoPin;
		bool granted;

		public Device1851(string address) : base(address)
		{
			Add(Service, Uuid(0xfff1), new byte[] { 50 });
			Add(Service, Uuid(0xfff2), new byte[] { 3 });
			Add(Service, Uuid(0xfff3), new byte[] { 10 });
			Add(Service, Uuid(0xfff4), new byte[] { 0 }, true);
			Add(Service, Uuid(0xfff5), new byte[] { 0 }, true);
			Add(Service, Uuid(0xfff6), new byte[] { 75 }, true);
			pin = Add(Service, Uuid(0xfff7), NoPin);
			name = Add(Service, Uuid(0xfff8), Encoding.UTF8.GetBytes("18.51").Concat(new byte[NameLength - 5]).ToArray());
		}

		static Guid Uuid(int shortUuid) => new Guid($"f000{shortUuid:x4}-0451-4000-b000-000000000000");

		bool Locked => !code.SequenceEqual(NoPin);

		protected internal override Advert Advert => new Advert
		{
			Name = Encoding.UTF8.GetString(name.Value.TakeWhile(b => b != 0).ToArray()) + (Locked ? "*" : ""),
			ServiceUuids = new[] { Service },
		};

		protected override GattStatus Read(Characteristic characteristic, out byte[] value)
		{
			value = characteristic == pin ? (!Locked || granted ? NoPin : Denied) : characteristic.Value;
			return GattStatus.Success;
		}

		protected override GattStatus Write(Characteristic characteristic, byte[] value)
		{
			if (characteristic == pin)
			{
				if (!Locked || granted)
				{
					code = value;
					granted = true;
					Changed();
				}
				else
					granted = value.SequenceEqual(code);
				return GattStatus.Success;
			}
			if (characteristic.Notifies)
				return GattStatus.WriteNotPermitted;
			if (Locked && !granted)
				return GattStatus.InsufficientAuthentication;
			characteristic.Value = value;
			if (characteristic == name)
				Changed();
			return GattStatus.Success;
		}

		/// <summary>The sensor reports a reading as soon as a central subscribes to it.</summary>
		protected override void Subscribed(Characteristic characteristic) => Notify(characteristic, characteristic.Value);

		protected override void Disconnected() => granted = false;
	}
}
