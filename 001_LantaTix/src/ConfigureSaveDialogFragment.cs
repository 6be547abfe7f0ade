/*
 * Shows a dialog asking for the name under which the current device configuration is saved. The
 * hosting activity, cast to IDeviceConfigurationManager in OnAttach, supplies the prefilled name
 * and receives the save. This fragment handles both buttons itself and saves only on the positive
 * button with a name that is not blank.
 */
using System;

using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.Fragment.App;

namespace LantaTix
{
	public class ConfigureSaveDialogFragment : AndroidX.Fragment.App.DialogFragment, IDialogInterfaceOnClickListener
	{
		private IDeviceConfigurationManager mManager;
		private EditText mName;

		public override void OnAttach(Android.Content.Context context)
		{
			base.OnAttach(context);
			// The cast yields null when the host does not implement the interface, and
			// OnCreateDialog uses mManager without a check.
			mManager = context as IDeviceConfigurationManager;
		}

		public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState)
		{
			var v = ((Activity)Activity).LayoutInflater.Inflate(Resource.Layout.ConfigureSaveDialog, null);
			mName = v.FindViewById<EditText>(Resource.Id.Name);
			mName.Text = mManager.GetCurrentDeviceConfigurationName();

			var b = new Android.App.AlertDialog.Builder(Activity);
			b.SetView(v);
			b.SetTitle(Resource.String.ConfigureSettingsSaveConfigurationDialogTitle);
			// Both buttons report to OnClick below, which decides what to do using the button
			// code.
			b.SetPositiveButton(Resource.String.Save, this);
			b.SetNegativeButton(Resource.String.Cancel, this);
			return b.Create();
		}

		public void OnClick(IDialogInterface dialog, int which)
		{
			// Cancel, or a name that is empty or only whitespace, saves nothing. A valid name is
			// passed on exactly as typed, without trimming.
			if (which == (int)DialogButtonType.Positive && !String.IsNullOrWhiteSpace(mName.Text))
			{
				mManager.SaveCurrentDeviceConfiguration(mName.Text);
			}
		}

	}
}
