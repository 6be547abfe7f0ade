/*
 * Exports a plant's devices and buttons to a compact byte format and rebuilds them from it. The
 * stream starts with version byte 1. Device records follow, each led by the device index with bit
 * 7 clear and holding the address and master key. Button records come next, each led by a byte
 * with bit 7 set and holding the button data plus one four-byte entry per key. Restore creates
 * database records as it reads, so devices must come before the buttons that refer to them.
 */
using LantaTix.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using System.Linq;

namespace LantaTix.Configurations
{
	public static class PlantSupport
	{
		public static async Task<byte[]> PackPlant(Plant plant)
		{
			var db = LanviVex.GetDatabase();
			var buttons = await db.ListDeviceButtonsByPlant(plant.Handle);
			var devices = await db.ListDevicesByPlant(plant.Handle);
			var devicesIndex = new Dictionary<string, int>();

			using (MemoryStream result = new MemoryStream())
			{
				result.WriteByte(1);	//format - version 1

				for (int i = 0; i < devices.Count; i++)
				{
					var key = await db.LoadKeyByDevice(devices[i].Handle, Key.TypeMaster);

					result.WriteByte((byte)i);
					result.Write(devices[i].AddressBytes, 0, Device.AddressLength);

					// A device without a master key still writes MasterKeySize bytes, so every
					// device record keeps the same length.
					if (key != null)
						result.Write(key.Secret, 0, Key.MasterKeySize);
					else
						result.Write(new byte[Key.MasterKeySize], 0, Key.MasterKeySize);

					devicesIndex.Add(devices[i].Handle, i);
				}

				for (int i = 0; i < buttons.Count; i++)
				{
					var keys = await db.ListKeysByDeviceButton(buttons[i].Handle);
					var data = Encoding.UTF8.GetBytes(buttons[i].Data);
					// Setting bit 7 on the button index is what lets RestorePlant tell button
					// records from device records.
					result.WriteByte((byte)(i | 0x80));
					result.WriteByte((byte)(keys.Count));
					result.WriteByte((byte)data.Length);
					result.Write(data, 0, data.Length);

					foreach (var key in keys)
					{
						// Each key must belong to a device of this plant, or the index lookup
						// throws KeyNotFoundException.
						result.WriteByte((byte)devicesIndex[key.DeviceHandle]);
						result.WriteByte((byte)key.Index);
						result.WriteByte((byte)key.Channel);
						result.WriteByte((byte)key.Button);
					}
				}

				return result.ToArray();
			}
		}

		public static async Task RestorePlant(IFinderPlatform platform, Plant plant, byte[] data)
		{
			var db = LanviVex.GetDatabase();
			var deviceAddress = new byte[Device.AddressLength];
			var devices = new List<Device>();
			var deviceKey = new byte[Key.MasterKeySize];

			using (MemoryStream stream = new MemoryStream(data))
			{
				int r = stream.ReadByte();

				// Any other version byte, including the -1 of an empty stream, ends the restore
				// with no changes.
				if (r != 1)	//format - version 1
					return;

				while ((r = stream.ReadByte()) != -1)
				{
					if ((r & 0x80) == 0)
					{
						if (stream.Read(deviceAddress, 0, Device.AddressLength) != Device.AddressLength ||
							stream.Read(deviceKey, 0, Key.MasterKeySize) != Key.MasterKeySize)
							return;

						// Every restored device is created with tag 1372 and a localized name
						// built from its record index.
						var device = new Device
						{
							Tag = "1372",
							Name = string.Format(platform.GetLocalizedString("import_device_name_fmt"), r),
							Address = BitUtils.EncodeHexString(deviceAddress, ":")
						};

						devices.Add(device = await db.CreateDevice(device, plant.Handle, false));

						if (deviceKey.Any(x => x != 0))
							await db.CreateKey(device.Handle, Key.TypeMaster, deviceKey, null);
					}
					else
					{
						int deviceCount = stream.ReadByte();
						int length = stream.ReadByte();

						if (deviceCount < 0 || length < 0)
							return;

						var bytes = new byte[length];
						
						if (stream.Read(bytes, 0, length) != length)
							return;

						var address = Encoding.UTF8.GetString(bytes, 0, length);

						// The button data must hold at least 49 characters; characters 17 to 48
						// are hex-decoded, with colon separators, into the key stored for each
						// entry.
						if (address.Length < 17 + 32)
							return;

						var blsk = BitUtils.DecodeHexString(address.Substring(17, 32), ":");

						var entries = new byte[deviceCount * 4];

						if (stream.Read(entries, 0, entries.Length) != entries.Length)
							return;

						// Entry device indexes are checked before the button is created, but a
						// failure still leaves devices and buttons from earlier records in the
						// database.
						for (int i = 0; i < deviceCount; i++)
						{
							if (entries[i * 4] >= devices.Count)
								return;
						}

						string name_button = string.Format(platform.GetLocalizedString("import_device_button_name_fmt"), r&(~0x80));
						var button = await db.CreateEnoceanButton(address, name_button, plant.Handle);
						
						for (int i = 0; i < deviceCount; i++)
						{
							var device = devices[entries[i * 4]];
							int index = entries[i * 4 + 1];
							int channel = entries[i * 4 + 2];
							int b = entries[i * 4 + 3];

							await db.CreateKey(device.Handle, Key.TypeEnocean, blsk, key =>
							{
								key.DeviceButtonHandle = button.Handle;
								key.Index = index;
								key.Channel = channel;
								key.Button = b;
							});
						}
					}
				}
			}
		}
	}
}
