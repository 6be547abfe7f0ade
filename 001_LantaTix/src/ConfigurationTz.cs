/*
 * Shows a settings row for choosing a UTC offset from a fixed list of half-hour steps, picked in
 * the fragment's list dialog. Initialize builds TimeZones and the labels that are displayed, which
 * can be preceded by a NullEntry item. position indexes those labels. TzOffset converts between
 * that index and an offset in minutes, skipping the null item. Changes to Position, NullEntry and
 * TzOffset redraw the row and notify the parent fragment once one has been set. Initialize does
 * not call UpdateUI, so the text stays empty until one of those setters runs.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;


#endregion

namespace LantaTix
{
	public class ConfigurationTz : FrameLayout, LantaTix.IConfigurationView
	{
		#region Constructor 

		public ConfigurationTz(Context context) : base(context)
		{
			Initialize(context);
		}

		private void Initialize(Context context)
		{
			// x runs from -22 to 22, giving 45 zones at 30-minute steps from -660 to +660 minutes.
			// For example, x = -11 gives an offset of -330 labelled "GMT-" plus FormatMinutes(330,
			// 1). x = 0 is labelled "UTC".
			TimeZones = Enumerable.Range(-22, 45).Select(x =>
			{
				var offset = x * 30;

				var displayName = x == 0
					                  ? "UTC"
					                  : String.Format("GMT{0}{1}", x < 0 ? "-" : "+", UXUtils.FormatMinutes(Math.Abs(offset), 1));

				return new TzInfo
				{
					DisplayName = displayName,
					Offset = offset
				};
			}).ToArray();

			View v = View.Inflate(context, Resource.Layout.CRSetting, null);

			vTitle = v.FindViewById<TextView>(Resource.Id.Title);
			vText = v.FindViewById<TextView>(Resource.Id.Text);

			entries = GenerateEntries();
			// Replaces the field's initial 0 with -1, which means nothing is selected.
			position = -1;
			AddView(v);
		}
		#endregion

		#region Public properties

		public bool Disabled
		{
			get { return disabled; }
			set
			{
				disabled = value;
				UpdateUI();
			}
		}

		public TzInfo[] TimeZones;

		public string NullEntry
		{
			get { return nullEntry; }
			set
			{
				nullEntry = value;
				entries = GenerateEntries();
				// Adding or removing the null item shifts every index, so the selection is
				// cleared.
				position = -1;
				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
		}

		public int Position
		{
			get { return position; }
			set
			{
				position = value;
				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
		}

		public int? TzOffset
		{
			get
			{
				// Removes the null item's slot. For example, with a null entry, position 1 maps to
				// TimeZones[0] (-660), and position 0 maps to -1, which returns null. Without a
				// null entry, position 22 gives 0.
				var i = nullEntry == null ? position : position - 1;

				return i < 0 ? (int?) null : TimeZones[i].Offset;
			}
			// A null offset selects the null item if there is one, or otherwise no item at all.
			set
			{
				// Counts the zones below the offset, so an unlisted offset picks the next higher
				// zone. Example: 45 gives 24, the +60 zone; above 660 the last zone is picked.
				position = value == null ? (nullEntry != null ? 0 : -1) : Math.Min(TimeZones.Count(x => x.Offset < value), TimeZones.Length - 1) + (nullEntry != null ? 1 : 0);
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

		#region IConfigurationView implementation

		public void SetConfigurationParent(ConfigurationFragment fragment)
		{
			mFragment = fragment;
		}

		public void Activate()
		{
			if (entries == null)
				return;

			// SetConfigurationParent must have run before this. The chosen index is written
			// through Position, so the row redraws and notifies.
			mFragment.PopupListDialog(vTitle.Text, entries, newPosition =>
			{
				Position = newPosition;
			});
		}

		public virtual void UpdateUI()
		{
			if (Disabled)
			{
				// A disabled row shows "-" whatever the selection is.
				vText.Text = "-";
				vText.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Resource.Color.UnselectableColor)));
				vTitle.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Resource.Color.UnselectableColor)));
			}
			else
			{
				// When nothing is selected, the text is not reassigned and keeps what was shown
				// before.
				if (entries != null && Position >= 0)
				{
					vText.Text = position < entries.Length ? entries[position] : "";
				}

				vText.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Resource.Color.SelectableColor)));
				vTitle.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Resource.Color.SelectableColor)));
			}
		}

		public virtual string[] GenerateEntries()
		{
			var content = new List<string>();

			if (nullEntry != null)
			{
				content.Add(nullEntry);
			}

			// The labels follow TimeZones order, so a label index minus the null slot is the
			// matching TimeZones index.
			content.AddRange(TimeZones.Select(x => x.DisplayName));

			return content.ToArray();
		}
		#endregion

		#region Private data members 

		private bool disabled = false;
		private string nullEntry = null;
		private string[] entries = null;
		private int position = 0;
		private TextView vTitle = null;
		private TextView vText = null;
		private ConfigurationFragment mFragment;
		#endregion

		#region TzInfo

		/// <summary>
		/// DisplayName is the label shown in the list, and Offset is in minutes from UTC.
		/// </summary>
		public class TzInfo
		{
			public string DisplayName { get; set; }
			public int Offset { get; set; }
		}
		#endregion
	}
}
