// Stands in for a 1YP2 two-button finder button: its advert, the master key and button modes written to it and its firmware upgrade.
using System;
using System.Linq;
using Android.Bluetooth;

namespace Host.Ble
{
	/// <summary>
	/// An EnOcean-type switch with two buttons whose address is 05:61:09 and three bytes of its own.
	/// It advertises its last telegram (counter 0 before the first press) followed by two zero
	/// bytes, its type 0x09, its own three address bytes and its firmware version: 16 bytes under
	/// 0x03DA. Once a master key is written its telegrams are signed with it. Its GATT service is the
	/// modules' one: e2 takes commands in 20-byte chunks (command byte, counter, payload, tag; tags
	/// are not checked): 0x50 master key, 0x10 a button's mode (button at payload 16, mode at 19);
	/// reading e2 gives the last command's status (0x00 done, 0xFF refused). e3 and e4 read as
	/// status, four zero bytes, then the mode of button 1 or 2, in 32 bytes. e5 and e6 take a
	/// firmware upgrade as the modules' do (FirmwareUpgrade).
	/// </summary>
	sealed class FinderButton : EnoceanButton
	{
		const int FrameChunk = 20;
		const byte Done = 0x00, Refused = 0xFF;

		static readonly Guid Service = Uuid(0xe0);

		readonly byte[] address;
		int firmware;
		readonly Characteristic commands;
		readonly FirmwareUpgrade upgrade;
		readonly Characteristic[] modes;
		byte[] frame, master;

		public FinderButton(string address, int firmware) : base(address)
		{
			this.address = Convert.FromHexString(Address.Replace(":", ""));
			if (this.address.Length != 6 || this.address[0] != 0x05 || this.address[1] != 0x61 || this.address[2] != 0x09)
				throw new ArgumentException("a 1YP2's address starts 05:61:09");
			this.firmware = firmware;
			commands = Add(Service, Uuid(0xe2), Reply(Done));
			modes = new[] { Add(Service, Uuid(0xe3), Mode(0)), Add(Service, Uuid(0xe4), Mode(0)) };
			upgrade = new FirmwareUpgrade("1YP2", Add(Service, Uuid(0xe5), Array.Empty<byte>()), Add(Service, Uuid(0xe6), new byte[4]));
		}

		static Guid Uuid(int id) => new Guid($"d973f2{id:x2}-b19e-11e2-9e96-0800200c9a66");

		static byte[] Reply(byte status) => new byte[FrameChunk].Select((_, i) => i == 0 ? status : (byte)0).ToArray();

		static byte[] Mode(byte mode) => new byte[32].Select((_, i) => i == 5 ? mode : (byte)0).ToArray();

		/// <summary>It is found by its advert, not by a printed code.</summary>
		internal override string Label => null;

		protected override byte[] Key => master ?? base.Key;

		protected internal override Advert Advert => new Advert
		{
			ManufacturerId = ManufacturerId,
			ManufacturerData = Telegram().Concat(new byte[] { 0, 0, 0x09 }).Concat(address[3..]).Append((byte)firmware).ToArray(),
		};

		protected override GattStatus Write(Characteristic characteristic, byte[] value)
		{
			if (characteristic == upgrade.Write)
			{
				if (upgrade.Stream(value) is int version)
				{
					firmware = version;
					Changed();
				}
				return GattStatus.Success;
			}
			if (characteristic != commands)
				return GattStatus.WriteNotPermitted;
			frame = (frame ?? Array.Empty<byte>()).Concat(value).ToArray();
			if (value.Length == FrameChunk)
				return GattStatus.Success;
			commands.Value = Reply(Command(frame[0], frame.Length > 9 ? frame[5..^4] : Array.Empty<byte>()));
			frame = null;
			return GattStatus.Success;
		}

		byte Command(byte command, byte[] payload)
		{
			switch (command)
			{
				case 0x50 when payload.Length >= 16:
					master = payload[..16];
					Changed();
					return Done;
				case 0x10 when payload.Length >= 20 && (payload[16] == 1 || payload[16] == 2):
					modes[payload[16] - 1].Value = Mode(payload[19]);
					return Done;
				default:
					return Refused;
			}
		}

		protected override void Disconnected() => frame = null;
	}
}
