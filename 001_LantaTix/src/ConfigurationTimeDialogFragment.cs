/*
 * Shows a time picker seeded from H:MM text and returns the picked time to a callback in the same
 * form.
 */
using System;
using System.Text.RegularExpressions;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Text.Format;
using Android.Widget;

using AndroidX.Fragment.App;

namespace LantaTix
{
	public class ConfigurationTimeDialogFragment : AndroidX.Fragment.App.DialogFragment, TimePickerDialog.IOnTimeSetListener
	{
		public ConfigurationTimeDialogFragment()
		    : base()
		{
		}

		public ConfigurationTimeDialogFragment(string title, string value, Action<string> select)
		    : base()
		{
			mValue = value;
			mSelect = select;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			int hh = 0, mm = 0;

			if (!string.IsNullOrEmpty(mValue))
			{
				// Reads the first digits:digits pair, so "6:30" opens at 6:30; empty or
				// non-matching text opens at 0:00.
				Match match = Regex.Match(mValue, @"(\d+):(\d+)");

				if (match.Success)
				{
					hh = int.Parse(match.Groups[1].Value);
					mm = int.Parse(match.Groups[2].Value);
				}
			}

			return new TimePickerDialog(Activity, this, hh, mm, DateFormat.Is24HourFormat(Activity));
		}

		public void OnTimeSet(Android.Widget.TimePicker view, int hourOfDay, int minute)
		{
			// Minutes are zero-padded and hours are not, so 7 and 5 give "7:05", which the regex
			// above reads back.
			mSelect?.Invoke(string.Format("{0}:{1:D2}", hourOfDay, minute));
		}

		private readonly Action<string> mSelect;
		private string mValue;
	}
}
