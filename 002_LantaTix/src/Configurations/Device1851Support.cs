/*
 * Interprets Bluetooth advertising data for the supported device families. A manufacturer ID and
 * the first data byte give a device tag, and each other method takes that tag with the raw bytes
 * to pull out an address, a firmware version, a channel or button state, timing values or an
 * EnOcean button event. Device1851Data holds the UUIDs and value limits for the 1851 device, which
 * is found by service UUID rather than by manufacturer data.
 */
using LantaTix.Common;
using System;
using System.Linq;

namespace LantaTix.Configurations
{
	public static class BleDeviceSupport
	{
		public const int FinderBluetoothManufacturerId = 0x0561;
		public static readonly Guid UuidDeviceInfoService = new Guid("0000180a-0000-1000-8000-00805f9b34fb");
		public const int EnoceanBluetoothManufacturerId = 0x03da;

		public static string GetDeviceTag(Guid uuid)
		{
			if (uuid == Device1851Data.UuidDevice)
				return "1851";

			return null;
		}

		/// <summary>
		/// Returns null for an unrecognised ID or type byte, or when the data is shorter than that
		/// family needs; isRepeater can only become true for Finder data.
		/// </summary>
		public static string GetDeviceTag(int manufacturerId, byte[] data, out bool isRepeater)
		{
			isRepeater = false;
			
			if (manufacturerId == LanviVex.FinderBluetoothManufacturerId &&
				data != null && data.Length > 0)
			{
				// For example, a first byte of 0x45 masks to 0x05, giving "1322" with isRepeater
				// true.
				int t = data[0]&(~0x40);	//ignore bit

				isRepeater = t != data[0];

				// 0xbf to ignore isRepeater bit
				switch (t)	//data[0]
				{
				case 0x01:
					// Finder families need at least 11 bytes, since firmware is later read from
					// byte 10.
					if (data.Length < 11)
						return null;

					return "1372";

				case 0x02:
					if (data.Length < 11)
						return null;

					return "1571";

				case 0x04:
					if (data.Length < 11)
						return null;

					return "GATEWAY";

				case 0x05:
					if (data.Length < 11)
						return null;

					return "1322";

				case 0x06:
					if (data.Length < 11)
						return null;

					return "13S2";

				case 0x07:
					if (data.Length < 11)
						return null;

					return "1521";

				case 0x08:
					if (data.Length < 11)
						return null;

					return "1521LED";

				case 0x0b:
					if (data.Length < 11)
						return null;

					return "1321";
				}
			}

			if (manufacturerId == LanviVex.EnoceanBluetoothManufacturerId)
			{
				// EnOcean frames need 15 bytes here, and 1YP2 is recognised when byte 11 or byte
				// 12 equals 0x09.
				if (data.Length < 15)
					return null;

				if (data[11] == 0x09 || data[12] == 0x09)	//P2
					return "1YP2";
			}

			return null;
		}

		public static Guid GetDeviceUuid(this DeviceInfo deviceInfo) => GetDeviceUuid(deviceInfo.Tag);

		/// <summary>
		/// Every known tag, including 1YP2, maps to BleDeviceData.UuidDevice; GATEWAY and unknown
		/// tags get Guid.Empty.
		/// </summary>
		public static Guid GetDeviceUuid(string tag)
		{
			switch (tag)
			{
			case "1372":
			case "1571":
			case "1321":
			case "1322":
			case "13S2":
			case "1521":
			case "1521LED":
				return BleDeviceData.UuidDevice;

			case "1YP2":
				return BleDeviceData.UuidDevice;

			default:
				return Guid.Empty;
			}
		}

		/// <summary>
		/// GATEWAY has no name here and falls through to "UNKNOWN" like any other tag.
		/// </summary>
		public static string GetDeviceDefaultName(string tag)
		{
			switch (tag)
			{
			case "1372":
				return "13.72";

			case "1321":
				return "13.21";

			case "1322":
				return "13.22";

			case "13S2":
				return "13.S2";

			case "1571":
				return "15.71";

			case "1521":
				return "15.21";

			case "1521LED":
				return "15.21 LED";

			case "1YP2":
				return "1Y.P2";
			}

			return "UNKNOWN";
		}

