/*
 * Shows a list of entries with a cancel button and reports the tapped index to a callback once the
 * dialog is dismissed.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;

using AndroidX.Fragment.App;

namespace LantaTix
{
	public class ConfigurationListDialogFragment : AndroidX.Fragment.App.DialogFragment, IDialogInterfaceOnClickListener
	{
		public ConfigurationListDialogFragment()
		    : base()
		{
		}

		public ConfigurationListDialogFragment(string title, string[] entries, Action<int> select)
		    : base()
		{
			mTitle = title;
			mEntries = entries;
			mPosition = -1;
			mSelect = select;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

			builder.SetTitle(mTitle);
			builder.SetNegativeButton(Resource.String.global_cancel, this);
			builder.SetItems(mEntries, this);

			AlertDialog dialog = builder.Create();
			dialog.Show();
			return dialog;
		}

		public void OnClick(IDialogInterface dialog, int which)
		{
			// Item taps give indexes from 0, while the cancel button gives a negative value that
			// leaves mPosition at -1.
			if (which >= 0)
			{
				mPosition = which;
			}
		}

		public override void OnDismiss(IDialogInterface dialog)
		{
			base.OnDismiss(dialog);

			// Calling back from OnDismiss fires at most once per dismissal, and only when an item
			// was tapped.
			if (mPosition >= 0)
			{
				mSelect?.Invoke(mPosition);
			}
		}

		private readonly Action<int> mSelect;
		private string mTitle;
		private string[] mEntries;
		private int mPosition;
	}
}
