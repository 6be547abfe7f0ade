/*
 * Shows a dialog with a number field and a hemisphere spinner for latitude or longitude. On OK it
 * passes the typed text and a sign to the callback.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.Fragment.App;

namespace LantaTix
{
	public class ConfigurationLatLngDialogFragment : AndroidX.Fragment.App.DialogFragment, IDialogInterfaceOnClickListener
	{
		public ConfigurationLatLngDialogFragment()
		    : base()
		{
		}

		/// <summary>
		/// These values live only in fields, so a fragment rebuilt through the parameterless
		/// constructor has none of them and OK then does nothing.
		/// </summary>
		public ConfigurationLatLngDialogFragment(string title, string value, string mode, Action<string, int> select)
		    : base()
		{
			mTitle = title;
			mValue = value;
			mMode = mode;
			mSelect = select;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			View view = Activity.LayoutInflater.Inflate(Resource.Layout.configure_fragment_dialog_weather, null);

			mEdit = view.FindViewById<EditText>(Resource.Id.configure_fragment_dialog_weather_edit);
			mSpinner = view.FindViewById<Spinner>(Resource.Id.configure_fragment_dialog_weather_spinner);

			// A null value leaves the field empty.
			if (mValue != null)
			{
				mEdit.Text = mValue;
			}

			// Mode "lat" loads the latitude entries; any other mode loads the longitude entries.
			ArrayAdapter adapter = ArrayAdapter.CreateFromResource(Activity, mMode == "lat" ? Resource.Array.configure_weather_latitude : Resource.Array.configure_weather_longitude, Android.Resource.Layout.SimpleSpinnerItem);
			adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
			mSpinner.Adapter = adapter;

			AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

			builder.SetTitle(mTitle);
			builder.SetPositiveButton(Resource.String.global_ok, this);
			builder.SetNegativeButton(Resource.String.global_cancel, this);
			builder.SetView(view);

			AlertDialog result = builder.Create();
			result.Show();
			return result;
		}

		public void OnClick(IDialogInterface dialog, int which)
		{
			if (which == (int)DialogButtonType.Positive)
			{
				// Only OK reports, and the text is passed unparsed; the first spinner entry gives
				// +1 and any other entry gives -1.
				mSelect?.Invoke(mEdit.Text, mSpinner.SelectedItemPosition == 0 ? 1 : -1);
			}
		}

		private readonly Action<string, int> mSelect;
		private readonly string mMode;
		private string mTitle, mValue;
		private EditText mEdit;
		private Spinner mSpinner;
	}
}
