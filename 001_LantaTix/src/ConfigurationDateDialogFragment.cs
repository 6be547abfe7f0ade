/*
 * Shows a date picker seeded from a date string and returns the picked date to a callback as short
 * date text.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.Fragment.App;

namespace LantaTix
{
	public class ConfigurationDateDialogFragment : AndroidX.Fragment.App.DialogFragment, DatePickerDialog.IOnDateSetListener
	{
		public ConfigurationDateDialogFragment()
		    : base()
		{
		}

		public ConfigurationDateDialogFragment(string title, string value, Action<string> select)
		    : base()
		{
			mValue = value;
			mSelect = select;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			DateTime dt;

			if (!string.IsNullOrEmpty(mValue))
			{
				if (DateTime.TryParse(mValue, out dt))
				{
					// DatePickerDialog months are 0-based, hence -1 here and +1 in OnDateSet;
					// empty or unparsable text falls back to today.
					return new DatePickerDialog(Activity, this, dt.Year, dt.Month - 1, dt.Day);
				}
			}
			
			dt = DateTime.Now;
			return new DatePickerDialog(Activity, this, dt.Year, dt.Month - 1, dt.Day);
		}

		public void OnDateSet(DatePicker view, int year, int monthOfYear, int dayOfMonth)
		{
			// Produces short date text in the current culture, the form that DateTime.Parse reads
			// back elsewhere.
			mSelect?.Invoke(new DateTime(year, monthOfYear + 1, dayOfMonth).ToShortDateString());
		}

		private readonly Action<string> mSelect;
		private string mValue;
	}
}
