// Stands in for the 13xx relay and 15xx dimmer modules: their advert, commands, keys, channel configurations and firmware upgrade.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Android.Bluetooth;

namespace Host.Ble
{
	/// <summary>
	/// A module's address is 05:61, its type byte, then three bytes of its own. It advertises 11 bytes
	/// under 0x0561: type, those three bytes, the dimmer level and its floor (15xx; on a 13S2 from
	/// version 16 byte 5 is the battery), the channel states (bit 0x01 channel 1, 0x10 channel 2), the
	/// held buttons (same bits) and at byte 10 the firmware version.
	/// Writes of 20 bytes continue a frame and a shorter one ends it, as the app chunks them. A frame
	/// is command byte, counter (4), payload, tag (4); tags are not checked. On e2 the module takes
	/// 0x50 master key, 0x51 slave key (index at payload 18), 0x52 clear master key, 0x70 check master
	/// key (the secret's bytes that arrive in the clear), 0x60 a button's key (secret, channel at 16,
	/// button bits at 17, index at 18; 2 at 19 binds it to the scenario at 20), 0x61 drops the
	/// channel's (16) button at an index (18), 0x63 a scenario (its virtual button's secret, index at
	/// 20, one value a channel from 21), 0x64 clears a scenario and its button; reading e2 gives the
	/// status of the last frame (0x00 done, 0xFF refused) in 20 bytes. On e3/e4 it keeps the channel
	/// record of a 0x01 frame (23 bytes after the counter); reading gives status, four zero bytes,
	/// the record, four zero bytes. Firmware: e5 and e6 take an upgrade as FirmwareUpgrade describes.
	/// Adverts the phone sends are heard: one with a tag made by the master or a slave key for this
	/// address (as Device13xxEncoder.EncodeButton makes them) switches each channel whose bit
	/// (1 &lt;&lt; channel) is set on while bit 0 is set and off when it is clear; awake adverts carry no
	/// tag and change nothing, as the module is always awake here. One tagged by a scenario's virtual
	/// button (nonce address 05:61:00:00:00:00) sets each channel to the scenario's value: 1 on, 0
	/// off, 0xFF unchanged, 0x80 with a level on above level 0.
	/// </summary>
	sealed class Module : SimulatedDevice
	{
		const int FrameChunk = 20;
		const byte Done = 0x00, Refused = 0xFF;

		static readonly Guid Service = Uuid(0xe0);
		static readonly byte[] NoAddress = { 0x05, 0x61, 0, 0, 0, 0 };
		static readonly Dictionary<string, byte> Types = new Dictionary<string, byte>
		{
			["1372"] = 0x01, ["1322"] = 0x05, ["13S2"] = 0x06, ["1321"] = 0x0b, ["1521"] = 0x07, ["1521LED"] = 0x08,
		};

		readonly string model;
		readonly bool dimmer;
		readonly byte[] address;
		readonly Characteristic commands;
		readonly FirmwareUpgrade upgrade;
		readonly Characteristic[] channels;
		readonly bool[] on, held = new bool[2];
		readonly Dictionary<Characteristic, byte[]> frames = new Dictionary<Characteristic, byte[]>();
		readonly Dictionary<int, byte[]> slaves = new Dictionary<int, byte[]>();
		readonly List<byte[]> buttons = new List<byte[]>();
		readonly Dictionary<int, byte[]> scenarios = new Dictionary<int, byte[]>();
		byte[] master;
		int firmware;

		public Module(string model, string address, int firmware) : base(address)
		{
			this.model = model;
			this.firmware = firmware;
			this.address = Convert.FromHexString(Address.Replace(":", ""));
			if (this.address.Length != 6 || this.address[0] != 0x05 || this.address[1] != 0x61 || this.address[2] != Types[model])
				throw new ArgumentException($"a {model} module's address starts 05:61:{Types[model]:X2}");
			dimmer = model.StartsWith("15");
			on = new bool[model == "1321" || dimmer ? 1 : 2];
			commands = Add(Service, Uuid(0xe2), Reply(Done));
			channels = Enumerable.Range(1, on.Length).Select(channel => Add(Service, Uuid(0xe2 + channel), Record(Done, FactoryRecord(channel)))).ToArray();
			upgrade = new FirmwareUpgrade(model, Add(Service, Uuid(0xe5), Array.Empty<byte>()), Add(Service, Uuid(0xe6), new byte[4]));
			Add(Service, Uuid(0xe7), new byte[1]);
		}

		static Guid Uuid(int id) => new Guid($"d973f2{id:x2}-b19e-11e2-9e96-0800200c9a66");

		/// <summary>The record a new module holds: 13xx function RI (TP on a 13S2's channel 1), times 1; 15xx dimming rate 5 and function AUTO (LED medium on a 1521LED).</summary>
		byte[] FactoryRecord(int channel)
		{
			var record = new byte[23];
			if (dimmer)
			{
				record[0] = 5;
				record[2] = (byte)((model == "1521LED" ? 1 : 7) << 4);
			}
			else
			{
				record[0] = (byte)(model == "13S2" && channel == 1 ? 0xb1 : 0xa2);
				record[1] = record[2] = 1;
			}
			return record;
		}

