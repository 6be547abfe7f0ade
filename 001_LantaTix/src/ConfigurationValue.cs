/*
 * Shows a settings row with a title and a free-text value, which Activate edits through the
 * fragment's value dialog. Disabled and Placeholder only trigger a redraw. Value redraws and also
 * notifies the fragment once SetConfigurationParent has supplied it. A null or empty value, or a
 * disabled row, shows the placeholder in the dimmed color.
 */
#region Using Directives


using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;


#endregion

namespace LantaTix
{
	public class ConfigurationValue : FrameLayout, LantaTix.IConfigurationView
	{
		#region Constructor

		public ConfigurationValue(Context context) : base(context)
		{
			Initialize(context);
		}

		private void Initialize(Context context)
		{
			View v = View.Inflate(context, Resource.Layout.CRSetting, null);

			vTitle = v.FindViewById<TextView>(Resource.Id.Title);
			vText = v.FindViewById<TextView>(Resource.Id.Text);

			AddView(v);

			UpdateUI();
		}
		#endregion

		#region Properties 

		public bool Disabled
		{
			get { return disabled; }
			set
			{
				disabled = value;
				UpdateUI();
			}
		}

		public string Placeholder
		{
			get { return placeholder; }
			set
			{
				placeholder = value;
				UpdateUI();
			}
		}

		public string Value
		{
			get { return value; }
			set
			{
				this.value = value;
				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
		}

		public string Title
		{
			get { return vTitle.Text; }
			// A null title is stored as "".
			set { vTitle.Text = value ?? "";}
		}

		public View View
		{
			get { return this; }
		}

		public ConfigurationFragment Fragment
		{
			get { return mFragment; }
		}
		#endregion

		#region Public methods 

		public void SetConfigurationParent(ConfigurationFragment fragment)
		{
			mFragment = fragment;
		}

		public virtual void Activate()
		{
			// Disabled rows ignore taps. SetConfigurationParent must have run before this, because
			// mFragment is not checked.
			if (disabled)
				return;

			mFragment.PopupValueDialog(vTitle.Text, value, newValue =>
			{
				// The result goes through the Value setter so the row redraws and the fragment is
				// notified.
				Value = newValue;
			});
		}

		public virtual void UpdateUI()
		{
			vTitle.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Disabled ? Resource.Color.UnselectableColor : Resource.Color.SelectableColor)));
			vText.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Disabled || string.IsNullOrEmpty(value) ? Resource.Color.UnselectableColor : Resource.Color.SelectableColor)));
			// For example, a value of "" shows the placeholder, and if the placeholder is also
			// null the text becomes "".
			vText.Text = !Disabled && !string.IsNullOrEmpty(value) ? value : placeholder ?? "";
		}
		#endregion

		#region Private data members

		private bool disabled = false;
		private string value = null;
		private string placeholder = null;
		private TextView vTitle = null;
		private TextView vText = null;
		private ConfigurationFragment mFragment;
		#endregion
	}
}
