// Stands in for the NFC chip of a device (an ISO 15693 tag): block memory answering an NfcV reader, as the device fills and reads it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Host
{
	/// <summary>
	/// A device's ISO 15693 tag of 4-byte blocks, as the device leaves the factory: its model name in the
	/// info area (bytes 0-31), its settings in the read area (from byte 32) and a blank write area. Once the
	/// block that holds the command is written (the app writes it last), the device takes the frame: a
	/// clock frame (129) sets its clock, any other its settings, which it shows in the read area from then on.
	/// </summary>
	public class NfcVTag
	{
		const int ReadOffset = 32;
		const byte FlagProtocolExtension = 0x08;
		const byte CommandClock = 129;

		/// <summary>The chip: the product code in its UID (the reader picks the chip family by it), block count, addressing.</summary>
		sealed record Chip(byte ProductCode, int Blocks, bool TwoByteAddress, bool MultipleRead);

		static readonly Chip M24LR04E = new Chip(0x5A, 128, false, true);
		static readonly Chip M24LR64E = new Chip(0x5E, 2048, true, true);
		static readonly Chip LRIS2K = new Chip(0x28, 64, false, false);

		sealed record Layout(Chip Chip, int WriteOffset, byte[] Settings);

		/// <summary>Factory settings: clock unset, daylight saving Europe (flags 0x08), no PIN; the astro models in Italy (country 8), postal code 20, forced times off (-5); the 8402 with both channels OFF on scale 1.</summary>
		static readonly Dictionary<string, Layout> Models = new Dictionary<string, Layout>
		{
			["1251"] = new Layout(M24LR04E, 256, Bytes(60, (1, 0x08))),
			["1281"] = new Layout(M24LR04E, 256, Bytes(32, (1, 0x08), (10, 8), (11, 20), (24, 0xFB), (25, 0xFF), (26, 0xFB), (27, 0xFF))),
			["12A1"] = new Layout(M24LR64E, 256, Bytes(222, (1, 0x08), (10, 8), (11, 20))),
			["12A2"] = new Layout(M24LR64E, 256, Bytes(222, (1, 0x08), (10, 8), (11, 20))),
			["1261"] = new Layout(M24LR64E, 256, Bytes(222, (1, 0x08), (10, 8), (11, 20))),
			["1262"] = new Layout(M24LR64E, 256, Bytes(222, (1, 0x08), (10, 8), (11, 20))),
			["8402"] = new Layout(LRIS2K, 96, Bytes(28, (4, 1), (5, 1), (6, 1), (13, 1), (14, 1), (15, 1))),
		};

		readonly Layout layout;
		/// <summary>The UID as sent on air, low byte first.</summary>
		readonly byte[] uid;

		public byte[] Memory { get; }

		public NfcVTag(string model)
		{
			layout = Models.TryGetValue(model, out var known) ? known : throw new ArgumentException("no NFC device of model " + model);

			var serial = new byte[5];
			Random.Shared.NextBytes(serial);
			uid = serial.Concat(new byte[] { layout.Chip.ProductCode, 0x02, 0xE0 }).ToArray();

			Memory = Enumerable.Repeat((byte)0xFF, layout.Chip.Blocks * 4).ToArray();
			Array.Clear(Memory, 0, ReadOffset);
			Encoding.ASCII.GetBytes(model).CopyTo(Memory, 16);
			// the 8402 keeps its firmware version in byte 25: blank (0xFF) on the earlier firmware
			if (model == "8402")
				Memory[25] = 0xFF;
			layout.Settings.CopyTo(Memory, ReadOffset);
		}

		static byte[] Bytes(int size, params (int Index, byte Value)[] values)
		{
			var bytes = new byte[size];
			foreach (var (index, value) in values)
				bytes[index] = value;
			return bytes;
		}

		/// <summary>Answers one request (flags, command, block number low byte first, parameters); errors are flags 0x01 and a code.</summary>
		public byte[] Transceive(byte[] request)
		{
			var chip = layout.Chip;
			// a chip with two-byte block numbers takes requests only with the protocol extension flag, the others only without
			if (((request[0] & FlagProtocolExtension) != 0) != chip.TwoByteAddress)
				return Error(0x03);
			var command = request[1];
			if (command == 0x2B)
				return SystemInfo();

			var index = 2;
			var block = (int)request[index++];
			if (chip.TwoByteAddress)
				block |= request[index++] << 8;

			switch (command)
			{
				case 0x20:
					return Read(block, 1);
				case 0x23:
					return chip.MultipleRead ? Read(block, request[index] + 1) : Error(0x01);
				case 0x21:
				case 0x24:
					var count = command == 0x24 ? request[index++] + 1 : 1;
					if (block + count > chip.Blocks || request.Length < index + count * 4)
						return Error(0x10);
					Array.Copy(request, index, Memory, block * 4, count * 4);
					if (block <= layout.WriteOffset / 4 && layout.WriteOffset / 4 < block + count)
						TakeFrame();
					return new byte[] { 0 };
				default:
					return Error(0x01);
			}
		}

		byte[] SystemInfo()
		{
			var size = layout.Chip.Blocks - 1;
			var info = new List<byte> { 0x00, 0x0F };
			info.AddRange(uid);
			info.AddRange(new byte[] { 0x00, 0x00, (byte)size });
			if (layout.Chip.TwoByteAddress)
				info.Add((byte)(size >> 8));
			info.AddRange(new byte[] { 0x03, layout.Chip.ProductCode });
			return info.ToArray();
		}

		byte[] Read(int block, int count)
		{
			if (block + count > layout.Chip.Blocks)
				return Error(0x10);
			return new byte[] { 0 }.Concat(Memory.Skip(block * 4).Take(count * 4)).ToArray();
		}

		void TakeFrame()
		{
			var frame = layout.WriteOffset;
			if (Memory[frame] == CommandClock)
			{
				Array.Copy(Memory, frame + 4, Memory, ReadOffset + 4, 6);
				return;
			}
			Array.Copy(Memory, frame, Memory, ReadOffset, layout.Settings.Length);
			Memory[ReadOffset] = 0;
		}

		static byte[] Error(byte code) => new byte[] { 0x01, code };
	}
}
