/*
 * Reads and writes per-channel names for a device by deserializing the configuration class for its
 * tag. 1321 uses Device13xx1ChData, 13S2, 1322 and 1372 share Device13xx2ChData, and the 15xx tags
 * use Device15xxData.
 */
using LantaTix.Common;
using System;

namespace LantaTix.Configurations
{
	public static class DeviceExtensions
	{
		public static string GetDeviceChannelName(this Device device, int channel)
		{
			if (device == null)
				throw new ArgumentNullException(nameof(device));

			switch (device.Tag)
			{
			case "1321":
				var data1 = Device13xx1ChData.Deserialize(device);
				// If deserializing yields null, the part after the dash is empty.
				return $"{device.Name} - {data1?.GetName(channel)}";

			case "13S2":
			case "1322":
			case "1372":
				var data2 = Device13xx2ChData.Deserialize(device);
				return $"{device.Name} - {data2?.GetName(channel)}";

			case "1521":
			case "1571":
			case "1521LED":
				var data3 = Device15xxData.Deserialize(device);
				return $"{device.Name} - {data3?.GetName(channel)}";

			// Tags such as GATEWAY and 1YP2 have no channel names here and throw.
			default:
				throw new NotSupportedException("device not supported: " + device.Tag);
			}
		}

		/// <summary>
		/// The updated data is serialized back into device.Configuration, and nothing here stores
		/// the device; unsupported tags throw before any change is made.
		/// </summary>
		public static void SetDeviceChannelName(this Device device, int channel, string name)
		{
			if (device == null)
				throw new ArgumentNullException(nameof(device));

			if (name == null)
				throw new ArgumentNullException(nameof(name));

			switch (device.Tag)
			{
			case "1321":
				var data1 = Device13xx1ChData.Deserialize(device);
				data1.SetName(channel, name);
				device.Configuration = data1.Serialize();
				break;

			case "13S2":
			case "1322":
			case "1372":
				var data2 = Device13xx2ChData.Deserialize(device);
				data2.SetName(channel, name);
				device.Configuration = data2.Serialize();
				break;

			case "1521":
			case "1571":
			case "1521LED":
				var data3 = Device15xxData.Deserialize(device);
				data3.SetName(channel, name);
				device.Configuration = data3.Serialize();
				break;

			default:
				throw new NotSupportedException("device not supported: " + device.Tag);
			}
		}
	}
}
