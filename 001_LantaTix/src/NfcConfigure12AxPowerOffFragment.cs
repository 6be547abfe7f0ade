/*
 * Edits a device power-off setting: an on/off switch plus month and day pickers for the off and on
 * dates, seeded from device bytes passed in Arguments. NotifyConfigurationChanged locks the four
 * date pickers while the switch is off. UpdateConfiguration writes the picked dates, or fixed
 * values when the switch is off, into a caller's Device12AxData; it reads the row fields, so
 * OnCreateView must have run first.
 */
using System.Linq;

using Android.OS;
using Android.Views;

namespace LantaTix
{
	public class NfcConfigure12AxPowerOffFragment : ConfigurationFragment
	{
		private ConfigurationSpinner mPowerOff;
		private ConfigurationSpinner mDayOn;
		private ConfigurationSpinner mDayOff;
		private ConfigurationSpinner mMonthOn;
		private ConfigurationSpinner mMonthOff;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View result = base.OnCreateView(inflater, container, savedInstanceState);
			byte[] data = null;
			if (Arguments != null)
			{
				data = Arguments.GetByteArray(Parameters.DeviceData);
			}
			// With no arguments, or no bytes under Parameters.DeviceData, a default Device12AxData
			// seeds the rows.
			LantaTix.Configurations.Device12AxData configuration = data != null ? new LantaTix.Configurations.Device12AxData(data) : new LantaTix.Configurations.Device12AxData();

			mPowerOff = new ConfigurationSpinner(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_device_12a_4_title),
				EntriesReference = Resource.Array.configure_switch,
				Position = configuration.IsPowerOffEnabled ? 1 : 0
			};
			AddConfigurationView(mPowerOff);

			string[] monthes = Resources.GetStringArray(Resource.Array.configure_months);
			// Every month offers days 1 to 31, so a day the month lacks can be picked. Stored days
			// and months are 1-based, hence -1 for spinner positions here and +1 in
			// UpdateConfiguration.
			string[] days = Enumerable.Range(1, 31).Select((x) => x.ToString()).ToArray();

			mMonthOff = new ConfigurationSpinner(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_device_de_power_off_month),
				Entries = monthes,
				Position = configuration.MonthOff - 1,
				Disabled = !configuration.IsPowerOffEnabled
			};
			AddConfigurationView(mMonthOff);

			mDayOff = new ConfigurationSpinner(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_device_de_power_off_day),
				Entries = days,
				Position = configuration.DayOff - 1,
				Disabled = !configuration.IsPowerOffEnabled
			};
			AddConfigurationView(mDayOff);

			mMonthOn = new ConfigurationSpinner(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_device_de_power_on_month),
				Entries = monthes,
				Position = configuration.MonthOn - 1,
				Disabled = !configuration.IsPowerOffEnabled
			};
			AddConfigurationView(mMonthOn);

			mDayOn = new ConfigurationSpinner(Activity)
			{
				Title = Resources.GetString(Resource.String.configure_device_de_power_on_day),
				Entries = days,
				Position = configuration.DayOn - 1,
				Disabled = !configuration.IsPowerOffEnabled
			};
			AddConfigurationView(mDayOn);

			return result;
		}

		public override void NotifyConfigurationChanged()
		{
			base.NotifyConfigurationChanged();

			// Position 1 of the switch means enabled.
			bool enabled = mPowerOff.Position == 1;

			mMonthOff.Disabled = !enabled;
			mDayOff.Disabled = !enabled;
			mMonthOn.Disabled = !enabled;
			mDayOn.Disabled = !enabled;
		}

		public void UpdateConfiguration(LantaTix.Configurations.Device12AxData config)
		{
			if (mPowerOff.Position == 1)
			{
				config.MonthOff = (byte)(mMonthOff.Position + 1);
				config.DayOff = (byte)(mDayOff.Position + 1);
				config.MonthOn = (byte)(mMonthOn.Position + 1);
				config.DayOn = (byte)(mDayOn.Position + 1);
			}
			else
			{
				// With the switch off, DayOff is written as 0 and the other three as 1, whatever
				// the pickers show.
				config.DayOff = 0x00;
				config.MonthOff = 0x01;
				config.MonthOn = 0x01;
				config.DayOn = 0x01;
			}
		}
	}
}
