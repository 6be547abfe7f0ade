/*
 * Keeps a fixed catalog of supported device models and returns localized copies of it, either one
 * by one or grouped for display. Each entry stores a tag plus resource keys for its name,
 * description and series. GetDevices and GetDevice translate those keys through the platform and
 * work out whether the phone has the radio the model needs; they return new objects, so the static
 * array is not changed. GetDeviceGroups builds on GetDevices and leaves out entries whose
 * IsYeslyDevice is true.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LantaTix.Common
{
	public static partial class LanviVex 
	{
		/// <summary>
		/// Entries hold resource keys, not display text, and Hardware is either NFC or BLE, which
		/// isHardwareAvailable matches exactly. GetDevice returns the first entry with a matching
		/// tag, so tags need to stay unique. The order here is the order GetDevices returns.
		/// </summary>
		private static readonly DeviceInfo[] sDevices = {
			new DeviceInfo {
				Tag = "1251",
				Name = "device_1251_name",
				Description = "device_1251_description",
				Series = "device_serie_12",
				Hardware = "NFC",
			},
			new DeviceInfo {
				Tag = "1281",
				Name = "device_1281_name",
				Description = "device_1281_description",
				Series = "device_serie_12",
				Hardware = "NFC",
			},
			new DeviceInfo {
				Tag = "1261",
				Name = "device_1261_name",
				Description = "device_1261_description",
				Series = "device_serie_12",
				Hardware = "NFC",
			},
			new DeviceInfo {
				Tag = "1262",
				Name = "device_1262_name",
				Description = "device_1262_description",
				Series = "device_serie_12",
				Hardware = "NFC",
			},
			new DeviceInfo {
				Tag = "12A1",
				Name = "device_12A1_name",
				Description = "device_12A1_description",
				Series = "device_serie_12",
				Hardware = "NFC",
			},
			new DeviceInfo {
				Tag = "12A2",
				Name = "device_12A2_name",
				Description = "device_12A2_description",
				Series = "device_serie_12",
				Hardware = "NFC",
			},
			new DeviceInfo {
				Tag = "8402",
				Name = "device_8402_name",
				Description = "device_8402_description",
				Series = "device_serie_84",
				Hardware = "NFC",
			},
			new DeviceInfo {
				Tag = "1851",
				Name = "device_1851_name",
				Description = "device_1851_description",
				Series = "device_serie_18",
				Hardware = "BLE",
			},
			new DeviceInfo {
				Tag = "YESLY",
				Name = "plants_title",
				Description = "device_yesly_description",
				Series = "device_serie_yesly",
				Hardware = "BLE",
			},
			new DeviceInfo {
				Tag = "1372",
				Name = "device_1372_name",
				Description = "device_1372_description",
				Series = "device_serie_13",
				Hardware = "BLE",
			},
			new DeviceInfo {
				Tag = "1321",
				Name = "device_1321_name",
				Description = "device_1321_description",
				Series = "device_serie_13",
				Hardware = "BLE",
			},
			new DeviceInfo {
				Tag = "1322",
				Name = "device_1322_name",
				Description = "device_1322_description",
				Series = "device_serie_13",
				Hardware = "BLE",
			},
			new DeviceInfo {
				Tag = "13S2",
				Name = "device_13S2_name",
				Description = "device_13S2_description",
				Series = "device_serie_13",
				Hardware = "BLE",
			},
			new DeviceInfo {
				Tag = "1571",
				Name = "device_1571_name",
				Description = "device_1571_description",
				Series = "device_serie_15",
				Hardware = "BLE",
			},
			new DeviceInfo {
				Tag = "1521",
				Name = "device_1521_name",
				Description = "device_1521_description",
				Series = "device_serie_15",
				Hardware = "BLE",
			},

			new DeviceInfo {
				Tag = "1521LED",
				Name = "device_1521LED_name",
				Description = "device_1521LED_description",
				Series = "device_serie_15",
				Hardware = "BLE",
			},

			new DeviceInfo {
				Tag = "1YP2",
				Name = "device_1YP2_name",
				Description = "device_1YP2_description",
				Series = "device_serie_1Y",
				Hardware = "BLE",
			},

			new DeviceInfo {
				Tag = "1851_demo",
				Name = "device_1851_demo_name",
				Description = "device_1851_demo_description",
				Series = "device_serie_18",
				Hardware = "BLE",
                IsDemo = true,
			},
		};

		/// <summary>
		/// Groups are keyed by the localized series text, the hardware and its availability, and
		/// keep the catalog order. Example: 1851 and 1851_demo share series and BLE, so they form
		/// one group of two. Two different series keys that translate to the same text merge into
		/// one group.
		/// </summary>
		public static IEnumerable<DeviceGroupInfo> GetDeviceGroups(IFinderPlatform platform)
		{
			// The query is deferred: each enumeration calls GetDevices again and repeats every
			// translation and hardware check.
			return from x in GetDevices(platform)
					where !x.IsYeslyDevice
					group x by new { Series = x.Series, Hardware = x.Hardware, IsHardwareAvailable = x.IsHardwareAvailable } into g
				select new DeviceGroupInfo {
					Series = g.Key.Series, 
					Hardware = g.Key.Hardware, 
					IsHardwareAvailable = g.Key.IsHardwareAvailable, 
					Devices = g.ToArray(),
				};
		}
		
		/// <summary>
		/// Builds fresh copies lazily on each enumeration. Unlike GetDevice, it calls platform
		/// directly, so a null platform throws on the first element.
		/// </summary>
		public static IEnumerable<DeviceInfo> GetDevices(IFinderPlatform platform)
		{
			return sDevices.Select(x =>  {
				return new DeviceInfo {
					Tag = x.Tag,
					Name = platform.GetLocalizedString(x.Name),
					Description = platform.GetLocalizedString(x.Description),
					Series = platform.GetLocalizedString(x.Series),
					Hardware = x.Hardware,
					IsHardwareAvailable = isHardwareAvailable(platform, x),
					IsDemo = x.IsDemo,
				};
			});
		}

		/// <summary>
		/// Accepts a null platform: the texts are then null and IsHardwareAvailable is false. An
		/// unknown tag returns null, and the tag match is case-sensitive, so "1521led" finds
		/// nothing.
		/// </summary>
		public static DeviceInfo GetDevice(IFinderPlatform platform, string tag)
		{
			return sDevices.Where(x=>x.Tag == tag).Select(x =>  {
				return new DeviceInfo {
					Tag = x.Tag,
					Name = platform?.GetLocalizedString(x.Name),
					Description = platform?.GetLocalizedString(x.Description),
					Series = platform?.GetLocalizedString(x.Series),
					Hardware = x.Hardware,
					IsHardwareAvailable = isHardwareAvailable(platform, x),
					IsDemo = x.IsDemo,
				};
			}).FirstOrDefault();			
		}

		/// <summary>
		/// Any hardware value other than NFC or BLE yields false.
		/// </summary>
		static bool isHardwareAvailable(IFinderPlatform platform, DeviceInfo info)
		{
			if (platform == null)
				return false;

			return (info.Hardware == "NFC" && platform.HasNfc) || 
				(info.Hardware == "BLE" && platform.HasBle);
		}
	}
}
