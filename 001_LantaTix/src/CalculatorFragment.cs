/*
 * Builds a calculator screen of setting rows for location source, country, postal code,
 * coordinates, time zone, date range, forced off/on times and dawn/dusk offsets, seeded from a
 * private CalculatorData. OnCreateView must run first, because NotifyConfigurationChanged and
 * UpdateTotals read every row field. On each change, NotifyConfigurationChanged switches which
 * location rows are editable and then calls UpdateTotals. UpdateTotals copies the rows back into
 * the shared mData, builds a DeviceDataAstro from it, and writes the theoretical hours, the actual
 * hours and their difference into the footer text.
 */
using System;
using System.Linq;

using Android.OS;
using Android.Views;

namespace LantaTix
{
	public class CalculatorFragment : ConfigurationFragment
	{
		private ConfigurationSpinner mFilter;
		private ConfigurationSpinner mCountry;
		private ConfigurationValue mZip;
		private ConfigurationLatLng mLat;
		private ConfigurationLatLng mLng;
		private ConfigurationTz mTz;
		private ConfigurationCheckboxTime mForceOff;
		private ConfigurationCheckboxTime mForceOn;
		private ConfigurationSpinner mDawn;
		private ConfigurationSpinner mDusk;
		private ConfigurationDate mFrom;
		private ConfigurationDate mTo;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View result = base.OnCreateView(inflater, container, savedInstanceState);

			// UpdateTotals uses the country and postal code rows only at position 0 and treats any
			// other position as manual coordinates; NotifyConfigurationChanged unlocks the
			// coordinate rows only at position 1.
			mFilter = new ConfigurationSpinner(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_weather_footer),
				EntriesReference = Resource.Array.configure_weather_source,
				Position = 0
			};
			AddConfigurationView(mFilter);

