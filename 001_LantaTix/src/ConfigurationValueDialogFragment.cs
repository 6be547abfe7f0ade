/*
 * Shows one text field with OK and Cancel, seeded with a value, and passes the raw text to the
 * callback on OK.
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
	public class ConfigurationValueDialogFragment : AndroidX.Fragment.App.DialogFragment, IDialogInterfaceOnClickListener
	{
		public ConfigurationValueDialogFragment()
		    : base()
		{
		}

		public ConfigurationValueDialogFragment(string title, string value, Action<string> select)
		    : base()
		{
			mTitle = title;
			mValue = value;
			mSelect = select;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			// The FrameLayout wraps the field so that its 32-pixel margin on every side and its
			// centring take effect inside the dialog.
			FrameLayout container = new FrameLayout(Activity);
			FrameLayout.LayoutParams editParams = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

			editParams.SetMargins(32, 32, 32, 32);
			editParams.Gravity = GravityFlags.Center;

			mEdit = new EditText(Activity);
			mEdit.LayoutParameters = editParams;

			// A null value leaves the field empty.
			if (mValue != null)
			{
				mEdit.Text = mValue;
			}

			container.AddView(mEdit);

			AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

			builder.SetTitle(mTitle);
			builder.SetPositiveButton(Resource.String.global_ok, this);
			builder.SetNegativeButton(Resource.String.global_cancel, this);
			builder.SetView(container);

			AlertDialog result = builder.Create();
			result.Show();
			return result;
		}

		public void OnClick(IDialogInterface dialog, int which)
		{
			// Only the positive button reports; Cancel sends nothing, and the text is not checked.
			if (which == (int)DialogButtonType.Positive)
			{
				mSelect?.Invoke(mEdit.Text);
			}
		}

		private readonly Action<string> mSelect;
		private string mTitle, mValue;
		private EditText mEdit;
	}
}