		/// <summary>
		/// A null tag gets 5000 as its first value, unlike the 500 of the default branch; -1
		/// appears as the last value only for 1372 and 1571.
		/// </summary>
		public static (int, int, int, int) GetDeviceDelays(string tag)
		{
			if (tag == null)
				return (5000, 50, 40, 10);

			switch (tag)
			{
			case "1372":
				return (5000, 100, 100, -1);

			case "1321":
			case "1322":
			case "13S2":
				return (500, 50, 40, 10);

			case "1571":
				return (5000, 100, 100, -1);

			case "1521":
			case "1521LED":
				return (500, 100, 100, 25);

			case "1YP2":
				return (500, 50, 20, 10);

			case "GATEWAY":
				return (500, 50, 40, 10);

			default:
				return (500, 50, 40, 10);
			}
		}

		/// <summary>
		/// Finder tags need four bytes: data starting 0x41 0x12 0x34 0x56 yields the bytes 05 61 01
		/// 12 34 56 joined by colons, with the repeater bit cleared.
		/// </summary>
		public static string GetDeviceAddress(string tag, byte[] data)
		{
			switch (tag)
			{
			case "1372":
			case "1321":
			case "1322":
			case "13S2":
			case "1571":
			case "1521":
			case "1521LED":
			case "GATEWAY":
				if (data != null && data.Length >= 4)
				{
					int t = data[0]&(~0x40);	//ignore bit
					return BitUtils.EncodeHexString(new byte[] { 0x05, 0x61, (byte)t, data[1], data[2], data[3] }, ":");
				}
				break;

			case "1YP2":
				// 1YP2 takes bytes 9–11 reversed when byte 12 alone is 0x09, and otherwise bytes
				// 12–14 in order, both after a fixed 05:61:09 prefix.
				if (data.Length >= 15)
				{
					if (data[11] != 0x09 && data[12] == 0x09)	//P2KLNK
						return $"05:61:09:{ BitUtils.EncodeHexString(data.Skip(9).Take(3).Reverse().ToArray(), ":") }";

					return $"05:61:09:{ BitUtils.EncodeHexString(data.Skip(12).Take(3).ToArray(), ":") }";
				}
				break;
			}

			return null;
		}

		/// <summary>
		/// Finder devices report firmware in byte 10 and 1YP2 in byte 15; short Finder data and
		/// GATEWAY give 0, while 1YP2 data under 16 bytes gives -1.
		/// </summary>
		public static int GetDeviceFirmwareVersion(string tag, byte[] data)
		{
			switch (tag)
			{
			case "1372":
			case "1321":
			case "1322":
			case "13S2":
			case "1571":
			case "1521":
			case "1521LED":
				if (data == null || data.Length < 11)
					return 0;

				return data[10];

			case "1YP2":
				if (data == null)
					return 0;

				if (data.Length >= 16)
					return data[15];

				return -1;

			case "GATEWAY":
				return 0;
			}

			return 0;
		}

		/// <summary>
		/// Every tag needs 11 bytes, or the result is Unavailable; 13xx tags read channel 1 from
		/// bit 0 and channel 2 from bit 4 of byte 6.
		/// </summary>
		public static DeviceStatus GetDeviceChannelStatus(string tag, byte[] data, int channel)
		{
			if (data == null || data.Length < 11)
				return DeviceStatus.Unavailable;
			
			switch (tag)
			{
			case "1372":
			case "1321":
			case "1322":
			case "13S2":
				if (channel == 1)
				{
					if ((data[6]&0x01) != 0x01)
						return DeviceStatus.Off;

					return DeviceStatus.On;
				}
				else if (channel == 2)
				{
					if ((data[6]&0x10) != 0x10)
						return DeviceStatus.Off;

					return DeviceStatus.On;
				}
				break;

			case "1571":
			case "1521":
			case "1521LED":
				if (channel == 1)
				{
					// 15xx channels count as On only when byte 4 is strictly greater than byte 5;
					// any other channel number gives Unknown.
					if (data[4] <= data[5])
						return DeviceStatus.Off;

					return DeviceStatus.On;
				}
				break;
			}

			return DeviceStatus.Unknown;
		}