		static byte[] Reply(byte status) => new byte[FrameChunk].Select((_, i) => i == 0 ? status : (byte)0).ToArray();

		static byte[] Record(byte status, byte[] record) => new[] { status, (byte)0, (byte)0, (byte)0, (byte)0 }.Concat(record).Concat(new byte[4]).ToArray();

		protected internal override Advert Advert
		{
			get
			{
				var data = new byte[11];
				data[0] = address[2];
				Array.Copy(address, 3, data, 1, 3);
				if (dimmer)
					data[4] = (byte)(on[0] ? 100 : 0);
				else
				{
					data[5] = (byte)(model == "13S2" && firmware >= 16 ? 100 : 0);
					data[6] = (byte)((on[0] ? 0x01 : 0) | (on.Length > 1 && on[1] ? 0x10 : 0));
				}
				data[7] = (byte)((held[0] ? 0x01 : 0) | (held[1] ? 0x10 : 0));
				data[10] = (byte)firmware;
				return new Advert { ManufacturerId = 0x0561, ManufacturerData = data };
			}
		}

		protected override GattStatus Write(Characteristic characteristic, byte[] value)
		{
			if (characteristic == upgrade.Write)
			{
				if (upgrade.Stream(value) is int version)
				{
					firmware = version;
					Changed();
				}
			}
			else if (characteristic == commands || channels.Contains(characteristic))
			{
				var frame = (frames.GetValueOrDefault(characteristic) ?? Array.Empty<byte>()).Concat(value).ToArray();
				frames.Remove(characteristic);
				if (value.Length == FrameChunk)
					frames[characteristic] = frame;
				else if (characteristic == commands)
					characteristic.Value = Reply(Command(frame));
				else if (frame.Length == 32 && frame[0] == 0x01)
					characteristic.Value = Record(Done, frame[5..28]);
				else
					characteristic.Value[0] = Refused;
			}
			else if (characteristic == upgrade.State)
				return GattStatus.WriteNotPermitted;
			else
				characteristic.Value = value;
			return GattStatus.Success;
		}

		byte Command(byte[] frame)
		{
			var payload = frame.Length > 9 ? frame[5..^4] : Array.Empty<byte>();
			switch (frame[0])
			{
				case 0x50 when payload.Length >= 16:
					master = payload[..16];
					return Done;
				case 0x51 when payload.Length >= 19:
					slaves[payload[18]] = payload[..16];
					return Done;
				case 0x52:
					master = null;
					return Done;
				case 0x60 when payload.Length >= 20:
					buttons.Add(payload);
					return Done;
				case 0x61 when payload.Length >= 19:
					buttons.RemoveAll(b => b[19] != 2 && b[16] == payload[16] && b[18] == payload[18]);
					return Done;
				case 0x63 when payload.Length >= 23:
					scenarios[payload[20]] = payload[..23];
					return Done;
				case 0x64 when payload.Length >= 21:
					scenarios.Remove(payload[20]);
					buttons.RemoveAll(b => b[19] == 2 && b.Length > 20 && b[20] == payload[20]);
					return Done;
				case 0x70 when payload.Length > 0 && master != null:
					var clear = Math.Min(16, payload.Length);
					return payload[..clear].SequenceEqual(master[..clear]) ? Done : Refused;
				default:
					return Refused;
			}
		}

		protected override void Heard(Advert advert)
		{
			var data = advert.ManufacturerData;
			if (advert.ManufacturerId != 0x0561 || data?.Length != 9)
				return;
			var scenario = scenarios.Values.FirstOrDefault(s => Signed(s[..16], data, NoAddress));
			if (scenario != null)
				for (int channel = 1; channel <= on.Length; channel++)
					on[channel - 1] = Switched(scenario[20 + channel], on[channel - 1]);
			else if (slaves.Values.Append(master).Any(key => key != null && Signed(key, data, address)))
			{
				for (int channel = 1; channel <= on.Length; channel++)
					if ((data[4] & 1 << channel) != 0)
						on[channel - 1] = (data[4] & 0x01) != 0;
			}
			else
				return;
			Changed();
		}

		/// <summary>A scenario's channel value: 1 on, 0 off, 0xFF as it is, else a level in the low seven bits (on above 0).</summary>
		static bool Switched(byte value, bool on) => value == 0xFF ? on : value == 1 || (value & 0x80) != 0 && (value & 0x7F) > 0;

		/// <summary>The advert's tag: AES-CCM over its header, counter and value, the nonce being the address (this module's, or none for a virtual button), the counter and three zero bytes.</summary>
		static bool Signed(byte[] key, byte[] data, byte[] address)
		{
			var nonce = address.Concat(data[..4]).Concat(new byte[3]).ToArray();
			var tag = new byte[4];
			using (var ccm = new AesCcm(key))
				ccm.Encrypt(nonce, Array.Empty<byte>(), Array.Empty<byte>(), tag, new byte[] { 0x0c, 0xff, 0x61, 0x05 }.Concat(data[..5]).ToArray());
			return tag.SequenceEqual(data[5..]);
		}

		protected override void Press(int button, bool pressed)
		{
			held[button - 1] = pressed;
			Changed();
		}

		protected override void Disconnected() => frames.Clear();
	}
}
