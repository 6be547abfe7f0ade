/*
 * Shows a settings row made of a checkbox, a title and a status text, and it can also hold a
 * string value that is edited in a popup dialog. Each setter stores its field and calls UpdateUI
 * to redraw the row. Changes to the box, Checked, HasValue and Value also call the parent
 * fragment's NotifyConfigurationChanged, but only once SetConfigurationParent has supplied that
 * fragment. Activate opens the value dialog only when HasValue is set and the row is enabled. A
 * value picked there checks the box and is then stored.
 */
#region Using Directives


using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;


#endregion

namespace LantaTix
{
	public class ConfigurationCheckbox : FrameLayout, LantaTix.IConfigurationView
	{
		#region Constructor

		public ConfigurationCheckbox(Context context) : base(context)
		{
			Initialize(context);
		}

		private void Initialize(Context context)
		{
			View v = View.Inflate(context, Resource.Layout.CRCheckboxSetting, null);

			vTitle = v.FindViewById<TextView>(Resource.Id.Title);
			vText = v.FindViewById<TextView>(Resource.Id.Text);

			vCheckbox = v.FindViewById<CheckBox>(Resource.Id.Checkbox);
			// Android raises CheckedChange for taps and also when the Checked setter assigns the
			// box, so this handler redraws and notifies in both cases.
			vCheckbox.CheckedChange += (sender, e) =>
			{
				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			};

			AddView(v);

			// This first draw runs with every field unset, so the status text shows textOff ?? "",
			// which is an empty string.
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

		public string Title
		{
			get { return vTitle.Text; }
			set { vTitle.Text = value ?? ""; }
		}

		public string TextOff
		{
			get { return textOff; }
			set
			{
				textOff = value;
				UpdateUI();
			}
		}

		public string TextOn
		{
			get { return textOn; }
			set
			{
				textOn = value;
				UpdateUI();
			}
		}

		public bool Checked
		{
			get { return vCheckbox.Checked; }
			set
			{
				// Assigning the current state again does nothing, so it causes no redraw and no
				// notification.
				if (vCheckbox.Checked != value)
				{
					vCheckbox.Checked = value;

					UpdateUI();

					if (mFragment != null)
					{
						mFragment.NotifyConfigurationChanged();
					}
				}
			}
		}

		public bool HasValue
		{
			get { return hasValue; }
			set
			{
				hasValue = value;
				// Setting HasValue, to either true or false, throws away any stored value.
				this.value = null;

				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
		}

		public string Value
		{
			get { return value; }
			set
			{
				this.value = value;
				// Storing a value also marks the row as carrying one.
				hasValue = true;

				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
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
			if (!hasValue || disabled)
				return;

			// SetConfigurationParent must have run before this, because mFragment is used here
			// without a check.
			mFragment.PopupValueDialog(vTitle.Text, value, newValue =>
			{
				// Checked is set first and Value second, so a picked value always leaves the box
				// ticked. Each setter may notify the fragment.
				Checked = true;
				Value = newValue;
			});
		}

		public virtual void UpdateUI()
		{
			vTitle.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Disabled ? Resource.Color.UnselectableColor : Resource.Color.SelectableColor)));
			// The status text is dimmed whenever no value is stored, even when the box is checked
			// and textOn is shown.
			vText.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Disabled || string.IsNullOrEmpty(value) ? Resource.Color.UnselectableColor : Resource.Color.SelectableColor)));
			// A disabled or unchecked row shows textOff. A checked row shows value if HasValue is
			// set, otherwise textOn. For example, checked with HasValue and value "5" shows "5".
			// Null becomes "".
			vText.Text = (!Disabled && vCheckbox.Checked ? (hasValue ? value : textOn) : textOff) ?? "";
			vCheckbox.Enabled = !Disabled;
		}
		#endregion

		#region Private data members

		private bool disabled = false;
		private bool hasValue = false;
		private string placeholder = null;
		private string textOff = null;
		private string textOn = null;
		private string value = null;
		private TextView vTitle = null;
		private TextView vText = null;
		private CheckBox vCheckbox = null;
		private ConfigurationFragment mFragment;
		#endregion
	}
}