		public static DeviceStatus GetDeviceButtonStatus(string tag, byte[] data, int button)
		{
			if (data == null || data.Length < 11)
				return DeviceStatus.Unavailable;

			switch (tag)
			{
			case "1372":
			case "1321":
			case "1322":
			case "13S2":
			case "1571":
			case "1521":
			case "1521LED":
				if (button == 1)
				{
					if ((data[7]&0x01) != 0x01)
						return DeviceStatus.Off;

					return DeviceStatus.On;
				}
				else if (button == 2)
				{
					if ((data[7]&0x10) != 0x10)
						return DeviceStatus.Off;

					return DeviceStatus.On;
				}
				break;

			case "1YP2":
				// 1YP2 buttons need two bits of byte 4 set at once: 0x03 for button 1 and 0x05 for
				// button 2.
				if (button == 1)
				{
					if ((data[4]&0x03) != 0x03)
						return DeviceStatus.Off;

					return DeviceStatus.On;
				}
				else if (button == 2)
				{
					if ((data[4]&0x05) != 0x05)
						return DeviceStatus.Off;

					return DeviceStatus.On;
				}
				break;
			}

			return DeviceStatus.Unknown;
		}

		/// <summary>
		/// Byte 4 bit 0 is the pressed flag, and bits 1–4 pick buttons 1–4, lowest first: 0x03
		/// gives (1, true) and 0x06 gives (1, false); no button bit gives (0, false), and short
		/// data gives (-1, false).
		/// </summary>
		public static (int, bool) GetEnoceanButtonValue(byte[] data)
		{
			if (data == null || data.Length < 9)
				return (-1, false);

			var p = (data[4]&0x01) == 0x01;

			if ((data[4]&0x02) == 0x02)
				return (1, p);

			if ((data[4]&0x04) == 0x04)
				return (2, p);

			if ((data[4]&0x08) == 0x08)
				return (3, p);

			if ((data[4]&0x10) == 0x10)
				return (4, p);

			return (0, false);
		}

		/// <summary>
		/// A 1YP2 frame counts as a command when any of its first four bytes is non-zero, so the
		/// data must hold at least four bytes.
		/// </summary>
		public static bool IsCommand(string tag, byte[] data)
		{
			switch (tag)
			{
			case "1YP2":
				return data[0] != 0x00 || data[1] != 0x00 || data[2] != 0x00 || data[3] != 0x00;

			default:
				return false;
			}
		}
	}

	/// <summary>
	/// GetDeviceTag(Guid) matches UuidDevice from this class to report tag 1851.
	/// </summary>
	public static class Device1851Data
	{
		public static readonly Guid UuidDevice = new Guid("f000fff0-0451-4000-b000-000000000000");
		public static readonly Guid UuidTrimLux = new Guid("f000fff1-0451-4000-b000-000000000000");
		public static readonly Guid UuidTrimSensi = new Guid("f000fff2-0451-4000-b000-000000000000");
		public static readonly Guid UuidTrimTempo = new Guid("f000fff3-0451-4000-b000-000000000000");
		public static readonly Guid UuidValRele = new Guid("f000fff4-0451-4000-b000-000000000000");
		public static readonly Guid UuidValPiro = new Guid("f000fff5-0451-4000-b000-000000000000");
		public static readonly Guid UuidValCrepu = new Guid("f000fff6-0451-4000-b000-000000000000");
		public static readonly Guid UuidPin = new Guid("f000fff7-0451-4000-b000-000000000000");
		public static readonly Guid UuidName = new Guid("f000fff8-0451-4000-b000-000000000000");

		public static readonly int LuxMin = 4;
		public static readonly int LuxMax = 1000;
		public static readonly int LuxFactor = 4;

		public static readonly int CrepuMin = 4;
		public static readonly int CrepuMax = 1000;
		public static readonly int CrepuFactor = 4;

		public static readonly int TempoMin = 12;
		public static readonly int TempoMax = 1500;
		public static readonly int TempoFactor = 6;

		public static readonly int SensiMin = 1;
		public static readonly int SensiMax = 5;

		public static readonly int NameLength = 14;
		public static readonly int PinLength = 4;
		public static readonly char LockIndicator = '*';
	}
}
