using LantaTix.Common;

// ReSharper disable once CheckNamespace

namespace LantaTix.Configurations
{
	/// <summary>
	/// Scaled integers: 180 degrees times 1000000 is 180000000, which is within int range.
	/// </summary>
	public interface IDeviceDataAstro
	{
		byte Country { get; set; }
		string PostalCode { get; set; }

		// Latitude in Degrees: multiply by 1000000 to get static imputing
		int Lat { get; set; }

		// Longitude in Degrees: multiply by 1000000 to get static imputing
		int Lng { get; set; }

		// Time Zone in Minutes: multiply by 60 to get static imputing
		int TimeZone { get; set; }

		bool IsManualModeEnabled { get; }

		bool IsLegalTimeZone(NfcCommonFlags legalTimeFlags);
	}
}