			mCountry = new ConfigurationSpinner(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_device_weather_17_title),
				EntriesReference = Resource.Array.configure_weather_country,
				Placeholder = "-",
				Position = 0
			};
			AddConfigurationView(mCountry);

			mZip = new ConfigurationValue(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_device_weather_17_4_title),
				Value = mData.PostalCode,
				Placeholder = GetZipPlaceholder(mData.Country),
				Disabled = mData.IsManualModeEnabled
			};
			AddConfigurationView(mZip);

			mLat = new ConfigurationLatLng(Activity, "lat")
			{
				Title = Resources.GetString(Resource.String.configure_weather_coordinate_lat_short),
				Value = mData.Lat.ToString(),
				Disabled = !mData.IsManualModeEnabled
			};
			AddConfigurationView(mLat);

			mLng = new ConfigurationLatLng(Activity, "lng")
			{
				Title = Resources.GetString(Resource.String.configure_weather_coordinate_lng_short),
				Value = mData.Lng.ToString(),
				Disabled = !mData.IsManualModeEnabled
			};
			AddConfigurationView(mLng);

			// The row holds six times the stored time zone value, and UpdateTotals divides by 6 to
			// get it back, so a stored 2 shows as 12.
			mTz = new ConfigurationTz(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_weather_tz),
				TzOffset = mData.TimeZone * 6,
				Disabled = !mData.IsManualModeEnabled
			};
			AddConfigurationView(mTz);

			// The range defaults to the whole current year as culture-dependent short date text,
			// which UpdateTotals reads back with DateTime.Parse.
			mFrom = new ConfigurationDate(Activity)
			{
				Title = Resources.GetString(Resource.String.calculator_from),
				Value = new DateTime(DateTime.Now.Year, 1, 1).ToShortDateString()
			};
			AddConfigurationView(mFrom);

			mTo = new ConfigurationDate(Activity)
			{
				Title = Resources.GetString(Resource.String.calculator_to),
				Value = new DateTime(DateTime.Now.Year, 12, 31).ToShortDateString()
			};
			AddConfigurationView(mTo);

			mForceOff = new ConfigurationCheckboxTime(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_device_weather_18_9_2_title),
				TextOff = Resources.GetString(Resource.String.global_off),
				Value = mData.TimeOff >= 0 ? UXUtils.FormatMinutes(mData.TimeOff, 1) : "0:00",
				Checked = mData.TimeOff >= 0
			};
			AddConfigurationView(mForceOff);

			mForceOn = new ConfigurationCheckboxTime(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_device_weather_18_9_3_title),
				TextOff = Resources.GetString(Resource.String.global_off),
				Value = mData.TimeOn >= 0 ? UXUtils.FormatMinutes(mData.TimeOn, 1) : "0:00",
				Checked = mData.TimeOn >= 0
			};
			AddConfigurationView(mForceOn);

			// Range(-9, 19) yields -9..9, so the 19 entries run from "-90 min" to "90 min" in
			// steps of 10. A stored offset of 0 maps to position 9, and UpdateTotals subtracts 9
			// to get it back.
			string[] dur = Enumerable.Range(-9, 19).Select((x) => (x * 10).ToString() + " min").ToArray();

			mDawn = new ConfigurationSpinner(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_weather_offset_dawn),
				Entries = dur,
				Position = mData.OffsetDawn + 9
			};
			AddConfigurationView(mDawn);

			mDusk = new ConfigurationSpinner(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_weather_offset_dusk),
				Entries = dur,
				Position = mData.OffsetDusk + 9
			};
			AddConfigurationView(mDusk);

			return result;
		}

		public override void NotifyConfigurationChanged()
		{
			// Position 1 locks country and postal code and unlocks latitude, longitude and time
			// zone; any other position does the reverse.
			bool enable = mFilter.Position == 1;

			mCountry.Disabled = enable;
			mZip.Disabled = enable;
			mLat.Disabled = !enable;
			mLng.Disabled = !enable;
			mTz.Disabled = !enable;

			// A checked row whose text is "-5", the number used for an unset time, is reset to
			// "0".
			if (mForceOn.Checked && mForceOn.Value == "-5")
			{
				mForceOn.Value = "0";
			}

			if (mForceOff.Checked && mForceOff.Value == "-5")
			{
				mForceOff.Value = "0";
			}

			UpdateTotals();
		}

		/// <summary>
		/// Only the UK country code gets its own hint; every other country gets "00".
		/// </summary>
		private string GetZipPlaceholder(int country)
		{
			switch (country)
			{
				case LantaTix.Configurations.NfcDeviceData.CountryUk:
					return "Two-letter code";
				default:
					return "00";
			}
		}

		/// <summary>
		/// Holds in-memory astro settings that DeviceDataAstro reads; both forced times start at
		/// -5, and IsLegalTimeZone always returns false.
		/// </summary>
		private class CalculatorData : LantaTix.Configurations.IDeviceDataAstro
		{
			public CalculatorData()
			{
				TimeOff = TimeOn = -5;
			}

			public byte Country { get; set; }
			public string PostalCode { get; set; }
			public int Lat { get; set; }
			public int Lng { get; set; }
			public int TimeZone { get; set; }
			public int OffsetDawn { get; set; }
			public int OffsetDusk { get; set; }
			public int TimeOff { get; set; }
			public int TimeOn { get; set; }

			public bool IsManualModeEnabled
			{
				get { return Country == LantaTix.Configurations.NfcDeviceData.CountryManual; }
			}

			public bool IsLegalTimeZone(LantaTix.Common.NfcCommonFlags legalTimeFlags)
			{
				return false;
			}
		}

		private CalculatorData mData = new CalculatorData();

		private void UpdateTotals()
		{
			// Copy settings to mData
			mData.Country = (byte)(mFilter.Position == 0 ? mCountry.Position : LantaTix.Configurations.NfcDeviceData.CountryManual);

			if (mData.IsManualModeEnabled)
			{
				mData.PostalCode = null;
				// Each number is signed by its row's Direction and then clamped, latitude to
				// -55..75 and longitude to -179..179. For example, "80" with direction -1 gives
				// -80 and then -55; unparsable text gives 0.
				mData.Lat = LantaTix.Common.BitUtils.Clamp(UXUtils.ParseInt32(mLat.Value, 0) * mLat.Direction, -55, 75);
				mData.Lng = LantaTix.Common.BitUtils.Clamp(UXUtils.ParseInt32(mLng.Value, 0) * mLng.Direction, -179, 179);
				// Reverses the ×6 applied in OnCreateView; .Value throws if TzOffset holds no
				// value.
				mData.TimeZone = (sbyte)(mTz.TzOffset / 6).Value;
			}
			else
			{
				mData.PostalCode = mZip.Value;
				mData.Lat = mData.Lng = mData.TimeZone = 0;
			}

			// An unchecked row stores -5; a checked row stores the minutes parsed from its text.
			mData.TimeOn = mForceOn.Checked ? UXUtils.ParseMinutes(mForceOn.Value) : -5;
			mData.TimeOff = mForceOff.Checked ? UXUtils.ParseMinutes(mForceOff.Value) : -5;
			mData.OffsetDawn = (sbyte)(mDawn.Position - 9);
			mData.OffsetDusk = (sbyte)(mDusk.Position - 9);

			// Calculate results
			int offDawn = mData.OffsetDawn * 10;
			int offDusk = mData.OffsetDusk * 10;
			// Splits the stored minutes into hours and minutes, so 390 gives 6:30; -5 gives null,
			// meaning no forced time.
			TimeSpan? forceOff = mData.TimeOff != -5 ? new TimeSpan(mData.TimeOff / 60, mData.TimeOff % 60, 0) : (TimeSpan?)null;
			TimeSpan? forceOn = mData.TimeOn != -5 ? new TimeSpan(mData.TimeOn / 60, mData.TimeOn % 60, 0) : (TimeSpan?)null;
			// DateTime.Parse throws FormatException if either date text can't be read in the
			// current culture.
			DateTime start = DateTime.Parse(mFrom.Value), end = DateTime.Parse(mTo.Value);
			LantaTix.Configurations.DeviceDataAstro deviceDataAstro = new LantaTix.Configurations.DeviceDataAstro(mData, TimeZoneInfo.GetSystemTimeZones());

			// The theoretical figure leaves out forced times and offsets, while the actual one
			// passes them with offDusk before offDawn. Both GetDarkHours results are divided by 60
			// before they fill the result template along with their difference.
			double darkHoursTheory = deviceDataAstro.GetDarkHours(start, end, null, null, 0, 0) / 60d;
			double darkHoursActual = deviceDataAstro.GetDarkHours(start, end, forceOff, forceOn, offDusk, offDawn) / 60d;

			// Update total
			Activity.FindViewById<Android.Widget.TextView>(Resource.Id.configure_device_footer_total).Text = string.Format(Resources.GetString(Resource.String.calculator_result_template), darkHoursTheory, darkHoursActual, darkHoursTheory - darkHoursActual);
		}

	}
}
