using System;
using System.Linq;

namespace LantaTix.Configurations {
	/// <summary>
	/// Places for the country byte of the NFC data, in whole degrees, north and east positive. A
	/// country stands at its capital; the UK (6) at the town of each postal area. 16 is manual mode.
	/// </summary>
	public static class Geography {
		private static readonly (int Lat, int Lng, string TimeZone)[] Countries = {
			/* 00 Austria */ (48, 16, "Europe/Vienna"),
			/* 01 Belgium */ (51, 4, "Europe/Brussels"),
			/* 02 Croatia */ (46, 16, "Europe/Zagreb"),
			/* 03 Czech Republic */ (50, 14, "Europe/Prague"),
			/* 04 France */ (49, 2, "Europe/Paris"),
			/* 05 Germany */ (53, 13, "Europe/Berlin"),
			/* 06 Great Britain */ (52, 0, "Europe/London"),
			/* 07 Hungary */ (47, 19, "Europe/Budapest"),
			/* 08 Italy */ (42, 12, "Europe/Rome"),
			/* 09 Netherlands */ (52, 5, "Europe/Amsterdam"),
			/* 10 Poland */ (52, 21, "Europe/Warsaw"),
			/* 11 Portugal */ (39, -9, "Europe/Lisbon"),
			/* 12 Romania */ (44, 26, "Europe/Bucharest"),
			/* 13 Slovenia */ (46, 15, "Europe/Ljubljana"),
			/* 14 Spain */ (40, -4, "Europe/Madrid"),
			/* 15 Switzerland */ (47, 7, "Europe/Zurich")
		};

		// Indexed like NfcDeviceData.UkPostalCodeMapping.
		private static readonly (int Lat, int Lng)[] UkPostalAreas = {
			/* 00 */ (57, -2), (52, 0), (52, -2), (51, -2), (54, -2), (54, -2), (51, -2), (54, -2), (51, 0), (51, 0),
			/* 10 */ (51, -3), (55, -6), (55, -3), (52, 0), (51, -3), (53, -3), (52, 0), (52, 1), (51, 0), (51, 1),
			/* 20 */ (52, -2), (53, -2), (51, 0), (56, -3), (53, -1), (55, -4), (55, -2), (55, -2), (54, -1), (51, -2),
			/* 30 */ (53, -2), (52, 0), (52, 0), (56, -3), (52, 0), (51, -4), (56, -4), (54, -3), (56, -4), (52, -2),
			/* 40 */ (51, -1), (52, 0), (54, -2), (54, -2), (52, 0), (52, -3), (58, -6), (54, 0), (54, -2), (52, 0),
			/* 50 */ (52, 1), (57, -4), (56, -4), (51, 0), (59, -3), (56, -3), (53, -3), (54, -3), (52, -3), (53, -1),
			/* 60 */ (53, -4), (53, -1), (54, -2), (52, 0), (53, -2), (51, 1), (52, -1), (56, -4), (52, 0), (55, -2),
			/* 70 */ (53, -1), (52, -1), (52, -3), (53, 1), (52, 0), (54, -2), (52, -1), (56, -4), (53, 0), (56, -3),
			/* 80 */ (50, -4), (51, -1), (54, -3), (51, -1), (51, 0), (52, 0), (53, -1), (52, -4), (51, 0), (52, 0),
			/* 90 */ (53, -2), (52, -1), (51, 0), (52, -2), (51, -1), (51, -2), (55, -1), (52, 1), (53, -2), (51, 0),
			/* 100 */ (53, -3), (51, -3), (56, -3), (53, -2), (51, 0), (50, -4), (50, -5), (55, -1), (51, 0), (52, 0),
			/* 110 */ (52, 0), (53, -3), (52, 0), (52, 0), (54, -2), (54, -3), (52, -2), (53, -2), (53, -2), (54, -1),
			/* 120 */ (60, -1)
		};

		public static void GetLatLng(byte country, int postalCodeValue, out int lat, out int lng) {
			(lat, lng) = country == NfcDeviceData.CountryUk ? UkPostalAreas[postalCodeValue] : (Countries[country].Lat, Countries[country].Lng);
		}

		/// <summary>
		/// Zones are matched by IANA id; a missing zone counts as UTC.
		/// </summary>
		public static TimeZoneInfo SelectTimeZoneInfo(byte country, TimeZoneInfo[] tzs) {
			return tzs.FirstOrDefault(x => x.Id == Countries[country].TimeZone) ?? TimeZoneInfo.Utc;
		}
	}
}
