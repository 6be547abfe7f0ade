/*
 * Shows a settings row for a latitude or longitude in whole degrees. The value is kept as an
 * unsigned number string, and its sign is kept separately in direction. A mode of "lat" selects
 * the Compasses string array and a two-digit placeholder; any other mode selects Orientations and
 * a three-digit placeholder. Activate opens the fragment's lat/lng dialog, and its result sets
 * Value and then Direction. Each change redraws the row and notifies the parent fragment once one
 * has been set.
 */
#region Using Directives

using System;

using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;


#endregion

namespace LantaTix
{
	public class ConfigurationLatLng : FrameLayout, LantaTix.IConfigurationView
	{
		#region Constructor 

		public ConfigurationLatLng(Context context, string mode) : base(context)
		{
			this.mode = mode;
			// Only the first two strings of the chosen array are used: index 0 for the positive
			// direction and index 1 for all others.
			this.directions = Resources.GetStringArray(mode == "lat" ? Resource.Array.Compasses : Resource.Array.Orientations);
			this.placeholder = mode == "lat" ? "00°" : "000°";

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

		public string Value
		{
			get { return value; }
			set
			{
				int n;

				// Text that does not parse as an integer leaves value and direction unchanged, but
				// the row still redraws and notifies. For example, "-45" stores "45" with
				// direction -1, while "abc" changes nothing.
				if (Int32.TryParse(value, out n))
				{
					if (n < 0)
					{
						this.value = (-n).ToString();
						this.direction = -1;
					}
					else
					{
						this.value = n.ToString();
						this.direction = 1;
					}
				}

				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
		}

		public int Direction
		{
			get { return direction; }
			set
			{
				direction = value;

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
			set { vTitle.Text = value ?? ""; }
		}

		public View View
		{
			get { return this; }
		}
		#endregion

		#region Public methods 

		public void SetConfigurationParent(ConfigurationFragment fragment)
		{
			mFragment = fragment;
		}

		public virtual void Activate()
		{
			if (disabled)
				return;

			// SetConfigurationParent must have run before this. The dialog receives the unsigned
			// value, not the signed one.
			mFragment.PopupLatLngDialog(vTitle.Text, value, mode, (string newValue, int direction) =>
			{
				Value = newValue;
				// Direction is assigned after Value, so the direction returned by the dialog
				// overrides any sign that Value parsed from newValue.
				Direction = direction;
			});
		}

		public virtual void UpdateUI()
		{
			vTitle.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Disabled ? Resource.Color.UnselectableColor : Resource.Color.SelectableColor)));
			vText.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Disabled || string.IsNullOrEmpty(value) ? Resource.Color.UnselectableColor : Resource.Color.SelectableColor)));

			// A disabled row or an empty value shows the placeholder, and "0" shows "0°" with no
			// direction. Otherwise the text is the magnitude plus the first direction string if
			// direction is positive, else the second. For example, "45" with direction -1 shows
			// "45° " followed by the second string.
			vText.Text = Disabled || string.IsNullOrEmpty(value) ? placeholder :
						 value == "0" ? "0°" :
						 value + "° " + directions[direction > 0 ? 0 : 1];
		}

		#endregion

		#region Private data members

		private readonly string mode = null;
		private readonly string[] directions = null;
		private readonly string placeholder = null;
		private bool disabled = false;
		private string value = null;
		/// <summary>
		/// Starts at 0, and UpdateUI treats 0 like a negative direction.
		/// </summary>
		private int direction = 0;
		private TextView vTitle = null;
		private TextView vText = null;
		private ConfigurationFragment mFragment;
		#endregion
	}
}
